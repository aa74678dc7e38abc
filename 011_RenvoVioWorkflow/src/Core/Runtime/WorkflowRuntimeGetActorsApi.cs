/*
 * Collects the actor identities allowed to run command transitions in a workflow process and,
 * depending on a search filter, in related processes of its process tree, each actor paired with
 * the commands and classifiers it can use. The public overloads fix a classifier list and build a
 * TreeSearchFilter, then all of them funnel into one internal method. That method loads the
 * instance, picks a start node in the tree, chooses which process ids to visit and merges the
 * per-process results. A cache dictionary shared across the visits loads each instance once, and
 * the synchronous wrappers block on the asynchronous calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Subprocess;
using System.Threading;

namespace RenvoVio.Workflow.Core.Runtime
{
    public static class WorkflowRuntimeGetActorsApi
    {
        #region GetAllActorsForAllCommandTransitions

        /// <summary>
        /// Basic variant of getting all actors for all command transitions
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForAllCommandTransitionsAsync(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null, CancellationToken token = default(CancellationToken))
        {
            // Passing null for the classifiers disables classifier filtering entirely, because the
            // final filter keeps a transition when the list is null.
            return await runtime.GetAllActorsForCommandTransitionsAsync(processId, null, beginningWithRoot, activityName, token).ConfigureAwait(false);
        }

        #endregion GetAllActorsForAllCommandTransitions

        #region GetAllActorsForDirectCommandTransitionsAsync

        /// <summary>
        /// Basic variant of getting all actors for only direct command transitions
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForDirectCommandTransitionsAsync(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null, CancellationToken token = default(CancellationToken))
        {
            // Only transitions classified as Direct are kept, so NotSpecified and Reverse
            // transitions are excluded.
            return await runtime.GetAllActorsForCommandTransitionsAsync(processId, new List<TransitionClassifier>() { TransitionClassifier.Direct }, beginningWithRoot, activityName, token).ConfigureAwait(false);
        }

        #endregion GetAllActorsForDirectCommandTransitionsAsync

        #region GetAllActorsForDirectAndUndefinedCommandTransitionsAsync

        /// <summary>
        /// Basic variant of getting all actors for only direct and undefined command transitions
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForDirectAndUndefinedCommandTransitionsAsync(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null, CancellationToken token = default(CancellationToken))
        {
            // Direct and NotSpecified are both kept, leaving out only Reverse transitions.
            return await runtime.GetAllActorsForCommandTransitionsAsync(processId, new List<TransitionClassifier>() { TransitionClassifier.Direct, TransitionClassifier.NotSpecified }, beginningWithRoot, activityName, token).ConfigureAwait(false);
        }

        #endregion GetAllActorsForDirectAndUndefinedCommandTransitionsAsync

        #region GetAllActorsForReverseCommandTransitionsAsync

        /// <summary>
        /// Basic variant of getting all actors for only reverse command transitions
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForReverseCommandTransitionsAsync(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null, CancellationToken token = default(CancellationToken))
        {
            return await runtime.GetAllActorsForCommandTransitionsAsync(processId, new List<TransitionClassifier>() { TransitionClassifier.Reverse }, beginningWithRoot, activityName, token).ConfigureAwait(false);
        }

        #endregion GetAllActorsForReverseCommandTransitionsAsync

        #region GetAllActorsForCommandTransitionsAsync

        /// <summary>
        /// Basic variant of getting all actors for selected command transitions 
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForCommandTransitionsAsync(this WorkflowRuntime runtime, Guid processId, List<TransitionClassifier> classifiers, bool beginningWithRoot = false, string activityName = null, CancellationToken token = default(CancellationToken))
        {
            // The search always goes down the tree and includes its start node, so
            // beginningWithRoot set to true covers the whole tree below the root, while false
            // covers only this process and the processes below it.
            var filter = new TreeSearchFilter(processId)
            {
                StartFrom = beginningWithRoot ? TreeSearchStart.FromRoot : TreeSearchStart.FromMe,
                Include = TreeSearchInclude.AllDownIncludeStartPoint,
                ActivityName = activityName
            };

            return await runtime.GetAllActorsForCommandTransitionsAsync(filter, classifiers, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Basic variant of getting all actors for selected command transitions 
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForCommandTransitionsAsync(this WorkflowRuntime runtime, ProcessInstance processInstance, List<TransitionClassifier> classifiers = null, CancellationToken token = default(CancellationToken))
        {
            // The filter carries the instance itself, so the internal method uses it as given and
            // does not load it or refill its parameters from persistence.
            var filter = new TreeSearchFilter(processInstance)
            {
                StartFrom = TreeSearchStart.FromMe,
                Include = TreeSearchInclude.AllDownIncludeStartPoint
            };

            return await runtime.GetAllActorsForCommandTransitionsAsync(filter, classifiers, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Basic variant of getting all actors for selected command transitions 
        /// </summary>
        public static async Task<IEnumerable<string>> GetAllActorsForCommandTransitionsAsync(this WorkflowRuntime runtime, TreeSearchFilter filter, List<TransitionClassifier> classifiers = null, CancellationToken token = default(CancellationToken))
        {
            // Conditions are not checked and no actor filter is applied, so actors are listed even
            // if a transition's condition would currently fail. The keys are exactly the actors
            // that received at least one command.
            var result = await runtime.GetAllActorsWithCommandsForCommandTransitionsInternalAsync(filter, classifiers, false, null, token).ConfigureAwait(false);
            return result.Keys;
        }

        #endregion GetAllActorsForCommandTransitionsAsync

        #region Sync API

        /// <summary>
        /// Each synchronous wrapper blocks on Task.Result without a cancellation token, so a
        /// failure surfaces wrapped in an AggregateException rather than as the original exception.
        /// </summary>
        public static IEnumerable<string> GetAllActorsForAllCommandTransitions(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null)
        {
            return runtime.GetAllActorsForAllCommandTransitionsAsync(processId, beginningWithRoot, activityName).Result;
        }
        public static IEnumerable<string> GetAllActorsForDirectCommandTransitions(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null)
        {
            return runtime.GetAllActorsForDirectCommandTransitionsAsync(processId, beginningWithRoot, activityName).Result;
        }
        public static IEnumerable<string> GetAllActorsForDirectAndUndefinedCommandTransitions(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null)
        {
            return runtime.GetAllActorsForDirectAndUndefinedCommandTransitionsAsync(processId, beginningWithRoot, activityName).Result;
        }
        public static IEnumerable<string> GetAllActorsForReverseCommandTransitions(this WorkflowRuntime runtime, Guid processId, bool beginningWithRoot = false, string activityName = null)
        {
            return runtime.GetAllActorsForReverseCommandTransitionsAsync(processId, beginningWithRoot, activityName).Result;
        }
        public static IEnumerable<string> GetAllActorsForCommandTransitions(this WorkflowRuntime runtime, Guid processId, List<TransitionClassifier> classifiers, bool beginningWithRoot = false, string activityName = null)
        {
            return runtime.GetAllActorsForCommandTransitionsAsync(processId, classifiers, beginningWithRoot, activityName).Result;
        }
        public static IEnumerable<string> GetAllActorsForCommandTransitions(this WorkflowRuntime runtime, ProcessInstance processInstance, List<TransitionClassifier> classifiers = null)
        {
            return runtime.GetAllActorsForCommandTransitionsAsync(processInstance, classifiers).Result;
        }
        public static IEnumerable<string> GetAllActorsForCommandTransitions(this WorkflowRuntime runtime, TreeSearchFilter filter, List<TransitionClassifier> classifiers = null)
        {
            return runtime.GetAllActorsForCommandTransitionsAsync(filter, classifiers).Result;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Resolves the instance and its process tree, selects the processes named by the filter,
        /// and merges each one's actor-to-commands map into a single dictionary.
        /// </summary>
        internal static async Task<Dictionary<string, List<CommandWithClassifier>>> GetAllActorsWithCommandsForCommandTransitionsInternalAsync(this WorkflowRuntime runtime, TreeSearchFilter filter, List<TransitionClassifier> classifiers, bool checkConditions, Func<string, bool> actorsFilter, CancellationToken token)
        {
            var processInstance = filter.ProcessInstance;
            // When no instance is supplied, it is loaded by id and its parameters are filled; an
            // unknown process yields an empty result rather than an exception.
            if (processInstance == null)
            {
                try
                {
                    processInstance = await runtime.Builder.GetProcessInstanceAsync(filter.ProcessId).ConfigureAwait(false);
                    await runtime.PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);
                }
                catch (ProcessNotFoundException)
                {
                    return new Dictionary<string, List<CommandWithClassifier>>();
                }
            }

            // We fill the cache because we may need to search process instances and get activity names and state names
            // which is associated with the actor identities
            var result = new Dictionary<string, List<CommandWithClassifier>>();
            var tree = await runtime.GetProcessInstancesTreeAsync(processInstance, token).ConfigureAwait(false);
            // The cache is seeded with the starting instance so that visiting it again below does
            // not load it a second time.
            var processInstancesCache = new Dictionary<Guid, ProcessInstance>(){ { processInstance.ProcessId, processInstance } };

            // By default the search starts at the process itself; FromParent and FromRoot override
            // this below.
            ProcessInstancesTree startPoint = tree.GetNodeById(processInstance.ProcessId, true);

            // FromParent falls back to the process itself when it has no parent.
            if (filter.StartFrom == TreeSearchStart.FromParent && processInstance.ParentProcessId.HasValue)
            {
                startPoint = tree.GetNodeById(processInstance.ParentProcessId.Value, true);
            }

            if (filter.StartFrom == TreeSearchStart.FromRoot)
            {
                startPoint = tree.Root;
            }

            // A start node that is not found in the tree produces an empty result.
            if (startPoint == null)
            {
                return new Dictionary<string, List<CommandWithClassifier>>();
            }

            List<Guid> searchProcessIds = new List<Guid>();


            // Both "up" modes collect the ancestors above the start node, from the nearest one up
            // to and including the root. For example, with start node C, its parent B and root A,
            // the list becomes [B, A]; the start node itself is added separately below.
            if (filter.Include == TreeSearchInclude.AllUpIncludeStartPoint ||
                filter.Include == TreeSearchInclude.AllUpExcludeStartPoint)
            {
                var current = startPoint;
                while (!current.IsRoot)
                {
                    current = current.Parent;
                    searchProcessIds.Add(current.Id);
                }

            }
            else if (filter.Include == TreeSearchInclude.AllDownIncludeStartPoint ||
                filter.Include == TreeSearchInclude.AllDownExcludeStartPoint)
            {
                // Both "down" modes take the ids returned by the start node's GetAllChildrenIds;
                // any other Include value leaves the list empty.
                searchProcessIds = startPoint.GetAllChildrenIds();
            }
            

            // Only the Include variants process the start node, so the Exclude variants report
            // only the related processes. The start node is handled first, so its commands lead
            // each actor's list.
            if (filter.Include == TreeSearchInclude.OnlyStartPoint ||
                filter.Include == TreeSearchInclude.AllUpIncludeStartPoint ||
                filter.Include == TreeSearchInclude.AllDownIncludeStartPoint)
            {
                var data = await GetAllActorsWithCommandsInternalAsync(runtime, startPoint.Id, processInstancesCache, filter.ActivityName, classifiers, tree, checkConditions,
                    actorsFilter, token).ConfigureAwait(false);

                foreach (var actor in data)
                {
                    if (!result.ContainsKey(actor.Key)) //добавляем актера с его командами в результат
                    {
                        result[actor.Key] = new List<CommandWithClassifier>();
                    }

                    // Commands from different processes are appended to the same actor's list
                    // without removing duplicates.
                    result[actor.Key].AddRange(actor.Value);
                }
            }

            // Each collected process is visited in list order and reuses the shared cache, so an
            // instance is loaded from persistence at most once per query.
            foreach (var processId in searchProcessIds)
            {
                var data = await GetAllActorsWithCommandsInternalAsync(runtime, processId, processInstancesCache, filter.ActivityName, classifiers, tree, checkConditions,
                    actorsFilter, token).ConfigureAwait(false);

                foreach (var actor in data)
                {
                    if (!result.ContainsKey(actor.Key)) //добавляем идентичность с её командами в результат
                    {
                        result[actor.Key] = new List<CommandWithClassifier>();
                    }

                    result[actor.Key].AddRange(actor.Value);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Produces the actor-to-commands map for one process id: it loads or reuses the cached
        /// instance, chooses the activity whose transitions are inspected, and delegates to the
        /// overload that evaluates transitions.
        /// </summary>
        internal static async Task<Dictionary<string, List<CommandWithClassifier>>> GetAllActorsWithCommandsInternalAsync(
            WorkflowRuntime runtime, 
            Guid processId, 
            Dictionary<Guid, ProcessInstance> cache,
            string specificActivityName,
            List<TransitionClassifier> classifiers, 
            ProcessInstancesTree tree, 
            bool checkConditions, 
            Func<string, bool> actorsFilter,
            CancellationToken token)
        {
            ProcessInstance processInstance;
            try
            {
                // A newly loaded instance gets its parameters filled before it is cached, so later
                // visits reuse a fully prepared instance.
                if (!cache.ContainsKey(processId))
                {
                    processInstance = await runtime.Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
                    await runtime.PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);
                    cache.Add(processId, processInstance);
                }
                else
                {
                    processInstance = cache[processId];
                }
            }
            catch (ProcessNotFoundException)
            {
                // A process missing from storage contributes nothing, so the rest of the tree
                // search still completes.
                return new Dictionary<string, List<CommandWithClassifier>>();
            }

            // The executed activity takes precedence over the current one when both are set.
            var selectedActivity =  processInstance.ExecutedActivity ?? processInstance.CurrentActivity;
            if (!string.IsNullOrEmpty(specificActivityName))
            {
                ActivityDefinition activity = null;
                try
                {
                    // An unknown activity name raises ActivityNotFoundException, which is
                    // swallowed so the default activity stays selected.
                    activity = processInstance.ProcessScheme.FindActivity(specificActivityName);
                }
                catch (ActivityNotFoundException)
                {
                }

                // The requested activity replaces the default only when it exists and sits at the
                // same nesting level as the scheme's initial activity; otherwise the name is
                // ignored silently.
                if (activity != null && activity.NestingLevel == processInstance.ProcessScheme.InitialActivity.NestingLevel)
                {
                    selectedActivity = activity;
                }
            }

            return await GetAllActorsWithCommandsForCommandTransitionsInternalAsync(runtime, processInstance, tree, selectedActivity, classifiers, checkConditions, actorsFilter, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Gathers the command transitions leaving the selected activity, filters them by
        /// classifier and optionally by condition, skips fork starts whose subprocess already
        /// exists, and asks the authorization rule executor which actors may run each remaining
        /// transition.
        /// </summary>
        internal static async Task<Dictionary<string, List<CommandWithClassifier>>> GetAllActorsWithCommandsForCommandTransitionsInternalAsync(
            WorkflowRuntime runtime,
            ProcessInstance processInstance,
            ProcessInstancesTree tree,
            ActivityDefinition selectedActivity,
            List<TransitionClassifier> classifiers,
            bool checkConditions,
            Func<string, bool> actorsFilter,
            CancellationToken token)
        {
            var result = new Dictionary<string, List<CommandWithClassifier>>();

            var commandTransitionsAll =
                processInstance.ProcessScheme.GetCommandTransitions(selectedActivity,
                    ForkTransitionSearchType.Both);

            // A null list keeps every transition, while an empty list keeps none. For example,
            // with transitions classified Direct, Reverse and NotSpecified and the list [Direct],
            // one transition remains.
            var commandTransitions =
                commandTransitionsAll.Where(ct => classifiers == null || classifiers.Contains(ct.Classifier)).ToList();

            // The subprocess name getter is obtained once for the scheme before the loop and
            // reused for every fork-start transition.
            var subprocessNameGetter = await ExpressionsUtils.GeSubprocessNameGetterInvokerAsync(runtime, processInstance.ProcessScheme).ConfigureAwait(false);

            foreach (var commandTransition in commandTransitions)
            {
                // When checkConditions is false, the short-circuit means the condition is never
                // evaluated.
                if (!checkConditions || await runtime.ProcessExecutor.CheckTransitionConditionAsync(commandTransition, processInstance, token).ConfigureAwait(false))
                {
                    // A fork-start transition is skipped when this process's tree node already has
                    // a child subprocess with the resolved name, so commands that would start an
                    // already existing subprocess are not reported.
                    if (commandTransition.ForkType == TransitionForkType.ForkStart)
                    {
                        var subprocessName = await subprocessNameGetter.GetSubprocessNameAsync(commandTransition, processInstance).ConfigureAwait(false);

                        if (tree.Root.GetNodeById(processInstance.ProcessId, true)
                            .HaveChildWithName(subprocessName))
                        {
                            continue;
                        }
                    }

                    // The actor filter is passed through to the authorization rule executor, which
                    // decides the actors for this transition.
                    var actors = await runtime.AuthorizationRuleExecutor.GetActorsAsync(processInstance, commandTransition, actorsFilter, token).ConfigureAwait(false);
                    foreach (var actor in actors)
                    {
                        if (!result.ContainsKey(actor))
                        {
                            result[actor] = new List<CommandWithClassifier>();
                        }

                        // Each transition adds one entry per actor, so an actor reached by two
                        // transitions with the same command gets that command name twice, possibly
                        // with different classifiers.
                        result[actor].Add(new CommandWithClassifier()
                        {
                            Name = commandTransition.Trigger.Command.Name,
                            Classifier = commandTransition.Classifier
                        });
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
