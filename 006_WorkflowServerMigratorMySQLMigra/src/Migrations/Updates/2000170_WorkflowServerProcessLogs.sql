-- Log entries written by processes. SchemeCode is compared in utf8mb4_bin, as the engine's scheme
-- codes are.

CREATE TABLE IF NOT EXISTS `workflowserverprocesslogs` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `CreatedOn` datetime(6) NOT NULL,
    `Timestamp` datetime(6) NOT NULL,
    `SchemeCode` varchar(256) COLLATE utf8mb4_bin NULL,
    `Message` longtext NULL,
    `Properties` longtext NULL,
    `Exception` longtext NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowserverprocesslogs_processid_createdon` (`ProcessId`, `CreatedOn`),
    INDEX `ix_workflowserverprocesslogs_createdon` (`CreatedOn`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
