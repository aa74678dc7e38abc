-- Run only when the index is missing (see the migration).
CREATE INDEX `ix_workflowserverstats_processid` ON `workflowserverstats` (`ProcessId`);
