/*
 * Edits one transition of a process definition through chained calls, each fetching the transition
 * with GetCurrent and changing it in place. Calls that open a sub-area (command trigger,
 * conditions, parallel start, parallel finalize) assign the same transition to one of four
 * sub-builders created in the constructor and return that sub-builder. Transition-level calls made
 * on the command sub-builder are forwarded back here. Switching trigger, condition mode or
 * parallel mode clears or resets fields left over from the previous mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionBuilder : ProcessDefinitionBuilderWrapper<TransitionDefinition>, ITransitionBuilder
    {
        /// <summary>
        /// The four sub-builders are created once and reused. Each hand-off overwrites their
        /// Current, so a sub-builder obtained earlier will edit whichever transition was handed off
        /// most recently.
        /// </summary>
        private readonly TransitionConditionsBuilder _transitionConditionsBuilder;

        private readonly TransitionParallelFinalizeBuilder _transitionParallelFinalizeBuilder;

        private readonly TransitionParallelStartBuilder _transitionParallelStartBuilder;

        private readonly TransitionCommandBuilder _transitionCommandBuilder;

        public TransitionBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
            // Passing this lets the sub-builders forward calls back to this builder, as
            // TransitionCommandBuilder does through TransitionBuilderWrapper.
            _transitionConditionsBuilder = new TransitionConditionsBuilder(this);
            _transitionParallelFinalizeBuilder = new TransitionParallelFinalizeBuilder(this);
            _transitionParallelStartBuilder = new TransitionParallelStartBuilder(this);
            _transitionCommandBuilder = new TransitionCommandBuilder(this);
        }

        public ITransitionBuilder Name(string name)
        {
            TransitionDefinition current = GetCurrent();
            current.Name = name;
            return this;
        }

        public ITransitionBuilder From(ActivityDefinition activityDefinition)
        {
            TransitionDefinition current = GetCurrent();
            current.From = activityDefinition;
            return this;
        }

        public ITransitionBuilder To(ActivityDefinition activityDefinition)
        {
            TransitionDefinition current = GetCurrent();
            current.To = activityDefinition;
            return this;
        }

        public ITransitionBuilder Auto()
        {
            TransitionDefinition current = GetCurrent();
            current.Trigger = TriggerDefinition.Auto;
            // Restrictions are only edited through the command sub-builder, so leaving a command
            // trigger drops them. TriggeredByTimer does the same, while TriggeredByCommand keeps
            // any restrictions the transition already had.
            current.Restrictions = null;
            return this;
        }

        public ITransitionBuilder TriggeredByTimer(TimerDefinition timerDefinition)
        {
            TransitionDefinition current = GetCurrent();
            current.Trigger = TriggerDefinition.CreateTimerTrigger(timerDefinition);
            current.Restrictions = null;
            return this;
        }

        public ITransitionCommandBuilder TriggeredByCommand(CommandDefinition commandDefinition)
        {
            TransitionDefinition current = GetCurrent();
            current.Trigger = TriggerDefinition.CreateCommandTrigger(commandDefinition);
            // The command sub-builder is pointed at this transition before it is returned, so its
            // restriction calls edit this transition.
            _transitionCommandBuilder.Current = current;
            return _transitionCommandBuilder;
        }

        public ITransitionCommandBuilder UpdateCommandTrigger()
        {
            TransitionDefinition current = GetCurrent();
            // A null Trigger also fails this check, because null is not equal to
            // TriggerType.Command. The sub-builder is therefore only handed out for transitions
            // already triggered by a command.
            if (current.Trigger?.Type != TriggerType.Command)
            {
                throw new InvalidOperationException("The transition is not triggered by a command.");
            }

            _transitionCommandBuilder.Current = current;
            return _transitionCommandBuilder;
        }

        public ITransitionBuilder Direct()
        {
            TransitionDefinition current = GetCurrent();
            current.Classifier = TransitionClassifier.Direct;
            return this;
        }

        public ITransitionBuilder Reverse()
        {
            TransitionDefinition current = GetCurrent();
            current.Classifier = TransitionClassifier.Reverse;
            return this;
        }

        public ITransitionBuilder DirectionNotSpecified()
        {
            TransitionDefinition current = GetCurrent();
            current.Classifier = TransitionClassifier.NotSpecified;
            return this;
        }

        public ITransitionConditionsBuilder Conditional()
        {
            TransitionDefinition current = GetCurrent();
            // Conditions other than Always and Otherwise are kept rather than cleared, so calling
            // Conditional again does not start over. For example, a list holding only Always
            // becomes empty, ready for conditions to be added through the returned builder.
            current.Conditions ??= new List<ConditionDefinition>();
            current.Conditions.RemoveAll(c => c.Type is
                ConditionType.Always or
                ConditionType.Otherwise
            );
            _transitionConditionsBuilder.Current = current;
            return _transitionConditionsBuilder;
        }

        public ITransitionBuilder Always()
        {
            TransitionDefinition current = GetCurrent();
            // Always and Otherwise replace the whole list with a single marker condition, dropping
            // any conditions built through Conditional. They also reset the concatenation type to
            // And.
            current.Conditions = new List<ConditionDefinition>(1)
            {
                ConditionDefinition.Always
            };
            current.ConditionsConcatenationType = ConcatenationType.And;
            return this;
        }

        public ITransitionBuilder Otherwise()
        {
            TransitionDefinition current = GetCurrent();
            current.Conditions = new List<ConditionDefinition>(1)
            {
                ConditionDefinition.Otherwise
            };
            current.ConditionsConcatenationType = ConcatenationType.And;
            return this;
        }

        public ITransitionBuilder CreateOrUpdateAnnotation(string name, string value)
        {
            var current = GetCurrent();
            current.Annotations ??= new List<Annotation>();
            // Only the first annotation with this name is updated, and a new one is added when
            // none matches. A list built only through this method therefore holds one entry per
            // name.
            Annotation annotation = current.Annotations.FirstOrDefault(a => a.Name == name);
            if (annotation is not null)
            {
                annotation.JsonValue = value;
            }
            else
            {
                current.Annotations.Add(new Annotation
                {
                    Name = name,
                    JsonValue = value
                });
            }

            return this;
        }

        public ITransitionBuilder CreateOrUpdateAnnotation(string name, object value)
        {
            // Serializes the value with ParametersSerializer and stores the resulting text through
            // the string overload.
            return CreateOrUpdateAnnotation(name, ParametersSerializer.Serialize(value));
        }

        public ITransitionBuilder DeleteAnnotation(string name)
        {
            var current = GetCurrent();
            // Removes every annotation with this name; when there is no annotation list, the call
            // does nothing.
            current.Annotations?.RemoveAll(a => a.Name == name);
            return this;
        }

        public ITransitionBuilder NotParallel()
        {
            TransitionDefinition current = GetCurrent();
            // Resets every subprocess field to the values a non-forking transition carries. A
            // transition switched back from parallel mode therefore keeps no leftover subprocess
            // name, id or parameter settings.
            current.IsFork = false;
            current.SubprocessInOutDefinition = SubprocessInOutDefinition.Auto;
            current.SubprocessStartupType = SubprocessStartupType.SameThread;
            current.SubprocessName = null;
            current.SubprocessId = null;
            current.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.CopyAll;
            current.SubprocessFinalizeParameterMergeStrategy = SubprocessFinalizeParameterMergeStrategy.OverwriteAllNulls;
            current.SubprocessSpecifiedParameters = null;
            return this;
        }

        public ITransitionParallelStartBuilder ParallelStart()
        {
            TransitionDefinition current = GetCurrent();
            current.IsFork = true;
            current.SubprocessInOutDefinition = SubprocessInOutDefinition.Start;
            // Only the finalize-side merge strategy is reset. Startup type, name, id and copy
            // strategy are left as they are for the returned start builder.
            current.SubprocessFinalizeParameterMergeStrategy = SubprocessFinalizeParameterMergeStrategy.OverwriteAllNulls;
            _transitionParallelStartBuilder.Current = current;
            return _transitionParallelStartBuilder;
        }

        public ITransitionParallelFinalizeBuilder ParallelFinalize()
        {
            TransitionDefinition current = GetCurrent();
            current.IsFork = true;
            current.SubprocessInOutDefinition = SubprocessInOutDefinition.Finalize;
            // Mirrors ParallelStart: the start-side fields are reset, while the merge strategy and
            // specified parameters are left unchanged.
            current.SubprocessStartupType = SubprocessStartupType.SameThread;
            current.SubprocessName = null;
            current.SubprocessId = null;
            current.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.CopyAll;
            _transitionParallelFinalizeBuilder.Current = current;
            return _transitionParallelFinalizeBuilder;
        }

        public ITransitionBuilder CreateCommentary(string comment)
        {
            TransitionDefinition current = GetCurrent();
            current.UserComment = comment;
            return this;
        }

        public ITransitionBuilder AppendCommentary(string comment)
        {
            TransitionDefinition current = GetCurrent();
            // Emptiness is checked before null is replaced, so a newline is added only between two
            // pieces of text. Null or "" plus "b" gives "b", while "a" plus "b" gives "a", a
            // newline, then "b".
            bool noEmptyCommentary = !string.IsNullOrEmpty(current.UserComment);
            current.UserComment ??= string.Empty;

            if (noEmptyCommentary)
            {
                current.UserComment += "\n";
            }

            current.UserComment += comment;
            return this;
        }

        public ITransitionBuilder DeleteCommentary()
        {
            TransitionDefinition current = GetCurrent();
            current.UserComment = null;
            return this;
        }

        public ITransitionBuilder SetX(int? x)
        {
            TransitionDefinition current = GetCurrent();
            // DesignerSettings is used directly, so it must already exist. A value of 42 is stored
            // as "42", and null clears the coordinate.
            current.DesignerSettings.X = x.HasValue ? x.ToString() : null;
            return this;
        }

        public ITransitionBuilder SetY(int? y)
        {
            TransitionDefinition current = GetCurrent();
            current.DesignerSettings.Y = y.HasValue ? y.ToString() : null;
            return this;
        }

        public ITransitionBuilder Ref(out TransitionDefinition transition)
        {
            transition = GetCurrent();
            return this;
        }

        /// <summary>
        /// Like every other member, this throws when no transition is assigned rather than
        /// returning null.
        /// </summary>
        public TransitionDefinition Transition => GetCurrent();
    }
}
