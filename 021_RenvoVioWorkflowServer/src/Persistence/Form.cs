/*
 * Moves form definitions between the database's "form" global parameters, a Forms folder under the
 * metadata folder, and named stream sets such as zip entries. Each form is split into name.json,
 * with Source emptied, and name-code.html, which holds the source; reading joins them again.
 * SaveAllAsync mirrors the database to disk and removes files for forms no longer stored.
 * UpdateDatabase goes the other way, from disk or streams, and on install removes stored forms
 * absent from the source. The static helpers build a fresh instance per call, and file saves and
 * deletes through them happen only in developer mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Persistence
{
    public class Form : FilePersistence
    {
        public Form(WorkflowServerRuntime wsRuntime):base(wsRuntime)
        {
            // The folder is created if missing, so later reads and writes can assume it exists.
            StorePath = Path.Combine(wsRuntime.ServerSettings.MetadataFolder, "Forms");
 
            if (!Directory.Exists(StorePath))
            {
                Directory.CreateDirectory(StorePath);
            }
        }

        private string GetFilePath(string fileName, string endWith)
        {
            return Path.Combine(StorePath, fileName + endWith);
        }

        private string GetFileNamePath(string name)
        {
            return GetFilePath(name, ".json");
        }

        private string GetFileCodePath(string name)
        {
            return GetFilePath(name, "-code.html");
        }

        /// <summary>
        /// These give bare entry names for stream sets, unlike the path methods above, which prefix
        /// StorePath.
        /// </summary>
        private static string GetFileName(string name)
        {
            return name + ".json";
        }

        private static string GetFileCode(string name)
        {
            return name + "-code.html";
        }

        public async Task<List<StreamEntry>> GetStreamEntryAsync()
        {
            var forms = await provider.LoadGlobalParametersAsync<Model.Form>("form").ConfigureAwait(false);
            var formStreams = new List<StreamEntry>();
            forms.ForEach(form =>
            {
                var source = form.Source;
                // Source is cleared before serializing so the markup is not duplicated in the
                // json; it goes into the code entry instead, as an empty string when null.
                form.Source = "";
                formStreams.Add(new StreamEntry(GetFileName(form.Name), JsonConvert.SerializeObject(form, Formatting.Indented), System.Text.Encoding.UTF8));
                formStreams.Add(new StreamEntry(GetFileCode(form.Name), source  ?? "", System.Text.Encoding.UTF8));
            });
            return formStreams;
        }

        /// <summary>
        /// The set must contain name.json, or the indexer throws; the code entry is optional, and
        /// without it Source keeps whatever the json held.
        /// </summary>
        public Model.Form GetFile(string name, Dictionary<string, Stream> streamItems)
        {
            using (var reader = new StreamReader(streamItems[GetFileName(name)]))
            {
                var form = JsonConvert.DeserializeObject<Model.Form>(reader.ReadToEnd());
                if (streamItems.ContainsKey(GetFileCode(name)))
                    using (var codeReader = new StreamReader(streamItems[GetFileCode(name)]))
                    {
                        form.Source = codeReader.ReadToEnd(); 
                    }
                return form;
            }
        }

        public Model.Form? GetFile(string name)
        {
            // Both files must exist on disk; a missing code file makes File.ReadAllText throw.
            var form = JsonConvert.DeserializeObject<Model.Form>(File.ReadAllText(GetFileNamePath(name)));
            form.Source = File.ReadAllText(GetFileCodePath(name));
            return form;
        }

        public List<string> GetFormNames()
        {
            // Each *.json file in the folder yields its name without extension, for example
            // "Orders.json" gives "Orders".
            return GetFileList("*.json");
        }

        public List<string> GetFormNames(Dictionary<string, Stream> streamItems)
        {
            // Keys ending in ".json" are kept and returned without their extension.
            return streamItems.Keys.Where(s => s.EndsWith(".json")).Select(Path.GetFileNameWithoutExtension).ToList();
        }

        public List<string> GetFormNames(List<Model.Form> forms)
        {
            return forms.ConvertAll(input => input.Name);
        }

        public async Task<LogPersistence> SaveAllAsync()
        {
            var forms = await provider.LoadGlobalParametersAsync<Model.Form>("form").ConfigureAwait(false);
            // Stale files are deleted before writing, so deleteList names the files that had no
            // matching database form.
            DeleteIrrelevantInFileSystem(forms, out var deleteList);
            forms.ForEach(SaveFile);
            return new LogPersistence("Forms", GetFormNames(forms), deleteList);
        }

        /// <summary>
        /// The passed form is left with an empty Source after this call.
        /// </summary>
        public void SaveFile(Model.Form form)
        {
            var source = form.Source;
            form.Source = "";
            File.WriteAllText(GetFileNamePath(form.Name), JsonConvert.SerializeObject(form, Formatting.Indented));
            File.WriteAllText(GetFileCodePath(form.Name), source);
        }

        public LogPersistence UpdateDatabase(Dictionary<string, Stream> streamItems, bool isInstall = true)
        {
            if (streamItems == null) throw new ArgumentNullException(nameof(streamItems));
            var formNames = GetFormNames(streamItems);
            List<string>? deleteList = null;
            // Database forms missing from the source are removed only on install; otherwise
            // deleteList stays null in the log.
            if (isInstall) DeleteIrrelevantInDatabase(formNames, out deleteList);
            formNames.ForEach(name => SaveToDatabase(GetFile(name, streamItems)));
            return new LogPersistence("Forms", formNames, deleteList);
        }

        public LogPersistence UpdateDatabase(bool isInstall = true)
        {
            var formNames = GetFormNames();
            List<string>? deleteList = null;
            if (isInstall) DeleteIrrelevantInDatabase(formNames, out deleteList);
            // The loader overload of SaveToDatabase turns GetFile into an action that reads each
            // form from disk and then stores it.
            formNames.ForEach(SaveToDatabase(GetFile));
            return new LogPersistence("Forms", formNames, deleteList);
        }

        public void DeleteFile(string name)
        {
            var filePathName = GetFileNamePath(name);
            var filePathCode = GetFileCodePath(name);
            if (File.Exists(filePathName))  File.Delete(filePathName);
            if (File.Exists(filePathCode))  File.Delete(filePathCode);
        }

        public static bool TryFileSave(WorkflowServerRuntime wsRuntime, Model.Form form)
        {
            // Outside developer mode nothing is written and false is returned.
            if (!wsRuntime.ServerSettings.DeveloperMode) return false;
            var persistence = new Form(wsRuntime);
            persistence.SaveFile(form);
            return true;
        }

        public static bool TryFileDelete(WorkflowServerRuntime wsRuntime, string name = "")
        {
            if (!wsRuntime.ServerSettings.DeveloperMode) return false;
            var persistence = new Form(wsRuntime);
            persistence.DeleteFile(name);
            return true;
        }

        public static async Task<object> DownloadAsync(WorkflowServerRuntime wsRuntime, bool isExport = false)
        {
            var persistence = new Form(wsRuntime);
            // The result is either the list of stream entries for export or a LogPersistence after
            // writing to disk; the object return type leaves the caller to cast, as AddEntryAsync
            // does.
            return isExport ? await persistence.GetStreamEntryAsync().ConfigureAwait(false) : await persistence.SaveAllAsync().ConfigureAwait(false);
        }

        public static async Task<object> UpdateAsync(WorkflowServerRuntime wsRuntime, bool isInstall = false, Dictionary<string, Stream>? streamItems = null)
        {
            var externalUpdate = streamItems != null;

            var persistence = new Form(wsRuntime);
            if (externalUpdate)
            {
                var result = persistence.UpdateDatabase(streamItems!, isInstall);
                // After importing streams, developer mode also writes the database back to disk so
                // the folder matches what was just stored.
                if (wsRuntime.ServerSettings.DeveloperMode) await persistence.SaveAllAsync().ConfigureAwait(false);
                return result;
            }

            return persistence.UpdateDatabase(isInstall);
        }

        public static async Task AddEntryAsync(WorkflowServerRuntime wsRuntime, ZipArchive archive)
        {
            var forms = await DownloadAsync(wsRuntime, true).ConfigureAwait(false) as List<StreamEntry>;
            forms?.ForEach(form =>
            {
                // Each entry is placed under "Forms" in the archive, and its content is copied
                // into it.
                using (var stream = archive.CreateEntry(Path.Combine("Forms", form.Name)).Open()) form.Content.CopyTo(stream);
            });
        }

        private void DeleteIrrelevantInFileSystem(List<Model.Form> forms, out List<string> deleteList)
        {
            var fileNames = GetFormNames();
            var formNames = forms.ConvertAll(input => input.Name);
            deleteList = fileNames.Except(formNames).ToList();
            deleteList.ForEach(DeleteFile);
        }

        private void DeleteIrrelevantInDatabase(IEnumerable<string> formNames, out List<string> deleteList)
        {
            // .Result blocks on the load, because this method is synchronous.
            var storedNames = provider.LoadGlobalParametersAsync<Model.Form>("form").Result.ConvertAll(input => input.Name);
            deleteList = storedNames.Except(formNames).ToList();
            // Each delete is waited for, so the deletions are done when the method returns.
            deleteList.ForEach(name => provider.DeleteGlobalParametersAsync("form", name).GetAwaiter().GetResult());
        }

        private List<string> GetFileList(string searchPattern, bool withExtension = false)
        {
            // Only the top level of StorePath is searched for the pattern.
            var files = Directory.GetFiles(StorePath, searchPattern);
            if (!withExtension)
            {
                return files.Select(Path.GetFileNameWithoutExtension).ToList();
            }

            return files.ToList();
        }

        private void SaveToDatabase(Model.Form form)
        {
            // Blocks until the save is done, because this method is synchronous.
            provider.SaveGlobalParameterAsync("form", form.Name, form).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns a closure, so the loader is called only when the action runs for each name.
        /// </summary>
        private Action<string> SaveToDatabase(Func<string, Model.Form> getFile)
        {
            return name =>
            {
                var form = getFile(name);
                provider.SaveGlobalParameterAsync("form", form.Name, form).GetAwaiter().GetResult();
            };
        }
    }
}
