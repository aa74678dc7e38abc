// A stand-in for WebHostService of the Microsoft.AspNetCore.Hosting.WindowsServices package (not
// served for net10.0): a ServiceBase that starts the web host when the service starts and stops it
// when the service stops, with the OnStarting/OnStarted/OnStopping hooks 009 overrides.
// Compiled into 009. Windows only: ServiceBase.Run throws PlatformNotSupportedException elsewhere.
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost _host;

        public WebHostService(IWebHost host)
        {
            _host = host;
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            _host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            try
            {
                _host.StopAsync().GetAwaiter().GetResult();
            }
            finally
            {
                _host.Dispose();
            }
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }
    }
}
