using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Subprocess
{
    /// <summary>
    /// Finds the subprocesses of a scheme. The activities of the main process have nesting level
    /// 0. A fork transition that starts a subprocess leads one level down, a fork transition that
    /// finalizes it leads one level up, and an ordinary transition stays on its level. The parts of
    /// a scheme on a level above 0 are the subprocesses.
    /// </summary>
    public static class SubprocessUtils
    {
        /// <summary>
        /// Sets NestingLevel of every activity and ForkType of every transition. A fork transition
        /// marked Start or Finalize goes down or up one level; any other fork transition takes its
        /// direction from the levels of its ends, or starts a subprocess when only one end is
        /// known. The markup is computed again from scratch on every call, so the method can be
        /// called after the scheme has been changed.
        /// </summary>
        /// <exception cref="WrongSubprocessMarkupException">An activity is reached on two levels,
        /// a fork transition does not change the level by one, or the main process is left
        /// upwards</exception>
        public static void MarkupSubprocesses(ProcessDefinition processDefinition)
        {
            if (processDefinition == null)
                throw new ArgumentNullException(nameof(processDefinition));

            var levels = GetNestingLevels(processDefinition);

            foreach (var activity in processDefinition.Activities)
            {
                activity.NestingLevel = levels.TryGetValue(activity.Name, out var level) ? level : 0;
            }

            foreach (var transition in processDefinition.Transitions)
            {
                transition.ForkType = GetForkType(transition, levels);
            }
        }

        /// <summary>
        /// Builds the scheme of the subprocess started by a fork transition of the parent scheme.
        /// It holds a copy of the parent with only the activities of the subprocess (nested
        /// subprocesses included) and the transitions between them. The target of the fork
        /// transition becomes the initial activity. The transitions that finalize the subprocess
        /// are kept as ordinary transitions, and the parent activities they lead to as final
        /// activities, so the subprocess finishes where it merges into its parent. Unless the
        /// fork transition disables parent state control, AllowedActivities lists the parent
        /// activities on the way from the fork to the merge, in which the subprocess may live.
        /// </summary>
        /// <exception cref="WrongSubprocessMarkupException">The scheme cannot be marked up, or the
        /// transition does not start a subprocess</exception>
        public static ProcessDefinition GetSubprocessDefinition(ProcessDefinition parentProcessScheme, TransitionDefinition startingTransition)
        {
            if (parentProcessScheme == null)
                throw new ArgumentNullException(nameof(parentProcessScheme));
            if (startingTransition == null)
                throw new ArgumentNullException(nameof(startingTransition));

            var levels = GetNestingLevels(parentProcessScheme);

            if (!startingTransition.IsFork || startingTransition.From == null || startingTransition.To == null ||
                !levels.TryGetValue(startingTransition.From.Name, out var parentLevel) ||
                !levels.TryGetValue(startingTransition.To.Name, out var subprocessLevel) ||
                subprocessLevel != parentLevel + 1)
            {
                throw new WrongSubprocessMarkupException();
            }

            var initialActivityName = startingTransition.To.Name;
            var activityNames = new HashSet<string>(StringComparer.Ordinal) { initialActivityName };
            var finalActivityNames = new HashSet<string>(StringComparer.Ordinal);
            // Transitions are identified by their position, which the clone below keeps.
            var transitionIndexes = new HashSet<int>();
            var finalizingTransitionIndexes = new HashSet<int>();

            var transitions = parentProcessScheme.Transitions;
            var queue = new Queue<string>();
            queue.Enqueue(initialActivityName);
            while (queue.Count > 0)
            {
                var activityName = queue.Dequeue();
                for (var i = 0; i < transitions.Count; i++)
                {
                    var transition = transitions[i];
                    if (transition.From == null || transition.To == null ||
                        !transition.From.Name.Equals(activityName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    transitionIndexes.Add(i);

                    // Leaving the level of the subprocess upwards finalizes it; the traversal stops
                    // at the parent activity.
                    if (levels[transition.To.Name] < subprocessLevel)
                    {
                        finalizingTransitionIndexes.Add(i);
                        finalActivityNames.Add(transition.To.Name);
                        continue;
                    }

                    if (activityNames.Add(transition.To.Name))
                    {
                        queue.Enqueue(transition.To.Name);
                    }
                }
            }

            var subprocessDefinition = parentProcessScheme.Clone();

            subprocessDefinition.Activities = subprocessDefinition.Activities
                .Where(a => activityNames.Contains(a.Name) || finalActivityNames.Contains(a.Name))
                .ToList();

            foreach (var activity in subprocessDefinition.Activities)
            {
                activity.IsInitial = activity.Name.Equals(initialActivityName, StringComparison.Ordinal);
                if (finalActivityNames.Contains(activity.Name))
                {
                    activity.IsFinal = true;
                }
            }

            subprocessDefinition.Transitions = subprocessDefinition.Transitions
                .Where((_, i) => transitionIndexes.Contains(i))
                .ToList();

            // Only the copies are changed; the parent keeps its fork transitions, through which
            // the subprocess is merged back.
            var clonedTransitions = subprocessDefinition.Transitions;
            var keptIndexes = transitionIndexes.OrderBy(i => i).ToList();
            for (var j = 0; j < keptIndexes.Count; j++)
            {
                if (finalizingTransitionIndexes.Contains(keptIndexes[j]))
                {
                    clonedTransitions[j].IsFork = false;
                }
            }

            subprocessDefinition.AllowedActivities = startingTransition.DisableParentStateControl
                ? null
                : GetAllowedParentActivities(parentProcessScheme, levels, startingTransition.From.Name, parentLevel, finalActivityNames);

            MarkupSubprocesses(subprocessDefinition);

            return subprocessDefinition;
        }

        /// <summary>
        /// The parent activities on the level of the fork that lie on a way of ordinary transitions
        /// from the fork activity to a merge activity without passing the fork activity again,
        /// plus the fork activity and the merge activities. A subprocess that never merges may
        /// live in every activity reachable from the fork.
        /// </summary>
        private static List<string> GetAllowedParentActivities(ProcessDefinition parentProcessScheme, Dictionary<string, int> levels,
            string forkActivityName, int parentLevel, HashSet<string> mergeActivityNames)
        {
            var parentTransitions = parentProcessScheme.Transitions
                .Where(t => !t.IsFork && t.From != null && t.To != null &&
                            levels[t.From.Name] == parentLevel && levels[t.To.Name] == parentLevel)
                .ToList();

            var reachableFromFork = Traverse(new[] { forkActivityName }, parentTransitions, t => t.From.Name, t => t.To.Name, null);

            HashSet<string> allowed;
            if (mergeActivityNames.Any())
            {
                // Walking back stops at the fork activity, so the activities before the fork are
                // not taken in through a loop.
                var leadingToMerge = Traverse(mergeActivityNames, parentTransitions, t => t.To.Name, t => t.From.Name, forkActivityName);
                allowed = new HashSet<string>(reachableFromFork.Where(leadingToMerge.Contains), StringComparer.Ordinal) { forkActivityName };
                allowed.UnionWith(mergeActivityNames);
            }
            else
            {
                allowed = reachableFromFork;
            }

            return parentProcessScheme.Activities
                .Select(a => a.Name)
                .Where(allowed.Contains)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Names reached from the start names along the transitions; the barrier is reached but
        /// not passed.
        /// </summary>
        private static HashSet<string> Traverse(IEnumerable<string> startNames, List<TransitionDefinition> transitions,
            Func<TransitionDefinition, string> getSource, Func<TransitionDefinition, string> getTarget, string barrier)
        {
            var visited = new HashSet<string>(startNames, StringComparer.Ordinal);
            var queue = new Queue<string>(visited);
            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (name.Equals(barrier, StringComparison.Ordinal))
                    continue;

                foreach (var transition in transitions.Where(t => getSource(t).Equals(name, StringComparison.Ordinal)))
                {
                    var target = getTarget(transition);
                    if (visited.Add(target))
                    {
                        queue.Enqueue(target);
                    }
                }
            }

            return visited;
        }

        private static TransitionForkType GetForkType(TransitionDefinition transition, Dictionary<string, int> levels)
        {
            if (!transition.IsFork)
                return TransitionForkType.NotFork;

            if (transition.From == null || transition.To == null ||
                !levels.TryGetValue(transition.From.Name, out var fromLevel) ||
                !levels.TryGetValue(transition.To.Name, out var toLevel))
            {
                return TransitionForkType.ForkUnknown;
            }

            switch (toLevel - fromLevel)
            {
                case 1:
                    return TransitionForkType.ForkStart;
                case -1:
                    return TransitionForkType.ForkEnd;
                default:
                    throw new WrongSubprocessMarkupException();
            }
        }

        /// <summary>
        /// Level change of a transition as far as its definition tells it: 0 for an ordinary
        /// transition, 1 for a fork marked Start, -1 for a fork marked Finalize, null for a fork
        /// whose direction follows from the scheme.
        /// </summary>
        private static int? GetDefinedLevelChange(TransitionDefinition transition)
        {
            if (!transition.IsFork)
                return 0;

            if (transition.SubprocessInOutDefinition == SubprocessInOutDefinition.Start)
                return 1;

            if (transition.SubprocessInOutDefinition == SubprocessInOutDefinition.Finalize)
                return -1;

            return null;
        }

        /// <summary>
        /// Nesting level of every activity connected to a transition or listed in the scheme, keyed
        /// by activity name. The part of the scheme connected to the initial activity is measured
        /// from it, and must not go above level 0. Every other part is measured from its first
        /// listed activity and shifted so that its highest level is 0.
        /// </summary>
        private static Dictionary<string, int> GetNestingLevels(ProcessDefinition processDefinition)
        {
            var levels = new Dictionary<string, int>(StringComparer.Ordinal);
            var transitions = processDefinition.Transitions.Where(t => t.From != null && t.To != null).ToList();

            var initialActivity = processDefinition.InitialActivity;
            var seeds = new List<string>();
            if (initialActivity != null)
            {
                seeds.Add(initialActivity.Name);
            }

            seeds.AddRange(processDefinition.Activities.Select(a => a.Name));

            var isInitialPart = initialActivity != null;
            foreach (var seed in seeds)
            {
                if (levels.ContainsKey(seed))
                    continue;

                var partLevels = new Dictionary<string, int>(StringComparer.Ordinal) { [seed] = 0 };
                Spread(partLevels, transitions);

                var highestLevel = partLevels.Values.Min();
                if (isInitialPart)
                {
                    if (highestLevel < 0)
                        throw new WrongSubprocessMarkupException();

                    highestLevel = 0;
                }

                foreach (var partLevel in partLevels)
                {
                    levels[partLevel.Key] = partLevel.Value - highestLevel;
                }

                isInitialPart = false;
            }

            return levels;
        }

        /// <summary>
        /// Spreads the levels known in partLevels over every transition connected to them, in both
        /// directions. Transitions with a defined level change are used first; a fork without one
        /// is used only when nothing else can be spread, and starts a subprocess.
        /// </summary>
        private static void Spread(Dictionary<string, int> partLevels, List<TransitionDefinition> transitions)
        {
            var changed = true;
            while (changed)
            {
                changed = false;

                foreach (var transition in transitions)
                {
                    var levelChange = GetDefinedLevelChange(transition);
                    if (levelChange.HasValue)
                    {
                        changed |= SpreadOver(partLevels, transition, levelChange.Value);
                    }
                }

                if (changed)
                    continue;

                foreach (var transition in transitions.Where(t => !GetDefinedLevelChange(t).HasValue))
                {
                    if (partLevels.ContainsKey(transition.From.Name) != partLevels.ContainsKey(transition.To.Name))
                    {
                        changed = SpreadOver(partLevels, transition, 1);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the unknown end of a transition its level from the known end. Returns true when a
        /// level was added; throws when both ends are known and disagree.
        /// </summary>
        private static bool SpreadOver(Dictionary<string, int> partLevels, TransitionDefinition transition, int levelChange)
        {
            var fromName = transition.From.Name;
            var toName = transition.To.Name;
            var fromKnown = partLevels.TryGetValue(fromName, out var fromLevel);
            var toKnown = partLevels.TryGetValue(toName, out var toLevel);

            if (fromKnown && toKnown)
            {
                if (toLevel - fromLevel != levelChange)
                    throw new WrongSubprocessMarkupException();

                return false;
            }

            if (fromKnown)
            {
                partLevels[toName] = fromLevel + levelChange;
                return true;
            }

            if (toKnown)
            {
                partLevels[fromName] = toLevel - levelChange;
                return true;
            }

            return false;
        }
    }
}
