using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvoVio.Workflow.Core.Helpers
{
    /// <summary>
    /// Класс предоставляет методы для обработки и создания файлов и каталогов
    /// </summary>
    public static class HelperFiles
    {
        /// <summary>
        /// Метод для получения всех файлов из каталога и подкаталогов
        /// </summary>
        /// <param name="directoryPath">Путь к каталогу</param>
        /// <param name="withSubDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <param name="maskFiles">Мака для файлов</param>
        /// <returns>Список файлов</returns>
        public static List<FileInfo> GetAllFiles(string directoryPath, bool withSubDirectory = true,
            string maskSubDirectories = "*", string maskFiles = "*")
        {
            // Files of the current folder come first, then each subfolder's files, depth first.
            var files = new List<FileInfo>();
            var directory = new DirectoryInfo(directoryPath);

            files.AddRange(directory.GetFiles(maskFiles).ToList());

            if (!withSubDirectory) return files;

            // The subfolder mask is applied at every level, so a subfolder that does not match
            // cuts off its whole branch, even when deeper folders would match.
            foreach (var subDirectory in directory.GetDirectories(maskSubDirectories))
            {
                files.AddRange(GetAllFiles(subDirectory.FullName, withSubDirectory, maskSubDirectories, maskFiles));
            }

            return files;
        }


        /// <summary>
        /// Метод для получения всех подкаталогов из каталога 
        /// </summary>
        /// <param name="directoryPath">Путь к каталогу</param>
        /// <param name="withSubDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <returns>Список подкаталогов</returns>
        public static List<DirectoryInfo> GetAllDirectories(string directoryPath, bool withSubDirectory = true,
            string maskSubDirectories = "*")
        {
            var directories = new List<DirectoryInfo>();
            var directory = new DirectoryInfo(directoryPath);

            // The listing is kept so that the recursion walks the same subfolders that were added
            // to the result.
            var subDirs = directory.GetDirectories(maskSubDirectories).ToList();
            directories.AddRange(subDirs);

            if (!withSubDirectory) return directories;

            foreach (var subDirectory in subDirs)
            {
                directories.AddRange(GetAllDirectories(subDirectory.FullName, withSubDirectory, maskSubDirectories));
            }

            return directories;
        }

        /// <summary>
        /// Метод возвращает полный путь к файлу без расширения 
        /// </summary>
        /// <param name="filePath">Полный путь к файлу</param>
        /// <returns></returns>
        public static string GetFilePathWithoutExtension(string filePath)
        {
            // For a bare name such as "a.txt" the folder name is an empty string, so the result is
            // "a". For a root path the folder name is null, and Path.Combine throws.
            var directoryPath = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            return Path.Combine(directoryPath, fileName);
        }

        /// <summary>
        /// Метод рекурсивно копирует файлы и подкаталоги из исходного каталога в конечны
        /// </summary>
        /// <param name="directoryPath">Исходный каталог</param>
        /// <param name="directoryCopyPath">Конечный каталог</param>
        /// <param name="withSubDirectory">Признак обработки подкаталогов</param>
        /// <param name="maskSubDirectories">Маска для подкаталогов</param>
        /// <param name="maskFiles">Маска для файлов</param>
        public static void CopyDirectory(string directoryPath, string directoryCopyPath, bool withSubDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            var directory = new DirectoryInfo(directoryPath);
            string newPath;

            // The destination folder must already exist at the top level, because only subfolders
            // are created here. CopyTo without overwrite throws if a target file already exists.
            foreach (var file in directory.GetFiles(maskFiles).ToList())
            {
                newPath = Path.Combine(directoryCopyPath, file.Name);
                file.CopyTo(newPath);
            }

            if (!withSubDirectory) return;

            foreach (var subDirectory in directory.GetDirectories(maskSubDirectories))
            {
                newPath = Path.Combine(directoryCopyPath, subDirectory.Name);

                // CreateDirectory would succeed on an existing folder anyway, so this check only
                // avoids a redundant call.
                if (!Directory.Exists(newPath))
                {
                    Directory.CreateDirectory(newPath);
                }

                CopyDirectory(subDirectory.FullName, newPath, withSubDirectory, maskSubDirectories, maskFiles);
            }
        }
    }
}
