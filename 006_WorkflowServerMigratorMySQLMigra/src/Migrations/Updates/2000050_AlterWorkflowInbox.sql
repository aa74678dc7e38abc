-- The server reads the date an inbox entry was added and the commands it offers. Inbox tables of
-- older engines lack both columns; they are added when missing, through a procedure of this script
-- only, since MySQL has no ADD COLUMN IF NOT EXISTS.

DROP PROCEDURE IF EXISTS `WorkflowServerAlterWorkflowInbox`;

CREATE PROCEDURE `WorkflowServerAlterWorkflowInbox`()
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.COLUMNS
                   WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'workflowinbox' AND COLUMN_NAME = 'AddingDate') THEN
        ALTER TABLE `workflowinbox` ADD COLUMN `AddingDate` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.COLUMNS
                   WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'workflowinbox' AND COLUMN_NAME = 'AvailableCommands') THEN
        ALTER TABLE `workflowinbox` ADD COLUMN `AvailableCommands` longtext NULL;
    END IF;
END;

CALL `WorkflowServerAlterWorkflowInbox`();

DROP PROCEDURE `WorkflowServerAlterWorkflowInbox`;
