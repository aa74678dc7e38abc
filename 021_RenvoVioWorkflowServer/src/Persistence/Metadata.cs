/*
 * Keeps server configuration in one JSON-serializable object, where each section is held as a
 * name-to-value dictionary, for export, import and developer-mode file sync. Typed settings enter
 * through Add, which flattens them with ObjectToDictionary. UpdateDatabaseAsync turns them back
 * into typed objects with GetObject and pushes them into the runtime and provider. Load and Save
 * move the whole object to and from metadata.json under StorePath, while GetStream and
 * AddEntryAsync supply the same JSON for zip exports. The static entry points each build a fresh
 * instance, so no state is shared between calls beyond the file and the lock objects on ConfigApi.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Services.Cors;

namespace RenvoVio.WorkflowServer.Persistence;

public class Metadata : FilePersistence
{
    /// <summary>
    /// Marked JsonIgnore so the file name is never written into the JSON it names, and a loaded
    /// file cannot change where it is saved.
    /// </summary>
    [JsonIgnore]
    public string FileName { get; set; } = "metadata.json";

    public Metadata(WorkflowServerRuntime wsRuntime)
        : base(wsRuntime)
    {

    }

    /// <summary>
    /// Keyed sections (Plugin, CodeAction, Settings, BusinessFlow) map an item name to its
    /// flattened properties, so several items coexist. The other sections hold a single flattened
    /// object each. Any section left null is dropped from the output by Save and GetStream.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Plugin { get; set; }

    public Dictionary<string, object> CorsSettings { get; set; }

    public Dictionary<string, object> LoggerSettings { get; set; }

    public Dictionary<string, Dictionary<string, object>> CodeAction { get; set; }

    public Dictionary<string, object> Security { get; set; }

    public Dictionary<string, object> MultiServerSettings { get; set; }

    public Dictionary<string, object> SingleServerSettings { get; set; }

    public Dictionary<string, Dictionary<string, object>> Settings { get; set; }

    public Dictionary<string, object> LDAPConf { get; set; }

    public Dictionary<string, object> OpenIddictServerSettings { get; set; }

    public Dictionary<string, Dictionary<string, object>> BusinessFlow { get; set; }

    /// <summary>
    /// Adds each element in order. An element with an existing name overwrites the earlier entry in
    /// a keyed section.
    /// </summary>
    public void AddList<T>(List<T> list)
    {
        list.ForEach(Add);
    }

    /// <summary>
    /// Dispatches on the runtime type of obj. A null obj matches no type pattern, so Add(null) does
    /// nothing, which lets callers pass optional settings unchecked. An object of any other type is
    /// silently ignored.
    /// </summary>
    public void Add<T>(T obj)
    {
        switch (obj)
        {
            // Keyed by plugin.Name, so adding a plugin with the same name replaces its previous
            // entry rather than duplicating it.
            case Model.Plugin plugin:
                if (Plugin == null)
                    Plugin = new Dictionary<string, Dictionary<string, object>>();

                var setting = ObjectToDictionary(plugin);
                Plugin[plugin.Name] = setting;
                break;

            // The whole CORS section is replaced by the new dictionary, not merged key by key. The
            // logger section below works the same way.
            case Model.CorsSettings corsSettings:
                if (CorsSettings == null)
                    CorsSettings = new Dictionary<string, object>();

                var corsSetting = ObjectToDictionary(corsSettings);
                CorsSettings = corsSetting;
                break;

            case LoggerConfig loggerSettings:
                if (LoggerSettings == null)
                    LoggerSettings = new Dictionary<string, object>();

                var loggerSetting = ObjectToDictionary(loggerSettings);
                LoggerSettings = loggerSetting;
                break;

            // Flattens the security object, then drops AuthEnabled, AdminLogin and AdminPassword,
            // so these three entries are never written to the file or to an export.
            case Model.Security securitySettings:
                Security = ObjectToDictionary(securitySettings);
                Security.Remove(nameof(securitySettings.AuthEnabled));
                Security.Remove(nameof(securitySettings.AdminLogin));
                Security.Remove(nameof(securitySettings.AdminPassword));
                break;

            case MultiServerSettings multiServerSettings:
                MultiServerSettings = ObjectToDictionary(multiServerSettings);
                break;

            case SingleServerSettings singleServerSettings:
                SingleServerSettings = ObjectToDictionary(singleServerSettings);
                break;

            case CodeAction codeAction:
                if (CodeAction == null)
                    CodeAction = new Dictionary<string, Dictionary<string, object>>();

                var codeActionSetting = ObjectToDictionary(codeAction);
                CodeAction[codeAction.Name] = codeActionSetting;
                break;

            case Model.Settings settings:
                if (Settings == null)
                    Settings = new Dictionary<string, Dictionary<string, object>>();

                var serverSetting = ObjectToDictionary(settings);
                Settings[settings.Name] = serverSetting;
                break;

            case LDAPConf ldapConf:
                LDAPConf = ObjectToDictionary(ldapConf);
                break;

            case OpenIddictServerSettings openIddictServerSettings:
                OpenIddictServerSettings = ObjectToDictionary(openIddictServerSettings);
                break;
        }
    }

    /// <summary>
    /// Writes the current state to StorePath/metadata.json, creating the directory first if needed.
    /// Null sections are omitted. The existing file is overwritten, and the method always returns
    /// true, boxed as object.
    /// </summary>
    public object Save()
    {
        if (!System.IO.Directory.Exists(StorePath))
        {
            System.IO.Directory.CreateDirectory(StorePath);
        }

        var jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        var data = JsonConvert.SerializeObject(this, Formatting.Indented, jsonSerializerSettings);
        System.IO.File.WriteAllText(System.IO.Path.Combine(StorePath, FileName), data);

        return true;
    }

    /// <summary>
    /// Keyed sections lose only the entry called name. Single-object sections are set to null
    /// whatever name is, so the next Save leaves them out. A type matching no branch changes
    /// nothing.
    /// </summary>
    public void Delete<T>(string name)
    {
        var type = typeof(T);

        if (type == typeof(Model.Plugin))
        {
            Plugin?.Remove(name);
            return;
        }

        if (type == typeof(Model.CorsSettings))
        {
            CorsSettings = null;
            return;
        }

        if (type == typeof(LoggerConfig))
        {
            LoggerSettings = null;
            return;
        }

        if (type == typeof(CodeAction))
        {
            CodeAction?.Remove(name);
            return;
        }

        if (type == typeof(Model.Security))
        {
            Security = null;
            return;
        }

        if (type == typeof(MultiServerSettings))
        {
            MultiServerSettings = null;
            return;
        }

        if (type == typeof(SingleServerSettings))
        {
            SingleServerSettings = null;
            return;
        }

        if (type == typeof(Model.Settings))
        {
            Settings?.Remove(name);
            return;
        }

        if (type == typeof(LDAPConf))
        {
            LDAPConf = null;
            return;
        }

        if (type == typeof(OpenIddictServerSettings))
        {
            OpenIddictServerSettings = null;
        }
    }

    /// <summary>
    /// Serializes the same way as Save but into a MemoryStream positioned at the start, which the
    /// caller must dispose.
    /// </summary>
    public System.IO.Stream GetStream()
    {
        var jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        var data = JsonConvert.SerializeObject(this, Formatting.Indented, jsonSerializerSettings);
        var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(data));

        return stream;
    }

    /// <summary>
    /// Returns false, leaving the object untouched, when the file is missing or empty.
    /// PopulateObject merges into this instance: sections present in the JSON overwrite current
    /// values, and absent ones keep theirs.
    /// </summary>
    public bool Load()
    {
        string data = (System.IO.File.Exists(System.IO.Path.Combine(StorePath, FileName))) ? System.IO.File.ReadAllText(System.IO.Path.Combine(StorePath, FileName)) : string.Empty;
        if (data.Length > 0)
        {
            JsonConvert.PopulateObject(data, this);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Disposing the StreamReader also disposes the given stream, so callers cannot reuse it. Empty
    /// content returns false without changes.
    /// </summary>
    public bool Load(System.IO.Stream stream)
    {
        using (var reader = new System.IO.StreamReader(stream))
        {

            var data = reader.ReadToEnd();
            if (data.Length > 0)
            {
                JsonConvert.PopulateObject(data, this);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// With no settings, both the server settings and the metadata items (plugins and code actions)
    /// are loaded. Otherwise each part is loaded only if its IncludeMetadata flag is set, so both
    /// flags false yields an empty object.
    /// </summary>
    public async Task LoadFromDatabaseAsync(ExportSettings settings = null)
    {
        if (settings == null)
        {
            await LoadSettingsFromDatabaseAsync();
            await LoadMetadataItemsFromDatabaseAsync();
            return;
        }

        if (settings.IncludeMetadata.IncludeSettings)
        {
            await LoadSettingsFromDatabaseAsync();
        }

        if (settings.IncludeMetadata.IncludeMetadataItems)
        {
            await LoadMetadataItemsFromDatabaseAsync();
        }
    }

    /// <summary>
    /// CORS settings come from the live CorsManager when present, else from the stored parameters.
    /// They are read under the shared CORS reader lock, so they cannot change while an
    /// UpdateDatabaseAsync writer holds the lock. The logger config is read under its own reader
    /// lock and may be null, which Add ignores.
    /// </summary>
    public async Task LoadSettingsFromDatabaseAsync()
    {
        LoggerConfig logger;
        CorsSettings corsSetting;

        using (await ConfigApi.CorsReaderWriterLock.ReaderLockAsync())
        {
            corsSetting = wsRuntime.CorsManager?.Settings ?? await CorsManager.GetParamsAsync(wsRuntime).ConfigureAwait(false);
        }

        using (await ConfigApi.LoggerReaderWriterLock.ReaderLockAsync())
            logger = wsRuntime.LoggerFactory?.Config;

        Add(logger);
        Add(corsSetting);
        Add(wsRuntime.MultiServerSettingsSource == null ? null : await wsRuntime.MultiServerSettingsSource.GetSettingsAsync().ConfigureAwait(false));
        Add(wsRuntime.SingleServerSettingsSource == null ? null : await wsRuntime.SingleServerSettingsSource.GetSettingsAsync().ConfigureAwait(false));
        var setting = await Model.Settings.GetParametersAsync(runtime).ConfigureAwait(false);
        AddList(setting);

        // Prefers the LDAP settings of the running directory sync. When that is absent, the stored
        // parameters are used, falling back to the server's DefaultLDAPConfig.
        var ldapConf = wsRuntime.DirectoryAccessSync?.Settings;
        ldapConf ??= await DirectoryAccessSync.GetParamsAsync(runtime, wsRuntime.ServerSettings.DefaultLDAPConfig).ConfigureAwait(false);
        Add(ldapConf);

        Add(wsRuntime.ServerSettings.OpenIddictServerSettings);
    }

    /// <summary>
    /// Loads every stored plugin and code action and adds them by name, replacing entries already
    /// present with the same name.
    /// </summary>
    public async Task LoadMetadataItemsFromDatabaseAsync()
    {
        var plugin = await provider.LoadGlobalParametersAsync<Model.Plugin>("Plugin").ConfigureAwait(false);
        AddList(plugin);

        var codeAction = await provider.LoadGlobalParametersAsync<CodeAction>("CodeAction").ConfigureAwait(false);
        AddList(codeAction);
    }

    /// <summary>
    /// Gathers the same data as LoadSettingsFromDatabaseAsync plus
    /// LoadMetadataItemsFromDatabaseAsync, but adds plugins and code actions before the server
    /// settings.
    /// </summary>
    public async Task LoadFullFromDatabaseAsync()
    {
        LoggerConfig logger;
        CorsSettings corsSetting;

        using (await ConfigApi.CorsReaderWriterLock.ReaderLockAsync())
        {
            corsSetting = wsRuntime.CorsManager?.Settings ?? await CorsManager.GetParamsAsync(wsRuntime).ConfigureAwait(false);
        }

        using (await ConfigApi.LoggerReaderWriterLock.ReaderLockAsync())
            logger = wsRuntime.LoggerFactory?.Config;

        Add(logger);
        Add(corsSetting);
        Add(wsRuntime.MultiServerSettingsSource == null ? null : await wsRuntime.MultiServerSettingsSource.GetSettingsAsync().ConfigureAwait(false));
        Add(wsRuntime.SingleServerSettingsSource == null ? null : await wsRuntime.SingleServerSettingsSource.GetSettingsAsync().ConfigureAwait(false));
        var plugin = await provider.LoadGlobalParametersAsync<Model.Plugin>("Plugin").ConfigureAwait(false);
        AddList(plugin);

        var codeAction = await provider.LoadGlobalParametersAsync<CodeAction>("CodeAction").ConfigureAwait(false);
        AddList(codeAction);

        var setting = await Model.Settings.GetParametersAsync(runtime).ConfigureAwait(false);
        AddList(setting);

        var ldapConf = wsRuntime.DirectoryAccessSync?.Settings;
        ldapConf ??= await DirectoryAccessSync.GetParamsAsync(runtime, wsRuntime.ServerSettings.DefaultLDAPConfig).ConfigureAwait(false);
        Add(ldapConf);

        Add(wsRuntime.ServerSettings.OpenIddictServerSettings);
    }

    /// <summary>
    /// Used only during an install from UpdateAsync. It deletes stored code actions and plugins,
    /// resets CORS, logger and LDAP state, and deletes the OpenIddict server settings, so the
    /// imported data replaces them rather than merging in.
    /// </summary>
    private async Task<object> ClearDatabaseAsync()
    {
        await provider.DeleteGlobalParametersAsync("CodeAction").ConfigureAwait(false);
        await provider.DeleteGlobalParametersAsync("Plugin").ConfigureAwait(false);

        wsRuntime.CorsManager?.Reset();
        wsRuntime.LoggerFactory?.Reset();

        if (wsRuntime.DirectoryAccessSync != null)
        {
            await wsRuntime.DirectoryAccessSync.ResetSettingsAsync().ConfigureAwait(false);
        }

        await OpenIddict.OpenIddictServerSettings.DeleteAsync(wsRuntime).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Applies each non-null section in a fixed order: code actions, plugins, CORS, logger,
    /// multi-server, single-server, settings, LDAP, OpenIddict. Each dictionary is turned back into
    /// its typed object by a JSON round trip. An exception in one section stops the later sections
    /// from being applied.
    /// </summary>
    public async Task<object> UpdateDatabaseAsync()
    {
        if (CodeAction != null)
        {
            var codeActions = CodeAction.Keys.Select(key => GetObject<CodeAction>(CodeAction[key]));
            foreach (var codeAct in codeActions)
            {
                await provider.SaveGlobalParameterAsync("CodeAction", codeAct.Name, codeAct).ConfigureAwait(false);
            }
        }

        if (Plugin != null)
        {
            var plugins = Plugin.Keys.Select(key => GetObject<Model.Plugin>(Plugin[key]));
            foreach (var plugin in plugins)
            {
                await provider.SaveGlobalParameterAsync("Plugin", plugin.Name, plugin).ConfigureAwait(false);
                // Every plugin is stored, but the one named RealTimeTrackingPlugin is not pushed
                // into the running plugin settings.
                if (!plugin.Name.Equals("RealTimeTrackingPlugin"))
                {
                    wsRuntime.UpdatePluginSettings(plugin);
                }
            }
        }

        if (CorsSettings != null)
        {
            var corsSettings = GetObject<CorsSettings>(CorsSettings);

            // Taken as a writer lock so readers in LoadSettingsFromDatabaseAsync never see a
            // half-updated CORS configuration. The logger update below works the same way.
            using (await ConfigApi.CorsReaderWriterLock.WriterLockAsync())
            {
                wsRuntime.CorsManager.Update(corsSettings);
            }
        }

        if (LoggerSettings != null)
        {
            var loggerSettings = GetObject<LoggerConfig>(LoggerSettings);

            using (await ConfigApi.LoggerReaderWriterLock.WriterLockAsync())
            {
                wsRuntime.LoggerFactory.Update(loggerSettings);
            }
        }

        if (MultiServerSettings != null)
        {
            await wsRuntime.MultiServerSettingsSource.SaveSettingsAsync(GetObject<MultiServerSettings>(MultiServerSettings)).ConfigureAwait(false);
        }

        if (SingleServerSettings != null)
        {
            await wsRuntime.SingleServerSettingsSource.SaveSettingsAsync(GetObject<SingleServerSettings>(SingleServerSettings)).ConfigureAwait(false);
        }

        if (Settings != null)
        {
            var settings = Settings.Keys.Select(key => GetObject<Model.Settings>(Settings[key]));
            foreach (var setting in settings)
            {
                // Stored under the lowercase key "settings", not the property name.
                await provider.SaveGlobalParameterAsync("settings", setting.Name, setting).ConfigureAwait(false);
            }
        }

        if (LDAPConf != null)
        {
            var ldapConf = GetObject<LDAPConf>(LDAPConf);

            await wsRuntime.DirectoryAccessSync.UpdateSettingsAsync(ldapConf).ConfigureAwait(false);
        }

        if (OpenIddictServerSettings != null)
        {
            var openIddictServerSettings = GetObject<OpenIddictServerSettings>(OpenIddictServerSettings);

            await OpenIddict.OpenIddictServerSettings.UpdateAsync(wsRuntime, openIddictServerSettings).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Fills a fresh instance from the database. With isExport it returns the JSON as a stream;
    /// otherwise it writes metadata.json and returns the boxed true from Save.
    /// </summary>
    public static async Task<object> DownloadAsync(WorkflowServerRuntime wsRuntime, ExportSettings settings = null, bool isExport = false)
    {
        Metadata metadata = new Metadata(wsRuntime);
        await metadata.LoadFromDatabaseAsync(settings).ConfigureAwait(false);

        if (isExport)
        {
            return metadata.GetStream();
        }

        return metadata.Save();
    }

    /// <summary>
    /// The source is streamEntry.Content when an entry is given, else metadata.json. If that source
    /// is missing or empty, the method returns false before any database change. With isInstall,
    /// existing state is cleared first. For a zip import in developer mode, the imported data is
    /// also written to metadata.json so the file matches the database.
    /// </summary>
    public static async Task<object> UpdateAsync(WorkflowServerRuntime wsRuntime, bool isInstall = false, StreamEntry streamEntry = null)
    {
        Metadata metadata = new Metadata(wsRuntime);
        bool isUnZipping = streamEntry != null;
        if (isUnZipping ? !metadata.Load(streamEntry.Content) : !metadata.Load())
            return false;

        if (isInstall)
        {
            await metadata.ClearDatabaseAsync().ConfigureAwait(false);
        }

        await metadata.UpdateDatabaseAsync().ConfigureAwait(false);

        if (wsRuntime.ServerSettings.DeveloperMode && isUnZipping)
            metadata.Save();

        return true;
    }

    /// <summary>
    /// Works only in developer mode, and returns false otherwise without touching anything. It
    /// loads the current file, or keeps an empty object if there is none, removes the item, and
    /// rewrites the file.
    /// </summary>
    public static bool TryFileDelete<T>(WorkflowServerRuntime wsRuntime, string name = "")
    {
        if (!wsRuntime.ServerSettings.DeveloperMode)
            return false;

        Metadata metadata = new Metadata(wsRuntime);
        metadata.Load();
        metadata.Delete<T>(name);
        metadata.Save();

        return true;
    }

    /// <summary>
    /// Same as the single-name form, but applies every name in one load and save cycle. Names that
    /// are not present are skipped without error.
    /// </summary>
    public static bool TryFileDelete<T>(WorkflowServerRuntime wsRuntime, params string[] names)
    {
        if (!wsRuntime.ServerSettings.DeveloperMode)
            return false;

        Metadata metadata = new Metadata(wsRuntime);
        metadata.Load();

        foreach (var name in names)
        {
            metadata.Delete<T>(name);
        }
        metadata.Save();

        return true;
    }

    /// <summary>
    /// If T implements IEnumerable, each element is added on its own. For example, a List of
    /// plugins adds every plugin under its name. Any other object is added whole. Only developer
    /// mode writes the file.
    /// </summary>
    public static bool TryFileSave<T>(WorkflowServerRuntime wsRuntime, T obj)
    {
        if (!wsRuntime.ServerSettings.DeveloperMode)
            return false;
        Metadata metadata = new Metadata(wsRuntime);
        metadata.Load();

        if (typeof(T).GetInterface(nameof(IEnumerable)) == null)
        {
            metadata.Add(obj);
        }
        else
        {
            foreach (object item in (obj as IEnumerable))
                metadata.Add(item);
        }

        metadata.Save();
        return true;
    }

    /// <summary>
    /// Converts by serializing the dictionary to JSON and deserializing it as T, so the key names
    /// must match T's member names for the values to carry over.
    /// </summary>
    public static T GetObject<T>(Dictionary<string, object> dict)
    {
        var json = JsonConvert.SerializeObject(dict);
        var res = JsonConvert.DeserializeObject<T>(json);
        return res;
    }

    /// <summary>
    /// A dictionary input is returned as is when it is a Dictionary&lt;string, object&gt;, and as
    /// null otherwise. Public instance fields come first, then public properties, each read by
    /// reflection. A null obj yields null.
    /// </summary>
    public static Dictionary<string, object> ObjectToDictionary<T>(T obj)
        where T : class
    {
        if (obj is IDictionary dictionary)
            return dictionary as Dictionary<string, object>;

        var fields = obj?.GetType().GetFields().ToDictionary(x => x.Name, x => x.GetValue(obj));
        var properties = obj?.GetType().GetProperties().ToDictionary(x => x.Name, x => x.GetValue(obj));

        return fields?.Concat(properties).ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Writes the export JSON as a metadata.json entry in the archive. If the download does not
    /// produce a stream, the entry is left empty.
    /// </summary>
    public static async Task AddEntryAsync(WorkflowServerRuntime wsRuntime, ZipArchive archive, ExportSettings settings)
    {
        var stream = await DownloadAsync(wsRuntime, settings, true) as System.IO.Stream;

        var entry = archive.CreateEntry("metadata.json");
        using (var zip = entry.Open())
        {
            stream?.CopyTo(zip);
        }
    }
}
