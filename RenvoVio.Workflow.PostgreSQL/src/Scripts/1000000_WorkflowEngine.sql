-- Engine tables of the PostgreSQL provider. Run with the search path set to the provider's schema,
-- so the unqualified names below are created there. Names are quoted to keep their case.

CREATE TABLE IF NOT EXISTS "WorkflowProcessInstance" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "StateName" text NULL,
    "ActivityName" text NULL,
    "SchemeId" uuid NULL,
    "PreviousState" text NULL,
    "PreviousStateForDirect" text NULL,
    "PreviousStateForReverse" text NULL,
    "PreviousActivity" text NULL,
    "PreviousActivityForDirect" text NULL,
    "PreviousActivityForReverse" text NULL,
    "ParentProcessId" uuid NULL,
    "RootProcessId" uuid NOT NULL,
    "StartingTransition" text NULL,
    "SubprocessName" text NULL,
    "CreationDate" timestamp NOT NULL,
    "LastTransitionDate" timestamp NULL,
    "CalendarName" text NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessInstance_RootProcessId" ON "WorkflowProcessInstance" ("RootProcessId");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessInstance_ParentProcessId" ON "WorkflowProcessInstance" ("ParentProcessId");

CREATE TABLE IF NOT EXISTS "WorkflowProcessInstanceStatus" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "Status" smallint NOT NULL,
    "Lock" uuid NOT NULL,
    "RuntimeId" varchar(450) NOT NULL,
    "SetTime" timestamp NOT NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessInstanceStatus_Status_RuntimeId" ON "WorkflowProcessInstanceStatus" ("Status", "RuntimeId");

CREATE TABLE IF NOT EXISTS "WorkflowProcessInstancePersistence" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "ParameterName" text NOT NULL,
    "Value" text NOT NULL,
    "TenantId" varchar(1024) NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_WorkflowProcessInstancePersistence_ProcessId_ParameterName" ON "WorkflowProcessInstancePersistence" ("ProcessId", "ParameterName");

CREATE TABLE IF NOT EXISTS "WorkflowScheme" (
    "Code" varchar(256) NOT NULL PRIMARY KEY,
    "Scheme" text NOT NULL,
    "CanBeInlined" boolean NOT NULL DEFAULT false,
    "InlinedSchemes" text NULL,
    "Tags" text NULL,
    "TenantId" varchar(1024) NULL,
    -- The scheme JSON's id for the Workflow API's data operations; the engine keys by Code.
    "Id" uuid NOT NULL DEFAULT gen_random_uuid()
);

CREATE TABLE IF NOT EXISTS "WorkflowProcessScheme" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "DefiningParameters" text NOT NULL,
    "DefiningParametersHash" varchar(24) NOT NULL,
    "SchemeCode" varchar(256) NOT NULL,
    "Scheme" text NOT NULL,
    "IsObsolete" boolean NOT NULL DEFAULT false,
    "RootSchemeCode" varchar(256) NULL,
    "RootSchemeId" uuid NULL,
    "AllowedActivities" text NULL,
    "StartingTransition" text NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessScheme_SchemeCode_DefiningParametersHash" ON "WorkflowProcessScheme" ("SchemeCode", "DefiningParametersHash");

CREATE TABLE IF NOT EXISTS "WorkflowProcessTransitionHistory" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "ExecutorIdentityId" varchar(256) NULL,
    "ActorIdentityId" varchar(256) NULL,
    "ExecutorName" varchar(256) NULL,
    "ActorName" varchar(256) NULL,
    "FromActivityName" text NOT NULL,
    "ToActivityName" text NOT NULL,
    "ToStateName" text NULL,
    "TransitionTime" timestamp NOT NULL,
    "TransitionClassifier" varchar(32) NULL,
    "IsFinalised" boolean NOT NULL DEFAULT false,
    "FromStateName" text NULL,
    "TriggerName" text NULL,
    "StartTransitionTime" timestamp NULL,
    "TransitionDuration" bigint NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessTransitionHistory_ProcessId" ON "WorkflowProcessTransitionHistory" ("ProcessId");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessTransitionHistory_ExecutorIdentityId" ON "WorkflowProcessTransitionHistory" ("ExecutorIdentityId");

