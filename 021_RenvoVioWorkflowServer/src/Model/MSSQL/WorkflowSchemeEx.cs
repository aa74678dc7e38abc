/*
 * Describes the columns of the WorkflowScheme table to the DbObject base, which maps its rows to
 * WorkflowSchemeExEntity; the class adds no queries of its own. Each row carries the scheme's Id,
 * Code, TenantId, Scheme text, Tags and DefaultForm, plus four bit switches: DeleteFinalized,
 * DontFillIndox, DontPreExecute and AutoStart.
 */
using System.Data;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowSchemeEx : DbObject<WorkflowSchemeExEntity>
    {
        /// <summary>
        /// The table name handed to the base is WorkflowScheme, not the class name.
        /// </summary>
        public WorkflowSchemeEx(string schemaName, int commandTimeout) : base(schemaName, "WorkflowScheme", commandTimeout)
        {
            DBColumns.AddRange(new[]
                   {
                        new ColumnInfo
                        {
                            // Code, not Id, is marked as the key, and Id is stored as an ordinary
                            // uniqueidentifier column. TenantId is the one text column with a
                            // bounded size of 1024 instead of -1. Scheme sets only a name and a
                            // size.
                            Name = "Id",
                            Type = SqlDbType.UniqueIdentifier
                        },
                        new ColumnInfo
                        {
                            Name = "Code",
                            Type = SqlDbType.NVarChar,
                            Size = -1,
                            IsKey = true
                        },
                        new ColumnInfo
                        {
                            Name = "TenantId",
                            Type = SqlDbType.NVarChar,
                            Size = 1024
                        },
                        new ColumnInfo
                        {
                            Name = "Scheme",
                            Size = -1
                        },
                        new ColumnInfo
                        {
                            Name = "DeleteFinalized",
                            Type = SqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DontFillIndox",
                            Type = SqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DontPreExecute",
                            Type = SqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "Tags",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                         new ColumnInfo
                        {
                            Name = "AutoStart",
                            Type = SqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DefaultForm",
                            Type = SqlDbType.NVarChar,
                            Size = -1
                        },
                    });
        }
    }
}
