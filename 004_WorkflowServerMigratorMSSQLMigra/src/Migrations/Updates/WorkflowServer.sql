-- Server tables, the server's scheme settings and the report procedures of the workflow server on
-- SQL Server, created in the schema $(schema) (the provider's SchemaName, put in by the migration),
-- beside the engine tables. Run after the engine migrations. Each object is created only when
-- missing, the procedures are created or altered, so the script can run again.

IF OBJECT_ID(N'[$(schema)].[WorkflowServerStats]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerStats] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerStats] PRIMARY KEY,
        [Type] nvarchar(max) NOT NULL,
        [DateFrom] datetime NOT NULL,
        [DateTo] datetime NOT NULL,
        [Duration] int NOT NULL,
        [IsSuccess] bit NOT NULL,
        [ProcessId] uniqueidentifier NULL
    );
    CREATE INDEX [IX_WorkflowServerStats_ProcessId] ON [$(schema)].[WorkflowServerStats] ([ProcessId]);
    CREATE INDEX [IX_WorkflowServerStats_DateFrom] ON [$(schema)].[WorkflowServerStats] ([DateFrom]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowServerProcessHistory]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerProcessHistory] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerProcessHistory] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [IdentityId] nvarchar(max) NULL,
        [AllowedToEmployeeNames] nvarchar(max) NULL,
        [TransitionTime] datetime NULL,
        [Order] bigint IDENTITY(1, 1) NOT NULL,
        [InitialState] nvarchar(max) NULL,
        [DestinationState] nvarchar(max) NULL,
        [Command] nvarchar(max) NULL
    );
    CREATE INDEX [IX_WorkflowServerProcessHistory_ProcessId] ON [$(schema)].[WorkflowServerProcessHistory] ([ProcessId]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowServerLogs]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerLogs] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerLogs] PRIMARY KEY,
        [Timestamp] datetime NOT NULL,
        [Exception] nvarchar(max) NULL,
        [Message] nvarchar(max) NULL,
        [MessageTemplate] nvarchar(max) NULL,
        [PropertiesJson] nvarchar(max) NULL,
        [Level] tinyint NOT NULL,
        [RuntimeId] nvarchar(450) NULL
    );
    CREATE INDEX [IX_WorkflowServerLogs_Timestamp] ON [$(schema)].[WorkflowServerLogs] ([Timestamp]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowServerProcessLogs]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerProcessLogs] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerProcessLogs] PRIMARY KEY,
        [ProcessId] uniqueidentifier NOT NULL,
        [CreatedOn] datetime NOT NULL,
        [Timestamp] datetime NOT NULL,
        [SchemeCode] nvarchar(max) NULL,
        [Message] nvarchar(max) NULL,
        [Properties] nvarchar(max) NULL,
        [Exception] nvarchar(max) NULL,
        [TenantId] nvarchar(max) NULL
    );
    CREATE INDEX [IX_WorkflowServerProcessLogs_ProcessId_CreatedOn] ON [$(schema)].[WorkflowServerProcessLogs] ([ProcessId], [CreatedOn]);
    CREATE INDEX [IX_WorkflowServerProcessLogs_CreatedOn] ON [$(schema)].[WorkflowServerProcessLogs] ([CreatedOn]);
END
GO

IF OBJECT_ID(N'[$(schema)].[WorkflowServerUser]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerUser] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerUser] PRIMARY KEY,
        [Name] nvarchar(256) NULL,
        [Email] nvarchar(256) NULL,
        [Phone] nvarchar(256) NULL,
        [ExternalId] nvarchar(1024) NULL,
        [Lock] uniqueidentifier NOT NULL,
        [TenantId] nvarchar(1024) NULL,
        [Roles] nvarchar(max) NULL,
        [Extensions] nvarchar(max) NULL,
        [IsLocked] bit NOT NULL CONSTRAINT [DF_WorkflowServerUser_IsLocked] DEFAULT 0
    );
END
GO

