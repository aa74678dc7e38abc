/*
 * Lists the origins the server's CORS settings allow.
 */
namespace RenvoVio.WorkflowServer.Model;

using System.Collections.Generic;

public class CorsSettings
{
    public List<string> AllowedOrigins { get; set; }
}
