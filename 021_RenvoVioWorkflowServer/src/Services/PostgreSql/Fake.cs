namespace RenvoVio.WorkflowServer.Services.PostgreSql;

/// <summary>
/// Used for priority loading of Npgsql DLLs
/// </summary>
internal class Fake;
