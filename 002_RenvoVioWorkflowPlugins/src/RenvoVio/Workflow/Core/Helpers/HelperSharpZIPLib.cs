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
    /// Класс предоставляет методы для сжатия/восстановления файлов из архивых ZIP и tar.gz на основе библиотеки http://www.icsharpcode.net/OpenSource/SharpZipLib/ 
    /// </summary>
    public static class HelperSharpZIPLib
    {
        /// <summary>
        /// Перечисление для определения типа архива. Список поддердживаемых типов
        /// </summary>
        public enum ArchiveType
        {
            /// <summary>
            /// NotCorrect is 0, so an uninitialised ArchiveType value means "unsupported".
            /// </summary>
            NotCorrect = 0,
            ZIP,
            TarGZ
        }

        /// <summary>
        /// Словарь для поддерживаемых архивов и их расширений
        /// </summary>
        public static Dictionary<ArchiveType, string> FilesExtensions = new Dictionary<ArchiveType, string>()
        {
            {ArchiveType.NotCorrect, ""},
            {ArchiveType.ZIP, "zip"},
            {ArchiveType.TarGZ, "tar.gz"}
        };


        /// <summary>
        /// Метод для сжатия каталога в архив ZIP
        /// </summary>
        /// <param name="zipPath">Полный путь к файлу для сохранения архива, включая само наименование файла</param>
        /// <param name="directoryPath">Полный путь к сжимаемому каталогу</param>
        /// <param name="subDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        public static void CompressDirectoryToZIP(string zipPath, string directoryPath, bool subDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            // ZipFile.Create starts a new archive at zipPath. All entries are added between
            // BeginUpdate and CommitUpdate and written to disk only on commit.
            using (var zipFile = ZipFile.Create(zipPath))
            {
                zipFile.BeginUpdate();
                // Entries are placed under the name of the source folder, so unpacking recreates
                // that folder instead of spreading its contents into the target.
                CompressDirectoryToZIP(zipFile, new DirectoryInfo(directoryPath).Name, directoryPath, subDirectory, maskSubDirectories, maskFiles);
                zipFile.CommitUpdate();
                zipFile.Close();
            }
        }

        /// <summary>
        /// Метод для сжатия каталога в архив TAR.GZ
        /// </summary>
        /// <param name="tgzPath">Полный путь к файлу для сохранения архива, включая само наименование файла</param>
        /// <param name="directoryPath">Полный путь к сжимаемому каталогу</param>
        /// <param name="subDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        public static void CompressDirectoryToTGZ(string tgzPath, string directoryPath, bool subDirectory = true,
            string maskSubDirectories = "*", string maskFiles = "*")
        {
            using (var outStream = File.Create(tgzPath))
            using (var gzoStream = new GZipOutputStream(outStream))
            using (var tarArchive = TarArchive.CreateOutputTarArchive(gzoStream))
            {
                // RootPath is cut off the front of each entry name, and that only matches when the
                // separators are the same, so both are normalised to "/" and any trailing slash is
                // removed.
                tarArchive.RootPath = directoryPath.Replace('\\', '/');

                if (tarArchive.RootPath.EndsWith("/"))
                    tarArchive.RootPath = tarArchive.RootPath.Remove(tarArchive.RootPath.Length - 1);

                var rootEntry = TarEntry.CreateEntryFromFile(directoryPath);
                // The root folder entry is written without recursion. Files are then added one by
                // one so that the masks apply.
                tarArchive.WriteEntry(rootEntry, false);

                // Only files are collected, so empty subfolders and folders without matching files
                // are left out of the archive.
                var files = HelperFiles.GetAllFiles(directoryPath, subDirectory, maskSubDirectories, maskFiles);
                foreach (var file in files)
                {
                    var tarEntry = TarEntry.CreateEntryFromFile(file.FullName);
                    tarArchive.WriteEntry(tarEntry, true);
                }

                tarArchive.Close();
            }
        }

        /// <summary>
        /// Вспомогательный метод для сжатия каталогов в архив ZIP
        /// </summary>
        /// <param name="zipFile">Объект ZipFile</param>
        /// <param name="directoryName">Полный путь к архиву</param>
        /// <param name="directoryPath">Полный путь к архивируемому каталогу</param>
        /// <param name="subDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        private static void CompressDirectoryToZIP(ZipFile zipFile, string directoryName, string directoryPath,
            bool subDirectory = true,
            string maskSubDirectories = "*", string maskFiles = "*")
        {
            var directory = new DirectoryInfo(directoryPath);
            // An explicit folder entry is added so that empty folders survive.
            zipFile.AddDirectory(directoryName);

            foreach (var file in directory.GetFiles(maskFiles).ToList())
            {
                // Path.Combine uses the platform separator, so entry names made on Windows contain
                // backslashes.
                zipFile.Add(file.FullName,Path.Combine(directoryName, file.Name));
            }

            if (!subDirectory) return;

            var newPath = string.Empty;

            foreach (var subDirectory2 in directory.GetDirectories(maskSubDirectories))
            {
                newPath = Path.Combine(directoryName, subDirectory2.Name);
                CompressDirectoryToZIP(zipFile, newPath, subDirectory2.FullName, subDirectory, maskSubDirectories,
                    maskFiles);
            }
        }

        /// <summary>
        /// Метод для сжатия списка файлов в архив ZIP
        /// </summary>
        /// <param name="zipPath">Полный путь к файлу для сохранения архива, включая само наименование файла</param>
        /// <param name="filesPaths">Полные пути файлов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        public static void CompressFilesToZIP(string zipPath, List<string> filesPaths,string maskFiles = "*")
        {
            using (var zipFile = ZipFile.Create(zipPath))
            {
                zipFile.BeginUpdate();
                foreach (var filesPath in filesPaths)
                {
                    // The mask is checked against the whole path. Two files with the same name
                    // from different folders both get the same entry name.
                    if(HelperParser.CheckMask(filesPath,maskFiles))
                        zipFile.Add(filesPath,Path.GetFileName(filesPath));
                }

                zipFile.CommitUpdate();
                zipFile.Close();
            }
        }

        /// <summary>
        /// Метод для сжатия списка файлов в архив TGZ
        /// </summary>
        /// <param name="tgzPath">Полный путь к файлу для сохранения архива, включая само наименование файла</param>
        /// <param name="filesPaths">Полные пути файлов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        public static void CompressFilesToTGZ(string tgzPath, List<string> filesPaths, string maskFiles = "*")
        {
            using (var outStream = File.Create(tgzPath))
            using (var gzoStream = new GZipOutputStream(outStream))
            using (var tarArchive = TarArchive.CreateOutputTarArchive(gzoStream))
            {
                // Set to the archive path, which is not a prefix of the input files. It has no
                // effect, because each entry is renamed to the bare file name below.
                tarArchive.RootPath = tgzPath.Replace('\\', '/');
        
                foreach (var filesPath in filesPaths)
                {
                    if (HelperParser.CheckMask(filesPath, maskFiles))
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(filesPath);
                        // Stores only the file name, so the archive is flat.
                        tarEntry.Name = Path.GetFileName(filesPath);
                        tarArchive.WriteEntry(tarEntry, true);
                    }
                }

                tarArchive.Close();
            }
        }

        /// <summary>
        /// Метод для распаковки архива ZIP
        /// </summary>
        /// <param name="zipPath">Полный путь файла архива включая само наименование файла</param>
        /// <param name="directoryPath">Путь к каталогу  для распаковки architecture</param>
        public static void UnCompressZIP(string zipPath,string directoryPath)
        {
            // A null filter extracts every entry.
            var fz = new FastZip();
            string filter = null;
            fz.ExtractZip(zipPath,directoryPath,filter);
        }

        /// <summary>
        /// Метод для распаковки архива TGZ
        /// </summary>
        /// <param name="tgzPath">Полный путь файла архива включая само наименование файла</param>
        /// <param name="directoryPath">Путь к каталогу  для распаковки architecture</param>
        public static void UnCompressTGZ(string tgzPath, string directoryPath)
        {
            tgzPath = tgzPath.Replace('\\', '/');
            directoryPath = directoryPath.Replace('\\', '/');

            // The paths were normalised to "/" above, and that form is also accepted on Windows.
            using (var inputStream = File.OpenRead(tgzPath))
            using (var gzoStream = new GZipInputStream(inputStream))
            using (var tarArchive = TarArchive.CreateInputTarArchive(gzoStream))
            {
                // ExtractContents writes each entry to directoryPath joined with the entry's name.
                tarArchive.ExtractContents(directoryPath);
                tarArchive.Close();
                gzoStream.Close();
                inputStream.Close();
            }
        }
    }
}
