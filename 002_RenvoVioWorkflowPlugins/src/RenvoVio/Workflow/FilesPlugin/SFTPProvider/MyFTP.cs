/*
 * Moves single files or whole directories between a local path and a remote server, over plain FTP
 * with FluentFTP or over SFTP with SSH.NET. The four public methods take the remote path first and
 * dispatch on Protocol: FTP goes to the FluentFTP methods and any other value goes to the SFTP
 * ones. Every transfer builds a fresh client from the public connection fields, connects, runs one
 * operation and disconnects. No connection is kept between calls, so the fields may be changed
 * between them.
 */
using System;
using FluentFTP;
using RenvoVio.Workflow.FilesPlugin.Helpers;
using Renci.SshNet;

namespace RenvoVio.Workflow.FilesPlugin.SFTPProvider
{
    public class MyFTP
    {
        public Protocols Protocol;
        public string Username;
        public string Password;
        /// <summary>
        /// The port is left out of the client constructor only when Port equals this sentinel. Port
        /// starts at 0, so callers must set it either to PortDefault or to a real port.
        /// </summary>
        public int PortDefault = -1;
        public int Port;
        public string Host;

        private FtpClient GetFTPClient()
        {
            // With no Username, the client is built from Host alone, and Password and Port are
            // ignored.
            if (!String.IsNullOrEmpty(this.Username))
            {
                return this.Port == PortDefault
                    ? new FtpClient(Host, Username, Password)
                    : new FtpClient(Host, Username, Password, Port);
            }

            return new FtpClient(Host);
        }

        private void FTPFileDownload(string remotePath, string localPath)
        {
            using (var client = GetFTPClient())
            {
                client.Connect();
                // FluentFTP takes the local path first, the reverse of this class's parameter
                // order.
                client.DownloadFile(localPath, remotePath);
                client.Disconnect();
            }
        }

        private void FTPFileUpload(string remotePath, string localPath)
        {
            using (var client = GetFTPClient())
            {
                client.Connect();
                // Overwrite replaces an existing remote file, and the false argument means a
                // missing remote folder is not created.
                client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, false);
                client.Disconnect();
            }
        }

        private void FTPDirectoryDownload(string remotePath, string localPath)
        {
            using (var client = GetFTPClient())
            {
                client.Connect();
                // Mirror mode also deletes local files that are absent on the server. The SFTP
                // path does not do this; it only creates and overwrites files.
                client.DownloadDirectory(localPath, remotePath, FtpFolderSyncMode.Mirror);
                client.Disconnect();
            }
        }

        private void FTPDirectoryUpload(string remotePath, string localPath)
        {
            using (var client = GetFTPClient())
            {
                client.Connect();
                // Mirror mode likewise removes remote files that are not in the local directory.
                client.UploadDirectory(localPath, remotePath, FtpFolderSyncMode.Mirror);
                client.Disconnect();
            }
        }

        public void FileDownload(string remotePath, string localPath)
        {
            if (Protocol == Protocols.FTP)
            {
                FTPFileDownload(remotePath, localPath);
                return;
            }

            SFTPFileDownload(remotePath, localPath);
        }

        public void FileUpload(string remotePath, string localPath)
        {
            if (Protocol == Protocols.FTP)
            {
                FTPFileUpload(remotePath, localPath);
                return;
            }

            SFTPFileUpload(remotePath, localPath);
        }

        public void DirectoryDownload(string remotePath, string localPath)
        {
            if (Protocol == Protocols.FTP)
            {
                FTPDirectoryDownload(remotePath, localPath);
                return;
            }

            SFTPDirectoryDownload(remotePath, localPath);
        }

        public void DirectoryUpload(string remotePath, string localPath)
        {
            if (Protocol == Protocols.FTP)
            {
                FTPDirectoryUpload(remotePath, localPath);
                return;
            }

            SFTPDirectoryUpload(remotePath, localPath);
        }

        private SftpClient GetSFTRPClient()
        {
            // Unlike the FTP client, this one always receives Username and Password, even when
            // they are empty.
            return this.Port == PortDefault
                ? new SftpClient(Host, Username, Password)
                : new SftpClient(Host, Port, Username, Password);
        }

        private void SFTPFileDownload(string remotePath, string localPath)
        {
            using (var client = GetSFTRPClient())
            {
                // If the transfer throws, Disconnect is skipped, but the using block still
                // disposes the client.
                client.Connect();

                HelpersRenciSshNet.DownloadFile(client, remotePath, localPath);

                client.Disconnect();
            }
        }

        private void SFTPFileUpload(string remotePath, string localPath)
        {
            using (var client = GetSFTRPClient())
            {
                client.Connect();

                HelpersRenciSshNet.UploadFile(client, remotePath, localPath);

                client.Disconnect();
            }
        }

        private void SFTPDirectoryDownload(string remotePath, string localPath)
        {
            using (var client = GetSFTRPClient())
            {
                client.Connect();

                HelpersRenciSshNet.DownloadDirectory(client, remotePath, localPath);

                client.Disconnect();
            }
        }

        private void SFTPDirectoryUpload(string remotePath, string localPath)
        {
            using (var client = GetSFTRPClient())
            {
                client.Connect();

                HelpersRenciSshNet.UploadDirectory(client, remotePath, localPath);

                client.Disconnect();
            }
        }
    }
}
