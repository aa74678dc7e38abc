/*
 * Known proxy networks and addresses, plus which ASP.NET Core forwarded headers to process
 * (default ForwardedHeaders.All); Enabled has no setter and is always true.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.HttpOverrides;

namespace RenvoVio.WorkflowServer
{
    public class ProxySettings
    {
        public List<string> KnownNetworks { get; set; } = new List<string>();

        public List<string> KnownProxies { get; set; } = new List<string>();

        public List<ForwardedHeaders> Headers { get; set; } = new List<ForwardedHeaders>()
        {
            ForwardedHeaders.All
        };

        public bool Enabled { get; } = true;
    }
}