-- A user's credentials go with the user: deleting a user deletes only its WorkflowServerUser row.
IF OBJECT_ID(N'[$(schema)].[WorkflowServerUserCredential]', N'U') IS NULL
BEGIN
    CREATE TABLE [$(schema)].[WorkflowServerUserCredential] (
        [Id] uniqueidentifier NOT NULL CONSTRAINT [PK_WorkflowServerUserCredential] PRIMARY KEY,
        [UserId] uniqueidentifier NOT NULL CONSTRAINT [FK_WorkflowServerUserCredential_WorkflowServerUser]
            REFERENCES [$(schema)].[WorkflowServerUser] ([Id]) ON DELETE CASCADE,
        [Login] nvarchar(256) NULL,
        [AuthType] tinyint NOT NULL,
        [PasswordSalt] nvarchar(128) NULL,
        [PasswordHash] nvarchar(128) NULL,
        [ExternalProviderName] nvarchar(256) NULL,
        [TenantId] nvarchar(1024) NULL
    );
    CREATE INDEX [IX_WorkflowServerUserCredential_UserId] ON [$(schema)].[WorkflowServerUserCredential] ([UserId]);
    CREATE INDEX [IX_WorkflowServerUserCredential_Login] ON [$(schema)].[WorkflowServerUserCredential] ([Login]);
END
GO

-- The server's settings of a scheme; the defaults fill the rows the engine inserts without them.
IF COL_LENGTH(N'[$(schema)].[WorkflowScheme]', N'DeleteFinalized') IS NULL
    ALTER TABLE [$(schema)].[WorkflowScheme] ADD [DeleteFinalized] bit NOT NULL CONSTRAINT [DF_WorkflowScheme_DeleteFinalized] DEFAULT 0;
IF COL_LENGTH(N'[$(schema)].[WorkflowScheme]', N'DontFillIndox') IS NULL
    ALTER TABLE [$(schema)].[WorkflowScheme] ADD [DontFillIndox] bit NOT NULL CONSTRAINT [DF_WorkflowScheme_DontFillIndox] DEFAULT 0;
IF COL_LENGTH(N'[$(schema)].[WorkflowScheme]', N'DontPreExecute') IS NULL
    ALTER TABLE [$(schema)].[WorkflowScheme] ADD [DontPreExecute] bit NOT NULL CONSTRAINT [DF_WorkflowScheme_DontPreExecute] DEFAULT 0;
IF COL_LENGTH(N'[$(schema)].[WorkflowScheme]', N'AutoStart') IS NULL
    ALTER TABLE [$(schema)].[WorkflowScheme] ADD [AutoStart] bit NOT NULL CONSTRAINT [DF_WorkflowScheme_AutoStart] DEFAULT 0;
IF COL_LENGTH(N'[$(schema)].[WorkflowScheme]', N'DefaultForm') IS NULL
    ALTER TABLE [$(schema)].[WorkflowScheme] ADD [DefaultForm] nvarchar(max) NULL;
GO

-- Reports. A process counts under the root scheme of its process scheme, or under its own scheme
-- when it has no root. Periods are made as the MongoDB report service makes them: from @from, one
-- step after another while the start is not after @to; @period 0 is a month, 1 a day, 2 an hour,
-- 3 a minute, 4 a second.

CREATE OR ALTER PROCEDURE [$(schema)].[WorkflowReportBySchemes]
AS
BEGIN
    SET NOCOUNT ON;

    SELECT s.[Code] AS [Code],
        (SELECT COUNT(*)
            FROM [$(schema)].[WorkflowProcessInstance] i
            INNER JOIN [$(schema)].[WorkflowProcessScheme] ps ON ps.[Id] = i.[SchemeId]
            WHERE COALESCE(ps.[RootSchemeCode], ps.[SchemeCode]) = s.[Code]) AS [ProcessCount],
        (SELECT COUNT(*)
            FROM [$(schema)].[WorkflowProcessTransitionHistory] h
            INNER JOIN [$(schema)].[WorkflowProcessInstance] i ON i.[Id] = h.[ProcessId]
            INNER JOIN [$(schema)].[WorkflowProcessScheme] ps ON ps.[Id] = i.[SchemeId]
            WHERE COALESCE(ps.[RootSchemeCode], ps.[SchemeCode]) = s.[Code]) AS [TransitionCount]
    FROM [$(schema)].[WorkflowScheme] s
    ORDER BY s.[Code];
END
GO

-- Transitions per period and scheme; pairs without a transition are left out.
CREATE OR ALTER PROCEDURE [$(schema)].[WorkflowReportByTransitions]
    @from datetime,
    @to datetime,
    @period int
