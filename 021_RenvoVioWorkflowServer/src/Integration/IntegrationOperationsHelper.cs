/*
 * Shared helpers for integrations. GetInstancesAsync reads a page of process instances within the
 * settings' creation-date range and passes it to GetProcessedInstancesAsync. That method keeps the
 * instances of the listed schemes and loads each process to build one row of parameter values.
 * Other helpers sample recent instances for parameter names and convert between strings, streams
 * and settings types.
 */
using RenvoVio.WorkflowServer.Integration.Base.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Integration
{
    public static class IntegrationOperationsHelper
    {
        /// <summary>
        /// Encodes the text as UTF-8 into a new MemoryStream positioned at its start; the caller
        /// owns the stream and must dispose it.
        /// </summary>
        public static Stream GetStreamFromString(string context)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(context));
        }

        public static async Task<List<IList<object>>> GetInstancesAsync(
            WorkflowServerRuntime wsRuntime,
            ServiceIntegrationSettings integrationSettings)
        {
            DatabaseOperationsInstanceOptions instanceOptions = new()
            {
                FromCreationDate = integrationSettings.StartDate,
                ToCreationDate = integrationSettings.EndDate
            };

            var gir = await DatabaseOperations
                .GetInstancesAsync(wsRuntime.WorkflowRuntime, instanceOptions).ConfigureAwait(false);

            // Only the items of the returned page are processed, in the order the database
            // returned them.
            return await GetProcessedInstancesAsync(wsRuntime, gir.items, integrationSettings);
        }

        /// <summary>
        /// Collects the distinct parameter names of processes whose scheme code is in the list.
        /// Only the first 15 instances returned are sampled, so names used only by other instances
        /// are missed.
        /// </summary>
        public static async Task<List<string>> GetSchemeParametersAsync(
            WorkflowServerRuntime wsRuntime,
            List<string> schemeCodes)
        {
            var gir = await DatabaseOperations.GetInstancesAsync(wsRuntime.WorkflowRuntime,
                new DatabaseOperationsInstanceOptions { Take = 15 }).ConfigureAwait(false);

            var dictionaries =
                gir.items.Where(instance => schemeCodes.Contains(instance["SchemeCode"]?.ToString()));
            List<string> resultParameters = new();

            foreach (var dictionary in dictionaries)
            {
                // Instances without an Id are skipped here, whereas GetProcessedInstancesAsync
                // throws on them.
                if (dictionary["Id"] == null)
                {
                    continue;
                }

                var pi = await wsRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(
                    Guid.Parse(dictionary["Id"]?.ToString() ?? string.Empty));

                foreach (var parameter in pi.ProcessParameters)
                {
                    // A linear duplicate check keeps first-seen order; for example, parameters A,B
                    // followed by B,C give A,B,C.
                    if (resultParameters.All(param => param != parameter.Name))
                    {
                        resultParameters.Add(parameter.Name);
                    }
                }
            }

            return resultParameters;
        }

        /// <summary>
        /// Reads the whole stream as text and disposes the stream along with the reader; any read
        /// failure becomes one generic exception.
        /// </summary>
        public static async Task<string> GetFileContentsAsync(Stream fileStream)
        {
            using var reader = new StreamReader(fileStream);

            string data;

            try
            {
                data = await reader.ReadToEndAsync();
            }
            catch (Exception)
            {
                throw new Exception("Can not read content of the file.");
            }

            return data;
        }

        /// <summary>
        /// Returns the same object cast to T when it already is a T, such as a service-specific
        /// settings subclass; anything else, including null, throws.
        /// </summary>
        public static T ParseToServiceSettings<T>(ServiceIntegrationSettings settings) where T : class
        {
            if (settings is T castSettings)
            {
                return castSettings;
            }

            throw new Exception("Integration settings are invalid!");
        }

        /// <summary>
        /// Builds one row for each instance whose scheme code is listed in the settings, with one
        /// value for each SchemeParameters entry, in that order.
        /// </summary>
        private static async Task<List<IList<object>>> GetProcessedInstancesAsync(WorkflowServerRuntime wsRuntime,
            List<Dictionary<string, object>> instances, ServiceIntegrationSettings integrationSettings)
        {
            List<IList<object>> filteredInstances = new();
            foreach (var dictionary in instances)
            {
                string? schemeCode = dictionary["SchemeCode"]?.ToString();

                // instance doesn't have an Id value for some reason
                if (dictionary["Id"] == null)
                {
                    throw new Exception("Can not find Id value in the instance parameters");
                }

                if (!integrationSettings.SchemeCodes.Contains(schemeCode))
                {
                    continue;
                }

                var pi = await wsRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(
                    Guid.Parse(dictionary["Id"]?.ToString() ?? string.Empty));

                IList<object> parameters = new List<object>();

                foreach (var schemeParameter in integrationSettings.SchemeParameters)
                {
                    // A parameter the process lacks, or one whose value is null, becomes an empty
                    // string, so every row has the same column count; for example,
                    // SchemeParameters [Name, Sum] on a process with only Sum gives ["", sum].
                    var parameterValue = pi.ProcessParameters.FirstOrDefault(procParam =>
                        procParam.Name == schemeParameter)?.Value ?? string.Empty;
                    parameters.Add(parameterValue);
                }

                filteredInstances.Add(parameters);
            }

            return filteredInstances;
        }
    }
}
