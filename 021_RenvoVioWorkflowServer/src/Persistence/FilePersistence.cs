/*
 * Base for types that keep server data as files under a store folder. It shares the workflow
 * runtime, its persistence provider and an indented JSON setup with subclasses. The constructors
 * take these from the server runtime and create the folder if it is missing. Static helpers build
 * a version stamp, write it into a zip archive and check whether the metadata folder holds files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Utils;

namespace RenvoVio.WorkflowServer.Persistence
{
    public abstract class FilePersistence
    {
        [JsonIgnore]
        protected static JsonSerializerSettings IgnoreAttribute { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ContractResolver = new IgnoreJsonAttributesResolver()
        };

        [JsonIgnore]
        protected readonly WorkflowRuntime runtime;

        [JsonIgnore]
        protected readonly WorkflowServerRuntime wsRuntime;

        [JsonIgnore]
        protected readonly IPersistenceProvider provider;

        [JsonIgnore]
        public string StorePath { get; set; }

        public FilePersistence(WorkflowServerRuntime wsRuntime)
        {
            this.wsRuntime = wsRuntime;
            runtime = wsRuntime.WorkflowRuntime;
            provider = wsRuntime.WorkflowRuntime.PersistenceProvider;
            StorePath = wsRuntime.ServerSettings.MetadataFolder;
            if (!Directory.Exists(StorePath))
            {
                Directory.CreateDirectory(StorePath);
            }
        }

        /// <summary>
        /// Chains to the other constructor first, so the configured metadata folder is also created
        /// if missing before StorePath is replaced by storePath.
        /// </summary>
        public FilePersistence(string storePath, WorkflowServerRuntime wsRuntime) : this(wsRuntime)
        {
            StorePath = storePath;
            if (!Directory.Exists(storePath))
            {
                Directory.CreateDirectory(storePath);
            }
        }

        /// <summary>
        /// Returns object: the text itself, or a UTF-8 MemoryStream of it when isStream is true.
        /// The text is the local time, then AssemblyName=Version, then any additional lines, joined
        /// by \n.
        /// </summary>
        public static object GetVersionFile(bool isStream = false, params string[] additionalLines)
        {
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            var version = $"{assemblyName.Name}={assemblyName.Version}";
            var datetime = DateTime.Now.ToString("MMMM dd yyyy HH:mm:ss");
            IEnumerable<string> lines = new[] { datetime, version };
            lines = lines.Concat(additionalLines);
            var content = string.Join("\n", lines);
            return isStream ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)) : content;
        }

        public static Task AddVersionEntryAsync(WorkflowServerRuntime wsRuntime, ZipArchive archive)
        {
            // Disposing the entry stream closes the entry; a ZipArchive in create mode allows only
            // one open entry at a time.
            using (var stream = archive.CreateEntry("version.txt").Open())
            {
                // The new MemoryStream starts at position 0, so CopyTo writes the whole stamp.
                if (GetVersionFile(true) is MemoryStream memoryStream)
                {
                    memoryStream.CopyTo(stream);
                }
            }

            return Task.CompletedTask;
        }

        public static bool CheckExistsMetadata(WorkflowServerRuntime wsRuntime)
        {
            var storePath = wsRuntime.ServerSettings.MetadataFolder;
            // GetFiles is not recursive, so a folder that holds only subfolders counts as empty.
            return Directory.Exists(storePath) && Directory.GetFiles(storePath).Length != 0;
        }
    }
}
