-- Users of the server's own user store.

CREATE TABLE IF NOT EXISTS `workflowserveruser` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `Name` varchar(256) NULL,
    `Email` varchar(256) NULL,
    `Phone` varchar(256) NULL,
    `ExternalId` varchar(1024) NULL,
    `Lock` binary(16) NOT NULL,
    `TenantId` varchar(1024) NULL,
    `Roles` longtext NULL,
    `Extensions` longtext NULL,
    `IsLocked` boolean NOT NULL DEFAULT FALSE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
