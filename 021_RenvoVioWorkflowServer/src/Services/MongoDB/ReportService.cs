/*
 * Builds time-bucketed workflow reports with MongoDB aggregation. GeneratePeriods splits the range
 * into consecutive periods. Each report writes those periods into a uniquely named temporary
 * collection, joins it against the workflow collections through a pipeline built from JSON stage
 * strings, and groups the results by period start and scheme code. The temporary collection is
 * dropped once the results are in memory.
 */
using MongoDB.Driver;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Services.MongoDB
{
    public class ReportService
    {
        private readonly MongoDBProvider _provider;

        public ReportService(MongoDBProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Period codes 0 to 4 step by a month, day, hour, minute or second. The loop runs while
        /// the start is at most to, so the last period can run past to. For example, from T to T+2h
        /// with code 2 yields [T,T+1h), [T+1h,T+2h) and [T+2h,T+3h). Any other code throws on the
        /// first iteration, unless from is after to, in which case the list is empty.
        /// </summary>
        public static List<ReportPeriod> GeneratePeriods(DateTime from, DateTime to, int period)
        {
            var result = new List<ReportPeriod>();
            for (var dFrom = from; dFrom <= to; dFrom = period switch
                {
                    0 => dFrom.AddMonths(1),
                    1 => dFrom.AddDays(1d),
                    2 => dFrom.AddHours(1d),
                    3 => dFrom.AddMinutes(1d),
                    4 => dFrom.AddSeconds(1d),
                    _ => throw new ArgumentException($"Invalid period '{period}'"),
                })
            {
                var dTo = period switch
                {
                    0 => dFrom.AddMonths(1),
                    1 => dFrom.AddDays(1d),
                    2 => dFrom.AddHours(1d),
                    3 => dFrom.AddMinutes(1d),
                    4 => dFrom.AddSeconds(1d),
                    _ => throw new ArgumentException($"Invalid period '{period}'"),
                };

                result.Add(new ReportPeriod(dFrom, dTo));
            }

            return result;
        }

        public async Task<List<WorkflowReportByTransitions>> WorkflowReportByTransitionsAsync(DateTime from, DateTime to, int period)
        {
            // A reversed range returns an empty report without creating a temporary collection.
            if (from > to)
                return new List<WorkflowReportByTransitions>();

            // The Guid keeps concurrent reports from sharing or dropping each other's period
            // collection.
            var collectionTempName = $"temp-{Guid.NewGuid():N}";

            var temp = _provider.Store.GetCollection<ReportPeriod>(collectionTempName);
            await temp.InsertManyAsync(GeneratePeriods(from, to, period)).ConfigureAwait(false);

            // The lookup with an empty pipeline pairs every scheme with every period. Schemes are
            // then matched to process schemes whose RootSchemeCode, or SchemeCode when that is
            // null, equals the scheme Code, and from there to instances and transition history.
            // The match keeps history items whose TransitionTime falls in the half-open period
            // [DateFrom, DateTo). The group counts the rows that have a history id, per period
            // start and scheme code, and the results are sorted by date and then code.
            var pipeline = PipelineDefinition<WorkflowSchemeEx, WorkflowReportByTransitions>.Create(new[]
            {
                "{\n  $lookup: {\n    from: \""
                + collectionTempName
                + "\",\n    pipeline: [],\n    as: \"period\"\n  }\n}",

                "{\n  $unwind: {\n    path: \"$period\",\n    preserveNullAndEmptyArrays: true\n  }\n}",
                @"{
  $lookup: {
    from: ""WorkflowProcessScheme"",
    let: { code: ""$Code"" },
    pipeline: [
      {
        $match: {
          $expr: { 
            $eq: [
              { $ifNull: [""$RootSchemeCode"", ""$SchemeCode""] },
              ""$$code""
            ]
          }
        }
      }
    ],
    as: ""processScheme""
  }
}",
                "{\n  $unwind: {\n    path: \"$processScheme\",\n    preserveNullAndEmptyArrays: true\n  }\n}",

                "{\n  $lookup: {\n    from: \"WorkflowProcessInstance\",\n    localField: \"processScheme._id\",\n    foreignField: \"SchemeId\",\n    as: \"processInstance\"\n  }\n}",

                "{\n  $unwind: {\n    path: \"$processInstance\",\n    preserveNullAndEmptyArrays: true\n  }\n}",
                "{\n  $lookup: {\n    from: \"WorkflowProcessTransitionHistory\",\n    localField: \"processInstance._id\",\n    foreignField: \"ProcessId\",\n    as: \"transitionHistoryItem\"\n  }\n}",

                "{\n  $unwind: {\n    path: \"$transitionHistoryItem\",\n    preserveNullAndEmptyArrays: true\n  }\n}",

                "{\n  $match: {\n    $expr: {\n      $and: [\n        { $gte: [\"$transitionHistoryItem.TransitionTime\", \"$period.DateFrom\"] },\n        { $lt: [\"$transitionHistoryItem.TransitionTime\", \"$period.DateTo\"] }\n      ]\n    }\n  }\n}",

                "{\n  $group: {\n    _id: { DateFrom: \"$period.DateFrom\", Code: \"$Code\" },\n    Count: { $sum: { $cond: [{ $ifNull: [\"$transitionHistoryItem._id\", false] }, 1, 0] } }\n  }\n}",

                "{\n  $sort: { \"_id.DateFrom\": 1, \"_id.Code\": 1 }\n}",

                "{\n  $project: {\n    _id: 0,\n    Date: \"$_id.DateFrom\",\n    SchemeCode: \"$_id.Code\",\n    Count: \"$Count\"\n  }\n}"
            });

            var report = await _provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme").AggregateAsync<WorkflowReportByTransitions>(pipeline).ConfigureAwait(false);
            var result = await report.ToListAsync().ConfigureAwait(false);

            // The temporary collection is dropped only after the cursor has been fully read into
            // the list.
            await _provider.Store.DropCollectionAsync(collectionTempName).ConfigureAwait(false);

            return result;
        }

        public async Task<List<WorkflowReportByStats>> WorkflowReportByStats(DateTime from, DateTime to, int period)
        {
            if (from > to)
                return new List<WorkflowReportByStats>();

            var collectionTempName = $"temp-{Guid.NewGuid():N}";

            var temp = _provider.Store.GetCollection<ReportPeriod>(collectionTempName);
            await temp.InsertManyAsync(GeneratePeriods(from, to, period)).ConfigureAwait(false);

            // Stats records are paired with every period and kept only when DateFrom falls in
            // [period.DateFrom, period.DateTo) and IsSuccess is true or false. Each record's
            // process instance and process scheme are then joined. Records are grouped by period
            // start, root or own scheme code, Type and IsSuccess, with a count and the average,
            // minimum and maximum Duration. The projection turns missing durations into 0 and
            // converts them with $toInt.
            var pipeline = PipelineDefinition<WorkflowServerStats, WorkflowReportByStats>.Create(new[]
            {
                "{\n  $lookup: {\n    from: \""
                + collectionTempName
                + "\",\n    pipeline: [],\n    as: \"period\"\n  }\n}",

                "{\n  $unwind: {\n    path: \"$period\",\n    preserveNullAndEmptyArrays: true\n  }\n}",

                "{\n  $match: {\n    $expr: {\n      $and: [\n        { $gte: [\"$DateFrom\", \"$period.DateFrom\"] },\n        { $lt: [\"$DateFrom\", \"$period.DateTo\"] },\n        { $or: [{ $eq: [\"$IsSuccess\", true] }, { $eq: [\"$IsSuccess\", false] }] }\n      ]\n    }\n  }\n}",

                "{\n  $lookup: {\n    from: \"WorkflowProcessInstance\",\n    localField: \"ProcessId\",\n    foreignField: \"_id\",\n    as: \"processInstance\"\n  }\n}",

                "{\n  $unwind: {\n    path: \"$processInstance\",\n    preserveNullAndEmptyArrays: true\n  }\n}",

                @"{
  $lookup: {
    from: ""WorkflowProcessScheme"",
    localField: ""processInstance.SchemeId"",
    foreignField: ""_id"",
    as: ""processScheme""
  }
}",
                "{\n  $unwind: {\n    path: \"$processScheme\",\n    preserveNullAndEmptyArrays: true\n  }\n}",
                @"{
  $group: {
    _id: {
      Date: ""$period.DateFrom"",
      SchemeCode: { $ifNull: [""$processScheme.RootSchemeCode"", ""$processScheme.SchemeCode""] },
      Type: ""$Type"",
      IsSuccess: ""$IsSuccess""
    },
    Count: { $sum: 1 },
    DurationAVG: { $avg: ""$Duration"" },
    DurationMIN: { $min: ""$Duration"" },
    DurationMAX: { $max: ""$Duration"" }
  }
}",
                @"{
  $sort: {
    ""_id.Date"": 1, 
    ""_id.SchemeCode"": 1, 
    ""_id.Type"": 1, 
    ""_id.IsSuccess"": 1 
  }
}",
                @"{
  $project: {
    _id: 0,
    Date: ""$_id.Date"",
    SchemeCode: ""$_id.SchemeCode"",
    Type: ""$_id.Type"",
    IsSuccess: ""$_id.IsSuccess"",
    Count: { $ifNull: [""$Count"", 0] },
    DurationAVG: { $toInt: { $ifNull: [""$DurationAVG"", 0] } },
    DurationMIN: { $toInt: { $ifNull: [""$DurationMIN"", 0] } },
    DurationMAX: { $toInt: { $ifNull: [""$DurationMAX"", 0] } }
  }
}"
            });

            // The pipeline runs over the WorkflowServerStats collection, and the period collection
            // is only reached through the lookup.
            var report = await _provider.Store.GetCollection<WorkflowServerStats>("WorkflowServerStats").AggregateAsync<WorkflowReportByStats>(pipeline).ConfigureAwait(false);
            var result = await report.ToListAsync().ConfigureAwait(false);

            await _provider.Store.DropCollectionAsync(collectionTempName).ConfigureAwait(false);

            return result;
        }
    }
}