AS
BEGIN
    SET NOCOUNT ON;

    IF @period NOT IN (0, 1, 2, 3, 4)
        THROW 50000, N'Invalid period', 1;

    WITH [Periods] ([DateFrom], [DateTo]) AS (
        SELECT @from, CASE @period WHEN 0 THEN DATEADD(month, 1, @from) WHEN 1 THEN DATEADD(day, 1, @from)
            WHEN 2 THEN DATEADD(hour, 1, @from) WHEN 3 THEN DATEADD(minute, 1, @from) ELSE DATEADD(second, 1, @from) END
        WHERE @from <= @to
        UNION ALL
        SELECT [DateTo], CASE @period WHEN 0 THEN DATEADD(month, 1, [DateTo]) WHEN 1 THEN DATEADD(day, 1, [DateTo])
            WHEN 2 THEN DATEADD(hour, 1, [DateTo]) WHEN 3 THEN DATEADD(minute, 1, [DateTo]) ELSE DATEADD(second, 1, [DateTo]) END
        FROM [Periods]
        WHERE [DateTo] <= @to
    )
    SELECT p.[DateFrom] AS [Date], s.[Code] AS [SchemeCode], COUNT(*) AS [Count]
    FROM [Periods] p
    INNER JOIN [$(schema)].[WorkflowProcessTransitionHistory] h
        ON h.[TransitionTime] >= p.[DateFrom] AND h.[TransitionTime] < p.[DateTo]
    INNER JOIN [$(schema)].[WorkflowProcessInstance] i ON i.[Id] = h.[ProcessId]
    INNER JOIN [$(schema)].[WorkflowProcessScheme] ps ON ps.[Id] = i.[SchemeId]
    INNER JOIN [$(schema)].[WorkflowScheme] s ON s.[Code] = COALESCE(ps.[RootSchemeCode], ps.[SchemeCode])
    GROUP BY p.[DateFrom], s.[Code]
    ORDER BY p.[DateFrom], s.[Code]
    OPTION (MAXRECURSION 0);
END
GO

-- Server operation statistics per period, scheme, operation type and outcome. Statistics of no
-- process, or of a process since deleted, have no scheme code.
CREATE OR ALTER PROCEDURE [$(schema)].[WorkflowReportByStats]
    @from datetime,
    @to datetime,
    @period int
AS
BEGIN
    SET NOCOUNT ON;

    IF @period NOT IN (0, 1, 2, 3, 4)
        THROW 50000, N'Invalid period', 1;

    WITH [Periods] ([DateFrom], [DateTo]) AS (
        SELECT @from, CASE @period WHEN 0 THEN DATEADD(month, 1, @from) WHEN 1 THEN DATEADD(day, 1, @from)
            WHEN 2 THEN DATEADD(hour, 1, @from) WHEN 3 THEN DATEADD(minute, 1, @from) ELSE DATEADD(second, 1, @from) END
        WHERE @from <= @to
        UNION ALL
        SELECT [DateTo], CASE @period WHEN 0 THEN DATEADD(month, 1, [DateTo]) WHEN 1 THEN DATEADD(day, 1, [DateTo])
            WHEN 2 THEN DATEADD(hour, 1, [DateTo]) WHEN 3 THEN DATEADD(minute, 1, [DateTo]) ELSE DATEADD(second, 1, [DateTo]) END
        FROM [Periods]
        WHERE [DateTo] <= @to
    )
    SELECT p.[DateFrom] AS [Date],
        COALESCE(ps.[RootSchemeCode], ps.[SchemeCode]) AS [SchemeCode],
        st.[Type] AS [Type],
        st.[IsSuccess] AS [IsSuccess],
        COUNT(*) AS [Count],
        AVG(st.[Duration]) AS [DurationAVG],
        MIN(st.[Duration]) AS [DurationMIN],
        MAX(st.[Duration]) AS [DurationMAX]
    FROM [Periods] p
    INNER JOIN [$(schema)].[WorkflowServerStats] st ON st.[DateFrom] >= p.[DateFrom] AND st.[DateFrom] < p.[DateTo]
    LEFT JOIN [$(schema)].[WorkflowProcessInstance] i ON i.[Id] = st.[ProcessId]
    LEFT JOIN [$(schema)].[WorkflowProcessScheme] ps ON ps.[Id] = i.[SchemeId]
    GROUP BY p.[DateFrom], COALESCE(ps.[RootSchemeCode], ps.[SchemeCode]), st.[Type], st.[IsSuccess]
    ORDER BY p.[DateFrom], COALESCE(ps.[RootSchemeCode], ps.[SchemeCode]), st.[Type], st.[IsSuccess]
    OPTION (MAXRECURSION 0);
END
GO
