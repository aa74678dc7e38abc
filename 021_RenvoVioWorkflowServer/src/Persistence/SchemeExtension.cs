/*
 * Moves workflow schemes between the engine's store and plain files or archive entries.
 * UpdateAsync reads XML texts, parses each one with XmlWorkflowParser, saves it through the
 * runtime's Builder and then applies that scheme's entries from the settings map. DownloadAsync
 * and AddEntryAsync go the other way: they write the XML of each stored scheme plus one JSON map
 * keyed by scheme code and then by setting name. The two Try methods edit that JSON file in place
 * and do nothing unless DeveloperMode is on. The settings helpers all build the file path from
 * GetFolder, so every reader and writer uses one location.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.WorkflowServer.Persistence;

/// <summary>
/// Mirrors the schemes as files, like Metadata and User do for their parts: the folder "Workflow"
/// of the metadata folder holds "&lt;code&gt;.xml" per scheme (with the engine's side file of tags
/// and inlining), and "scheme-settings.json" holds the server's settings of each scheme. Export
/// archives carry the same files under "Workflow/".
/// </summary>
public static class SchemeExtension
{
    private const string FolderName = "Workflow";
    private const string SettingsFileName = "scheme-settings.json";
    private const string SchemeFileExtension = ".xml";

    /// <summary>
    /// Saves the schemes of the folder, or of the archive files when workflows is given, with their
    /// settings. An install also deletes the stored schemes the files do not hold, as Metadata
    /// clears the database before an install.
    /// </summary>
    public static async Task<object> UpdateAsync(WorkflowServerRuntime wsRuntime, bool isInstall = false, Dictionary<string, Stream> workflows = null)
    {
        // A non-null workflows selects the archive as the source; otherwise the metadata folder is
        // read.
        var isUnZipping = workflows != null;
        var schemes = new Dictionary<string, string>();
        Dictionary<string, Dictionary<string, string>> settings;

        if (isUnZipping)
        {
            // Only entries ending in ".xml", in any case, are schemes. The code is the name
            // without folder or extension, so "Order.xml" gives "Order". A later entry with the
            // same code replaces the earlier text.
            foreach (var (name, stream) in workflows.Where(w => w.Key.EndsWith(SchemeFileExtension, StringComparison.OrdinalIgnoreCase)))
            {
                using var reader = new StreamReader(stream);
                schemes[Path.GetFileNameWithoutExtension(name)] = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            // Without a settings entry the map is empty, so schemes are saved and none of their
            // settings change.
            settings = workflows.TryGetValue(SettingsFileName, out var settingsStream)
                ? ReadSettings(await new StreamReader(settingsStream).ReadToEndAsync().ConfigureAwait(false))
                : new Dictionary<string, Dictionary<string, string>>();
        }
        else
        {
            var folder = GetFolder(wsRuntime);
            // Returning here happens before the store is touched, so an install from a missing
            // folder deletes nothing.
            if (!Directory.Exists(folder))
            {
                return false;
            }

            // Only files directly in the folder are read, not those in subfolders.
            foreach (var file in Directory.GetFiles(folder, "*" + SchemeFileExtension))
            {
                schemes[Path.GetFileNameWithoutExtension(file)] = await File.ReadAllTextAsync(file).ConfigureAwait(false);
            }

            settings = LoadSettings(wsRuntime);
        }

        var runtime = wsRuntime.WorkflowRuntime;

        // Deletion runs before any save. ContainsKey uses the dictionary's default comparer, which
        // is case-sensitive, so a stored code must match its file name exactly to survive.
        if (isInstall)
        {
            foreach (var stored in await DatabaseOperations.GetSchemesAsync(runtime).ConfigureAwait(false))
            {
                if (!schemes.ContainsKey(stored.Code))
                {
                    await DatabaseOperations.DeleteSchemeAsync(runtime, stored.Code).ConfigureAwait(false);
                }
            }
        }

        var parser = new XmlWorkflowParser();
        foreach (var (code, text) in schemes)
        {
            var processDefinition = parser.Parse(runtime, text);
            var (success, errors, failedStep) = await runtime.Builder.SaveProcessSchemeAsync(code, processDefinition).ConfigureAwait(false);
            // Throwing ends the loop: schemes saved before this one stay saved, later ones are not
            // saved, and any install deletions already made remain.
            if (!success)
            {
                throw new Exception($"The scheme '{code}' was not saved ({failedStep}): {string.Join("; ", errors)}");
            }

            // Settings are applied only to codes that were just saved; settings for codes without
            // XML are ignored. Each name and value pair is set with its own call.
            if (settings.TryGetValue(code, out var schemeSettings))
            {
                foreach (var (name, value) in schemeSettings)
                {
                    await wsRuntime.SchemeSettings.SetSchemeSettingAsync(runtime, code, name, value).ConfigureAwait(false);
                }
            }
        }

        // In developer mode a restore from a zip is mirrored to the files.
        if (wsRuntime.ServerSettings.DeveloperMode && isUnZipping)
        {
            // Writes the store back to the folder, so the files match what the zip brought in.
            await DownloadAsync(wsRuntime).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Writes every stored scheme and its settings to the folder.
    /// </summary>
    public static async Task<object> DownloadAsync(WorkflowServerRuntime wsRuntime)
    {
        var folder = GetFolder(wsRuntime);
        Directory.CreateDirectory(folder);
        var files = new SchemeFilePersistence(folder, wsRuntime.WorkflowRuntime);
        var parser = new XmlWorkflowParser();
        var settings = new Dictionary<string, Dictionary<string, string>>();

        foreach (var scheme in await DatabaseOperations.GetSchemesAsync(wsRuntime.WorkflowRuntime).ConfigureAwait(false))
        {
            var xml = await GetSchemeAsync(wsRuntime, scheme.Code).ConfigureAwait(false);
            // GetSchemeAsync gives null when the persistence provider is not an IWorkflowProvider.
            // Such schemes get no file and no settings entry.
            if (xml == null)
            {
                continue;
            }

            // Inlining and tags are taken from the parsed XML itself, and an empty list is passed
            // as the third argument.
            files.SaveScheme(scheme.Code, parser.GetCanBeInlined(xml), new List<string>(), xml.ToString(), parser.GetSchemeTags(xml));
            settings[scheme.Code] = GetSettings(scheme);
        }

        // The settings file is rewritten from the store alone, so entries for codes no longer
        // stored are dropped.
        await File.WriteAllTextAsync(Path.Combine(folder, SettingsFileName), JsonConvert.SerializeObject(settings, Formatting.Indented)).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Adds every stored scheme and the settings file to the archive under "Workflow/".
    /// </summary>
    public static async Task AddEntryAsync(WorkflowServerRuntime wsRuntime, ZipArchive archive)
    {
        var settings = new Dictionary<string, Dictionary<string, string>>();

        foreach (var scheme in await DatabaseOperations.GetSchemesAsync(wsRuntime.WorkflowRuntime).ConfigureAwait(false))
        {
            var xml = await GetSchemeAsync(wsRuntime, scheme.Code).ConfigureAwait(false);
            if (xml == null)
            {
                continue;
            }

            // The same per-scheme data as DownloadAsync, but each scheme becomes a zip entry
            // instead of a file.
            await WriteEntryAsync(archive, scheme.Code + SchemeFileExtension, xml.ToString()).ConfigureAwait(false);
            settings[scheme.Code] = GetSettings(scheme);
        }

        await WriteEntryAsync(archive, SettingsFileName, JsonConvert.SerializeObject(settings, Formatting.Indented)).ConfigureAwait(false);
    }

    public static bool TryFileDelete(WorkflowServerRuntime wsRuntime, string code)
    {
        // Outside developer mode the files are left alone and false is returned.
        if (!wsRuntime.ServerSettings.DeveloperMode)
        {
            return false;
        }

        try
        {
            var folder = GetFolder(wsRuntime);
            // The scheme file is deleted only if it exists; the settings entry is handled
            // separately below.
            if (File.Exists(Path.Combine(folder, code + SchemeFileExtension)))
            {
                new SchemeFilePersistence(folder, wsRuntime.WorkflowRuntime).DeleteScheme(code);
            }

            var settings = LoadSettings(wsRuntime);
            // Remove returns false when the code has no entry, so the file is rewritten only when
            // it actually changes.
            if (settings.Remove(code))
            {
                SaveSettings(wsRuntime, settings);
            }
        }
        catch (Exception e)
        {
            // Any file or JSON error is printed and reported as false instead of being thrown.
            Console.WriteLine(e);
            return false;
        }

        return true;
    }

    public static bool TryFileSaveProperty(WorkflowServerRuntime wsRuntime, string code, string name, string value)
    {
        if (!wsRuntime.ServerSettings.DeveloperMode)
        {
            return false;
        }

        try
        {
            var settings = LoadSettings(wsRuntime);
            if (!settings.TryGetValue(code, out var schemeSettings))
            {
                // A code not yet in the file gets a new empty map, which is stored before the
                // value is set.
                settings[code] = schemeSettings = new Dictionary<string, string>();
            }

            schemeSettings[name] = value;
            SaveSettings(wsRuntime, settings);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return false;
        }

        return true;
    }

    private static string GetFolder(WorkflowServerRuntime wsRuntime) => Path.Combine(wsRuntime.ServerSettings.MetadataFolder, FolderName);

    private static async Task<XElement> GetSchemeAsync(WorkflowServerRuntime wsRuntime, string code)
    {
        // Any other provider type gives null, which callers treat as "skip this scheme".
        return wsRuntime.WorkflowRuntime.PersistenceProvider is IWorkflowProvider provider
            ? await provider.GetSchemeAsync(code, null).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// The names SchemeSettings.SetSchemeSettingAsync takes; tags travel inside the scheme.
    /// </summary>
    private static Dictionary<string, string> GetSettings(Model.WorkflowScheme scheme)
    {
        // Booleans are written with bool.ToString(), giving "True" or "False". A null DefaultForm
        // becomes "", so this value is never null in the JSON. Tags are left out because they
        // travel inside the XML.
        return new Dictionary<string, string>
        {
            { nameof(scheme.DeleteFinalized), scheme.DeleteFinalized.ToString() },
            { nameof(scheme.DontFillIndox), scheme.DontFillIndox.ToString() },
            { nameof(scheme.DontPreExecute), scheme.DontPreExecute.ToString() },
            { nameof(scheme.AutoStart), scheme.AutoStart.ToString() },
            { nameof(scheme.DefaultForm), scheme.DefaultForm ?? string.Empty }
        };
    }

    private static Dictionary<string, Dictionary<string, string>> LoadSettings(WorkflowServerRuntime wsRuntime)
    {
        var file = Path.Combine(GetFolder(wsRuntime), SettingsFileName);
        // A missing settings file reads as an empty map.
        return File.Exists(file) ? ReadSettings(File.ReadAllText(file)) : new Dictionary<string, Dictionary<string, string>>();
    }

    private static Dictionary<string, Dictionary<string, string>> ReadSettings(string json)
    {
        // A null result, for example from the JSON text "null", becomes an empty map, so callers
        // never get null.
        return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json)
               ?? new Dictionary<string, Dictionary<string, string>>();
    }

    private static void SaveSettings(WorkflowServerRuntime wsRuntime, Dictionary<string, Dictionary<string, string>> settings)
    {
        var folder = GetFolder(wsRuntime);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, SettingsFileName), JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    private static async Task WriteEntryAsync(ZipArchive archive, string name, string text)
    {
        // Entry names use a forward slash, for example "Workflow/Order.xml".
        var entry = archive.CreateEntry(FolderName + "/" + name);
        await using var stream = entry.Open();
        // Disposal runs in reverse order, so the writer flushes its text into the entry stream
        // before that stream closes.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(text).ConfigureAwait(false);
    }
}