CREATE TABLE IF NOT EXISTS "WorkflowProcessTimer" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "RootProcessId" uuid NOT NULL,
    "Name" text NOT NULL,
    "NextExecutionDateTime" timestamp NOT NULL,
    "Ignore" boolean NOT NULL DEFAULT false,
    "TenantId" varchar(1024) NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_WorkflowProcessTimer_ProcessId_Name" ON "WorkflowProcessTimer" ("ProcessId", "Name");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessTimer_NextExecutionDateTime" ON "WorkflowProcessTimer" ("NextExecutionDateTime");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessTimer_RootProcessId" ON "WorkflowProcessTimer" ("RootProcessId");

CREATE TABLE IF NOT EXISTS "WorkflowRuntime" (
    "RuntimeId" varchar(450) NOT NULL PRIMARY KEY,
    "Lock" uuid NOT NULL,
    "Status" smallint NOT NULL,
    "RestorerId" varchar(450) NULL,
    "NextTimerTime" timestamp NULL,
    "NextServiceTimerTime" timestamp NULL,
    "LastAliveSignal" timestamp NULL
);

CREATE TABLE IF NOT EXISTS "WorkflowGlobalParameter" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "Type" varchar(512) NOT NULL,
    "Name" varchar(256) NOT NULL,
    "Value" text NOT NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowGlobalParameter_Type_Name" ON "WorkflowGlobalParameter" ("Type", "Name");

CREATE TABLE IF NOT EXISTS "WorkflowInbox" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "IdentityId" varchar(256) NOT NULL,
    "AddingDate" timestamp NOT NULL,
    "AvailableCommands" text NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowInbox_ProcessId" ON "WorkflowInbox" ("ProcessId");
CREATE INDEX IF NOT EXISTS "IX_WorkflowInbox_IdentityId" ON "WorkflowInbox" ("IdentityId");

CREATE TABLE IF NOT EXISTS "WorkflowApprovalHistory" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "IdentityId" varchar(256) NULL,
    "AllowedTo" text NULL,
    "TransitionTime" timestamp NULL,
    "Sort" bigint NULL,
    "InitialState" text NOT NULL,
    "DestinationState" text NOT NULL,
    "TriggerName" text NULL,
    "Commentary" text NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowApprovalHistory_ProcessId" ON "WorkflowApprovalHistory" ("ProcessId");
CREATE INDEX IF NOT EXISTS "IX_WorkflowApprovalHistory_IdentityId" ON "WorkflowApprovalHistory" ("IdentityId");

CREATE TABLE IF NOT EXISTS "WorkflowProcessAssignment" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "ProcessId" uuid NOT NULL,
    "AssignmentCode" varchar(2048) NOT NULL,
    "Name" text NOT NULL,
    "Description" text NULL,
    "StatusState" text NULL,
    "Executor" varchar(256) NOT NULL,
    "Observers" text NULL,
    "Tags" text NULL,
    "IsActive" boolean NOT NULL DEFAULT true,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "DeadlineToStart" timestamp NULL,
    "DeadlineToComplete" timestamp NULL,
    "DateCreation" timestamp NOT NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessAssignment_ProcessId" ON "WorkflowProcessAssignment" ("ProcessId");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessAssignment_Executor" ON "WorkflowProcessAssignment" ("Executor");
CREATE INDEX IF NOT EXISTS "IX_WorkflowProcessAssignment_AssignmentCode" ON "WorkflowProcessAssignment" ("AssignmentCode");

CREATE TABLE IF NOT EXISTS "WorkflowForm" (
    "Id" uuid NOT NULL PRIMARY KEY,
    "Name" varchar(512) NOT NULL,
    "Version" integer NOT NULL,
    "CreationDate" timestamp NOT NULL,
    "UpdatedDate" timestamp NOT NULL,
    "Definition" text NOT NULL,
    "Lock" integer NOT NULL,
    "TenantId" varchar(1024) NULL
);
CREATE INDEX IF NOT EXISTS "IX_WorkflowForm_Name_Version" ON "WorkflowForm" ("Name", "Version");
