using System;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer;
using RenvoVio.WorkflowServer.Initializing;

namespace WorkflowServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            //if you have customizations insert them into this method
            var initializer = new WorkflowServerInitializer(true, false, false);

            //Initializing our instance of the WorkflowServer
            var buildResult = initializer.BuildWebHost(workflowServer =>
            {
                //Example of registration of an assembly with activities
                WorkflowRuntime.CodeActionsRegisterAssembly(typeof(HttpClient).Assembly);
            }, null);

            //Stop the application if there is an initialization failure (for example, the database can not be reached)
            if (!buildResult.Item1)
            {
                // Waits for a key press so the console stays open and the failure output can be
                // read before the process exits.
                Console.ReadKey();
                return;
            }

            //gets an instance of the web host
            IWebHost host = buildResult.Item2;

            // Disposing the host comes after the runtime shutdown and logger disposal inside this
            // block.
            using (host)
            {
                //Starting our WebHost
                host.RunAsync().Wait();

                //Stopping the Workflow Server
                WorkflowServerRuntime server = initializer.WorkflowServer;
                server.WorkflowRuntime.Logger.Info("Shutting down...");
                // Shutdown runs only after RunAsync returns, so the host has already stopped
                // taking requests; -1 is passed as the timeout argument, and Wait blocks until the
                // runtime finishes.
                server.WorkflowRuntime.ShutdownAsync(-1).Wait();
                ((IDisposable)server.WorkflowRuntime.Logger).Dispose();
            }
        }
    }
}
