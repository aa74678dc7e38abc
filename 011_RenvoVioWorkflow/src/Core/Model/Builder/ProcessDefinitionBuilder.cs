/*
 * Builds or edits a workflow scheme held in one ProcessDefinition through chained calls. The
 * static factories pick the starting definition: a new named one, the object returned by Clone on
 * a given one, or the given instance itself. Create, CreateOrUpdate and Update calls look an
 * element up by name, then add it or check it. They then point the matching sub-builder's Current
 * at that element and return the sub-builder. Delete calls also clear references to the removed
 * element held by transitions or commands. Each sub-builder is a single instance made in the
 * constructor and shared across calls, so a later call retargets any sub-builder handle returned
 * earlier.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public sealed class ProcessDefinitionBuilder : IProcessDefinitionBuilder
    {
        /// <summary>
        /// The definition that every method reads and mutates. Only the factories' object
        /// initializers replace it, after the constructor has filled it with an empty default.
        /// </summary>
        private ProcessDefinition _processDefinition;
        
        /// <summary>
        /// One sub-builder per element kind, each holding a Current element. They are assigned once
        /// and never replaced, so handles returned to callers stay the same objects and only see
        /// Current change.
        /// </summary>
        private readonly ActorBuilder _actorBuilder;
        private readonly ParameterBuilder _parameterBuilder;
        private readonly CommandBuilder _commandBuilder;
        private readonly TimerBuilder _timerBuilder;
        private readonly ActivityBuilder _activityBuilder;
        private readonly InlineActivityBuilder _inlineActivityBuilder;
        private readonly TransitionBuilder _transitionBuilder;
        private readonly CodeActionBuilder _codeActionBuilder;

        /// <summary>
        /// Private, so instances come only from the three factories. The sub-builders are given
        /// this builder rather than the definition. Each factory's initializer overwrites the
        /// default ProcessDefinition assigned here.
        /// </summary>
        private ProcessDefinitionBuilder()
        {
            _actorBuilder = new ActorBuilder(this);
            _parameterBuilder = new ParameterBuilder(this);
            _commandBuilder = new CommandBuilder(this);
            _timerBuilder = new TimerBuilder(this);
            _activityBuilder = new ActivityBuilder(this);
            _inlineActivityBuilder = new InlineActivityBuilder(this);
            _transitionBuilder = new TransitionBuilder(this);
            _processDefinition = new ProcessDefinition();
            _codeActionBuilder = new CodeActionBuilder(this);
        }

        public static IProcessDefinitionBuilder Create(string name)
        {
            // The object initializer runs after the constructor and replaces its default
            // definition with one that carries only the given name.
            return new ProcessDefinitionBuilder()
                   {
                       _processDefinition = new ProcessDefinition { Name = name }
                   };
        }

        public static IProcessDefinitionBuilder WithProcessDefinition(ProcessDefinition processDefinition)
        {
            // Stores what Clone returns instead of the argument. That is the only difference from
            // WithMutableProcessDefinition.
            return new ProcessDefinitionBuilder()
                   {
                       _processDefinition = processDefinition.Clone()
                   };
        }

        public static IProcessDefinitionBuilder WithMutableProcessDefinition(ProcessDefinition processDefinition)
        {
            // Assigns the argument without calling Clone, so builder calls act on the definition
            // the caller passed in, and the ProcessDefinition property returns that same instance.
            return new ProcessDefinitionBuilder()
                   {
                       _processDefinition = processDefinition
                   };
        }
        
        /// <summary>
        /// Add a new Actor to the scheme
        /// </summary>
        public IActorBuilder CreateActor(string name, string rule)
        {
            // SingleOrDefault throws InvalidOperationException if the list already holds two
            // actors with this name. A single match counts as a duplicate and is rejected below.
            var actor = _processDefinition.Actors.SingleOrDefault(a => a.Name == name);
            if (actor != null)
            {
                throw new ActorAlreadyExistsException(name, _processDefinition.Name);
            }
            var newActor = new ActorDefinition
                           {
                               Name = name,
                               Rule = rule,
                           };
            _processDefinition.Actors.Add(newActor);
                    
            // Points the shared actor builder at the new actor. Calls on the returned builder act
            // on this actor until another actor method retargets it.
            _actorBuilder.Current = newActor;

            return _actorBuilder;


        }

        /// <summary>
        /// Add a new Actor or update rule for existing Actor to/from the scheme
        /// </summary>
        public IActorBuilder CreateOrUpdateActor(string name, string rule)
        {
            var actor = _processDefinition.Actors.SingleOrDefault(a => a.Name == name);
            // An existing actor keeps its identity, so transitions whose restrictions refer to it
            // are unaffected, and only its Rule is replaced. Example: an existing actor named
            // Manager with rule A, called with rule B, ends as the same object with rule B, and
            // the actor count is unchanged.
            var returnedActor = actor ?? new ActorDefinition() {Name = name};
            returnedActor.Rule = rule;

            // The actor is added only when new, so two calls with one name leave a single entry.
            if (actor == null)
            {
                _processDefinition.Actors.Add(returnedActor);
            }

            _actorBuilder.Current = returnedActor;

            return _actorBuilder;
        }

        /// <summary>
        /// Update specified actor
        /// </summary>
        public IActorBuilder UpdateActor(string name)
        {
            // Unlike CreateOrUpdateActor, a missing name is an error here rather than an insert.
            var actor = _processDefinition.Actors.SingleOrDefault(a => a.Name == name);

            if (actor == null)
            {
                throw new ActorNotFoundException(name, _processDefinition.Name);
            }

            _actorBuilder.Current = actor;
            return _actorBuilder;
        }
        
        /// <summary>
        /// Delete actor from the scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteActor(string name)
        {
            var actor = _processDefinition.Actors.SingleOrDefault(a => a.Name == name);

            // Unknown names are ignored, so deleting the same actor twice has no further effect.
            if (actor != null)
            {
                _processDefinition.Actors.Remove(actor);
                // The filter skips transitions whose Restrictions is null. The query is lazy, but
                // the loop only edits each transition's own Restrictions and never the Transitions
                // collection, so the enumeration stays valid.
                var transitionsWithActorInRestrictions =  _processDefinition.Transitions.Where(t => t.Restrictions != null && t.Restrictions.Any(r => r.Actor == actor));
                foreach (var transition in transitionsWithActorInRestrictions)
                {
                    transition.Restrictions.RemoveAll(x => x.Actor == actor);
                    // When the last restriction is gone, the list becomes null and both
                    // concatenation types return to And, the same state DeleteCommand leaves.
                    // Example: restrictions [Manager, Clerk] minus Manager leave [Clerk] with the
                    // concatenation types unchanged, while [Manager] alone ends as null with And
                    // and And.
                    if (transition.Restrictions.Count == 0)
                    {
                        transition.Restrictions = null;
                        transition.AllowConcatenationType = ConcatenationType.And;
                        transition.RestrictConcatenationType = ConcatenationType.And;
                    }
                }

            }    

            return this;
        }

        /// <summary>
        /// Add a new Parameter to the scheme
        /// </summary>
        public IParameterBuilder CreateParameter(string name, Type type, ParameterPurpose purpose = ParameterPurpose.Temporary)
        {
            // System purpose is refused before any lookup, so even a unique name fails. Leaving
            // purpose out gives Temporary.
            if (purpose == ParameterPurpose.System)
            {
                throw new InvalidOperationException("System parameters are not allowed to be created explicitly.");
            }

            // A name already present throws here instead of being updated. CreateOrUpdateParameter
            // is the overload that accepts an existing name.
            var parameter = _processDefinition.Parameters.SingleOrDefault(p => p.Name == name);
            if (parameter != null)
            {
                throw new ParameterAlreadyExistsException(name, _processDefinition.Name);
            }
            var newParameter = new ParameterDefinition
                               {
                                   Name = name,
                                   Type = type,
                                   Purpose = purpose,
                               };
            _processDefinition.Parameters.Add(newParameter);

            _parameterBuilder.Current = newParameter;

            return _parameterBuilder;

        }

        /// <summary>
        /// Add a new Parameter or update type/purpose of existing Parameter to/from the scheme
        /// </summary>
        public IParameterBuilder CreateOrUpdateParameter(string name, Type type, ParameterPurpose purpose)
        {
            if (purpose == ParameterPurpose.System)
            {
                throw new InvalidOperationException("System parameters are not allowed to be created explicitly.");
            }

            var parameter = _processDefinition.Parameters.SingleOrDefault(p => p.Name == name);
            ParameterDefinition returnedParameter = parameter ?? new ParameterDefinition {Name = name};

            // Changing the type is refused only for an existing parameter that is being set to
            // Persistence and has a non-null InitialValue. Example: an existing int parameter with
            // InitialValue 5, called with string and Persistence, throws. The same call with
            // Temporary passes this check, and its InitialValue is then cleared below.
            if (purpose == ParameterPurpose.Persistence && parameter != null && parameter.Type != type && parameter.InitialValue != null)
            {
                throw new InvalidOperationException("It is not allowed to change type of parameter with initial value.");
            }

            // Type and Purpose are overwritten on both the new and the existing path, so the call
            // fully resets both settings of a matched parameter.
            returnedParameter.Type = type;
            returnedParameter.Purpose = purpose;

            // Temporary parameters carry no initial value, so switching an existing parameter to
            // Temporary drops whatever value it held.
            if (purpose == ParameterPurpose.Temporary)
            {
                returnedParameter.InitialValue = null;
            }

            if (parameter == null)
            {
                _processDefinition.Parameters.Add(returnedParameter);
            }

            _parameterBuilder.Current = returnedParameter;

            return _parameterBuilder;
        }
        
        /// <summary>
        /// Update specified parametr
        /// </summary>
        public IParameterBuilder UpdateParameter(string name)
        {
            // Only selects an existing parameter. Its type and purpose stay as they are until the
            // returned builder changes them.
            var parameter = _processDefinition.Parameters.SingleOrDefault(p => p.Name == name);

            if (parameter == null)
            {
                throw new ParameterNotFoundException(name, _processDefinition.Name);
            }

            _parameterBuilder.Current = parameter;
            return _parameterBuilder;
        }

        /// <summary>
        /// Delete parameter from scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteParameter(string name)
        {
            var parameter = _processDefinition.Parameters.SingleOrDefault(p => p.Name == name);

            if (parameter != null)
            {
                _processDefinition.Parameters.Remove(parameter);
                // Each command drops the input entries bound to the removed parameter. Entries are
                // matched with == against the object found by name.
                foreach (var command in _processDefinition.Commands)
                {
                    command.InputParameters.RemoveAll(x => x.Parameter == parameter);
                }
            }    
            return this;
        }
        
        
        /// <summary>
        /// Add a new Command to the scheme
        /// </summary>
        public ICommandBuilder CreateCommand(string name)
        {
            var command = _processDefinition.Commands.SingleOrDefault(c => c.Name == name);
            if (command != null)
            {
                throw new CommandAlreadyExistsException(name, _processDefinition.Name);
            }

            // The new command is added to the scheme before the builder is pointed at it, so it is
            // already present even if no further builder calls follow.
            var newCommand = CommandDefinition.Create(name);
            _processDefinition.Commands.Add(newCommand);

            _commandBuilder.Current = newCommand;

            return _commandBuilder;

        }
        
        /// <summary>
        /// Add a new Command or take an existing Command in the scheme
        /// </summary>
        public ICommandBuilder CreateOrUpdateCommand(string name)
        {
            var command = _processDefinition.Commands.SingleOrDefault(c => c.Name == name);
            // An existing command is returned untouched. This path changes nothing itself and only
            // selects the command for the builder.
            var returnedCommand = command ?? CommandDefinition.Create(name);

            if (command == null)
            {
                _processDefinition.Commands.Add(returnedCommand);
            }

            _commandBuilder.Current = returnedCommand;

            return _commandBuilder;
        }

        /// <summary>
        /// Update specified command
        /// </summary>
        public ICommandBuilder UpdateCommand(string name)
        {
            var command = _processDefinition.Commands.SingleOrDefault(c => c.Name == name);

            if (command == null)
            {
                throw new CommandNotFoundException(name, _processDefinition.Name);
            }

            _commandBuilder.Current = command;
            return _commandBuilder;
        }
        
        /// <summary>
        /// Delete command from scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteCommand(string name)
        {
            var command = _processDefinition.Commands.SingleOrDefault(c => c.Name == name);

            if (command != null)
            {
                _processDefinition.Commands.Remove(command);
                // Transitions triggered by this command become automatic: their restrictions are
                // cleared and both concatenation types are reset to And. DeleteTimer, by contrast,
                // only replaces the trigger.
                var transitionsWithTriggerUsingCommand =  _processDefinition.Transitions.Where(t => t.Trigger != null && t.Trigger.Command == command);
                foreach (var transition in transitionsWithTriggerUsingCommand)
                {
                    transition.Trigger = TriggerDefinition.Auto;
                    transition.AllowConcatenationType = ConcatenationType.And;
                    transition.RestrictConcatenationType = ConcatenationType.And;
                    transition.Restrictions = null;
                }

            }    

            return this;
        }

        /// <summary>
        /// Add a new Timer to the scheme
        /// </summary>
        public ITimerBuilder CreateTimer(string name)
        {
            var timer = _processDefinition.Timers.SingleOrDefault(t => t.Name == name);
            if (timer != null)
            {
                throw new TimerAlreadyExistsException(name, _processDefinition.Name);
            }
            // A new timer starts as an Interval timer with Value "0" until the returned builder
            // sets other values. CreateOrUpdateTimer uses the same defaults for a missing name.
            var newTimer = new TimerDefinition
            {
                Name = name,
                Type = TimerType.Interval,
                Value = "0",
            };
            _processDefinition.Timers.Add(newTimer);

            _timerBuilder.Current = newTimer;

            return _timerBuilder;

        }

        /// <summary>
        /// Add a new Timer or take an existing Timer in the scheme
        /// </summary>
        public ITimerBuilder CreateOrUpdateTimer(string name)
        {
            var timer = _processDefinition.Timers.SingleOrDefault(t => t.Name == name);
            // An existing timer keeps its current type and value. The defaults apply only when a
            // new timer is made.
            var returnedTimer = timer ??  new TimerDefinition
                {
                    Name = name,
                    Type = TimerType.Interval,
                    Value = "0"
                };

            if (timer == null)
            {
                _processDefinition.Timers.Add(returnedTimer);

            }

            _timerBuilder.Current = returnedTimer;

            return _timerBuilder;

        }

        /// <summary>
        /// Update specified Timer
        /// </summary>
        public ITimerBuilder UpdateTimer(string name)
        {
            var timer = _processDefinition.Timers.SingleOrDefault(t => t.Name == name);

            if (timer == null)
            {
                throw new TimerNotFoundException(name, _processDefinition.Name);
            }

            _timerBuilder.Current = timer;
            return _timerBuilder;
        }

        /// <summary>
        /// Delete Timer from the scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteTimer(string name)
        {
            var timer = _processDefinition.Timers.SingleOrDefault(t => t.Name == name);

            if (timer != null)
            {
                _processDefinition.Timers.Remove(timer);
                var transitionsWithTriggerUsingCommand =  _processDefinition.Transitions.Where(t => t.Trigger != null && t.Trigger.Timer == timer);
                
                // Only the trigger is replaced with Auto. Restrictions and concatenation types
                // stay as they were, unlike the command case.
                foreach (var transition in transitionsWithTriggerUsingCommand)
                {
                    transition.Trigger = TriggerDefinition.Auto;
                }

            }    
            return this;
        }

        /// <summary>
        /// Add a new Activity to the scheme
        /// </summary>
        public IActivityBuilder CreateActivity(string name)
        {
            // Delegates to the private overload with the Ordinary type and no initializer, then
            // selects the result.
            _activityBuilder.Current = CreateActivity(name, ActivityType.Ordinary);

            return _activityBuilder;
        }

        /// <summary>
        /// Add a existing Activity to the scheme
        /// </summary>
        public IActivityBuilder AddActivity(ActivityDefinition activity)
        {
            // A name clash counts only against a different object. Passing an activity that is
            // already in the list is allowed and simply selects it.
            if (_processDefinition.Activities.Any(a => a != activity && a.Name == activity.Name))
            {
                throw new ActivityAlreadyExistsException(activity.Name, _processDefinition.Name);
            }

            // Contains keeps the same instance from being added twice when it is already present.
            if (!_processDefinition.Activities.Contains(activity))
            {
                _processDefinition.Activities.Add(activity);
            }

            _activityBuilder.Current = activity;

            return _activityBuilder;
        }
        
        /// <summary>
        /// Add a new Inline Activity to the scheme
        /// </summary>
        public IInlineActivityBuilder CreateInlineActivity(string name, string schemeCode)
        {
            // The callback sets SchemeCode inside the private overload, before the activity is
            // added to the list.
            _inlineActivityBuilder.Current = CreateActivity(name, ActivityType.Inline,
                a =>
                {
                    a.SchemeCode = schemeCode; 
                });

            return _inlineActivityBuilder;
        }

        /// <summary>
        /// Shared by CreateActivity and CreateInlineActivity. Name uniqueness is checked across all
        /// activity types, so an inline activity and an ordinary one cannot share a name.
        /// </summary>
        private ActivityDefinition CreateActivity(string name, ActivityType activityType, Action<ActivityDefinition>? init = null)
        {
            var activity = _processDefinition.Activities.SingleOrDefault(a => a.Name == name);
            if (activity != null)
            {
                throw new ActivityAlreadyExistsException(name, _processDefinition.Name);
            }
            // Both action lists start as empty lists rather than null.
            var newActivity = new ActivityDefinition
            {
                Name = name,
                ActivityType = activityType,
                Implementation = new List<ActionDefinitionReference>(),
                PreExecutionImplementation = new List<ActionDefinitionReference>()
            };

            // init runs before Add, so if it throws, the new activity is never added to the
            // scheme.
            init?.Invoke(newActivity);

            _processDefinition.Activities.Add(newActivity);

            return newActivity;
        }

        /// <summary>
        /// Add a new Activity or take an existing Activity in the scheme
        /// </summary>
        public IActivityBuilder CreateOrUpdateActivity(string name)
        {
            _activityBuilder.Current = CreateOrUpdateActivity(name, ActivityType.Ordinary);
            
            return _activityBuilder;
        }
        
        /// <summary>
        /// Add a new Inline Activity or update scheme code of an existing Inline Activity in the scheme
        /// </summary>
        public IInlineActivityBuilder CreateOrUpdateInlineActivity(string name, string schemeCode)
        {
            _inlineActivityBuilder.Current = CreateOrUpdateActivity(name, ActivityType.Inline,
                a =>
                {
                    a.SchemeCode = schemeCode; 
                });

            return _inlineActivityBuilder;
        }

        private ActivityDefinition CreateOrUpdateActivity(string name, ActivityType activityType, Action<ActivityDefinition>? initOrUpdate = null)
        {
            var activity = _processDefinition.Activities.SingleOrDefault(a => a.Name == name);
            
            // An existing activity of the other type is rejected before anything changes, so
            // initOrUpdate never runs on it.
            if (activity != null && activity.ActivityType != activityType)
            {
                throw new WrongActivityTypeException(name, _processDefinition.Name, activityType);
            }

            var returnedActivity = activity ?? new ActivityDefinition
                                                {
                                                    Name = name,
                                                    ActivityType = activityType,
                                                    Implementation = new List<ActionDefinitionReference>(),
                                                    PreExecutionImplementation = new List<ActionDefinitionReference>()
                                                };
            
            // The callback runs on existing and new activities alike. For
            // CreateOrUpdateInlineActivity this overwrites SchemeCode on a match. Example: an
            // existing inline activity named Sub with code X, called with code Y, keeps its object
            // and ends with code Y.
            initOrUpdate?.Invoke(returnedActivity);
            
            // Added only when new. A matched activity keeps its place in the list and all its
            // transitions.
            if (activity == null)
            {
                _processDefinition.Activities.Add(returnedActivity);
            }

            return returnedActivity;
        }

        /// <summary>
        /// Update specified Activity
        /// </summary>
        public IActivityBuilder UpdateActivity(string name)
        {
            var activity = UpdateActivity(name, ActivityType.Ordinary);

            _activityBuilder.Current = activity;
            return _activityBuilder;
        }

        /// <summary>
        /// Update specified Inline Activity
        /// </summary>
        public IInlineActivityBuilder UpdateInlineActivity(string name)
        {
            var activity = UpdateActivity(name, ActivityType.Inline);

            _inlineActivityBuilder.Current = activity;

            return _inlineActivityBuilder;
        }
        
        /// <summary>
        /// Looks the activity up by name and then checks its type. So calling UpdateActivity with
        /// the name of an inline activity throws WrongActivityTypeException instead of returning
        /// it.
        /// </summary>
        private ActivityDefinition UpdateActivity(string name, ActivityType activityType)
        {
            var activity = _processDefinition.Activities.SingleOrDefault(a => a.Name == name);

            if (activity == null)
            {
                throw new ActivityNotFoundException(name, _processDefinition.Name);
            }

            if (activity.ActivityType != activityType)
            {
                throw new WrongActivityTypeException(name, _processDefinition.Name, activityType);
            }

            return activity;
        }
        
        /// <summary>
        /// Update specified Activity
        /// </summary>
        public IActivityBuilder UpdateActivity(ActivityDefinition activity)
        {
            // Selects the given object after checking it, without any name lookup, so the object
            // the caller holds is the one that gets edited.
            CheckUpdateActivity(activity, ActivityType.Ordinary);
            _activityBuilder.Current = activity;
            return _activityBuilder;
        }

        /// <summary>
        /// Update specified Inline Activity
        /// </summary>
        public IInlineActivityBuilder UpdateInlineActivity(ActivityDefinition activity)
        {
            CheckUpdateActivity(activity, ActivityType.Inline);
            _inlineActivityBuilder.Current = activity;
            return _inlineActivityBuilder;
        }
        
        /// <summary>
        /// Membership is checked by comparing the object itself with != against each element, not
        /// by looking up its name. The type is checked only after the object is found.
        /// </summary>
        private void CheckUpdateActivity(ActivityDefinition activity, ActivityType activityType)
        {
            if (_processDefinition.Activities.All(a => a != activity))
            {
                throw new ActivityNotFoundException(activity.Name, _processDefinition.Name);
            }

            if (activity.ActivityType != activityType)
            {
                throw new WrongActivityTypeException(activity.Name, _processDefinition.Name, activityType);
            }
        }

        /// <summary>
        /// Delete Activity and linked transitions from the scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteActivity(string name)
        {
            var activity = _processDefinition.Activities.SingleOrDefault(a => a.Name == name);

            // Missing names are ignored. A found activity goes through the object overload, so its
            // linked transitions are removed too.
            if (activity != null)
            {
                DeleteActivity(activity);
            }    
            return this;
        }

        /// <summary>
        /// Delete Activity and linked transitions from the scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteActivity(ActivityDefinition activity)
        {
            // The activity is removed first. Linked transitions are then collected whether or not
            // it was in the list, so transitions still pointing at it are dropped as well.
            _processDefinition.Activities.Remove(activity);
            // ToList snapshots the matches because the loop removes from Transitions, which a lazy
            // Where would otherwise still be enumerating. Example: with A to B, B to C and C to A,
            // deleting B removes the first two and keeps C to A.
            var linkedTransitions = _processDefinition.Transitions.Where(t => t.From == activity || t.To == activity).ToList();
            foreach (var transition in linkedTransitions)
            {
                _processDefinition.Transitions.Remove(transition);
            }

            return this;
        }

        /// <summary>
        /// Add a new Transition to the scheme
        /// </summary>
        public ITransitionBuilder CreateTransition(string name, ActivityDefinition from, ActivityDefinition to)
        {
            var transition = _processDefinition.Transitions.SingleOrDefault(t => t.Name == name);
            if (transition != null)
            {
                throw new TransitionAlreadyExistsException(name, _processDefinition.Name);
            }

            // Both endpoints must be objects already in Activities, and they are checked only
            // after the name passes. from is checked before to, so when both are missing, the
            // exception names from.
            if (_processDefinition.Activities.All(a => a != from))
            {
                throw new ActivityNotFoundException(from.Name, _processDefinition.Name);
            }
            if (_processDefinition.Activities.All(a => a != to))
            {
                throw new ActivityNotFoundException(to.Name, _processDefinition.Name);
            }
            
            // The name is assigned after TransitionDefinition.Create returns, just before the
            // transition is added.
            var newTransition = TransitionDefinition.Create(from, to);
            newTransition.Name = name;
            _processDefinition.Transitions.Add(newTransition);
            
            _transitionBuilder.Current = newTransition;

            return _transitionBuilder;

        }

        /// <summary>
        /// Add a new Transition or change From and To of existing Transition
        /// </summary>
        public ITransitionBuilder CreateOrUpdateTransition(string name, ActivityDefinition from, ActivityDefinition to)
        {
            var transition = _processDefinition.Transitions.SingleOrDefault(t => t.Name == name);
            // From and To are assigned on both paths. An existing transition is re-pointed to the
            // given activities while keeping everything else it already holds, such as its trigger
            // and restrictions.
            var returnedTransition = transition ?? TransitionDefinition.Create(from, to);
            returnedTransition.Name = name;
            returnedTransition.From = from;
            returnedTransition.To = to;

            if (transition == null)
            {
                _processDefinition.Transitions.Add(returnedTransition);
            }
            
            _transitionBuilder.Current = returnedTransition;

            return _transitionBuilder;

        }

        /// <summary>
        /// Update specified Transition
        /// </summary>
        public ITransitionBuilder UpdateTransition(string name)
        {
            var transition = _processDefinition.Transitions.SingleOrDefault(t => t.Name == name);

            if (transition == null)
            {
                throw new TransitionNotFoundException(name, _processDefinition.Name);
            }

            _transitionBuilder.Current = transition;
            return _transitionBuilder;
        }
        
        /// <summary>
        /// Update specified Transition
        /// </summary>
        public ITransitionBuilder UpdateTransition(TransitionDefinition transition)
        {
            // Membership is checked against the object itself, as in CheckUpdateActivity, rather
            // than by name.
            if (_processDefinition.Transitions.All(t => t != transition))
            {
                throw new TransitionNotFoundException(transition.Name, _processDefinition.Name);
            }

            _transitionBuilder.Current = transition;
            return _transitionBuilder;
        }

        /// <summary>
        /// Delete Transition from the Scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteTransition(TransitionDefinition transition)
        {
            _processDefinition.Transitions.Remove(transition);
            return this;
        }
        
        /// <summary>
        /// Delete Transition from the Scheme
        /// </summary>
        public IProcessDefinitionBuilder DeleteTransition(string name)
        {
            // Missing names are ignored. No other element is changed when a transition is removed.
            var transition = _processDefinition.Transitions.SingleOrDefault(t => t.Name == name);

            if (transition != null)
            {
                _processDefinition.Transitions.Remove(transition);
            }

            return this;
        }

        /// <summary>
        /// Add a new CodeAction to the scheme
        /// </summary>
        public ICodeActionBuilder CreateCodeAction(string name)
        {
            return CreateCodeAction(name, CodeActionType.Action);
        }

        /// <summary>
        /// Add a new Condition to the scheme
        /// </summary>
        public ICodeActionBuilder CreateCodeCondition(string name)
        {
            return CreateCodeAction(name, CodeActionType.Condition);
        }

        /// <summary>
        /// Add a new RuleGet to the scheme
        /// </summary>
        public ICodeActionBuilder CreateCodeRuleGet(string name)
        {
            return CreateCodeAction(name, CodeActionType.RuleGet);
        }

        /// <summary>
        /// Add a new RuleCheck to the scheme
        /// </summary>
        public ICodeActionBuilder CreateCodeRuleCheck(string name)
        {
            return CreateCodeAction(name, CodeActionType.RuleCheck);
        }

        private ICodeActionBuilder CreateCodeAction(string name, CodeActionType type)
        {
            // Uniqueness covers name and type together, so a Condition and an Action may share a
            // name. Only a second entry matching on both throws.
            var codeAction = _processDefinition.CodeActions.SingleOrDefault(codeAction => codeAction.Name == name && codeAction.Type == type);
            if (codeAction != null)
            {
                throw new CodeActionAlreadyExistsException(name, type, _processDefinition.Name);
            }

            // Each type gets a starter body that returns what that type must return. The default
            // arm is not reached from the four public wrappers, since each one passes one of the
            // four named values.
            var defaultSourceCodeSnippetForPassedCodeActionType = type switch
            {
                CodeActionType.Action => "return;",
                CodeActionType.Condition => "return false;",
                CodeActionType.RuleGet => "return new string[] {};",
                CodeActionType.RuleCheck => "return false;",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
            };


            // The type is passed a second time, as its enum member name produced by ToString.
            var newCodeAction = CodeActionDefinition.Create(
                name,
                null, 
                null, 
                defaultSourceCodeSnippetForPassedCodeActionType, 
                "False", 
                type.ToString(), 
                "False", 
                new List<CodeActionParameterDefinition>());
            
            _processDefinition.CodeActions.Add(newCodeAction);

            _codeActionBuilder.Current = newCodeAction;

            return _codeActionBuilder;
        }

        /// <summary>
        /// Overwrite and set common usings of the scheme for code actions.
        /// </summary>
        public IProcessDefinitionBuilder SetCommonUsings(params string[] usings)
        {
            // Replaces the stored string outright. CodeActionBuilder owns the serialized format.
            _processDefinition.CodeActionsCommonUsings = CodeActionBuilder.SerializeUsings(usings);
            
            return this;
        }
        
        /// <summary>
        /// Add common usings to the existing scheme ones for code actions.
        /// </summary>
        public IProcessDefinitionBuilder AddCommonUsings(params string[] usings)
        {
            // The stored string is round-tripped through DeserializeUsings so it can be treated as
            // a set, and Union drops duplicates. Example: stored System and System.Linq, plus
            // System.Linq and System.Text, gives System, System.Linq and System.Text.
            var existingUsingsAsHashSet = CodeActionBuilder.DeserializeUsings(_processDefinition.CodeActionsCommonUsings);
            _processDefinition.CodeActionsCommonUsings = CodeActionBuilder.SerializeUsings(existingUsingsAsHashSet.Union(usings));
            
            return this;
        }

        /// <summary>
        /// Remove passed common usings from the existing scheme ones for code actions. 
        /// </summary>
        public IProcessDefinitionBuilder RemoveCommonUsings(params string[] usings)
        {
            var existingUsingsAsHashSet = CodeActionBuilder.DeserializeUsings(_processDefinition.CodeActionsCommonUsings);
            // Except removes the given names and also collapses duplicates. Names that are not
            // present are ignored.
            _processDefinition.CodeActionsCommonUsings = CodeActionBuilder.SerializeUsings(existingUsingsAsHashSet.Except(usings));
            
            return this;
        }
            
        /// <summary>
        /// Remove all common usings of the scheme for code actions.
        /// </summary>
        public IProcessDefinitionBuilder ClearCommonUsings()
        {
            // Stores an empty string directly rather than serializing an empty set.
            _processDefinition.CodeActionsCommonUsings = string.Empty;
            
            return this;
        }
            
        /// <summary>
        /// Update all activities
        /// </summary>
        public IProcessDefinitionBuilder ForEachActivity(Action<IActivityBuilder> action)
        {
            // Current is saved and restored, so a builder handle the caller held before the loop
            // points at its activity again afterward.
            var currentActivity = _activityBuilder.Current;
            
            // The action must not add or remove activities, since that would change the collection
            // being enumerated.
            foreach (var activity in _processDefinition.Activities)
            {
                // The same builder instance is passed on each iteration and retargeted per
                // activity. A reference kept from one call will see later activities.
                _activityBuilder.Current = activity;
                action(_activityBuilder);
            }
            
            _activityBuilder.Current = currentActivity;

            return this;
        }
        
        /// <summary>
        /// Update all transitions
        /// </summary>
        public IProcessDefinitionBuilder ForEachTransition(Action<ITransitionBuilder> action)
        {
            // Works like ForEachActivity, but on the transition builder. The same rule applies
            // against adding or removing transitions inside the action.
            var currentTransition = _transitionBuilder.Current;

            foreach (var transition in _processDefinition.Transitions)
            {
                _transitionBuilder.Current = transition;
                action(_transitionBuilder);
            }

            _transitionBuilder.Current = currentTransition;

            return this;
        }

        /// <summary>
        /// Make process and all related resources can be inlined (stored inside of another process)
        /// </summary>
        public IProcessDefinitionBuilder Inlined()
        {
            _processDefinition.CanBeInlined = true;
            return this;
        }

        /// <summary>
        /// Make process and all related resources can not be inlined (stored inside of another process)
        /// </summary>
        public IProcessDefinitionBuilder NotInlined()
        {
            _processDefinition.CanBeInlined = false;
            return this;
        }

        /// <summary>
        /// Set tenant Id
        /// </summary>
        public IProcessDefinitionBuilder SetTenantId(string tenantId)
        {
            _processDefinition.TenantId = tenantId;
            return this;
        }
        
        /// <summary>
        /// Returns the activity through an out parameter so the call still returns the builder and
        /// fits inside a chain. A missing name throws through the throw expression, and no
        /// sub-builder's Current is changed.
        /// </summary>
        public IProcessDefinitionBuilder GetActivity(string name, out ActivityDefinition activity)
        {
            var current = _processDefinition.Activities.SingleOrDefault(a => a.Name == name);

            activity = current ?? 
                       throw new ActivityNotFoundException(name, _processDefinition.Name);

            return this;
        }

        /// <summary>
        /// Same pattern as GetActivity, for transitions looked up by name.
        /// </summary>
        public IProcessDefinitionBuilder GetTransition(string name, out TransitionDefinition transition)
        {
            var current =  _processDefinition.Transitions.SingleOrDefault(a => a.Name == name);

            transition = current ??
                         throw new TransitionNotFoundException(name, _processDefinition.Name);

            return this;
        }
        
        public IProcessDefinitionBuilder CreateOrUpdateLocalizationForState(string stateName, CultureInfo culture, string value, bool isDefault = false)
        {
            // Localization is created on first use. This goes through the ProcessDefinition
            // property, which returns the _processDefinition field.
            ProcessDefinition.Localization ??= new Localization();

            // A match needs the same state name, the State type and a culture name equal when case
            // is ignored. So a stored entry written as EN-us is updated by CultureInfo("en-US")
            // rather than duplicated.
            var translation = ProcessDefinition
                .Localization
                .SingleOrDefault(
                    t => t.ObjectName == stateName && t.Type == LocalizeType.State &&
                         t.Culture.Equals(culture.Name, StringComparison.OrdinalIgnoreCase));
            
            if (translation == null)
            {
                translation = new Translation
                {
                    ObjectName = stateName,
                    Type = LocalizeType.State,
                    Culture = culture.Name,
                };
                ProcessDefinition.Localization.Add(translation);
            }
            
            // Value and IsDefault are overwritten on both paths, so a call without isDefault
            // clears a default flag the entry had. IsDefault on other translations is not touched.
            translation.Value = value;
            translation.IsDefault = isDefault;

            return this;
        }
        
        public IProcessDefinitionBuilder DeleteLocalizationForState(string stateName, CultureInfo culture)
        {
            // A null Localization means there is nothing to delete, and it is not created here.
            if (_processDefinition.Localization == null)
            {
                return this;
            }

            // Uses the same match as the create method: state name, State type and a culture name
            // compared without case.
            var translation = _processDefinition
                .Localization
                .SingleOrDefault(
                    t => t.ObjectName == stateName && t.Type == LocalizeType.State &&
                         t.Culture.Equals(culture.Name, StringComparison.OrdinalIgnoreCase));
            
            if (translation != null)
            {
                ProcessDefinition.Localization.Remove(translation);
            }

            return this;
        }

        public IProcessDefinitionBuilder DeleteAllLocalizationsForState(string stateName)
        {
            if (ProcessDefinition.Localization == null)
            {
                return this;
            }
            
            // Removes the State entries for this name in every culture. Entries of other localize
            // types with the same ObjectName stay.
            ProcessDefinition.Localization.RemoveAll(t =>
                t.ObjectName == stateName && t.Type == LocalizeType.State);

            return this;
        }

        /// <summary>
        /// Exposes the definition the builder mutates. After WithMutableProcessDefinition, this is
        /// the instance the caller passed in.
        /// </summary>
        public ProcessDefinition ProcessDefinition => _processDefinition;
    }
}
