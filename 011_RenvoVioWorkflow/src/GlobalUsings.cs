global using RenvoVio.Workflow.Core;
global using RenvoVio.Workflow.Core.Helpers.Serializers;
