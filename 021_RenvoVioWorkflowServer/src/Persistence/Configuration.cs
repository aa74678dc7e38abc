/*
 * Packages server configuration (users, metadata and workflow schemes) into zip archives, and
 * restores it from them. ExportAsync builds the archive in memory from whichever parts the
 * settings include, and always adds a version entry. BackupAsync exports everything and writes the
 * archive into a folder under a file name that does not clash. ImportAsync first copies every
 * valid entry into memory, then runs the selected part updates concurrently. UpdateAsync, AddAsync
 * and DownloadAsync apply the same three-part fan-out, and the first two recompile global code
 * actions once every part has finished.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace RenvoVio.WorkflowServer.Persistence;

public static class Configuration
{
    /// <summary>
    /// Exports with the full-load settings, creates the target folder if it is missing, and copies
    /// the archive stream into a new .zip file there. It returns the boxed value true instead of a
    /// response object.
    /// </summary>
    public static async Task<object> BackupAsync(WorkflowServerRuntime wsRuntime, string path)
    {
        var exportSettings = ExportSettings.GetFullLoadExportSettings();
        var response = await ExportAsync(wsRuntime, exportSettings).ConfigureAwait(false);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // Existing names are compared without their extensions, so a file with the same base name
        // and any extension still counts as taken.
        var files = Directory.GetFiles(path).Select(Path.GetFileNameWithoutExtension).ToArray();

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(response.FileName);
        var copyFileName = fileNameWithoutExtension;

        var i = 1;
        // Suffixes are tried in turn: if X and X (1) already exist, the loop tests X (1) and then
        // X (2), and the backup is written as X (2).zip.
        while (files.Contains(copyFileName))
        {
            copyFileName = $"{fileNameWithoutExtension} ({i++})";
        }

        var outputPath = Path.Combine(path, copyFileName + ".zip");
        using (var outputFileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
        {
            await response.Stream.CopyToAsync(outputFileStream).ConfigureAwait(false);
        }

        wsRuntime.WorkflowRuntime.LogInfoIfLoggerExists("Backup of configuration has been created");

        return true;
    }

    public static async Task<object> UpdateAsync(WorkflowServerRuntime wsRuntime)
    {
        // The three parts update concurrently, so none of them may depend on another finishing
        // first. Global code actions are compiled only after all three have completed.
        await Task.WhenAll(SchemeExtension.UpdateAsync(wsRuntime, true),
                           Metadata.UpdateAsync(wsRuntime, true),
                           User.UpdateAsync(wsRuntime, true)
        ).ConfigureAwait(false);
        await wsRuntime.WorkflowRuntime.CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);

        wsRuntime.WorkflowRuntime.LogInfoIfLoggerExists("Configuration in database has been updated");

        return new SuccessResponse();
    }

    public static async Task<object> AddAsync(WorkflowServerRuntime wsRuntime)
    {
        // Matches UpdateAsync except that it passes false instead of true to each part's update.
        await Task.WhenAll(SchemeExtension.UpdateAsync(wsRuntime, false),
                           Metadata.UpdateAsync(wsRuntime, false),
                           User.UpdateAsync(wsRuntime, false)
        ).ConfigureAwait(false);
        await wsRuntime.WorkflowRuntime.CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);

        wsRuntime.WorkflowRuntime.LogInfoIfLoggerExists("Configuration in database has been added");

        return new SuccessResponse();
    }

    public static async Task<object> DownloadAsync(WorkflowServerRuntime wsRuntime)
    {
        // Runs the three parts' downloads concurrently and logs once all of them have finished.
        await Task.WhenAll(SchemeExtension.DownloadAsync(wsRuntime),
                           Metadata.DownloadAsync(wsRuntime),
                           User.DownloadAsync(wsRuntime)
        ).ConfigureAwait(false);

        wsRuntime.WorkflowRuntime.LogInfoIfLoggerExists("Configuration has been download on file system");

        return new SuccessResponse();
    }

    /// <summary>
    /// The archive name carries the current local date in MMddyy form, so exports made on the same
    /// day get identical names. A null settings object is replaced by a default ExportSettings
    /// instance.
    /// </summary>
    public static async Task<StreamResponse> ExportAsync(WorkflowServerRuntime wsRuntime, ExportSettings exportSettings = null)
    {
        if (wsRuntime == null)
        {
            throw new ArgumentNullException();
        }

        var stream = new MemoryStream();
        exportSettings ??= new ExportSettings();
        var fileName = $"wfs_{DateTime.Now:MMddyy}.zip";

        // leaveOpen is true so the memory stream outlives the archive. The archive has to be
        // disposed before Position is reset, because disposing it writes the closing zip
        // structures.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            if (exportSettings.IncludeUsers.Value)
            {
                await User.AddEntryAsync(wsRuntime, archive, exportSettings).ConfigureAwait(false);
            }

            if (exportSettings.IncludeMetadata.Value)
            {
                await Metadata.AddEntryAsync(wsRuntime, archive, exportSettings).ConfigureAwait(false);
            }

            if (exportSettings.IncludeWorkflows)
            {
                await SchemeExtension.AddEntryAsync(wsRuntime, archive).ConfigureAwait(false);
            }

            // The version entry is written whatever the settings are. ImportAsync skips that entry
            // when reading.
            await FilePersistence.AddVersionEntryAsync(wsRuntime, archive).ConfigureAwait(false);
        }

        stream.Position = 0;

        return new StreamResponse((stream, fileName));
    }

    public static async Task<object> ImportAsync(WorkflowServerRuntime wsRuntime, Stream stream, string JsonImportSettings)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        ImportSettings importSettings;
        try
        {
            importSettings = JsonConvert.DeserializeObject<ImportSettings>(JsonImportSettings);
        }
        catch (Exception)
        {
            // Any deserialization failure is replaced by a generic message, and the original
            // exception is not attached.
            throw new Exception("Invalid import settings!");
        }

        StreamEntry metadata = null;
        StreamEntry users = null;
        var workflows = new Dictionary<string, Stream>();

        try
        {
            // The archive is opened with leaveOpen set to true, and each entry is copied into its
            // own memory stream here so the updates can read it after the archive is disposed.
            using (var zipArchive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in zipArchive.Entries)
                {
                    // Root-level entries have an empty directory name. Only entries whose full
                    // path starts with "Workflow" are accepted from subfolders.
                    switch (Path.GetDirectoryName(entry.FullName))
                    {
                        case "":
                        {
                            if (entry.Name == "version.txt")
                            {
                                // continue moves on to the next archive entry, whereas break in
                                // the other branches only leaves the switch.
                                continue;
                            }

                            if (entry.Name == "metadata.json")
                            {
                                metadata = new StreamEntry(entry.Name, ReadEntry(entry));
                                break;
                            }

                            if (entry.Name == "users.json")
                            {
                                users = new StreamEntry(entry.Name, ReadEntry(entry));
                                break;
                            }

                            if (entry.FullName.StartsWith("Workflow"))
                            {
                                // Workflows are keyed by the bare entry name, so two entries with
                                // the same file name in different folders keep only the one read
                                // last.
                                workflows[entry.Name] = ReadEntry(entry);
                                break;
                            }

                            throw new Exception("The file " + entry.FullName + " is invalid. Operation canceled.");
                        }
                        case null:
                            throw new Exception("The file " + entry.FullName + " is invalid. Operation canceled.");
                        default:
                        {
                            if (entry.FullName.StartsWith("Workflow"))
                            {
                                workflows[entry.Name] = ReadEntry(entry);
                                break;
                            }

                            throw new Exception("The file " + entry.FullName + " is invalid. Operation canceled.");
                        }
                    }
                }
            }
        }
        catch (InvalidDataException)
        {
            // A stream that is not a readable zip surfaces as InvalidDataException and is reported
            // with a generic message.
            throw new Exception("The file is invalid. Operation canceled.");
        }

        // A part is imported only when the archive contained it and the settings ask for it. If no
        // part qualifies, WhenAll completes at once.
        var hasWorkflows = workflows.Count > 0 && importSettings.IncludeWorkflows;
        var hasMetadata = metadata != null && importSettings.IncludeMetadata;
        var hasUsers = users != null && importSettings.IncludeUsers;
        var tasks = new List<Task>();
        if (hasWorkflows)
        {
            tasks.Add(SchemeExtension.UpdateAsync(wsRuntime, true, workflows));
        }

        if (hasMetadata)
        {
            tasks.Add(Metadata.UpdateAsync(wsRuntime, true, metadata));
        }

        if (hasUsers)
        {
            tasks.Add(User.UpdateAsync(wsRuntime, true, users));
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Recompiling depends on the metadata import, so it waits until every update task has
        // finished.
        if (hasMetadata)
        {
            await wsRuntime.WorkflowRuntime.CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);
        }

        wsRuntime.WorkflowRuntime.LogInfoIfLoggerExists("Configuration has been imported");

        return new SuccessResponse();
    }

    /// <summary>
    /// Copies the entry into a memory stream rewound to the start, so callers can read it after the
    /// archive is disposed.
    /// </summary>
    private static Stream ReadEntry(ZipArchiveEntry entry)
    {
        var memoryStream = new MemoryStream();
        using (var entryStream = entry.Open())
        {
            entryStream.CopyTo(memoryStream);
        }

        memoryStream.Position = 0;
        return memoryStream;
    }
}

/// <summary>
/// Two flags for whether forms and workflows are included.
/// </summary>
public abstract class ConfigurationSettings
{
    public bool IncludeForms { get; set; }
    public bool IncludeWorkflows { get; set; }
}
