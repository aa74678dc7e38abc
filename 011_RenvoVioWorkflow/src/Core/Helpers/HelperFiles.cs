/*
 * Recursive file-system helpers built on DirectoryInfo: GetAllFiles and GetAllDirectories gather
 * matches depth-first into one flat list, CopyDirectory mirrors a folder tree into another folder,
 * and GetFilePathWithoutExtension drops a path's last extension. Each recursive method passes the
 * same masks and flag to itself, so maskSubDirectories decides at every level which folders are
 * entered, not only at the top.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperFiles
    {
        /// <summary>
        /// Getting a list of all files in a directory and subdirectory
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="withSubDirectory"></param>
        /// <param name="maskSubDirectories"></param>
        /// <param name="maskFiles"></param>
        /// <returns></returns>
        public static List<FileInfo> GetAllFiles(string directoryPath, bool withSubDirectory = true, string maskSubDirectories = "*", string maskFiles = "*")
        {
            List<FileInfo> list = new List<FileInfo>();

            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            // The current directory's files come before those of its subfolders, so the list is in
            // pre-order; a file inside a folder rejected by maskSubDirectories is never reached,
            // even if it matches maskFiles.
            list.AddRange(directoryInfo.GetFiles(maskFiles).ToList());

            if (!withSubDirectory)
            {
                return list;
            }

            foreach (var directoryInfoSub in directoryInfo.GetDirectories(maskSubDirectories))
            {
                list.AddRange(GetAllFiles(
                    directoryInfoSub.FullName,
                    withSubDirectory,
                    maskSubDirectories,
                    maskFiles));
            }

            return list;
        }

        public static List<DirectoryInfo> GetAllDirectories(string directoryPath, bool withSubDirectory = true, string maskSubDirectories = "*")
        {
            List<DirectoryInfo> list = new List<DirectoryInfo>();

            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

            // The subfolder list is read once and used both as results and as the set to recurse
            // into, so every returned directory is also searched.
            List<DirectoryInfo> directoryInfoSub = directoryInfo.GetDirectories(maskSubDirectories).ToList();
            list.AddRange(directoryInfoSub);

            if (!withSubDirectory)
            {
                return list;
            }

            foreach (var directorySub in directoryInfoSub)
            {
                list.AddRange(GetAllDirectories(
                    directorySub.FullName,
                    withSubDirectory,
                    maskSubDirectories));
            }

            return list;
        }

        /// <summary>
        /// Getting path to file without its extension, example: "/example/file.zip" => "/example/file"
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFilePathWithoutExtension(string filePath)
        {
            // For a bare name such as "file.zip" the directory is empty and the result is "file";
            // only the last extension goes, so "a.tar.gz" becomes "a.tar".
            string directory = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);

            return Path.Combine(directory, fileName);
        }

        public static void CopyDirectory(
            string directoryPath,
            string directoryCopyPath,
            bool withSubDirectory = true,
            string maskSubDirectories = "*",
            string maskFiles = "*")
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
            string path = string.Empty;

            // Copied files keep their names in the target folder.
            foreach (var fileInfo in directoryInfo.GetFiles(maskFiles).ToList())
            {
                path = Path.Combine(directoryCopyPath, fileInfo.Name);
                // CopyTo is called without overwrite, so a file of the same name already in the
                // target makes it throw an IOException.
                fileInfo.CopyTo(path);
            }

            if (!withSubDirectory)
            {
                return;
            }

            foreach (var directoryInfoSub in directoryInfo.GetDirectories(maskSubDirectories))
            {
                // Target subfolders are created here before the recursive call copies into them;
                // the top-level target folder itself is not created by this method and must
                // already exist.
                path = Path.Combine(directoryCopyPath, directoryInfoSub.Name);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                CopyDirectory(
                    directoryInfoSub.FullName,
                    path,
                    withSubDirectory,
                    maskSubDirectories,
                    maskFiles);
            }
        }
    }
}
