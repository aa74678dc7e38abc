using System.Linq;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Oracle;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server's Oracle user table object as the generic insert and select use it (no Oracle server
/// here): the values bound by column and a row read back.
/// </summary>
public class OracleUserTableTests
{
    [Fact]
    public void UserLockIsBoundAndReadAsTheRawLockflagColumn()
    {
        var table = new UserTable();
        var user = new WorkflowServerUserEntity { Id = Guid.NewGuid(), Lock = Guid.NewGuid() };

        var values = table.DBColumns.ToDictionary(c => table.Quote(c.Name), c => table.ToDb(c, user.GetValue(c.Name)));
        var read = new WorkflowServerUserEntity();
        read.SetValue(table.EntityKey("LOCKFLAG"), table.FromDb(table.EntityKey("LOCKFLAG"), user.Lock.ToByteArray()));

        Assert.Equal(user.Lock.ToByteArray(), values["\"LOCKFLAG\""]);
        Assert.Equal(user.Lock, read.Lock);
    }

    /// <summary>
    /// The user table object with its name and value mapping opened to the test.
    /// </summary>
    private class UserTable : WorkflowServerUser
    {
        public UserTable() : base("wf", 30)
        {
        }

        public string Quote(string name) => QuoteIdentifier(name);

        public string EntityKey(string columnName) => ToEntityKey(columnName);

        public object ToDb(ColumnInfo column, object value) => ToDbValue(column, value);

        public object FromDb(string columnName, object value) => FromDbValue(columnName, value);
    }
}
