/*
 * Finds and serves the JSON log files written by the file target, whose names share the configured
 * file's base name. GetFilesList picks files whose events may fall in a date range, judged by each
 * file's last write time and the timestamp of its first event. GetFilesAsync returns one file as a
 * raw stream, or several packed into an in-memory zip. GetEntries returns the last lines of the
 * newest readable file in the directory, with their rendered messages. Every read uses ReadWrite
 * sharing, so a file the logger still holds open can be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Logging;
using Serilog.Formatting.Compact.Reader;

namespace RenvoVio.Logging.Filesystem
{
    public class FileDownloader
    {
        /// <summary>
        /// Configured log path. Its directory is searched, and its name without extension is the
        /// prefix of matching files: "log.txt" gives the pattern "log*", which matches "log.txt"
        /// and "log_001.txt".
        /// </summary>
        private readonly string _fileName;
        private readonly ILogger _logger;
        public FileDownloader(string fileName, ILogger logger = null)
        {
            _fileName = fileName;
            _logger = logger;
        }
        
        public List<string> GetFilesList(DateTimeOffset startDate, DateTimeOffset endDate)
        {  
            var directory = Path.GetDirectoryName(_fileName);
            var utcStart = startDate.UtcDateTime;
            var utcEnd = endDate.UtcDateTime;
            // A file last written before the start cannot hold events in range, so it is dropped.
            // Sorting by ascending write time lets the loop stop at the first file that begins
            // after the end. An empty directory part means the current directory.
            var files = new DirectoryInfo(string.IsNullOrWhiteSpace(directory) ? "." : directory).GetFiles(Path.GetFileNameWithoutExtension(_fileName) + "*")
                .Where(f => f.LastWriteTimeUtc >= utcStart)
                .OrderBy(f => f.LastWriteTimeUtc);

            var result = new List<string>();

            foreach (var fileInfo in files)
            {
                using (var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                using (var reader = new LogEventReader(sr))
                {
                    try
                    {
                        // Only the first event is read, since it is the earliest in the file. If
                        // it is later than utcEnd, this file and every later file are out of
                        // range, so the loop breaks. A file with no events is skipped without
                        // being listed.
                        if (reader.TryRead(out var evt))
                        {
                            if (evt.Timestamp <= utcEnd)
                                result.Add(fileInfo.Name);
                            else
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A file that fails to parse, such as a plain-text file matching the
                        // prefix, is logged and skipped instead of aborting the whole list.
                        _logger?.Info(e, "An exception caught while attempting to read " + fileInfo.FullName +
                                         ". Possible not a json-log file");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every name is resolved inside the log directory by GetPathInDirectory, so a name that
        /// climbs out of it throws ArgumentException. The caller owns the returned stream and must
        /// dispose it.
        /// </summary>
        public async Task<(Stream Stream, string Name)> GetFilesAsync(IEnumerable<string> list)
        {
            var directory = Path.GetDirectoryName(_fileName);
            
            // A single name is returned as an open file stream under its own name, without
            // zipping. An empty list falls through and yields an empty "logs.zip".
            if (list.Count() == 1)
            {
                var fileName = list.First();
                var fs = new FileStream(GetPathInDirectory(directory, fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return (fs, fileName);
            }

            var memoryStream = new MemoryStream();

            // leaveOpen is true, so disposing the archive writes the zip's central directory but
            // keeps memoryStream usable.
            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                foreach (var fileName in list)
                {
                    var zipFile = archive.CreateEntry(fileName);
                    using (var fs = new FileStream(GetPathInDirectory(directory, fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entryStream = zipFile.Open())
                    {
                        await fs.CopyToAsync(entryStream).ConfigureAwait(false);
                    }  
                }
            }

            // Rewinding lets the caller read the zip from its first byte.
            memoryStream.Position = 0;
            
            return (memoryStream, "logs.zip");
        }

        /// <summary>
        /// Searches every file in the directory, not only those with the prefix, newest first. Each
        /// file's lines go into a ring buffer of size count. position wraps to 0, and fileIsFilled
        /// records that older lines were overwritten. Only a file's first line is parsed as a
        /// check; if that fails, the next file is tried. The first file that passes is returned,
        /// and null comes back when none pass.
        /// </summary>
        public List<FileEntry> GetEntries(int count)
        {
            var directory = Path.GetDirectoryName(_fileName);
                

            var files = new DirectoryInfo(string.IsNullOrWhiteSpace(directory) ? "." : directory).GetFiles()
                .OrderByDescending(f => f.LastWriteTimeUtc);

            int position = 0;
            bool fileIsFilled = false;
            string[] entries = new string[count];

            foreach (var fileInfo in files)
            {
                bool isFirstRow = true;
                bool isErrorInFile = false;

                using (var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        while (!sr.EndOfStream)
                        {
                            string row = sr.ReadLine();
                            if (isFirstRow)
                            {
                                try
                                {
                                    LogEventReader.ReadFromString(row);
                                    isFirstRow = false;
                                }
                                catch (Exception e)
                                {
                                    _logger?.Error(e, "An exception caught while attempting to read " + fileInfo.FullName + ". Possible not a json-log file");
                                    isErrorInFile = true;
                                    break;
                                }
                            }

                            entries[position] = row;
                            position++;

                            if (position == count)
                            {
                                position = 0;
                                if (!fileIsFilled) fileIsFilled = true;
                            }
                        }

                        if (isErrorInFile)
                        {
                            continue;
                        }

                        int firstIndex = 0;

                        if (fileIsFilled)
                        {
                            firstIndex = position;
                        }

                        // This puts the ring buffer back into chronological order. Example with
                        // count 3 and lines a to e: the buffer ends as [d,e,c] with position 2, so
                        // firstIndex is 2. Slot 0 gets 3-2+0=1, slot 1 gets 2, and slot 2 gets 0,
                        // giving c, d, e. Blank slots and blank lines are dropped, and each kept
                        // line is parsed again to render its message.
                        return entries.Select((s, i) => new { Val = s, Index = i < firstIndex ? count - firstIndex + i: i - firstIndex }).Where(x => !string.IsNullOrWhiteSpace(x.Val))
                            .OrderBy(x => x.Index).Select(x => new FileEntry() { EntryText = x.Val, RenderedMessage = LogEventReader.ReadFromString(x.Val).RenderMessage() }).ToList();
                    }
                }

            return null;
        }

        /// <summary>
        /// Resolves fileName against the full directory path and rejects it unless the result
        /// starts with that path plus a trailing separator. So "../other.txt" or an absolute path
        /// elsewhere throws, and the ordinal check makes letter case count.
        /// </summary>
        private static string GetPathInDirectory(string directory, string fileName)
        {
            var baseDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(directory) ? "." : directory);
            var prefix = baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, fileName));
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new ArgumentException("The file is not located in the log directory: " + fileName, nameof(fileName));
            return fullPath;
        }

        /// <summary>
        /// Yields each line of sr lazily until the end of the stream.
        /// </summary>
        private IEnumerable<string> FileByLines(StreamReader sr)
        {
            while (!sr.EndOfStream)
            {
                yield return sr.ReadLine();
            }
        }
    }

    /// <summary>
    /// One raw JSON log line together with its message rendered from the template and its
    /// properties.
    /// </summary>
    public class FileEntry
    {
        public string EntryText { get; set; }
        public string RenderedMessage { get; set; }
    }
}
