-- Run only when the index is missing (see the migration).
CREATE INDEX `ix_workflowServerprocesshistory_processid` ON `workflowserverprocesshistory` (`ProcessId`);
