-- Engine tables of the SQL Server provider, created in the schema $(schema) (the provider's
-- SchemaName, put in by the migration). Each table is created with its indexes only when missing.

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessInstance]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessInstance] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessInstance] PRIMARY KEY,
        [StateName] nvarchar(max) NULL,
        [ActivityName] nvarchar(max) NULL,
        [SchemeId] uniqueidentifier NULL,
        [PreviousState] nvarchar(max) NULL,
        [PreviousStateForDirect] nvarchar(max) NULL,
        [PreviousStateForReverse] nvarchar(max) NULL,
        [PreviousActivity] nvarchar(max) NULL,
        [PreviousActivityForDirect] nvarchar(max) NULL,
        [PreviousActivityForReverse] nvarchar(max) NULL,
        [ParentProcessId] uniqueidentifier NULL,
        [RootProcessId] uniqueidentifier NOT NULL,
        [StartingTransition] nvarchar(max) NULL,
        [SubprocessName] nvarchar(max) NULL,
        [CreationDate] datetime2 NOT NULL,
        [LastTransitionDate] datetime2 NULL,
        [CalendarName] nvarchar(max) NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowProcessInstance_RootProcessId] ON [$(schema)].[WorkflowProcessInstance] ([RootProcessId]);
    CREATE INDEX [IX_WorkflowProcessInstance_ParentProcessId] ON [$(schema)].[WorkflowProcessInstance] ([ParentProcessId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessInstanceStatus]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessInstanceStatus] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessInstanceStatus] PRIMARY KEY,
        [Status] tinyint NOT NULL,
        [Lock] uniqueidentifier NOT NULL,
        [RuntimeId] nvarchar(450) NOT NULL,
        [SetTime] datetime2 NOT NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowProcessInstanceStatus_Status_RuntimeId] ON [$(schema)].[WorkflowProcessInstanceStatus] ([Status], [RuntimeId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessInstancePersistence]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessInstancePersistence] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessInstancePersistence] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [ParameterName] nvarchar(450) NOT NULL,
        [Value] nvarchar(max) NOT NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE UNIQUE INDEX [IX_WorkflowProcessInstancePersistence_ProcessId_ParameterName] ON [$(schema)].[WorkflowProcessInstancePersistence] ([ProcessId], [ParameterName]);
END
GO

