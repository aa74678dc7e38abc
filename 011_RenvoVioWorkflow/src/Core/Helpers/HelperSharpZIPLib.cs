/*
 * Wraps SharpZipLib to build and extract ZIP archives and gzip-compressed tar archives. Directory
 * compression to ZIP walks the tree itself through a private recursive overload, while the tar
 * version takes its file list from HelperFiles.GetAllFiles; file-list compression filters each
 * path with HelperParser.CheckMask and stores it under its bare file name. Tar extraction takes
 * two passes: CheckTarEntriesInsideDirectory reads every entry and throws if one resolves outside
 * the target, and only then is the archive reopened and extracted. ArchiveType and FilesExtensions
 * let callers turn a chosen type into a file extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace RenvoVio.Workflow.Core.Helpers
{
    /// <summary>
    /// ICSharpCode.SharpZipLib.dll
    /// </summary>
    public static class HelperSharpZIPLib
    {
        /// <summary>
        /// NotCorrect = 0 is the default value and has no compressor behind it; CompressProvider
        /// has no branch for it, so nothing is written or extracted.
        /// </summary>
        public enum ArchiveType
        {
            NotCorrect = 0, ZIP, TarGZ
        }

        /// <summary>
        /// Extensions have no leading dot, as Path.ChangeExtension accepts them; with TarGZ,
        /// removing the last extension and then applying "tar.gz" turns "x.tar.gz" into "x.tar" and
        /// then back into "x.tar.gz", and turns "x" into "x.tar.gz".
        /// </summary>
        public static Dictionary<ArchiveType, string> FilesExtensions = new Dictionary<ArchiveType, string>()
        {
            { ArchiveType.NotCorrect, "" },
            { ArchiveType.ZIP, "zip" },
            { ArchiveType.TarGZ, "tar.gz" }
        };
        /// <summary>
        /// Complete compression of a specific directory and writing to the archive
        /// </summary>
        /// <param name="zipPath"></param>
        /// <param name="directoryPath"></param>
        /// <param name="subDirectory"></param>
        /// <param name="maskSubDirectories"></param>
        /// <param name="maskFiles"></param>
        public static void CompressDirectoryToZIP(string zipPath, string directoryPath, bool subDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            using (ZipFile zipFile = ZipFile.Create(zipPath))
            {
                // A ZipFile must be in update mode before Add is called, and the queued entries
                // are written to the archive only at CommitUpdate.
                zipFile.BeginUpdate();

                // The folder's own name becomes the top-level entry, so compressing "C:\data\logs"
                // stores its contents under "logs".
                CompressDirectoryToZIP(
                    zipFile,
                    new DirectoryInfo(directoryPath).Name,
                    directoryPath,                    
                    subDirectory,
                    maskSubDirectories,
                    maskFiles);

                zipFile.CommitUpdate();
                zipFile.Close();
            }
        }

        /// <summary>
        /// Complete compression of a specific directory and writing to the archive
        /// </summary>
        /// <param name="tgzPath"></param>
        /// <param name="directoryPath"></param>
        /// <param name="subDirectory"></param>
        /// <param name="maskSubDirectories"></param>
        /// <param name="maskFiles"></param>
        public static void CompressDirectoryToTGZ(string tgzPath, string directoryPath, bool subDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            using (Stream fileStream = File.Create(tgzPath))
            using (Stream gzipStream = new GZipOutputStream(fileStream))
            using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(gzipStream))
            {
                // The root path is changed to forward slashes and loses any trailing slash,
                // because TarArchive cuts this prefix plus the separator after it from entry
                // names, which leaves entries relative to the compressed folder.
                tarArchive.RootPath = directoryPath.Replace('\\', '/');
                if (tarArchive.RootPath.EndsWith("/"))
                {
                    tarArchive.RootPath = tarArchive.RootPath.Remove(tarArchive.RootPath.Length - 1);
                }

                TarEntry tarEntry = TarEntry.CreateEntryFromFile(directoryPath);
                // The folder entry is written with recursion off, so only the folder itself is
                // added here; its files are added one by one below.
                tarArchive.WriteEntry(tarEntry, false);

                // Masks behave as in GetAllFiles; subfolders get no entries of their own and
                // appear only in the paths of their files.
                foreach (var fileInfo in HelperFiles.GetAllFiles(directoryPath, subDirectory, maskSubDirectories, maskFiles))
                {
                    tarEntry = TarEntry.CreateEntryFromFile(fileInfo.FullName);
                    tarArchive.WriteEntry(tarEntry, true);
                }

                tarArchive.Close();
            }
        }

        /// <summary>
        /// Complete compression of a specific directory and writing to the archive
        /// </summary>
        /// <param name="zipFile"></param>
        /// <param name="directoryName"></param>
        /// <param name="directoryPath"></param>
        /// <param name="subDirectory"></param>
        /// <param name="maskSubDirectories"></param>
        /// <param name="maskFiles"></param>
        private static void CompressDirectoryToZIP(ZipFile zipFile, string directoryName, string directoryPath, bool subDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            // directoryName is the entry prefix inside the archive and gains one folder name per
            // level of recursion; directoryPath is the folder on disk that it mirrors.
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            // Every visited folder gets its own directory entry, so an empty folder that passes
            // the mask still shows up in the archive.
            zipFile.AddDirectory(directoryName);

            foreach (var fileInfo in directoryInfo.GetFiles(maskFiles).ToList())
            {
                zipFile.Add(fileInfo.FullName, Path.Combine(directoryName, fileInfo.Name));
            }

            if(!subDirectory)
            {
                return;
            }

            string path = string.Empty;
            foreach (var directoryInfoSub in directoryInfo.GetDirectories(maskSubDirectories))
            {
                // The prefix grows per level, e.g. "logs" plus subfolder "sub" gives "logs" +
                // separator + "sub" for the entries below it.
                path = Path.Combine(directoryName, directoryInfoSub.Name);
                CompressDirectoryToZIP(
                    zipFile,
                    path,
                    directoryInfoSub.FullName,
                    subDirectory,
                    maskSubDirectories,
                    maskFiles);
            }
        }

        /// <summary>
        /// Complete compression of files and writing to an archive
        /// </summary>
        /// <param name="zipPath"></param>
        /// <param name="filesPaths"></param>
        /// <param name="maskFiles"></param>
        public static void CompressFilesToZIP(string zipPath, List<string> filesPaths, string maskFiles = "*")
        {
            using (ZipFile zipFile = ZipFile.Create(zipPath))
            {
                zipFile.BeginUpdate();
                foreach (var filePath in filesPaths)
                {
                    // Paths that fail the mask are skipped without error.
                    if (!HelperParser.CheckMask(filePath, maskFiles))
                    {
                        continue;
                    }

                    // Entries are stored flat under their bare file names, so the inputs' folder
                    // structure is not kept.
                    zipFile.Add(filePath, Path.GetFileName(filePath));
                }
                zipFile.CommitUpdate();
                zipFile.Close();
            }
        }

        /// <summary>
        /// Complete compression of files and writing to an archive
        /// </summary>
        /// <param name="tgzPath"></param>
        /// <param name="filesPaths"></param>
        /// <param name="maskFiles"></param>
        public static void CompressFilesToTGZ(string tgzPath, List<string> filesPaths, string maskFiles = "*")
        {
            using (Stream fileStream = File.Create(tgzPath))
            using (Stream gzipStream = new GZipOutputStream(fileStream))
            using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(gzipStream))
            {
                tarArchive.RootPath = tgzPath.Replace('\\', '/');
                TarEntry tarEntry;

                foreach (var filePath in filesPaths)
                {
                    if (!HelperParser.CheckMask(filePath, maskFiles))
                    {
                        continue;
                    }

                    tarEntry = TarEntry.CreateEntryFromFile(filePath);
                    // The entry name is replaced with the bare file name, so the tar archive is
                    // flat like the ZIP version and input folders are dropped.
                    tarEntry.Name = Path.GetFileName(filePath);
                    tarArchive.WriteEntry(tarEntry, true);
                }

                tarArchive.Close();
            }
        }

        /// <summary>
        /// Extracting all files from an archive
        /// </summary>
        /// <param name="zipPath"></param>
        /// <param name="directoryPath"></param>
        public static void UnCompressZIP(string zipPath, string directoryPath)
        {
            FastZip fastZip = new FastZip();
            string fileFilter = null;
            fastZip.ExtractZip(zipPath, directoryPath, fileFilter);
        }

        /// <summary>
        /// Extracting all files from an archive
        /// </summary>
        /// <param name="tgzPath"></param>
        /// <param name="directoryPath"></param>
        public static void UnCompressTGZ(string tgzPath, string directoryPath)
        {
            // Both paths are changed to forward slashes first, so the check and the extraction
            // work on the same strings.
            tgzPath = tgzPath.Replace('\\', '/');
            directoryPath = directoryPath.Replace('\\', '/');

            // The check reads the whole archive in its own pass before extraction starts, so a bad
            // entry throws InvalidDataException before any file is written.
            CheckTarEntriesInsideDirectory(tgzPath, directoryPath);

            using (Stream fileStream = File.OpenRead(tgzPath))
            using (Stream gzipStream = new GZipInputStream(fileStream))
            using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream))
            {
                tarArchive.ExtractContents(directoryPath);
                tarArchive.Close();
                gzipStream.Close();
                fileStream.Close();
            }
        }

        /// <summary>
        /// Checking that every entry of the archive is extracted inside the directory
        /// </summary>
        /// <param name="tgzPath"></param>
        /// <param name="directoryPath"></param>
        private static void CheckTarEntriesInsideDirectory(string tgzPath, string directoryPath)
        {
            // rootPath is the absolute target ending in exactly one separator; a null or empty
            // target means the current directory.
            string rootPath = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (Stream fileStream = File.OpenRead(tgzPath))
            using (Stream gzipStream = new GZipInputStream(fileStream))
            using (TarInputStream tarStream = new TarInputStream(gzipStream))
            {
                TarEntry tarEntry;
                while ((tarEntry = tarStream.GetNextEntry()) != null)
                {
                    string name = tarEntry.Name;
                    // A rooted entry name loses its root, e.g. "/etc/x" is checked as "etc/x"
                    // under the target.
                    if (Path.IsPathRooted(name))
                    {
                        name = name.Substring(Path.GetPathRoot(name).Length);
                    }

                    string entryPath = Path.GetFullPath(Path.Combine(rootPath, name.Replace('/', Path.DirectorySeparatorChar)));
                    // Adding a separator lets an entry that resolves to the root itself pass. With
                    // root "/out/", "a/b" becomes "/out/a/b/" and passes, "../x" becomes "/x/" and
                    // fails, and "/out2/x" fails because the root ends in a separator.
                    if (!(entryPath + Path.DirectorySeparatorChar).StartsWith(rootPath, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("Archive entry is outside the target directory: " + tarEntry.Name);
                    }
                }
            }
        }
    }
}
