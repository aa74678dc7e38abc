-- The server's own log. Level is TINYINT UNSIGNED, read back as the byte of LogLevels.

CREATE TABLE IF NOT EXISTS `workflowserverlogs` (
    `Id` binary(16) NOT NULL,
    `Timestamp` datetime(6) NOT NULL,
    `Exception` longtext NULL,
    `Message` longtext NULL,
    `MessageTemplate` longtext NULL,
    `PropertiesJson` longtext NULL,
    `Level` tinyint unsigned NOT NULL,
    `RuntimeId` varchar(450) NULL,
    PRIMARY KEY (`Id`, `Timestamp`),
    INDEX `ix_workflowserverlogs_timestamp` (`Timestamp`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
