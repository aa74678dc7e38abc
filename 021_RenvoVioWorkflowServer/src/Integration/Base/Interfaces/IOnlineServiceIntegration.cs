/*
 * Extends the base integration contract with operations for live services: switching a named
 * integration on or off, and pushing one process's data using given settings.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Integration.Base.Classes;

namespace RenvoVio.WorkflowServer.Integration.Base.Interfaces
{
    public interface IOnlineServiceIntegration : IServiceIntegration
    {
        Task<object> ChangeActivationStateAsync(WorkflowServerRuntime workflowServerRuntime, string integrationName,
            bool isActive);

        Task UpdateDataAsync(WorkflowServerRuntime wsRuntime, Guid processId, ServiceIntegrationSettings integrationSettings);
    }
}
