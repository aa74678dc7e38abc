-- The form a scheme opens with, by name; compared in utf8mb4_bin as the engine's form names are. Run
-- only when the column is missing (see the migration).
ALTER TABLE `workflowscheme` ADD COLUMN `DefaultForm` varchar(1024) COLLATE utf8mb4_bin NULL;
