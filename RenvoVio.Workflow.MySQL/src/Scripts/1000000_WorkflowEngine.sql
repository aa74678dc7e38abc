-- Engine tables of the MySQL provider, created in the connection's database. Table names are lower
-- case (as the server code names them), Guids are BINARY(16) in Guid.ToByteArray order, times are
-- DATETIME(6). Codes and names the engine tells apart by case (scheme codes, parameter, timer and
-- form names) are compared in utf8mb4_bin. Indexes are declared inside the tables so the script
-- can run again.

CREATE TABLE IF NOT EXISTS `workflowprocessinstance` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `StateName` longtext NULL,
    `ActivityName` longtext NULL,
    `SchemeId` binary(16) NULL,
    `PreviousState` longtext NULL,
    `PreviousStateForDirect` longtext NULL,
    `PreviousStateForReverse` longtext NULL,
    `PreviousActivity` longtext NULL,
    `PreviousActivityForDirect` longtext NULL,
    `PreviousActivityForReverse` longtext NULL,
    `ParentProcessId` binary(16) NULL,
    `RootProcessId` binary(16) NOT NULL,
    `StartingTransition` longtext NULL,
    `SubprocessName` longtext NULL,
    `CreationDate` datetime(6) NOT NULL,
    `LastTransitionDate` datetime(6) NULL,
    `CalendarName` longtext NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowprocessinstance_rootprocessid` (`RootProcessId`),
    INDEX `ix_workflowprocessinstance_parentprocessid` (`ParentProcessId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocessinstancestatus` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `Status` smallint NOT NULL,
    `Lock` binary(16) NOT NULL,
    `RuntimeId` varchar(450) NOT NULL,
    `SetTime` datetime(6) NOT NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowprocessinstancestatus_status_runtimeid` (`Status`, `RuntimeId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocessinstancepersistence` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `ParameterName` varchar(256) COLLATE utf8mb4_bin NOT NULL,
    `Value` longtext NOT NULL,
    `TenantId` varchar(1024) NULL,
    UNIQUE INDEX `ix_workflowprocessinstancepersistence_processid_name` (`ProcessId`, `ParameterName`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowscheme` (
    `Code` varchar(256) COLLATE utf8mb4_bin NOT NULL PRIMARY KEY,
    `Scheme` longtext NOT NULL,
    `CanBeInlined` boolean NOT NULL DEFAULT FALSE,
    `InlinedSchemes` longtext NULL,
    `Tags` longtext NULL,
    `TenantId` varchar(1024) NULL,
    -- The scheme JSON's id for the Workflow API's data operations; the engine keys by Code.
    `Id` binary(16) NOT NULL DEFAULT (UNHEX(REPLACE(UUID(), '-', '')))
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocessscheme` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `DefiningParameters` longtext NOT NULL,
    `DefiningParametersHash` varchar(24) NOT NULL,
    `SchemeCode` varchar(256) COLLATE utf8mb4_bin NOT NULL,
    `Scheme` longtext NOT NULL,
    `IsObsolete` boolean NOT NULL DEFAULT FALSE,
    `RootSchemeCode` varchar(256) COLLATE utf8mb4_bin NULL,
    `RootSchemeId` binary(16) NULL,
    `AllowedActivities` longtext NULL,
    `StartingTransition` longtext NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowprocessscheme_schemecode_hash` (`SchemeCode`, `DefiningParametersHash`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocesstransitionhistory` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `ExecutorIdentityId` varchar(256) NULL,
    `ActorIdentityId` varchar(256) NULL,
    `ExecutorName` varchar(256) NULL,
    `ActorName` varchar(256) NULL,
    `FromActivityName` longtext NOT NULL,
    `ToActivityName` longtext NOT NULL,
    `ToStateName` longtext NULL,
    `TransitionTime` datetime(6) NOT NULL,
    `TransitionClassifier` varchar(32) NULL,
    `IsFinalised` boolean NOT NULL DEFAULT FALSE,
    `FromStateName` longtext NULL,
    `TriggerName` longtext NULL,
    `StartTransitionTime` datetime(6) NULL,
    `TransitionDuration` bigint NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowprocesstransitionhistory_processid` (`ProcessId`),
    INDEX `ix_workflowprocesstransitionhistory_executoridentityid` (`ExecutorIdentityId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocesstimer` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `RootProcessId` binary(16) NOT NULL,
    `Name` varchar(256) COLLATE utf8mb4_bin NOT NULL,
    `NextExecutionDateTime` datetime(6) NOT NULL,
    `Ignore` boolean NOT NULL DEFAULT FALSE,
    `TenantId` varchar(1024) NULL,
    UNIQUE INDEX `ix_workflowprocesstimer_processid_name` (`ProcessId`, `Name`),
    INDEX `ix_workflowprocesstimer_nextexecutiondatetime` (`NextExecutionDateTime`),
    INDEX `ix_workflowprocesstimer_rootprocessid` (`RootProcessId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowruntime` (
    `RuntimeId` varchar(450) NOT NULL PRIMARY KEY,
    `Lock` binary(16) NOT NULL,
    `Status` smallint NOT NULL,
    `RestorerId` varchar(450) NULL,
    `NextTimerTime` datetime(6) NULL,
    `NextServiceTimerTime` datetime(6) NULL,
    `LastAliveSignal` datetime(6) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowglobalparameter` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `Type` varchar(512) COLLATE utf8mb4_bin NOT NULL,
    `Name` varchar(256) COLLATE utf8mb4_bin NOT NULL,
    `Value` longtext NOT NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowglobalparameter_type_name` (`Type`, `Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowinbox` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `IdentityId` varchar(256) NOT NULL,
    `AddingDate` datetime(6) NOT NULL,
    `AvailableCommands` longtext NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowinbox_processid` (`ProcessId`),
    INDEX `ix_workflowinbox_identityid` (`IdentityId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowapprovalhistory` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `IdentityId` varchar(256) NULL,
    `AllowedTo` longtext NULL,
    `TransitionTime` datetime(6) NULL,
    `Sort` bigint NULL,
    `InitialState` longtext NOT NULL,
    `DestinationState` longtext NOT NULL,
    `TriggerName` longtext NULL,
    `Commentary` longtext NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowapprovalhistory_processid` (`ProcessId`),
    INDEX `ix_workflowapprovalhistory_identityid` (`IdentityId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowprocessassignment` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `ProcessId` binary(16) NOT NULL,
    `AssignmentCode` varchar(2048) NOT NULL,
    `Name` longtext NOT NULL,
    `Description` longtext NULL,
    `StatusState` longtext NULL,
    `Executor` varchar(256) NOT NULL,
    `Observers` longtext NULL,
    `Tags` longtext NULL,
    `IsActive` boolean NOT NULL DEFAULT TRUE,
    `IsDeleted` boolean NOT NULL DEFAULT FALSE,
    `DeadlineToStart` datetime(6) NULL,
    `DeadlineToComplete` datetime(6) NULL,
    `DateCreation` datetime(6) NOT NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowprocessassignment_processid` (`ProcessId`),
    INDEX `ix_workflowprocessassignment_executor` (`Executor`),
    INDEX `ix_workflowprocessassignment_assignmentcode` (`AssignmentCode`(255))
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `workflowform` (
    `Id` binary(16) NOT NULL PRIMARY KEY,
    `Name` varchar(512) COLLATE utf8mb4_bin NOT NULL,
    `Version` int NOT NULL,
    `CreationDate` datetime(6) NOT NULL,
    `UpdatedDate` datetime(6) NOT NULL,
    `Definition` longtext NOT NULL,
    `Lock` int NOT NULL,
    `TenantId` varchar(1024) NULL,
    INDEX `ix_workflowform_name_version` (`Name`, `Version`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
