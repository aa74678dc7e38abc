/*
 * Starts the workflow server as a Windows service, or as a console app when a debugger is attached
 * or --console is passed. Main builds the web host through WorkflowServerInitializer, registering
 * the HttpClient assembly for code actions, and runs the host only if the build succeeded. In
 * service mode the host is handed to ServiceBase.Run through CustomWebHostService, whose
 * OnStopping shuts down the workflow runtime before the base host stops.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.WorkflowServer;
using RenvoVio.WorkflowServer.Initializing;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Versioning;
using RenvoVio.Workflow.Core.Runtime;

namespace WorkflowServerService
{
    [SupportedOSPlatform("windows")]
    public class Program
    {
        public static void Main(string[] args)
        {
            bool asService = !Debugger.IsAttached && !args.Contains("--console");

            if (asService)  
            {
                var processModule = Process.GetCurrentProcess().MainModule;
                if (processModule !=null)
                {
                    var pathToContentRoot = Path.GetDirectoryName(processModule.FileName);
                    // A service does not start in the executable's folder, so the working
                    // directory is reset to it so that relative content paths resolve.
                    Directory.SetCurrentDirectory(pathToContentRoot);
                }
            }
            Console.WriteLine(Directory.GetCurrentDirectory());

            // Console mode logs on start, while service mode forces alwaysUseInsecureStorage.
            var initializer = new WorkflowServerInitializer(onStartLog: !asService,alwaysUseInsecureStorage: asService);
            var (success, host) = initializer.BuildWebHost(workflowServer:
                (WorkflowServerRuntime workflowServer) =>
                {
                    WorkflowRuntime.CodeActionsRegisterAssembly(typeof(HttpClient).Assembly);
                });

            if (success)
            {
                if (asService)
                {
                    host.RunAsCustomService();
                    initializer.LogAfterStart(); 
                }
                else
                {
                    host.Run();
                }
            }
        }

    }


    [SupportedOSPlatform("windows")]
    public static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new CustomWebHostService(host);
            System.ServiceProcess.ServiceBase.Run(webHostService);
        }
    }


    [System.ComponentModel.DesignerCategory("Code")]
    [SupportedOSPlatform("windows")]
    class CustomWebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        IWebHost _host;

        public CustomWebHostService(IWebHost host) : base(host)
        {
            _host = host;
        }

        protected override void OnStarting(string[] args)
        {
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            var workflowServer = _host.Services.GetService<WorkflowServerRuntime>();
                
            // Wait blocks the service stop until the runtime's shutdown task completes, so the
            // runtime has shut down before the base class stops the host.
            workflowServer.WorkflowRuntime.ShutdownAsync(-1).Wait();
                
            base.OnStopping();
        }
    }
}
