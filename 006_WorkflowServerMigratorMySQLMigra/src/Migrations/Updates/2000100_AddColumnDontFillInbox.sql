-- A setting of the server on a scheme; run only when the column is missing (see the migration).
ALTER TABLE `workflowscheme` ADD COLUMN `DontFillIndox` boolean NOT NULL DEFAULT FALSE;
