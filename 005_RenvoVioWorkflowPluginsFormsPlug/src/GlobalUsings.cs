global using OneOf;
global using RenvoVio.Workflow.Core;
global using RenvoVio.Workflow.Core.Helpers.Serializers;
