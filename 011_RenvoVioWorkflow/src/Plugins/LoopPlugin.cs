/*
 * Registers workflow actions that start and advance named loops, an action that sets a loop's
 * state, and conditions that test that state. Loops count over ints or date-times, or run foreach
 * over values taken from a text parameter or from a process parameter. Every loop of a process
 * instance is kept in one dictionary, stored as a persisted process parameter and keyed by loop
 * name. Each start action goes through the private Loop method. It loads that dictionary, creates
 * the loop on the first call or after it completes, and otherwise continues, completes or steps
 * it, then writes the dictionary back. The conditions read the same dictionary by loop name, while
 * the Format methods and templates describe each action's parameters to the designer.
 */
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Plugins.LoopsPlugin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static RenvoVio.Workflow.Core.Extensions;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// Plugin whose constructor fills the action, condition, format and template registries
    /// inherited from WorkflowPlugin, keyed by the four loop enums in its type arguments.
    /// </summary>
    public class LoopPlugin:WorkflowPlugin<ActionsLoopPlugin, ActionsAsyncLoopPlugin, ConditionsLoopPlugin, ConditionsAsyncLoopPlugin>
    {
        /// <summary>
        /// Plugin name exposed through the overridable Name property.
        /// </summary>
        public override string Name { get; protected set; } = "LoopPlugin";

        /// <summary>
        /// Each registry is filled by its own virtual method, so a subclass can override one of
        /// them. Those overrides run during this base constructor, before the subclass's own
        /// constructor body has set its fields.
        /// </summary>
        public LoopPlugin()
        {
            InitialActions();
            InitialActionsAsync();
            InitialConditions();
            InitialConditionsAsync();
            InitialFormatsActions();
            InitialFormatsActionsAsync();
            InitialActionsAsyncTemplates();
            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
            InitialExclude();
        }

        /// <summary>
        /// Called last by the constructor, after every registry is filled, so an override sees all
        /// entries. Empty here.
        /// </summary>
        protected virtual void InitialExclude()
        {
        }

        /// <summary>
        /// Adding the plugin to a runtime needs no setup, because all loop state lives in process
        /// parameters.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
        }

        #region Actions

        /// <summary>
        /// No synchronous actions; every loop action is asynchronous.
        /// </summary>
        protected virtual void InitialActions()
        {
        }

        protected virtual void InitialActionsAsync()
        {
            // Binds each ActionsAsyncLoopPlugin key to the handler the runtime calls for it. The
            // three start actions share the Loop method, while SetLoopState only changes a stored
            // loop's state.
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopForeach, ActionStartLoopForeachAsync);
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopForeachFromParameter, ActionStartLoopForeachFromParameterAsync);
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopFor, ActionStartLoopForAsync);
            ActionsAsync.Add(ActionsAsyncLoopPlugin.SetLoopState, ActionSetLoopStateAsync);
        }

        /// <summary>
        /// Starts or advances a counter loop. The factory lambda runs only when Loop needs a fresh
        /// loop, so the counter parameters are parsed on that call and not on later steps.
        /// </summary>
        public virtual async Task ActionStartLoopForAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The key into the loops dictionary; the new loop's Name is set from the same
            // parameter inside the factory.
            string loopName = GetParameterOrDefault(parameters, ParametersLoopPlugin.LoopName, string.Empty);

            await Loop(processInstance, loopName, async () =>
             {
                 // Any counter type other than Int falls through to the date-time branch below.
                 var loopCounterType = HelperEnum.GetValue<CounterType>(this.GetParameter(parameters, ParametersLoopPlugin.CounterType));
                 Loop newLoop;

                 if (loopCounterType == CounterType.Int)
                 {
                     // int.Parse throws FormatException on non-numeric text, so a bad start, step
                     // or end value fails the action when the loop is created.
                     newLoop = new LoopForInt
                     {
                         StartValue = int.Parse(this.GetParameter(parameters, ParametersLoopPlugin.StartValue)),
                         Step = int.Parse(this.GetParameter(parameters, ParametersLoopPlugin.Step)),
                         EndValue = int.Parse(this.GetParameter(parameters, ParametersLoopPlugin.EndValue))
                     };
                 }
                 else
                 {
                     // The date-time step stays a string, such as "1d 2h", as described in the
                     // Step parameter's comment in FormatStartLoopFor, and LoopForDateTime
                     // interprets it.
                     newLoop = new LoopForDateTime
                     {
                         StartValue = this.GetParameter(parameters, ParametersLoopPlugin.StartValue).ToLongDateTime(),
                         Step = this.GetParameter(parameters, ParametersLoopPlugin.Step),
                         EndValue = this.GetParameter(parameters, ParametersLoopPlugin.EndValue).ToLongDateTime()
                     };
                 }

                 // Stores the names of the process parameters that the loop writes its state and
                 // current counter value to; the Break handling in Loop removes the counter
                 // parameter by this name.
                 newLoop.Name = this.GetParameter(parameters, ParametersLoopPlugin.LoopName);
                 newLoop.StateParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopStateParameterName);
                 newLoop.CounterValueParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);
                 newLoop.StepType = HelperEnum.GetValue<StepsType>(this.GetParameter(parameters, ParametersLoopPlugin.StepType));
                 // IncludeLastValue defaults to the text "false", so bool.Parse gets a valid value
                 // when the parameter is absent.
                 newLoop.IncludeLastValue = bool.Parse(GetParameterOrDefault(parameters, ParametersLoopPlugin.IncludeLastValue, false.ToLowerCaseString(), false));

                 return newLoop;
             }).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts or advances a foreach loop over the values typed into the action's Values
        /// parameter.
        /// </summary>
        public virtual async Task ActionStartLoopForeachAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string loopName = GetParameterOrDefault(parameters, ParametersLoopPlugin.LoopName, string.Empty);

            await Loop(processInstance, loopName, async () =>
              {
                  // The separator defaults to a comma and reverse defaults to false, matching the
                  // defaults shown in FormatStartLoopForeach.
                  var separator = GetParameterOrDefault(parameters, ParametersLoopPlugin.Separator, ",");
                  var reverse = bool.Parse(GetParameterOrDefault(parameters, ParametersLoopPlugin.Reverse, false.ToLowerCaseString(), false));

                  // Example: Values "a, b, c" with separator "," and reverse true is split by
                  // SplitWithTrim and then reversed, so the loop visits c, b, a.
                  var newLoop = GetValues(GetParameterOrDefault(parameters, ParametersLoopPlugin.Values, string.Empty), separator, reverse);
                  newLoop.Name = this.GetParameter(parameters, ParametersLoopPlugin.LoopName);
                  newLoop.StateParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopStateParameterName);
                  newLoop.CounterValueParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);

                  return newLoop;
              }).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts or advances a foreach loop over the value held in a named process parameter, read
        /// when the loop is created.
        /// </summary>
        public virtual async Task ActionStartLoopForeachFromParameterAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string loopName = GetParameterOrDefault(parameters, ParametersLoopPlugin.LoopName, string.Empty);

            await Loop(processInstance, loopName, async () =>
            {
                string valuesParameterName = GetParameterOrDefault(parameters, ParametersLoopPlugin.ParameterName, string.Empty);
                string separator = GetParameterOrDefault(parameters, ParametersLoopPlugin.Separator, ",");
                bool reverse = bool.Parse(GetParameterOrDefault(parameters, ParametersLoopPlugin.Reverse, false.ToLowerCaseString(), false));

                Loop newLoop;
                // Read as object so the branch below can tell a collection from a single value.
                var value = await processInstance.GetParameterAsync<object>(valuesParameterName).ConfigureAwait(false);

                // Any ICollection, such as a List<string>, is enumerated element by element, and
                // the separator plays no part. A string is not an ICollection, so it takes the
                // next branch.
                if (value is ICollection collection)
                {
                    var enumerableCollection = (collection as IEnumerable);
                    newLoop = GetValues(enumerableCollection, separator, reverse);
                }
                else if (value != null)
                {
                    // A non-collection value is cast to string and split on the separator.
                    // Example: "x;y" with separator ";" gives a loop over the two parts.
                    newLoop = GetValues(value.CastAs<string>(), separator, reverse);
                }
                else
                {
                    // A missing or null parameter stops the action rather than starting an empty
                    // loop.
                    throw new Exception($"Unable to start loop {loopName}. The parameter {valuesParameterName} is not existing.");
                }

                newLoop.Name = this.GetParameter(parameters, ParametersLoopPlugin.LoopName);
                newLoop.StateParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopStateParameterName);
                newLoop.CounterValueParameterName = this.GetParameter(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);

                return newLoop;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the state of an already started loop. The loop must be in the stored dictionary,
        /// otherwise the indexer throws. The next start action for that loop name reacts to the new
        /// state in Loop.
        /// </summary>
        public virtual async Task ActionSetLoopStateAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            string loopName = this.GetParameter(parameters, ParametersLoopPlugin.LoopName);
            var loopState = HelperEnum.GetValue<LoopState>(this.GetParameter(parameters, ParametersLoopPlugin.LoopState));

            var loopsDictionary = await processInstance.GetParameterAsync<Dictionary<string, Loop>>(HelperEnum.Name(ParametersLoopPlugin.LoopsDictionary)).ConfigureAwait(false);
            await loopsDictionary[loopName].SetStateAsync(processInstance, loopState).ConfigureAwait(false);
        }

        /// <summary>
        /// Core of every start action. It loads the per-process loops dictionary, finds or creates
        /// the loop named loopName, moves it one step according to its state, and persists the
        /// dictionary again. The factory argument builds the loop from the action parameters and is
        /// called only when a fresh loop is needed.
        /// </summary>
        private async Task Loop(ProcessInstance processInstance, string loopName, Func<Task<Loop>> getNewLoopFromParameter)
        {
            // The dictionary is read fresh on each call and saved at the end, so loop progress
            // lasts between workflow activities.
            var loopsDictionary = await processInstance.GetParameterAsync<Dictionary<string, Loop>>(HelperEnum.Name(ParametersLoopPlugin.LoopsDictionary)).ConfigureAwait(false);

            // On the first loop of a process instance the parameter does not exist yet, so an
            // empty dictionary is started.
            if (loopsDictionary == null)
            {
                loopsDictionary = new Dictionary<string, Loop>();
            }

            // Builds, initialises and registers a fresh loop. Dictionary.Add throws on a key that
            // already exists, so every caller removes the old entry first.
            Func<Task<Loop>> GetNewLoop = async () =>
             {
                 var newloop = await getNewLoopFromParameter().ConfigureAwait(false);
                 await newloop.InitAsync(processInstance).ConfigureAwait(false);
                 loopsDictionary.Add(loopName, newloop);
                 return newloop;
             };

            // A freshly created loop is only initialised on this call; stepping starts on the next
            // call.
            var itNewLoop = false;

            Loop loop;

            if (loopsDictionary.ContainsKey(loopName))
            {
                loop = loopsDictionary[loopName];
            }
            else
            {
                loop = await GetNewLoop().ConfigureAwait(false);
                itNewLoop = true;
            }

            // Read before the branches so a state set by SetLoopState or by CompleteAsync on an
            // earlier call decides what happens now.
            LoopState loopState = await loop.GetStateAsync(processInstance).ConfigureAwait(false);

            if (!itNewLoop)
            {
                // Continue resumes the loop and is then handled like Default, so the completion
                // check and a step follow in the same call.
                if (loopState == LoopState.Continue)
                {
                    await loop.ContinueAsync(processInstance).ConfigureAwait(false);
                    loopState = LoopState.Default;
                }
                else if (loopState == LoopState.Complete)
                {
                    // A completed loop is replaced by a fresh one, which restarts it. The state
                    // stays Complete, so this call neither checks completion nor steps.
                    loopsDictionary.Remove(loopName);
                    loop = await GetNewLoop().ConfigureAwait(false);
                }
                else if (loopState == LoopState.Break)
                {
                    // Break with a current counter value removes the counter parameter and leaves
                    // the loop as it is. Break with no counter value rebuilds the loop. In both
                    // cases the state stays Break, so no step is taken.
                    var breakCounter = await loop.GetCurrentCounterValueAsync(processInstance).ConfigureAwait(false);

                    if (breakCounter != null)
                    {
                        processInstance.RemoveParameter(loop.CounterValueParameterName);
                    }
                    else
                    {
                        loopsDictionary.Remove(loopName);
                        loop = await GetNewLoop().ConfigureAwait(false);
                    }
                }

                // Reached for Default and for Continue. Completion is checked before stepping so a
                // finished loop is marked Complete instead of stepping past its end.
                if (loopState == LoopState.Default)
                {
                    if (await loop.IsCompletedAsync(processInstance).ConfigureAwait(false))
                    {
                        await loop.CompleteAsync(processInstance).ConfigureAwait(false);
                        // Setting Complete here keeps the step below from running on this call.
                        loopState = LoopState.Complete;
                    }
                }

                // Example for a new loop: call one creates it, each later call with state Default
                // takes one step, and after IsCompletedAsync returns true the loop is completed.
                if (loopState == LoopState.Default)
                {
                    await loop.DoStepAsyncAsync(processInstance).ConfigureAwait(false);
                }
            }

            // Saves the dictionary under the same name it was read from, with Persistence purpose,
            // including loops created, replaced or stepped above.
            await processInstance.SetParameterAsync(HelperEnum.Name(ParametersLoopPlugin.LoopsDictionary), loopsDictionary, ParameterPurpose.Persistence).ConfigureAwait(false);
        }

        #endregion

        #region Conditions

        /// <summary>
        /// No synchronous conditions; every loop condition is asynchronous.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        protected virtual void InitialConditionsAsync()
        {
            // All six conditions read a loop's current state through GetLoopStateAsync and compare
            // it with one or two LoopState values.
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsBroken, ConditionLoopIsBrokenAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsCompleted, ConditionLoopIsCompletedAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsCompletedOrBroken, ConditionLoopIsCompletedOrBrokenAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsDefault, ConditionLoopIsDefaultAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsNotDefault, ConditionLoopIsNotDefaultAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsNotCompletedAndBroken, ConditionLoopIsNotCompletedAndBrokenAsync);
        }

        /// <summary>
        /// True only while the loop's state is Break.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopState = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return loopState == LoopState.Break;
        }

        /// <summary>
        /// True once the loop's state is Complete, which Loop sets after IsCompletedAsync reports
        /// the end.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsCompletedAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopState = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return loopState == LoopState.Complete;
        }

        /// <summary>
        /// True for Complete or Break, the two states in which Loop takes no step.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsCompletedOrBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopState = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return loopState == LoopState.Complete || loopState == LoopState.Break;
        }

        /// <summary>
        /// True while the loop is in Default state.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsDefaultAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopState = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return loopState == LoopState.Default;
        }

        /// <summary>
        /// Negation of ConditionLoopIsDefaultAsync, so it holds for every state other than Default,
        /// including Continue.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsNotDefaultAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopsDefault = await ConditionLoopIsDefaultAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
            return !loopsDefault;
        }

        /// <summary>
        /// Negation of the completed-or-broken test. It is true when the state is neither Complete
        /// nor Break, so Default gives true and Break gives false.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsNotCompletedAndBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopsComplete = await ConditionLoopIsCompletedOrBrokenAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
            return !loopsComplete;
        }

        /// <summary>
        /// Looks up the loop by name in the persisted dictionary. A condition on a loop that no
        /// start action has created yet finds no entry and throws.
        /// </summary>
        protected virtual async Task<LoopState> GetLoopStateAsync(ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            string loopName = GetParameterOrDefault(parameters, ParametersLoopPlugin.LoopName, string.Empty);
            var loopsDictionary = await processInstance.GetParameterAsync<Dictionary<string, Loop>>(HelperEnum.Name(ParametersLoopPlugin.LoopsDictionary)).ConfigureAwait(false);
            LoopState loopState = await loopsDictionary[loopName].GetStateAsync(processInstance).ConfigureAwait(false);
            return loopState;
        }
        #endregion

        #region Formats

        /// <summary>
        /// No synchronous action formats.
        /// </summary>
        protected virtual void InitialFormatsActions()
        {
        }

        /// <summary>
        /// Parameter descriptions for the designer, one per async action, keyed the same as the
        /// handlers in InitialActionsAsync.
        /// </summary>
        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopForeach, FormatStartLoopForeach);
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopForeachFromParameter, FormatStartLoopForeachFromParameter);
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopFor, FormatStartLoopFor);
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.SetLoopState, FormatSetLoopState);
        }

        /// <summary>
        /// No synchronous condition formats.
        /// </summary>
        protected virtual void InitialFormatsConditions()
        {
        }

        /// <summary>
        /// Maps two start actions to named custom forms; the other actions get no entry here.
        /// </summary>
        protected virtual void InitialActionsAsyncTemplates()
        {
            ActionsAsyncTemplates[ActionsAsyncLoopPlugin.StartLoopForeach] = "customforms_loopsplugin_startloopforeachform";
            ActionsAsyncTemplates[ActionsAsyncLoopPlugin.StartLoopFor] = "customforms_loopsplugin_startloopforform";
        }

        /// <summary>
        /// Every condition takes only the loop name, so all six formats list that single parameter.
        /// </summary>
        protected virtual void InitialFormatsConditionsAsync()
        {
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsBroken, FormatLoopIsBroken);
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsCompleted, FormatLoopIsCompleted);
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsCompletedOrBroken, FormatLoopIsCompletedOrBroken);
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsNotCompletedAndBroken, FormatLoopIsNotCompletedAndBroken);
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsDefault, FormatLoopIsDefault);
            ConditionsAsyncFormats.Add(ConditionsAsyncLoopPlugin.LoopIsNotDefault, FormatLoopIsNotDefault);
        }

        /// <summary>
        /// Parameters of StartLoopFor. The counter type defaults to Int, matching the int branch of
        /// ActionStartLoopForAsync. The date-time comments give the text formats expected when
        /// DateTime is chosen, and IncludeLastValue defaults to the same "false" text the action
        /// uses.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopFor() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), DefaultValue = "Loop",  IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)), DefaultValue = "LoopState",  IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)), DefaultValue = "LoopCounterValue",  IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<CounterType>(true, CounterType.NotCorrect), DefaultValue = HelperEnum.GetName<CounterType>(CounterType.Int), Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.CounterType), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.CounterType)), IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StartValue), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StartValue)),
                Comment = "DateTime: format: yyyy-MM-dd HH:mm:ss.fff, min value: 0001-01-01 00:00:00.000", IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Step), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Step)),
                Comment = "DateTime format: 1y 1mm 1d 1h 1m 1s 1ms", IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownList<StepsType>(true, StepsType.NotCorrect), DefaultValue = HelperEnum.GetName<StepsType>(StepsType.Increment), Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StepType), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StepType)),  IsRequired=true},

            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.EndValue), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.EndValue)),
                Comment = "DateTime: format: yyyy-MM-dd HH:mm:ss.fff, min value: 0001-01-01 00:00:00.000", IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.Checkbox, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.IncludeLastValue), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.IncludeLastValue)), IsRequired=true, DefaultValue=false.ToLowerCaseString()},
        };

        /// <summary>
        /// Parameters of StartLoopForeach. Values is a text area split on Separator, which defaults
        /// to a comma, and Reverse defaults to "false", matching the defaults in
        /// ActionStartLoopForeachAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopForeach() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), DefaultValue = "Loop", IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)), DefaultValue = "LoopState", IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)), DefaultValue = "LoopCounterValue", IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.TextArea, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Values), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Values)),
                Comment = "If values don't from parameter. Example: value1, value2, value3", IsRequired=true},

            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator)),
                DefaultValue=",", Comment = "If values don't from parameter", IsRequired=true},

            new CodeActionParameterDefinition {Type = ParameterType.Checkbox, Name = HelperEnum.Name(ParametersLoopPlugin.Reverse), Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersLoopPlugin.Reverse)), Comment = "Reverse values collections", IsRequired=true, DefaultValue=false.ToLowerCaseString()}
        };

        /// <summary>
        /// Parameters of StartLoopForeachFromParameter. ParameterName names the process parameter
        /// to read, and Separator is used only when that parameter holds a single value rather than
        /// a collection.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopForeachFromParameter() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), DefaultValue = "Loop", IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)), DefaultValue = "LoopState", IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)), DefaultValue = "LoopCounterValue", IsRequired=true },

            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.ParameterName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.ParameterName)), Comment = "If values from parameter", IsRequired=false },

            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator)),
                DefaultValue=",", Comment = "If values don't from parameter", IsRequired=true},

            new CodeActionParameterDefinition {Type = ParameterType.Checkbox, Name = HelperEnum.Name(ParametersLoopPlugin.Reverse), Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersLoopPlugin.Reverse)),Comment = "Reverse values collections", IsRequired=true, DefaultValue=false.ToLowerCaseString()}
        };

        /// <summary>
        /// Parameters of SetLoopState. The state dropdown leaves out Complete and Default, so the
        /// designer offers only the other states, such as Break and Continue, which the Loop method
        /// handles.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatSetLoopState() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true },
            new CodeActionParameterDefinition {Type = ParameterType.Dropdown, DropdownValues = HelperEnum.ToDropdownListWithout(new List<LoopState>(){LoopState.Complete,LoopState.Default}), Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopState), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopState)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, the same single parameter as every other condition format.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsBroken() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, read by GetLoopStateAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsCompleted() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, read by GetLoopStateAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsCompletedOrBroken() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, read by GetLoopStateAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsDefault() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, read by GetLoopStateAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsNotCompletedAndBroken() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };

        /// <summary>
        /// Loop name only, read by GetLoopStateAsync.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsNotDefault() => new List<CodeActionParameterDefinition>()
        {
            new CodeActionParameterDefinition {Type = ParameterType.Text, Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName), Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)), IsRequired=true }
        };
        #endregion

        /// <summary>
        /// Splits text on the separator and hands the resulting list to the IEnumerable overload
        /// below.
        /// </summary>
        private static Loop GetValues(string value, string separator, bool reverse)
        {
            List<string> values = value.SplitWithTrim(separator);

            // A List<string> does not match the string overload, so this call resolves to the
            // IEnumerable overload instead of recursing.
            return GetValues(values, separator, reverse);
        }

        /// <summary>
        /// Copies the items into a new list before an optional reversal, so the source collection
        /// keeps its order.
        /// </summary>
        private static Loop GetValues(IEnumerable enumerable, string separator, bool reverse)
        {
            var values = enumerable.Cast<object>().ToList();

            if (reverse)
            {
                values.Reverse();
            }
            // Builds the loop from the items in final order; the caller sets its name and
            // parameter names.
            return new LoopForeach(values);
        }
    }
}
