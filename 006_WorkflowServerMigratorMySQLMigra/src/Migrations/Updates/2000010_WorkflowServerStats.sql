-- Statistics of the server's operations (durations and outcomes), read by WorkflowReportByStats.
-- Guids are BINARY(16) in Guid.ToByteArray order and flags booleans, as in the engine tables.

CREATE TABLE IF NOT EXISTS `workflowserverstats` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `Type` varchar(256) NOT NULL,
    `DateFrom` datetime(6) NOT NULL,
    `DateTo` datetime(6) NOT NULL,
    `Duration` int NOT NULL,
    `IsSuccess` boolean NOT NULL,
    `ProcessId` binary(16) NULL,
    INDEX `ix_workflowserverstats_datefrom` (`DateFrom`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
