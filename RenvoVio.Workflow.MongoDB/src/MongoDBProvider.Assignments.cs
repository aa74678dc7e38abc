/*
 * Stores process assignments as WorkflowProcessAssignmentEntity documents in the Assignments
 * collection and converts them to and from Assignment objects. GetAssignmentsAsync builds a sort
 * with AssignmentSort and a filter with AssignmentConditions, applies Page and maps each stored
 * document back. Observers and Tags are serialised with JsonConvert on create and update and read
 * back through ReadJsonList, so both sides must agree on the JSON list form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Plugins;
using SortDirection = RenvoVio.Workflow.Core.Persistence.SortDirection;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Assignments of processes. Observers and tags are stored as JSON lists.
    /// </summary>
    public partial class MongoDBProvider
    {
        /// <summary>
        /// The Assignment properties that can be sorted on, with their fields.
        /// </summary>
        private static readonly Dictionary<string, string> AssignmentSortFields = new(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(Assignment.AssignmentId)] = "_id",
            [nameof(Assignment.ProcessId)] = "ProcessId",
            [nameof(Assignment.AssignmentCode)] = "AssignmentCode",
            [nameof(Assignment.Name)] = "Name",
            [nameof(Assignment.Description)] = "Description",
            [nameof(Assignment.StatusState)] = "StatusState",
            [nameof(Assignment.Executor)] = "Executor",
            [nameof(Assignment.IsActive)] = "IsActive",
            [nameof(Assignment.IsDeleted)] = "IsDeleted",
            [nameof(Assignment.DeadlineToStart)] = "DeadlineToStart",
            [nameof(Assignment.DeadlineToComplete)] = "DeadlineToComplete",
            ["DateCreation"] = "DateCreation"
        };

        /// <summary>
        /// Shortcut to the filter builder, shared by AssignmentConditions and the update and delete
        /// calls that match one document by Id.
        /// </summary>
        private static FilterDefinitionBuilder<WorkflowProcessAssignmentEntity> AssignmentFilterBuilder => Builders<WorkflowProcessAssignmentEntity>.Filter;

        /// <summary>
        /// The conditions are those of AssignmentFilter.Matches; without sortings the assignments
        /// come in creation order.
        /// </summary>
        public async Task<List<Assignment>> GetAssignmentsAsync(AssignmentFilter filter, List<Sorting> sortings = null, Paging paging = null)
        {
            // The sort is built before the empty-page check, so an unknown or null sort field
            // throws ArgumentException even when no rows are asked for.
            var sort = AssignmentSort(sortings);
            // When IsEmptyPage returns true, the collection is not queried at all.
            if (IsEmptyPage(paging))
            {
                return new List<Assignment>();
            }

            // Sorting is applied before Page, so every page is cut from the same total order that
            // AssignmentSort guarantees.
            var stored = await Page(Assignments.Find(AssignmentConditions(filter)).Sort(sort), paging).ToListAsync().ConfigureAwait(false);

            // The deadlines go through FromStore, and DateCreation is not copied into the
            // Assignment.
            return stored.Select(a => new Assignment
            {
                AssignmentId = a.Id,
                ProcessId = a.ProcessId,
                AssignmentCode = a.AssignmentCode,
                Name = a.Name,
                Description = a.Description,
                StatusState = a.StatusState,
                Executor = a.Executor,
                Observers = ReadJsonList(a.Observers),
                Tags = ReadJsonList(a.Tags),
                IsActive = a.IsActive,
                IsDeleted = a.IsDeleted,
                DeadlineToStart = FromStore(a.DeadlineToStart),
                DeadlineToComplete = FromStore(a.DeadlineToComplete)
            }).ToList();
        }

        /// <summary>
        /// An excluded code matches the assignments without a code as well, as Ne does.
        /// </summary>
        internal static FilterDefinition<WorkflowProcessAssignmentEntity> AssignmentConditions(AssignmentFilter filter)
        {
            // Each condition that is set adds one clause, and the clauses are joined with And; a
            // null filter adds none.
            var conditions = new List<FilterDefinition<WorkflowProcessAssignmentEntity>>();

            if (filter?.ProcessId != null)
            {
                // ExcludeProcessId turns the match into Ne, which also matches documents that have
                // no ProcessId.
                conditions.Add(filter.ExcludeProcessId
                    ? AssignmentFilterBuilder.Ne(a => a.ProcessId, filter.ProcessId.Value)
                    : AssignmentFilterBuilder.Eq(a => a.ProcessId, filter.ProcessId.Value));
            }

            if (filter?.FilterByCode == true)
            {
                // Code is used only when FilterByCode is true and may be null. Eq with null
                // matches documents whose AssignmentCode is null or missing, while Ne with null
                // keeps only those that have a code.
                conditions.Add(filter.ExcludeCode
                    ? AssignmentFilterBuilder.Ne(a => a.AssignmentCode, filter.Code)
                    : AssignmentFilterBuilder.Eq(a => a.AssignmentCode, filter.Code));
            }

            if (filter?.Active != null)
            {
                // Active and Deleted are nullable; null means that flag is not filtered on.
                conditions.Add(AssignmentFilterBuilder.Eq(a => a.IsActive, filter.Active.Value));
            }

            if (filter?.Deleted != null)
            {
                conditions.Add(AssignmentFilterBuilder.Eq(a => a.IsDeleted, filter.Deleted.Value));
            }

            // Example: ProcessId P, ExcludeProcessId false and Active true give And(ProcessId ==
            // P, IsActive == true). A filter with nothing set gives Empty, which matches every
            // assignment.
            return conditions.Count == 0 ? AssignmentFilterBuilder.Empty : AssignmentFilterBuilder.And(conditions);
        }

        /// <summary>
        /// The sortings, then creation order and id; a field named twice is sorted by its first
        /// sorting, and a name that is no field is refused.
        /// </summary>
        internal static SortDefinition<WorkflowProcessAssignmentEntity> AssignmentSort(List<Sorting> sortings)
        {
            var builder = Builders<WorkflowProcessAssignmentEntity>.Sort;
            var fields = new List<string>();
            var sorts = new List<SortDefinition<WorkflowProcessAssignmentEntity>>();

            foreach (var sorting in sortings ?? new List<Sorting>())
            {
                // Names are looked up case-insensitively in AssignmentSortFields. A null entry, a
                // null name, or a name without an entry, such as Observers or Tags, throws and
                // fails the whole call.
                if (sorting?.FieldName == null || !AssignmentSortFields.TryGetValue(sorting.FieldName, out var field))
                {
                    throw new ArgumentException($"Assignments cannot be sorted by '{sorting?.FieldName}'.", nameof(sortings));
                }

                // "Name" and "name" reach the same field; the later one is skipped, so the first
                // sorting of a field decides its direction.
                if (fields.Contains(field))
                    continue;

                fields.Add(field);
                // Any direction other than Desc sorts ascending.
                sorts.Add(sorting.SortDirection == SortDirection.Desc ? builder.Descending(field) : builder.Ascending(field));
            }

            // DateCreation and then _id are appended in ascending order unless already used, which
            // breaks ties. Example: [Name Desc, name Asc] gives Name desc, DateCreation asc, _id
            // asc, and [AssignmentId Desc] gives _id desc, DateCreation asc.
            foreach (var field in new[] { "DateCreation", "_id" }.Where(f => !fields.Contains(f)))
            {
                sorts.Add(builder.Ascending(field));
            }

            return builder.Combine(sorts);
        }

        /// <summary>
        /// The new assignment has the default status of the assignment plugin and is not deleted;
        /// an empty form id gets a new one.
        /// </summary>
        public async Task CreateAssignmentAsync(Guid processId, AssignmentCreationForm form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            // A new Guid is used only when form.Id is Guid.Empty. Null Observers or Tags are
            // stored as "[]", and StatusState, IsDeleted and DateCreation are set here, never
            // taken from the form.
            await Assignments.InsertOneAsync(new WorkflowProcessAssignmentEntity
            {
                Id = form.Id == Guid.Empty ? Guid.NewGuid() : form.Id,
                ProcessId = processId,
                AssignmentCode = form.AssignmentCode,
                Name = form.Name,
                Description = form.Description,
                StatusState = AssignmentPlugin.DefaultStatus,
                Executor = form.Executor,
                Observers = JsonConvert.SerializeObject(form.Observers ?? new List<string>()),
                Tags = JsonConvert.SerializeObject(form.Tags ?? new List<string>()),
                IsActive = form.IsActive,
                IsDeleted = false,
                DeadlineToStart = form.DeadlineToStart,
                DeadlineToComplete = form.DeadlineToComplete,
                DateCreation = RuntimeNow
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes the fields of the assignment; its creation time and tenant stay.
        /// </summary>
        public async Task UpdateAssignmentAsync(Assignment assignment)
        {
            if (assignment == null)
            {
                throw new ArgumentNullException(nameof(assignment));
            }

            // Matches by Id without upsert, and the result is not checked, so an unknown
            // AssignmentId writes nothing and raises no error. DateCreation is not set, so the
            // stored creation time stays. Null lists are written as "[]".
            await Assignments.UpdateOneAsync(AssignmentFilterBuilder.Eq(a => a.Id, assignment.AssignmentId),
                Builders<WorkflowProcessAssignmentEntity>.Update
                    .Set(a => a.ProcessId, assignment.ProcessId)
                    .Set(a => a.AssignmentCode, assignment.AssignmentCode)
                    .Set(a => a.Name, assignment.Name)
                    .Set(a => a.Description, assignment.Description)
                    .Set(a => a.StatusState, assignment.StatusState)
                    .Set(a => a.Executor, assignment.Executor)
                    .Set(a => a.Observers, JsonConvert.SerializeObject(assignment.Observers ?? new List<string>()))
                    .Set(a => a.Tags, JsonConvert.SerializeObject(assignment.Tags ?? new List<string>()))
                    .Set(a => a.IsActive, assignment.IsActive)
                    .Set(a => a.IsDeleted, assignment.IsDeleted)
                    .Set(a => a.DeadlineToStart, assignment.DeadlineToStart)
                    .Set(a => a.DeadlineToComplete, assignment.DeadlineToComplete)).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes at most one document; an unknown id changes nothing and raises no error.
        /// </summary>
        public async Task DeleteAssignmentAsync(Guid assignmentId)
        {
            await Assignments.DeleteOneAsync(AssignmentFilterBuilder.Eq(a => a.Id, assignmentId)).ConfigureAwait(false);
        }

        private static List<string> ReadJsonList(string json)
        {
            // Null text, empty text and the JSON literal null all give an empty list. Text that is
            // not a JSON array of strings makes JsonConvert throw.
            return string.IsNullOrEmpty(json)
                ? new List<string>()
                : JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }
    }
}
