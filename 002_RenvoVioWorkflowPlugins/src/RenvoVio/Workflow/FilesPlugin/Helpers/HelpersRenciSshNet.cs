/*
 * Copies files and whole directory trees between a local disk and an SFTP server through an
 * SftpClient that is already connected. Directory download walks the remote listing recursively
 * and passes each local target name through GetLocalChildPath before anything is written.
 * Directory upload walks the local tree and builds remote paths by joining names with '/'. None of
 * these methods connects or disconnects the client.
 */
using System;
using System.IO;
using FluentFTP;
using Renci.SshNet;

namespace RenvoVio.Workflow.FilesPlugin.Helpers
{
    public static class HelpersRenciSshNet
    {
        public static void DownloadDirectory(SftpClient client, string remotePath, string localPath)
        {
            Directory.CreateDirectory(localPath);
            // The listing includes the "." and ".." entries, which the name check below drops.
            // Symbolic links are excluded in both branches, so links are never followed or copied.
            foreach (var file in client.ListDirectory(remotePath))
            {
                if (!file.IsDirectory && !file.IsSymbolicLink)
                {
                    DownloadFile(client, file.FullName, GetLocalChildPath(localPath, file.Name));
                }
                else if (file.Name != "." && file.Name != ".." && !file.IsSymbolicLink)
                {
                    var dir = Directory.CreateDirectory(GetLocalChildPath(localPath, file.Name));
                    DownloadDirectory(client, file.FullName, dir.FullName);
                }
            }
        }

        private static string GetLocalChildPath(string localPath, string name)
        {
            var childPath = Path.Combine(localPath, name);
            // An empty localPath resolves against the current directory. The prefix gets a
            // trailing separator so that a base of /data does not accept /data2/x.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(localPath) ? "." : localPath);
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? basePath
                : basePath + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, name));

            // The test is ordinal and case-sensitive. With localPath /data and name ../etc,
            // fullPath becomes /etc, which lacks the /data/ prefix, so the call throws. A rooted
            // name such as /etc fails the same way, because Path.Combine keeps it unchanged.
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidDataException("Remote entry name '" + name + "' points outside of the local directory.");

            return childPath;
        }

        public static void DownloadFile(SftpClient sftpClient, string remotePath, string localPath)
        {
            using (Stream fileStream = File.Create(localPath))
            {
                sftpClient.DownloadFile(remotePath, fileStream);
            }
        }

        public static void UploadFile(SftpClient sftpClient, string remotePath, string localPath)
        {
            using (Stream fileStream = File.OpenRead(localPath))
            {
                sftpClient.UploadFile(fileStream, remotePath, true);
            }
        }

        public static void UploadDirectory(SftpClient client, string remotePath, string localPath)
        {
            if (!client.Exists(remotePath))
                client.CreateDirectory(remotePath);

            var filesAndDirectories = new DirectoryInfo(localPath).EnumerateFileSystemInfos();
            foreach (var fileOrDirectory in filesAndDirectories)
            {
                if (fileOrDirectory.Attributes.HasFlag(FileAttributes.Directory))
                {
                    string remoteDirPath = remotePath + "/" + fileOrDirectory.Name;
                    UploadDirectory(client, remoteDirPath, fileOrDirectory.FullName);
                }
                else
                {
                    using (Stream fileStream = File.OpenRead(fileOrDirectory.FullName))
                    {
                        client.UploadFile(fileStream, remotePath + "/" + fileOrDirectory.Name);
                    }
                }
            }
        }
    }
}
