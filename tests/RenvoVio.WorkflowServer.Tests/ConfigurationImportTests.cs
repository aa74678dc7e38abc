/*
 * Round-trips a user through the server's configuration export and import. A user with the
 * Reviewer role is created first. An archive holding workflows and users, with password hashes, is
 * then exported, and the user is deleted from the database. The archive is imported again through
 * a wrapper stream that refuses seeking, length and position. The test passes only if import reads
 * the archive forward and brings back the user with the same id and role.
 */
using System.IO;
using Newtonsoft.Json;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Persistence;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// Configuration import of the server on PostgreSQL from an archive the server exported, read from
/// a stream that can only be read forward (as a network upload is).
/// </summary>
public class ConfigurationImportTests
{
    [Fact]
    public async Task ImportFromForwardOnlyStreamRestoresTheExportedUsers()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var runtime = server.Server.WorkflowRuntime;
        server.Server.ServerSettings.MetadataFolder = "metadata";
        var dora = Guid.Parse(await server.CreateUserAsync("dora", "Reviewer"));
        var export = await Configuration.ExportAsync(server.Server, new ExportSettings
        {
            IncludeWorkflows = true,
            IncludeMetadata = new IncludeMetadataSubSettings { Value = false },
            IncludeUsers = new IncludeUsersSubSettings { Value = true, WithPasswordHash = true }
        });
        // Deleting the user after export means only the import can bring it back, so the lookup by
        // login below checks the import.
        await DatabaseOperations.DeleteUserAsync(runtime, dora);

        await Configuration.ImportAsync(server.Server, new ForwardOnlyStream(export.Stream),
            JsonConvert.SerializeObject(new ImportSettings { IncludeWorkflows = true, IncludeUsers = true }));

        var restored = await runtime.GetUserByLoginAsync("dora", null);
        // Matching the id shows the exported user was restored as it was, not added as a new one.
        Assert.Equal(dora, restored?.Id);
        Assert.Equal(new[] { "Reviewer" }, restored.Roles);
    }

    /// <summary>
    /// A stream that cannot seek, over the bytes of another.
    /// </summary>
    private sealed class ForwardOnlyStream(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        /// <summary>
        /// Nothing is ever written, so flushing has nothing to do.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
