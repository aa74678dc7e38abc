-- Id of a designer scheme as the Workflow API's data operations write it (BINARY(16) in
-- Guid.ToByteArray order, as every Guid here); empty for the schemes the engine saves, which it keys by Code.
ALTER TABLE `workflowscheme` ADD COLUMN IF NOT EXISTS `Id` binary(16) NULL;