-- Id is the key of the Workflow API (020), Code the key of the engine and the server.
IF OBJECT_ID(N'[$(schema)].[WorkflowScheme]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowScheme] (
        [Code] nvarchar(256) NOT NULL CONSTRAINT [PK_WorkflowScheme] PRIMARY KEY,
        [Id] uniqueidentifier NOT NULL CONSTRAINT [DF_WorkflowScheme_Id] DEFAULT NEWID(),
        [Scheme] nvarchar(max) NOT NULL,
        [CanBeInlined] bit NOT NULL CONSTRAINT [DF_WorkflowScheme_CanBeInlined] DEFAULT 0,
        [InlinedSchemes] nvarchar(max) NULL,
        [Tags] nvarchar(max) NULL,
        [TenantId] nvarchar(1024) NULL
    );
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessScheme]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessScheme] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessScheme] PRIMARY KEY,
        [DefiningParameters] nvarchar(max) NOT NULL,
        [DefiningParametersHash] nvarchar(24) NOT NULL,
        [SchemeCode] nvarchar(256) NOT NULL,
        [Scheme] nvarchar(max) NOT NULL,
        [IsObsolete] bit NOT NULL CONSTRAINT [DF_WorkflowProcessScheme_IsObsolete] DEFAULT 0,
        [RootSchemeCode] nvarchar(256) NULL,
        [RootSchemeId] uniqueidentifier NULL,
        [AllowedActivities] nvarchar(max) NULL,
        [StartingTransition] nvarchar(max) NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowProcessScheme_SchemeCode_DefiningParametersHash] ON [$(schema)].[WorkflowProcessScheme] ([SchemeCode], [DefiningParametersHash]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessTransitionHistory]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessTransitionHistory] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessTransitionHistory] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [ExecutorIdentityId] nvarchar(256) NULL,
        [ActorIdentityId] nvarchar(256) NULL,
        [ExecutorName] nvarchar(256) NULL,
        [ActorName] nvarchar(256) NULL,
        [FromActivityName] nvarchar(max) NOT NULL,
        [ToActivityName] nvarchar(max) NOT NULL,
        [ToStateName] nvarchar(max) NULL,
        [TransitionTime] datetime2 NOT NULL,
        [TransitionClassifier] nvarchar(32) NULL,
        [IsFinalised] bit NOT NULL CONSTRAINT [DF_WorkflowProcessTransitionHistory_IsFinalised] DEFAULT 0,
        [FromStateName] nvarchar(max) NULL,
        [TriggerName] nvarchar(max) NULL,
        [StartTransitionTime] datetime2 NULL,
        [TransitionDuration] bigint NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowProcessTransitionHistory_ProcessId] ON [$(schema)].[WorkflowProcessTransitionHistory] ([ProcessId]);
    CREATE INDEX [IX_WorkflowProcessTransitionHistory_ExecutorIdentityId] ON [$(schema)].[WorkflowProcessTransitionHistory] ([ExecutorIdentityId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessTimer]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessTimer] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessTimer] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [RootProcessId] uniqueidentifier NOT NULL,
        [Name] nvarchar(450) NOT NULL,
        [NextExecutionDateTime] datetime2 NOT NULL,
        [Ignore] bit NOT NULL CONSTRAINT [DF_WorkflowProcessTimer_Ignore] DEFAULT 0,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE UNIQUE INDEX [IX_WorkflowProcessTimer_ProcessId_Name] ON [$(schema)].[WorkflowProcessTimer] ([ProcessId], [Name]);
    CREATE INDEX [IX_WorkflowProcessTimer_NextExecutionDateTime] ON [$(schema)].[WorkflowProcessTimer] ([NextExecutionDateTime]);
    CREATE INDEX [IX_WorkflowProcessTimer_RootProcessId] ON [$(schema)].[WorkflowProcessTimer] ([RootProcessId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowRuntime]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowRuntime] (
        [RuntimeId] nvarchar(450) NOT NULL CONSTRAINT [PK_WorkflowRuntime] PRIMARY KEY,
        [Lock] uniqueidentifier NOT NULL,
        [Status] tinyint NOT NULL,
        [RestorerId] nvarchar(450) NULL,
        [NextTimerTime] datetime2 NULL,
        [NextServiceTimerTime] datetime2 NULL,
        [LastAliveSignal] datetime2 NULL
    );
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowGlobalParameter]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowGlobalParameter] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowGlobalParameter] PRIMARY KEY,
        [Type] nvarchar(512) NOT NULL,
        [Name] nvarchar(256) NOT NULL,
        [Value] nvarchar(max) NOT NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowGlobalParameter_Type_Name] ON [$(schema)].[WorkflowGlobalParameter] ([Type], [Name]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowInbox]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowInbox] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowInbox] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [IdentityId] nvarchar(256) NOT NULL,
        [AddingDate] datetime2 NOT NULL,
        [AvailableCommands] nvarchar(max) NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowInbox_ProcessId] ON [$(schema)].[WorkflowInbox] ([ProcessId]);
    CREATE INDEX [IX_WorkflowInbox_IdentityId] ON [$(schema)].[WorkflowInbox] ([IdentityId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowApprovalHistory]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowApprovalHistory] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowApprovalHistory] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [IdentityId] nvarchar(256) NULL,
        [AllowedTo] nvarchar(max) NULL,
        [TransitionTime] datetime2 NULL,
        [Sort] bigint NULL,
        [InitialState] nvarchar(max) NOT NULL,
        [DestinationState] nvarchar(max) NOT NULL,
        [TriggerName] nvarchar(max) NULL,
        [Commentary] nvarchar(max) NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowApprovalHistory_ProcessId] ON [$(schema)].[WorkflowApprovalHistory] ([ProcessId]);
    CREATE INDEX [IX_WorkflowApprovalHistory_IdentityId] ON [$(schema)].[WorkflowApprovalHistory] ([IdentityId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowProcessAssignment]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowProcessAssignment] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowProcessAssignment] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [AssignmentCode] nvarchar(450) NOT NULL,
        [Name] nvarchar(max) NOT NULL,
        [Description] nvarchar(max) NULL,
        [StatusState] nvarchar(max) NULL,
        [Executor] nvarchar(256) NOT NULL,
        [Observers] nvarchar(max) NULL,
        [Tags] nvarchar(max) NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_WorkflowProcessAssignment_IsActive] DEFAULT 1,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_WorkflowProcessAssignment_IsDeleted] DEFAULT 0,
        [DeadlineToStart] datetime2 NULL,
        [DeadlineToComplete] datetime2 NULL,
        [DateCreation] datetime2 NOT NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowProcessAssignment_ProcessId] ON [$(schema)].[WorkflowProcessAssignment] ([ProcessId]);
    CREATE INDEX [IX_WorkflowProcessAssignment_Executor] ON [$(schema)].[WorkflowProcessAssignment] ([Executor]);
    CREATE INDEX [IX_WorkflowProcessAssignment_AssignmentCode] ON [$(schema)].[WorkflowProcessAssignment] ([AssignmentCode]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowForm]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowForm] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowForm] PRIMARY KEY,
        [Name] nvarchar(512) NOT NULL,
        [Version] int NOT NULL,
        [CreationDate] datetime2 NOT NULL,
        [UpdatedDate] datetime2 NOT NULL,
        [Definition] nvarchar(max) NOT NULL,
        [Lock] int NOT NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowForm_Name_Version] ON [$(schema)].[WorkflowForm] ([Name], [Version]);
END
GO
