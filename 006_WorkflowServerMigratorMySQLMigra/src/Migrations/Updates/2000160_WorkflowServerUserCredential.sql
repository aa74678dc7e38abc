-- Logins of the users. A user's credentials go with the user: deleting a user deletes only its
-- workflowserveruser row. AuthType is TINYINT UNSIGNED, read back as the byte of AuthTypes.

CREATE TABLE IF NOT EXISTS `workflowserverusercredential` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `UserId` binary(16) NOT NULL,
    `Login` varchar(256) NULL,
    `AuthType` tinyint unsigned NOT NULL,
    `PasswordSalt` varchar(128) NULL,
    `PasswordHash` varchar(128) NULL,
    `ExternalProviderName` varchar(256) NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowserverusercredential_login` (`Login`),
    CONSTRAINT `fk_workflowserverusercredential_userid` FOREIGN KEY (`UserId`)
        REFERENCES `workflowserveruser` (`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
