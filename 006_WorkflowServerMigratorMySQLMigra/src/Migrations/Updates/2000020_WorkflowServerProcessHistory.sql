-- The server's process history. Order numbers the rows as they are written; the server writes 0
-- there, which AUTO_INCREMENT replaces with the next number.

CREATE TABLE IF NOT EXISTS `workflowserverprocesshistory` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `IdentityId` longtext NULL,
    `AllowedToEmployeeNames` longtext NULL,
    `TransitionTime` datetime(6) NULL,
    `Order` bigint NOT NULL AUTO_INCREMENT,
    `InitialState` longtext NULL,
    `DestinationState` longtext NULL,
    `Command` longtext NULL,
    UNIQUE INDEX `ix_workflowserverprocesshistory_order` (`Order`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
