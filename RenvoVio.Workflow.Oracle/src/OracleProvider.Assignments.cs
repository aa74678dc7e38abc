/*
 * Reads, creates, updates and deletes process assignments in Oracle with hand-written SQL.
 * GetAssignmentsAsync takes its text from AssignmentsQuery, which turns an AssignmentFilter into
 * AND-joined conditions and the sortings into an ORDER BY drawn only from AssignmentSortColumns,
 * filling a parameter list in step with the text. Column names are written unquoted, and the order
 * of AssignmentColumns is shared by the reader's indexes and the INSERT's VALUES. Observers and
 * Tags are written as JSON text and read back through ReadJsonList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Plugins;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Assignments of processes. Observers and tags are stored as JSON lists.
    /// </summary>
    public partial class OracleProvider
    {
        /// <summary>
        /// Passed through ObjectNameOf for every statement here, never written into the SQL
        /// directly.
        /// </summary>
        private const string AssignmentTable = "WorkflowProcessAssignment";

        /// <summary>
        /// Reader indexes 0 to 12 in GetAssignmentsAsync and the first thirteen VALUES of the
        /// INSERT follow this order, so moving a column means changing both.
        /// </summary>
        private const string AssignmentColumns = "Id, ProcessId, AssignmentCode, Name, Description, StatusState, Executor, Observers, Tags, IsActive, IsDeleted, DeadlineToStart, DeadlineToComplete";

        /// <summary>
        /// The Assignment properties that can be sorted on, with their columns.
        /// </summary>
        private static readonly Dictionary<string, string> AssignmentSortColumns = new(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(Assignment.AssignmentId)] = "Id",
            [nameof(Assignment.ProcessId)] = "ProcessId",
            [nameof(Assignment.AssignmentCode)] = "AssignmentCode",
            [nameof(Assignment.Name)] = "Name",
            [nameof(Assignment.Description)] = "DBMS_LOB.SUBSTR(Description, 2000, 1)",
            [nameof(Assignment.StatusState)] = "StatusState",
            [nameof(Assignment.Executor)] = "Executor",
            [nameof(Assignment.IsActive)] = "IsActive",
            [nameof(Assignment.IsDeleted)] = "IsDeleted",
            [nameof(Assignment.DeadlineToStart)] = "DeadlineToStart",
            [nameof(Assignment.DeadlineToComplete)] = "DeadlineToComplete",
            ["DateCreation"] = "DateCreation"
        };

        /// <summary>
        /// The conditions are those of AssignmentFilter.Matches; without sortings the assignments
        /// come in creation order.
        /// </summary>
        public async Task<List<Assignment>> GetAssignmentsAsync(AssignmentFilter filter, List<Sorting> sortings = null, Paging paging = null)
        {
            // AssignmentsQuery must run before the command is built, since it is what fills this
            // list.
            var parameters = new List<OracleParameter>();
            var sql = AssignmentsQuery(filter, sortings, paging, parameters);

            var assignments = new List<Assignment>();
            // The connection, command and reader are disposed in reverse order when the method
            // returns, after the list has been filled.
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, sql, parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // Rows arrive in the query's ORDER BY, which always includes DateCreation and Id.
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // A null Observers or Tags column becomes an empty list through ReadJsonList,
                // never null.
                assignments.Add(new Assignment
                {
                    AssignmentId = ReadGuid(reader, 0),
                    ProcessId = ReadGuid(reader, 1),
                    AssignmentCode = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Name = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                    StatusState = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Executor = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Observers = ReadJsonList(reader.IsDBNull(7) ? null : reader.GetString(7)),
                    Tags = ReadJsonList(reader.IsDBNull(8) ? null : reader.GetString(8)),
                    IsActive = ReadBoolean(reader, 9),
                    IsDeleted = ReadBoolean(reader, 10),
                    DeadlineToStart = reader.IsDBNull(11) ? null : reader.GetDateTime(11),
                    DeadlineToComplete = reader.IsDBNull(12) ? null : reader.GetDateTime(12)
                });
            }

            return assignments;
        }

        /// <summary>
        /// The query of GetAssignmentsAsync; its parameters are added to parameters. A sorting
        /// by a field that is not a column is refused with ArgumentException.
        /// </summary>
        internal string AssignmentsQuery(AssignmentFilter filter, List<Sorting> sortings, Paging paging, List<OracleParameter> parameters)
        {
            // A null filter adds no condition, so the query returns every assignment.
            var conditions = new List<string>();

            if (filter?.ProcessId != null)
            {
                // ExcludeProcessId turns the match into <>, selecting the assignments of all other
                // processes.
                conditions.Add(filter.ExcludeProcessId ? "ProcessId <> :processId" : "ProcessId = :processId");
                parameters.Add(Parameter("processId", filter.ProcessId.Value));
            }

            if (filter?.FilterByCode == true)
            {
                // A null Code is tested with IS NULL or IS NOT NULL, since an SQL comparison with
                // NULL matches no row.
                if (filter.Code == null)
                {
                    conditions.Add(filter.ExcludeCode ? "AssignmentCode IS NOT NULL" : "AssignmentCode IS NULL");
                }
                else
                {
                    // Excluding a code also keeps rows with no code, because AssignmentCode <> 'A'
                    // is unknown for a NULL code and those rows would drop out without the OR.
                    // With Code 'A', the codes 'B' and NULL both pass.
                    conditions.Add(filter.ExcludeCode ? "(AssignmentCode <> :code OR AssignmentCode IS NULL)" : "AssignmentCode = :code");
                    parameters.Add(Parameter("code", filter.Code));
                }
            }

            // Active and Deleted filter only when set; a null value leaves that flag unfiltered.
            if (filter?.Active != null)
            {
                conditions.Add("IsActive = :isActive");
                parameters.Add(Parameter("isActive", filter.Active.Value));
            }

            if (filter?.Deleted != null)
            {
                conditions.Add("IsDeleted = :isDeleted");
                parameters.Add(Parameter("isDeleted", filter.Deleted.Value));
            }

            // A column named twice in ORDER BY is redundant, so a column already sorted on
            // is not added again; the first sorting of a column is the one that counts.
            var order = new List<string>();
            // Holds the column expressions already in the ORDER BY, and also feeds the tie-breaker
            // step below.
            var sorted = new HashSet<string>();
            foreach (var sorting in sortings ?? new List<Sorting>())
            {
                // A null sorting, a null FieldName or a name missing from AssignmentSortColumns is
                // refused, so only the dictionary's expressions reach the ORDER BY, never the
                // caller's string. Keys match case-insensitively. Description sorts on
                // DBMS_LOB.SUBSTR of its first 2000 characters, so descriptions equal in those
                // characters tie.
                if (sorting?.FieldName == null || !AssignmentSortColumns.TryGetValue(sorting.FieldName, out var column))
                {
                    throw new ArgumentException($"Assignments cannot be sorted by '{sorting?.FieldName}'.", nameof(sortings));
                }

                // Any direction other than Desc gives ASC.
                if (sorted.Add(column))
                    order.Add($"{column} {(sorting.SortDirection == SortDirection.Desc ? "DESC" : "ASC")}");
            }

            // Where(sorted.Add) appends DateCreation and then Id only where they are not yet used,
            // so rows with equal sort values still come in a fixed order. For example, sortings
            // [Name Desc, DateCreation] give "Name DESC, DateCreation ASC, Id", and no sortings
            // give "DateCreation, Id".
            order.AddRange(new[] { "DateCreation", "Id" }.Where(sorted.Add));

            // PageClause comes after the ORDER BY and receives the same parameter list, so any
            // parameters it adds are bound with the rest.
            return $"SELECT {AssignmentColumns} FROM {ObjectNameOf(AssignmentTable)}" +
                   (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : string.Empty) +
                   " ORDER BY " + string.Join(", ", order) +
                   PageClause(paging, parameters);
        }

        /// <summary>
        /// The new assignment has the default status of the assignment plugin and is not deleted;
        /// an empty form id gets a new one.
        /// </summary>
        public async Task CreateAssignmentAsync(Guid processId, AssignmentCreationForm form)
        {
            // The argument is checked before a connection is opened.
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // IsDeleted is the literal '0', so a new assignment is never created deleted, and
            // StatusState comes from AssignmentPlugin.DefaultStatus rather than the form.
            // DateCreation is RuntimeNow. A Guid.Empty form id is replaced by a fresh Guid, which
            // the method does not return.
            await ExecuteNonQueryAsync(connection,
                $"INSERT INTO {ObjectNameOf(AssignmentTable)} ({AssignmentColumns}, DateCreation) " +
                "VALUES (:id, :processId, :code, :name, :description, :status, :executor, :observers, :tags, :isActive, '0', :deadlineToStart, :deadlineToComplete, :dateCreation)",
                Parameter("id", form.Id == Guid.Empty ? Guid.NewGuid() : form.Id),
                Parameter("processId", processId),
                Parameter("code", form.AssignmentCode),
                Parameter("name", form.Name),
                Parameter("description", form.Description),
                Parameter("status", AssignmentPlugin.DefaultStatus),
                Parameter("executor", form.Executor),
                Parameter("observers", JsonConvert.SerializeObject(form.Observers ?? new List<string>())),
                Parameter("tags", JsonConvert.SerializeObject(form.Tags ?? new List<string>())),
                Parameter("isActive", form.IsActive),
                TimeParameter("deadlineToStart", form.DeadlineToStart),
                TimeParameter("deadlineToComplete", form.DeadlineToComplete),
                Parameter("dateCreation", RuntimeNow)).ConfigureAwait(false);
        }

        /// <summary>
        /// Overwrites every column except Id and DateCreation, including ProcessId, so this can
        /// move an assignment to another process. A field left null is written as null, except
        /// Observers and Tags, which become "[]".
        /// </summary>
        public async Task UpdateAssignmentAsync(Assignment assignment)
        {
            if (assignment == null)
            {
                throw new ArgumentNullException(nameof(assignment));
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // The method does not check how many rows changed.
            await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(AssignmentTable)} SET ProcessId = :processId, AssignmentCode = :code, Name = :name, " +
                "Description = :description, StatusState = :status, Executor = :executor, Observers = :observers, Tags = :tags, " +
                "IsActive = :isActive, IsDeleted = :isDeleted, DeadlineToStart = :deadlineToStart, DeadlineToComplete = :deadlineToComplete " +
                "WHERE Id = :id",
                Parameter("id", assignment.AssignmentId),
                Parameter("processId", assignment.ProcessId),
                Parameter("code", assignment.AssignmentCode),
                Parameter("name", assignment.Name),
                Parameter("description", assignment.Description),
                Parameter("status", assignment.StatusState),
                Parameter("executor", assignment.Executor),
                Parameter("observers", JsonConvert.SerializeObject(assignment.Observers ?? new List<string>())),
                Parameter("tags", JsonConvert.SerializeObject(assignment.Tags ?? new List<string>())),
                Parameter("isActive", assignment.IsActive),
                Parameter("isDeleted", assignment.IsDeleted),
                TimeParameter("deadlineToStart", assignment.DeadlineToStart),
                TimeParameter("deadlineToComplete", assignment.DeadlineToComplete)).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the row by Id only; as with updates, the number of rows removed is not checked.
        /// </summary>
        public async Task DeleteAssignmentAsync(Guid assignmentId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(AssignmentTable)} WHERE Id = :id",
                Parameter("id", assignmentId)).ConfigureAwait(false);
        }

        /// <summary>
        /// Null or empty text gives an empty list, as does the JSON literal null, for which
        /// DeserializeObject returns null. For example, ["a","b"] gives a list of a and b. Text
        /// that is not a JSON list of strings makes JsonConvert throw.
        /// </summary>
        private static List<string> ReadJsonList(string json)
        {
            return string.IsNullOrEmpty(json)
                ? new List<string>()
                : JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }
    }
}
