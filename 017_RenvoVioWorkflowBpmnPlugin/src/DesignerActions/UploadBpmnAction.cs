/*
 * Imports an uploaded BPMN file from the designer. The converter turns the file stream into
 * converted processes. These are saved through the runtime builder in dependency order, so any
 * scheme inlined by another is saved before the scheme that inlines it. Form fields choose the
 * main scheme and whether existing schemes are overwritten. Each step is appended to a text log,
 * and the response is serialized to JSON inside an object with redirect set to false. Any
 * exception during conversion or saving produces a response holding only the error message and
 * stack trace. WorkflowRuntime must be assigned before ExecuteDesignerApi is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.BpmnPlugin.Import;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.BpmnPlugin.DesignerActions;

public class UploadBpmnAction : IDesignerAction
{
    private readonly BpmnConverter _bpmnConverter;

    public UploadBpmnAction(BpmnConverter bpmnConverter)
    {
        _bpmnConverter = bpmnConverter;
    }
    
    /// <summary>
    /// Assigned after construction; ExecuteDesignerApi and IsSchemeExists both throw while it is
    /// still null.
    /// </summary>
    public WorkflowRuntime? WorkflowRuntime { get; set; }

    public async Task<object?> ExecuteDesignerApi(DesignerRequest designerRequest)
    {
        if (WorkflowRuntime == null)
        {
            throw new Exception("WorkflowRuntime is not initialized");
        }

        string? mainSchemeCode = designerRequest.Form["mainSchemeCode"];

        string? overwriteExisting = designerRequest.Form["overwriteExisting"];
        // A missing field means no overwrite. A value that bool.Parse rejects, such as "yes",
        // throws before the try block, so it is not turned into a log entry.
        bool overwrite = overwriteExisting is not null && bool.Parse(overwriteExisting);

        UploadBpmnResponse response;

        try
        {
            List<string> resultLogItems = new();

            List<ConvertedProcess> convertedProcesses = _bpmnConverter.ConvertBpmnDocument(new StreamReader(designerRequest.FileStream), mainSchemeCode);

            // With a main scheme code, this picks the process with exactly that name. Otherwise it
            // takes the first process that can neither be inlined nor is marked DontSave. It is
            // null when nothing matches.
            ProcessDefinition? mainProcessScheme = mainSchemeCode is not null ? 
                convertedProcesses.FirstOrDefault(p => p.ProcessDefinition.Name == mainSchemeCode)?.ProcessDefinition 
                : convertedProcesses.FirstOrDefault(p => !p.ProcessDefinition.CanBeInlined && !p.DontSave)?.ProcessDefinition;
                        
            // This becomes true only when a saved scheme's name equals mainSchemeCode, so the main
            // definition is returned only if it was actually saved in this request.
            bool needSendNewScheme = false;
            
            foreach (ConvertedProcess convertedProcess in OrderToSave(convertedProcesses))
            {
                resultLogItems.Add("----------------------------------------");
                resultLogItems.Add("Processing scheme " + convertedProcess.ProcessDefinition.Name + ".");
                resultLogItems.Add("----------------------------------------");

                // Issues are logged even for schemes that are later skipped or fail to save.
                if (convertedProcess.HasIssues)
                {
                    resultLogItems.Add("Scheme has the following issues:");
                    resultLogItems.AddRange(convertedProcess.Issues);
                    resultLogItems.Add("----------------------------------------");
                }
                
                // Schemes marked DontSave are reported with their hint, or "Unknown reason." when
                // there is none, and skipped.
                if (convertedProcess.DontSave)
                {
                    string hint = convertedProcess.Hint?.Message ?? "Unknown reason.";
                    resultLogItems.Add("Scheme " + convertedProcess.ProcessDefinition.Name + " won't be saved. " + hint);
                    continue;
                }

                // The existence lookup runs only when overwrite is off; an existing scheme is
                // skipped rather than failing the import.
                if (!overwrite && await IsSchemeExists(convertedProcess, designerRequest.TenantId))
                {
                    resultLogItems.Add("Scheme " + convertedProcess.ProcessDefinition.Name + " already exists and will not be overwritten.");
                    continue;
                }

                // The request's tenant is stamped onto the definition before saving.
                convertedProcess.ProcessDefinition.TenantId = designerRequest.TenantId;

                (bool saved, List<string>? errorMessages, string stepName) = await WorkflowRuntime.Builder.SaveProcessSchemeAsync(convertedProcess.ProcessDefinition.Name, convertedProcess.ProcessDefinition);

                // A failed save does not stop the loop; the later schemes are still attempted.
                if (saved)
                {
                    if (convertedProcess.ProcessDefinition.Name == mainSchemeCode)
                    {
                        needSendNewScheme = true;
                    }
                    
                    resultLogItems.Add("Scheme " + convertedProcess.ProcessDefinition.Name + " has been successfully saved.");
                }
                else
                {
                    resultLogItems.Add("Scheme " + convertedProcess.ProcessDefinition.Name + " failed to save.");
                    if (errorMessages != null)
                    {
                        resultLogItems.AddRange(errorMessages);
                    }

                    resultLogItems.Add("Failed step: " + stepName + ".");
                }
            }

            // Log items are joined with newline characters into one string.
            string resultLog = string.Join("\n", resultLogItems);

            response = new UploadBpmnResponse()
            {
                ResultLog = resultLog,
                MainProcessScheme = needSendNewScheme ? mainProcessScheme : null,
            };
        }
        catch (Exception e)
        {
            List<string> resultLogItems = new()
            {
                "Import failed: " + e.Message,
            };

            // Windows line breaks in the stack trace are normalized before splitting, so each
            // frame becomes its own log item.
            resultLogItems.AddRange(e.StackTrace!.Replace("\r\n", "\n").Split('\n'));

            response = new UploadBpmnResponse
            {
                ResultLog = string.Join("\n", resultLogItems),
            };
        }

        // The response travels as a JSON string nested inside an anonymous object rather than as a
        // nested object.
        object result = new
        {
            response = JsonConvert.SerializeObject(response),
            redirect = false,
        };

        return result;
    }

    /// <summary>
    /// Returns a list of processes ordered so that inline schemes are on the left.
    /// Throws an exception if the process is recursive.
    /// </summary>
    private IEnumerable<ConvertedProcess> OrderToSave(List<ConvertedProcess> convertedProcesses)
    {
        // Processes that inline no other scheme are yielded first, in input order; the rest wait
        // in the queue.
        HashSet<string> usedNames = new HashSet<string>();
        List<ConvertedProcess> queue = convertedProcesses.Where(p => p.ProcessDefinition.InlinedSchemes.Count > 0).ToList();

        foreach (ConvertedProcess p in convertedProcesses.Except(queue))
        {
            yield return p;
            usedNames.Add(p.ProcessDefinition.Name);
        }

        if (!queue.Any()) yield break;

        // Each pass yields the first queued, not yet yielded process whose inlined schemes have
        // all been yielded. For example, if A inlines B, B inlines C and C inlines nothing, the
        // order is C, B, A.
        while (usedNames.Count < convertedProcesses.Count)
        {
            var process = queue.FirstOrDefault(p => !usedNames.Contains(p.ProcessDefinition.Name) && p.ProcessDefinition.InlinedSchemes.All(usedNames.Contains));

            // No candidate remains when schemes inline each other, or when an inlined name is not
            // among the converted processes. Because the sequence is lazy, this exception surfaces
            // inside the save loop after earlier schemes were saved, and the catch replaces the
            // whole log.
            if (process == null)
            {
                throw new Exception("Circular reference detected.");
            }
            
            yield return process;
            usedNames.Add(process.ProcessDefinition.Name);
        }
    }

    /// <summary>
    /// Existence is checked by loading the scheme for the tenant. Only SchemeNotFoundException
    /// means absent; any other exception propagates to the caller's catch.
    /// </summary>
    private async Task<bool> IsSchemeExists(ConvertedProcess convertedProcess, string tenantId)
    {
        if (WorkflowRuntime == null)
        {
            throw new Exception("WorkflowRuntime is not initialized.");
        }

        try
        {
            await WorkflowRuntime.Builder.GetProcessSchemeForDesignerAsync(convertedProcess.ProcessDefinition.Name, tenantId);
            return true;
        }
        catch (SchemeNotFoundException)
        {
            return false;
        }
    }
}
