/*
 * Builds HTML pages for forms by parsing them with AngleSharp and rewriting elements that carry
 * the wfs-* attributes. GetFormSourceAsync looks up a form, GetFormDocumentAsync opens its source
 * and optional master page, and ProcessingHtmlPageAsync merges them. Nested forms and master pages
 * go back through GetFormSourceAsync, so the merging is recursive. Forms come from persistence
 * first, with a fallback to a systemforms.json list in the frontend folder. A stored form with the
 * same name as a file-based one replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace RenvoVio.WorkflowServer.Forms
{
    public class FormOperations
    {
        private const string FormArrtibuteName = "wfs-form";
        private const string ContentArrtibuteName = "wfs-content";
        private const string PlaceholderArrtibuteName = "wfs-placeholder";

        /// <summary>
        /// Works in three passes in a fixed order: expand nested forms, fill placeholders from
        /// extraContent, then merge into the master page. With no master page it returns the same
        /// parsed document. Otherwise it disposes that document and returns the master.
        /// </summary>
        public static async Task<IDocument> ProcessingHtmlPageAsync(WorkflowServerRuntime runtime, Stream stream, bool embedded, Stream masterPage = null, string extraContent = null)
        {
            var config = Configuration.Default;
            var context = BrowsingContext.New(config);
            var document = await context.OpenAsync(req => req.Content(stream)).ConfigureAwait(false);
            var tagsWithFormAttributes = GetElemensByAttributes(document, FormArrtibuteName);

            foreach (var tag in tagsWithFormAttributes)
            {
                foreach (var element in tag.Value)
                {
                    // The element's current inner HTML is passed on as the nested form's
                    // extraContent, so wfs-content children written inside the tag fill that
                    // form's placeholders.
                    element.InnerHtml = await GetFormSourceAsync(runtime, tag.Key, embedded, element.InnerHtml).ConfigureAwait(false);
                }
            }

            if (!string.IsNullOrEmpty(extraContent))
            {
                // The extra content is parsed as a separate document, used only as a source of
                // wfs-content sections and disposed at the end of this block.
                using var documentContent = await context.OpenAsync(req => req.Content(extraContent)).ConfigureAwait(false);
                var tagsWithContentAttributes = GetElemensByAttributes(documentContent, ContentArrtibuteName);

                if (tagsWithContentAttributes.Any())
                {
                    var tagsWithPlaceholderAttributes = GetElemensByAttributes(document, PlaceholderArrtibuteName);
                    foreach (var tag in tagsWithPlaceholderAttributes)
                    {
                        if (!tagsWithContentAttributes.ContainsKey(tag.Key))
                        {
                            continue;
                        }

                        foreach (var element in tag.Value)
                        {
                            // Only the first section with a given name is used. With two
                            // wfs-content="body" elements in extraContent, the second is ignored.
                            element.InnerHtml = tagsWithContentAttributes[tag.Key].First().InnerHtml;
                        }
                    }
                }
            }

            if (masterPage == null)
            {
                return document;
            }

            var contentTags = GetElemensByAttributes(document, ContentArrtibuteName);

            // The master is processed with no master or extraContent of its own, so only its
            // nested wfs-form tags are expanded.
            var master = await ProcessingHtmlPageAsync(runtime, masterPage, embedded).ConfigureAwait(false);
            var placeholderTags = GetElemensByAttributes(master, PlaceholderArrtibuteName);
            IElement lastTag = null;
            foreach (var placeholderTag in placeholderTags)
            {
                if (contentTags.ContainsKey(placeholderTag.Key))
                {
                    var tmp = new StringBuilder();
                    // Sections that share a name are joined with line breaks. Two "main" sections
                    // holding "A" and "B" give "A", a newline, then "B".
                    for (var i = 0; i < contentTags[placeholderTag.Key].Count; i++)
                    {
                        var element = contentTags[placeholderTag.Key][i];
                        if (i > 0)
                        {
                            tmp.AppendLine();
                        }
                        tmp.Append(element.InnerHtml);
                    }

                    placeholderTag.Value.ForEach(t =>
                    {
                        t.InnerHtml = tmp.ToString();
                        // After the loop, lastTag is the last placeholder filled, in dictionary
                        // order. It is the anchor for leftover page elements.
                        lastTag = t;
                    });
                }
            }

            // Direct body children without wfs-content are carried into the master. Each one
            // becomes the new anchor, which keeps their order. If no placeholder matched, they are
            // appended to the master body instead.
            GetElemensWithoutByAttributes(document, ContentArrtibuteName).ForEach(element =>
            {
                if (lastTag == null)
                {
                    master?.Body?.AppendElement(element);
                    return;
                }

                lastTag.InsertAfter(element);
                lastTag = element;
            });

            // The page document is no longer returned, so it is disposed here. The caller owns the
            // master.
            document.Dispose();
            return master;
        }

        /// <summary>
        /// Groups elements anywhere in the document by the attribute's value, in document order.
        /// Elements whose value is empty are skipped.
        /// </summary>
        private static Dictionary<string, List<IElement>> GetElemensByAttributes(IDocument document, string attributeName)
        {
            var result = new Dictionary<string, List<IElement>>();
            var tagsWithFormAttributes = document.All.Where(m => m.Attributes.Any(a => a.Name == attributeName));
            foreach (var tag in tagsWithFormAttributes)
            {
                var attribute = tag.Attributes.FirstOrDefault(c => c.Name == attributeName);
                var name = attribute?.Value;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (!result.ContainsKey(name))
                {
                    result.Add(name, new List<IElement>() { tag });
                }
                else
                {
                    result[name].Add(tag);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks only at direct children of body, in order, not at deeper elements.
        /// </summary>
        private static List<IElement> GetElemensWithoutByAttributes(IDocument document, string attributeName)
        {
            var result = new List<IElement>();
            var tagsWithoutAttributes = document.Body.Children.Where(m => m.Attributes.All(a => a.Name != attributeName));
            foreach (var tag in tagsWithoutAttributes)
            {
                var attribute = tag.Attributes.FirstOrDefault(c => c.Name == attributeName);
                var name = attribute?.Value;
                if (string.IsNullOrEmpty(name))
                {
                    result.Add(tag);
                }
            }

            return result;
        }

        /// <summary>
        /// Stored forms are sorted by Name. When a file-based form has the same name, matched
        /// case-sensitively, the stored one is flagged IsSystem and IsOverridden and the file copy
        /// is dropped. Unmatched file-based forms are appended after the sorted ones.
        /// </summary>
        public static async Task<List<Form>> GetFormsAsync(WorkflowServerRuntime runtime, bool loadFileContent = true)
        {
            var forms = await runtime.WorkflowRuntime.PersistenceProvider.LoadGlobalParametersAsync<Form>("form", Sorting.Create("Name"))
                .ConfigureAwait(false);

            foreach (var staticForm in await GetStaticFormsAsync(runtime, loadFileContent).ConfigureAwait(false))
            {
                var form = forms.FirstOrDefault(f => f.Name == staticForm.Name);
                if (form != null)
                {
                    form.IsSystem = true;
                    form.IsOverridden = true;
                    continue;
                }

                forms.Add(staticForm);
            }

            return forms;
        }

        /// <summary>
        /// Returns an empty sequence when the folder or systemforms.json is missing. Every listed
        /// form is flagged IsSystem. Its Source starts as a path relative to the frontend folder.
        /// </summary>
        public static async Task<IEnumerable<Form>> GetStaticFormsAsync(WorkflowServerRuntime runtime, bool loadFileContent)
        {
            var forms = new List<Form>();
            var path = runtime.ServerSettings.FrontendFolder;
            if (Directory.Exists(path))
            {
                var formsInfoFilePath = Path.Combine(path, "systemforms.json");
                if (File.Exists(formsInfoFilePath))
                {
                    using (var reader = File.OpenText(formsInfoFilePath))
                    {
                        var formsInfoFile = await reader.ReadToEndAsync().ConfigureAwait(false);
                        forms = JsonConvert.DeserializeObject<List<Form>>(formsInfoFile);
                    }

                    foreach (var form in forms)
                    {
                        form.IsSystem = true;
                        // When file content is not requested, or the file does not exist, Source
                        // keeps the relative path rather than HTML.
                        if (!loadFileContent || string.IsNullOrEmpty(form.Source))
                        {
                            continue;
                        }

                        var formPath = Path.Combine(path, form.Source);
                        if (File.Exists(formPath))
                        {
                            using (var reader = File.OpenText(formPath))
                            {
                                form.Source = await reader.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
            }

            // The result is ordered by CustomUrl, not by Name.
            return forms.OrderBy(c => c.CustomUrl);
        }

        /// <summary>
        /// Returns null when no form with that name exists. Otherwise it returns the fully merged
        /// page as HTML text.
        /// </summary>
        public static async Task<string> GetFormSourceAsync(WorkflowServerRuntime runtime, string name, bool embedded, string extraContent = null)
        {
            var form = await GetFormAsync(runtime, name).ConfigureAwait(false);
            if (form == null)
            {
                return null;
            }

            using var document = await GetFormDocumentAsync(runtime, form, embedded, extraContent).ConfigureAwait(false);
            return document?.ToHtml();
        }

        /// <summary>
        /// Persistence is searched by the exact name first. The fallback search of file-based forms
        /// ignores case and leaves Source as a file path.
        /// </summary>
        public static async Task<Form> GetFormAsync(WorkflowServerRuntime runtime, string name)
        {
            var form = await runtime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<Form>("form", name).ConfigureAwait(false);
            if (form == null)
            {
                form = (await GetStaticFormsAsync(runtime, false).ConfigureAwait(false))
                    .FirstOrDefault(c => c.Name.ToLower() == name?.ToLower());
            }

            return form;
        }


        public static async Task<IDocument> GetFormDocumentAsync(WorkflowServerRuntime runtime, Form form, bool embedded, string extraContent = null)
        {
            Stream stream = null;
            Stream masterPage = null;

            //если это системная форма, то мы сначала пытаемся ее открыть с диска
            if (form.IsSystem && !form.IsOverridden)
            {
                // Unoverridden system forms hold a path in Source, so the HTML is read from disk.
                var path = Path.Combine(runtime.ServerSettings.FrontendFolder, form.Source);
                if (File.Exists(path))
                {
                    stream = File.OpenRead(path);
                }
            }

            if (stream == null)
            {
                // Otherwise Source itself is treated as the HTML markup.
                stream = GenerateStreamFromString(form.Source);
            }

            if (stream == null)
            {
                return null;
            }

            var masterPageName = GetMasterPageName(form, embedded);
            if (!string.IsNullOrEmpty(masterPageName))
            {
                // The master page is resolved by name through the same pipeline, so it can carry
                // its own nested forms. An unknown name gives a null source, which writes nothing
                // and yields an empty stream.
                var masterPageSource = await GetFormSourceAsync(runtime, masterPageName, embedded).ConfigureAwait(false);
                masterPage = GenerateStreamFromString(masterPageSource);
            }

            var result = await ProcessingHtmlPageAsync(runtime, stream, embedded, masterPage, extraContent).ConfigureAwait(false);
            // The streams are disposed only after processing, because AngleSharp reads them during
            // OpenAsync.
            stream?.Dispose();
            masterPage?.Dispose();

            return result;
        }

        /// <summary>
        /// Embedded rendering prefers EmbeddedMasterPage and falls back to MasterPage when that is
        /// empty. Non-embedded rendering always uses MasterPage.
        /// </summary>
        private static string GetMasterPageName(Form form, bool embedded)
        {
            if (!embedded)
            {
                return form.MasterPage;
            }

            if (!string.IsNullOrEmpty(form.EmbeddedMasterPage))
            {
                return form.EmbeddedMasterPage;
            }

            return form.MasterPage;
        }

        /// <summary>
        /// Uses the StreamWriter default encoding, UTF-8. The writer is not disposed so the stream
        /// stays open. Position is reset to 0 so the parser reads from the start.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Precedence: an explicit "form" process parameter, then the form chosen by the business
        /// flow named in "flowName", otherwise null.
        /// </summary>
        public static async Task<Form> GetFormForProcessAsync(WorkflowServerRuntime runtime, ProcessInstance pi, string identityId)
        {
            var formName = pi.GetParameter("form")?.GetDynamicValue()?.ToString();
            if (!string.IsNullOrEmpty(formName))
            {
                return await GetFormAsync(runtime, formName).ConfigureAwait(false);
            }

            var flowName = pi.GetParameter("flowName")?.GetDynamicValue()?.ToString();
            if (!string.IsNullOrEmpty(flowName))
            {
                var flow = await BusinessFlow.GetFlowAsync(runtime.WorkflowRuntime, flowName).ConfigureAwait(false);
                return await BusinessFlow.GetFormAsync(runtime, flow, pi, identityId).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Falls back to the form named "process" when the scheme has no default form.
        /// </summary>
        public static string GetFormName(WorkflowScheme scheme)
        {
            return !string.IsNullOrEmpty(scheme.DefaultForm)
                ? scheme.DefaultForm
                : "process";
        }
    }
}
