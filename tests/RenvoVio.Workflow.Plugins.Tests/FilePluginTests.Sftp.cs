using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RenvoVio.Workflow.Plugins.Tests;

/// <summary>
/// SFTP transfers against an OpenSSH server started here on a loopback port, with its own config
/// and host key; it logs in as the local user workflow_test that scripts/test.sh creates.
/// </summary>
public partial class FilePluginTests
{
    private async Task<Process> StartSshdAsync(int port)
    {
        var folder = Directory.CreateDirectory(At("sshd")).FullName;
        // A fresh ed25519 host key is made on each run, with no passphrase, so sshd can load it
        // unattended.
        Process.Start("ssh-keygen", new[] { "-q", "-t", "ed25519", "-N", "", "-f", folder + "/hostkey" }).WaitForExit();
        // Only workflow_test may log in. internal-sftp serves SFTP inside sshd itself. PidFile
        // none keeps sshd from writing a pid file.
        File.WriteAllText(Path.Combine(folder, "sshd_config"), $"ListenAddress 127.0.0.1\nPort {port}\nHostKey {folder}/hostkey\nPidFile none\n"
            + "UsePAM no\nPasswordAuthentication yes\nAllowUsers workflow_test\nSubsystem sftp internal-sftp\n");
        // -D keeps sshd in the foreground, so the returned Process is the server.
        var sshd = Process.Start("/usr/sbin/sshd", new[] { "-D", "-f", folder + "/sshd_config" });
        // Same wait as for slapd: up to 50 tries 100 ms apart. The error escapes once they run out
        // or sshd exits.
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return sshd; }
            catch (SocketException) when (i < 50 && !sshd.HasExited) { await Task.Delay(100); }
        }
    }

    [Fact]
    public async Task FilesAndFoldersGoUpToAnSftpServerIntoNewFoldersAndComeBackWhole()
    {
        var port = FreePort();
        // The server writes as workflow_test: it must reach its folder in this test's own one.
        var server = Directory.CreateDirectory(At("server")).FullName;
        // 0b111_001_001 is 0711: other users may pass through this folder but not list it.
        File.SetUnixFileMode(_root, (UnixFileMode)0b111_001_001);
        // 0777, so the server, writing as workflow_test, can create files and folders here.
        File.SetUnixFileMode(server, (UnixFileMode)0b111_111_111);
        Directory.CreateDirectory(At("local/folder/sub"));
        File.WriteAllText(At("local/report.txt"), "report");
        File.WriteAllText(At("local/folder/a.txt"), "alpha");
        File.WriteAllText(At("local/folder/sub/c.txt"), "gamma");
        Directory.CreateDirectory(At("back"));
        // The local copy is older and longer. After the download, only "report" may remain.
        File.WriteAllText(At("back/report.txt"), "an older and longer report");
        object Sftp(string local, string remote) => new { Protocol = "SFTP", Host = "127.0.0.1", Port = port.ToString(), Username = "workflow_test",
            Password = "workflow_test", LocalPath = At(local), RemotePath = server + remote };
        var scheme = Chain("Sftp",
            ("Upload", new (string, object)[] { ("FileUpload", Sftp("local/report.txt", "/report.txt")), ("DirectoryUpload", Sftp("local/folder", "/folder")) }),
            ("Download", new (string, object)[] { ("FileDownload", Sftp("back/report.txt", "/report.txt")), ("DirectoryDownload", Sftp("back/sub", "/folder/sub")) }));
        using var sshd = await StartSshdAsync(port);
        try
        {
            await RunAsync(scheme, async (runtime, code) =>
            {
                var processId = Guid.NewGuid();
                await runtime.CreateInstanceAsync(code, processId);
                Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
                Assert.Equal(("alpha", "gamma"), (File.ReadAllText(At("server/folder/a.txt")), File.ReadAllText(At("server/folder/sub/c.txt"))));
                Assert.Equal(("report", "gamma"), (File.ReadAllText(At("back/report.txt")), File.ReadAllText(At("back/sub/c.txt"))));
            });
        }
        finally { sshd.Kill(true); }
    }
}
