/*
 * Builds and runs one MongoDB aggregation over the WorkflowProcessInstance collection to return a
 * filtered, sorted and paged list of process instances, plus the total number that match.
 * GetInstances turns the options into four parts: the pipeline stages, a $project document, a
 * $match document and a columns list. Every column that a filter or search needs is added to that
 * list, because the $match stage runs after $project and can only see projected fields. Scheme,
 * inbox and history data come from $lookup joins. A final $facet returns the page and the count
 * together, and the projected documents are then mapped back to dictionaries keyed by the
 * requested columns.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.MongoDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Returns (null, 0) for an unknown FormData and GetInstancesResults.Empty() for a Status
        /// that is not blank and not a byte. Adding the "my" filter changes options.Filter itself,
        /// so the caller's options object is altered.
        /// </summary>
        public static async Task<GetInstancesResults> GetInstances(DatabaseOperationsInstanceOptions options, MongoDBProvider provider)
        {
            // Holds the pipeline stages in run order. The first stage always joins
            // WorkflowProcessScheme on SchemeId, so that a later projection can read SchemeCode
            // from the Schemes array.
            List<BsonDocument> aggregates = new List<BsonDocument>();
            aggregates.Add(new BsonDocument
                {
                    {
                        "$lookup",
                        new BsonDocument
                            {
                                { "from", "WorkflowProcessScheme" },
                                { "localField", "SchemeId" },
                                { "foreignField", "_id" },
                                { "as", "Schemes" }
                            }
                    }
                });

            var project = new BsonDocument();
            // Copy of the requested columns. Filters may add extra columns so they get projected
            // and can be matched, while the output loop still walks only options.Columns, so those
            // extra columns never reach the caller.
            var columns = new List<string>(options.Columns);
            var match = new BsonDocument();

            // FormData only narrows the result when an identity is given. Without IdentityId every
            // instance is eligible, whatever FormData says.
            if (!string.IsNullOrEmpty(options.IdentityId))
            {
                switch (options.FormData)
                {
                    case "all":
                        break;
                    case "my":
                       // Adds a normal column filter instead of a pipeline stage. The filter loop
                       // below then turns it into a match condition and a projected column.
                       options.Filter.Add(new Dictionary<string,object>()
                        {
                            ["column"] = "creatorIdentity",
                            ["value"] = options.IdentityId
                        });
                        break;
                    case "inbox":

                        // Joins inbox rows whose ProcessId equals the instance _id. The whole
                        // Inbox array is kept through $project so that $elemMatch can keep only
                        // instances that have an inbox entry for this identity.
                        aggregates.Add(new BsonDocument
                            {
                                {
                                    "$lookup",
                                    new BsonDocument
                                        {
                                            { "from", "WorkflowInbox" },
                                            { "localField", "_id" },
                                            { "foreignField", "ProcessId" },
                                            { "as", "Inbox" }
                                        }
                                }
                            });
                        project.Add("Inbox", 1);
                        match.Add("Inbox",
                                  new BsonDocument
                                      {
                                          {
                                              "$elemMatch", new BsonDocument
                                                                {
                                                                    {"IdentityId", options.IdentityId},
                                                                }
                                          }
                                      });
                        break;
                    case "outbox":
                        // Joins transition history by ProcessId. Instances are kept when at least
                        // one history entry has this identity as ExecutorIdentityId.
                        aggregates.Add(new BsonDocument
                            {
                                {
                                    "$lookup",
                                    new BsonDocument
                                        {
                                            { "from", "WorkflowProcessTransitionHistory" },
                                            { "localField", "_id" },
                                            { "foreignField", "ProcessId" },
                                            { "as", "History" }
                                        }
                                }
                            });
                        project.Add("History", 1);
                        match.Add("History", new BsonDocument
                                                 {
                                                     {
                                                         "$elemMatch", new BsonDocument
                                                                           {
                                                                               {"ExecutorIdentityId", options.IdentityId}
                                                                           }
                                                     }
                                                 });
                        break;
                    default:
                        return new GetInstancesResults(null, 0);
                }
            }

            if (options.ProcessId != null)
            {
                // Standard GUID representation makes the binary match the way _id values are
                // written for the Id search below.
                match.Add("_id", new BsonBinaryData((Guid)options.ProcessId, GuidRepresentation.Standard));
            }

            // Each filter is a dictionary with "column", an optional "term" operator that defaults
            // to "=" and a "value". Entries without a column name are skipped. Because match is a
            // BsonDocument, adding a second condition for the same key is not merged with the
            // first.
            foreach (var filter in options.Filter)
            {
                string columnName = filter.ContainsKey("column") ? filter["column"]?.ToString() : null;
                if (!string.IsNullOrEmpty(columnName))
                {
                    if (!columns.Contains(columnName))
                    {
                        columns.Add(columnName);
                    }

                    string oper = filter.ContainsKey("term") ? filter["term"]?.ToString() : null;
                    if (string.IsNullOrEmpty(oper))
                    {
                        oper = "=";
                    }
                    object value = filter.ContainsKey("value") ? filter["value"] : null;
                    if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(columnName))
                    {
                        // System columns are matched directly by name, with the operator mapped by
                        // GetMongoDBOperator.
                        match.Add(columnName, new BsonDocument { { GetMongoDBOperator(oper), BsonValue.Create(value) } });
                    }
                    else
                    {
                        // Other columns are projected as {Value, NumericValue} documents, so the
                        // match key is a path inside that projected document. A string value is
                        // wrapped in quotes before matching; for example abc is compared as the
                        // text "abc" in quotes.
                        match.Add($"{columnName}.{GetMongoDBParameterName(value)}", new BsonDocument { { GetMongoDBOperator(oper), BsonValue.Create((value is string) ? $"\"{value}\"" : value) } });
                    }
                }
            }


            byte status;
            // A numeric status such as "3" becomes Status = 3. The match runs after the projection
            // that maps Status to $Status.Status, so the number is compared with that inner value.
            if (byte.TryParse(options.Status, out status))
            {
                match.Add("Status", (int)status);
                if (!columns.Contains("Status"))
                {
                    columns.Add("Status");
                }
            }
            else if (!string.IsNullOrWhiteSpace(options.Status))
            {
                // A non-numeric status can match nothing, so the query is not run at all.
                return GetInstancesResults.Empty();
            }

            // GetMongoBetweenCondition returns null when neither bound gives a condition. In that
            // case no date filter or extra column is added.
            var creationDateBetweenCondition = GetMongoBetweenCondition(options.FromCreationDate, options.ToCreationDate);
            if (creationDateBetweenCondition != null)
            {
                match.Add("CreationDate", creationDateBetweenCondition);
                if (!columns.Contains("CreationDate"))
                {
                    columns.Add("CreationDate");
                }
            }

            var modificationDateBetweenCondition = GetMongoBetweenCondition(options.FromLastTransitionDate, options.ToLastTransitionDate);
            if (modificationDateBetweenCondition != null)
            {
                match.Add("LastTransitionDate", modificationDateBetweenCondition);
                if (!columns.Contains("LastTransitionDate"))
                {
                    columns.Add("LastTransitionDate");
                }
            }

            if (!string.IsNullOrEmpty(options.TenantId))
            {
                match.Add("TenantId", options.TenantId);
                if (!columns.Contains("TenantId"))
                {
                    columns.Add("TenantId");
                }
            }

            // SchemeCode is not stored on the instance itself. It is projected here as the first
            // SchemeCode of the joined Schemes array, which the column loop then skips because
            // project already contains it.
            if (!string.IsNullOrEmpty(options.SchemeCode))
            {
                match.Add("SchemeCode", options.SchemeCode);
                project.Add("SchemeCode",
                            new BsonDocument
                                {
                                    {
                                        "$arrayElemAt",
                                        new BsonArray { "$Schemes.SchemeCode", 0 }
                                    }
                                });
            }

            if (!string.IsNullOrEmpty(options.ActivityName))
            {
                match.Add("ActivityName", options.ActivityName);
                if (!columns.Contains("ActivityName"))
                {
                    columns.Add("ActivityName");
                }
            }

            if (!string.IsNullOrEmpty(options.StateName))
            {
                match.Add("StateName", options.StateName);
                if (!columns.Contains("StateName"))
                {
                    columns.Add("StateName");
                }
            }

            // The search text is matched as a case-insensitive substring on every column in the
            // list, including the ones added by filters. Regex.Escape makes characters such as "."
            // or "(" match literally.
            if (!string.IsNullOrEmpty(options.Search))
            {
                var searchRegular = new BsonArray();

                foreach (var column in columns)
                {
                    if (column == "Id")
                    {
                        // Id is searched only when the text parses as a GUID, and then by exact
                        // _id equality. $project keeps _id by default, so the later $match can
                        // still test it.
                        if (Guid.TryParse(options.Search, out Guid id))
                        {
                            searchRegular.Add(new BsonDocument()
                            {
                                ["_id"] = new BsonBinaryData(id, GuidRepresentation.Standard)
                            });
                        }
                    }
                    else
                    {
                        // Custom columns are searched on their projected Value string. Their
                        // NumericValue is not searched.
                        var columnSearch = DatabaseOperationsInstanceOptions.SystemColumns.Contains(column)
                                               ? column
                                               : column + ".Value";
                        searchRegular.Add(
                            new BsonDocument
                                {
                                    {
                                        columnSearch,
                                        new BsonDocument
                                            {
                                                { "$regex", Regex.Escape(options.Search) },
                                                { "$options", "i" }
                                            }
                                    }
                                });
                    }
                }

                // An $or with an empty array is rejected by MongoDB. That can happen when the only
                // column is Id and the search text is not a GUID.
                match.Add("$or", searchRegular);
            }

            // Builds one projection entry per column that is not already projected. Plain instance
            // fields are kept with 1, Id and Status are renamed from their stored paths, and
            // SchemeCode comes from the joined Schemes array.
            foreach (var column in columns)
            {
                if (project.Contains(column))
                {
                    continue;
                }

                switch (column)
                {
                    case "Id":
                        project.Add(column, "$_id");
                        break;
                    case "Status":
                        project.Add(column, "$Status.Status");
                        break;
                    case "SchemeCode":
                        project.Add(column,
                            new BsonDocument
                            {
                                {
                                    "$arrayElemAt",
                                    new BsonArray { "$Schemes.SchemeCode", 0 }
                                }
                            });
                        break;
                    case "TenantId":
                    case "CreationDate":
                    case "LastTransitionDate":
                    case "StateName":
                    case "ActivityName":
                        project.Add(column, 1);
                        break;
                    default:
                        // Any other column is treated as a persisted parameter. The Persistence
                        // array is filtered to entries whose ParameterName equals the column name,
                        // each one is mapped to {Value, NumericValue}, and the first one is taken.
                        // For example, Value "12.5" gives NumericValue 12.5, while "abc" gives
                        // null through onError. With no matching parameter, $arrayElemAt yields no
                        // field, so the column is left out of that row.
                        project.Add(column,
                                    new BsonDocument
                                        {
                                            {
                                                "$arrayElemAt",
                                                new BsonArray
                                                    {
                                                        {
                                                            new BsonDocument
                                                                {
                                                                    {
                                                                        "$map",
                                                                        new BsonDocument
                                                                            {
                                                                                {
                                                                                    "input",
                                                                                    new BsonDocument
                                                                                        {
                                                                                            {
                                                                                                "$filter",
                                                                                                new BsonDocument
                                                                                                    {
                                                                                                        { "input", "$Persistence" },
                                                                                                        { "as", "p" },
                                                                                                        {
                                                                                                            "cond",
                                                                                                            new BsonDocument
                                                                                                                {
                                                                                                                    {
                                                                                                                        "$eq",
                                                                                                                        new BsonArray { "$$p.ParameterName", column }
                                                                                                                    }
                                                                                                                }
                                                                                                        }
                                                                                                    }
                                                                                            }
                                                                                        }
                                                                                },
                                                                                { "as", "p" },
                                                                                {
                                                                                    "in",
                                                                                    new BsonDocument
                                                                                        {
                                                                                            { "Value", "$$p.Value" },
                                                                                            {
                                                                                                "NumericValue",
                                                                                                new BsonDocument
                                                                                                    {
                                                                                                        {
                                                                                                            "$convert",
                                                                                                            new BsonDocument
                                                                                                                {
                                                                                                                    { "input", "$$p.Value" },
                                                                                                                    { "to", "decimal" },
                                                                                                                    { "onError", BsonNull.Value }

                                                                                                                }
                                                                                                        }
                                                                                                    }
                                                                                            }
                                                                                        }
                                                                                }
                                                                            }
                                                                    }
                                                                }
                                                        },
                                                        0
                                                    }
                                            }
                                        }
                                );
                        break;
                }
            }

            // The default order is _id ascending, applied before the projection.
            var sortingstage = new BsonDocument("$sort", new BsonDocument("_id", 1));
            bool sortAfterProjection = false;

            if (!string.IsNullOrWhiteSpace(options.Sort))
            {
                // Sort is "column [asc|desc]". The first letter of the column is capitalized, and
                // any second word other than "asc" means descending. For example, "creationDate
                // desc" sorts CreationDate by -1, and "stateName" alone sorts ascending.
                string[] sortInfo = options.Sort.Split(' ');
                string sorting = sortInfo[0];
                char firstChar = sorting.First();
                sorting = firstChar.ToString().ToUpper() + sorting.Substring(1);

                // Id, Status and SchemeCode are sorted on their pre-projection paths because this
                // stage normally runs before $project.
                sorting = (sorting == "Id") ? "_id" : sorting;
                sorting = (sorting == "Status") ? "Status.Status" : sorting;
                sorting = (sorting == "SchemeCode") ? "Schemes.SchemeCode" : sorting;
                int direction = sortInfo.Length > 1 ? sortInfo[1].Trim().ToLower() == "asc" ? 1 : -1 : 1;

                sortingstage = new BsonDocument("$sort", new BsonDocument(sorting, direction));

                // Uses the sort name as written, without the capitalization. When it is a
                // projected custom parameter, the sort must run after $project on its NumericValue
                // and then its Value. For example, "price desc" gives {price.NumericValue: -1,
                // price.Value: -1}, so numbers order numerically and non-numbers fall back to text
                // order.
                if (project.Contains(sortInfo[0]) && !DatabaseOperationsInstanceOptions.SystemColumns.Contains(sortInfo[0]))
                {
                    sortAfterProjection = true;
                    sortingstage = new BsonDocument("$sort", new BsonDocument
                    {
                        { sortInfo[0] + ".NumericValue", direction },
                        { sortInfo[0] + ".Value", direction }
                    });
                }
            }

            // Sorting before $project and $match lets the sort use stored field paths such as
            // Status.Status, which the projection renames.
            if (!sortAfterProjection)
            {
                aggregates.Add(sortingstage);
            }

            aggregates.Add(new BsonDocument()
            {
                ["$project"] = project
            });

            aggregates.Add(new BsonDocument()
            {
                ["$match"] = match
            });

            if (sortAfterProjection)
            {
                aggregates.Add(sortingstage);
            }

            // $facet runs the count and the page on the same matched and sorted documents, and
            // always gives back a single result document. With Skip 20 and Take 10 it returns rows
            // 21 to 30 along with the full count. A Take of 0 means no limit after the skip.
            aggregates.Add(new BsonDocument
                    {
                        {
                            "$facet", new BsonDocument
                                        {
                                            {
                                                "count", new BsonArray
                                                            {
                                                                new BsonDocument
                                                                        { { "$count", "count" } }
                                                            }
                                            },
                                            {
                                                "values", options.Take != 0 ?
                                                            new BsonArray
                                                                {
                                                                    new BsonDocument
                                                                        { { "$skip", options.Skip } },
                                                                    new BsonDocument
                                                                        { { "$limit", options.Take } }
                                                                }
                                                            :  new BsonArray
                                                                {
                                                                    new BsonDocument
                                                                        { { "$skip", options.Skip } }
                                                                }
                                            }
                                        }
                        }
                    });

            var result = await provider.Store.GetCollection<BsonDocument>("WorkflowProcessInstance").
                AggregateAsync<BsonDocument>(aggregates).ConfigureAwait(false);
            // First() relies on $facet producing exactly one document.
            var res = result.ToList().First();

            var instances = new List<Dictionary<string, object>>();

            foreach (var doc in res["values"].AsBsonArray)
            {
                var item = doc.AsBsonDocument.ToDictionary();
                var processInstance = new Dictionary<string, object>();
                // Walks only the columns the caller asked for. Columns that are missing from a
                // row, such as a custom parameter the instance lacks, are left out of its
                // dictionary.
                foreach (var column in options.Columns)
                {
                    if (item.ContainsKey(column))
                    {
                        // Custom columns hold a {Value, NumericValue} document, so only the Value
                        // string is taken. A string value from either kind of column is passed
                        // through DynamicParameter.ParseJson, and other values are kept as they
                        // are.
                        var value = (DatabaseOperationsInstanceOptions.SystemColumns.Contains(column)) ? item[column] : doc[column]["Value"].AsString;
                        processInstance[column] = (value is string json) ? (object)DynamicParameter.ParseJson(json) : value;
                    }
                }
                instances.Add(processInstance);
            }

            int count;
            // When nothing matches, $count emits no document and the count array is empty.
            // Indexing it then throws, which is caught here and turned into 0.
            try
            {
                count = res["count"][0]["count"].AsInt32;
            }
            catch (Exception)
            {
                count = 0;
            }

            return new GetInstancesResults(instances, count);
        }
    }
}
