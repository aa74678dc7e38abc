-- Id of a designer scheme as the Workflow API's data operations write it; empty for the schemes the
-- engine saves, which it keys by Code.
ALTER TABLE "WorkflowScheme" ADD COLUMN IF NOT EXISTS "Id" uuid NULL;
