/*
 * Runs named loops inside a workflow process. Three async actions start or advance a loop built
 * from integer or date bounds, from a delimited list of values, or from a process parameter. Six
 * async conditions report the state of a named loop. Every action goes through Loop, which keeps
 * all loops of a process in one dictionary parameter keyed by loop name. On the first call for a
 * name it creates and initialises the loop; on later calls it continues, completes, rebuilds or
 * steps the loop according to the state the loop reports, then saves the dictionary back as a
 * persisted process parameter that the conditions read. The Format methods describe the parameters
 * of each action and condition, and the constructor registers handlers and formats before
 * validation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Core.Plugins.LoopsPlugin;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins
{
    /// <summary>
    /// The plugin itself keeps no per-process fields. Loop state lives in process parameters, and
    /// the plugin holds only the handler and format registrations filled during construction, plus
    /// its Name.
    /// </summary>
    public class LoopPlugin : WorkflowPlugin<ActionsLoopPlugin, ActionsAsyncLoopPlugin, ConditionsLoopPlugin, ConditionsAsyncLoopPlugin>
    {
        #region Actions

        /// <summary>
        /// Empty, because every loop action is asynchronous. It is virtual and called from the
        /// constructor, so a derived class can override it to register synchronous actions.
        /// </summary>
        protected virtual void InitialActions()
        {
        }

        #endregion

        #region Actions Async

        /// <summary>
        /// Registers the three start actions, each under its ActionsAsyncLoopPlugin key.
        /// InitialFormatsActionsAsync registers a matching parameter format under the same key.
        /// </summary>
        protected virtual void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopForeach, ActionStartLoopForeachAsync);
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopForeachFromParameter, ActionStartLoopForeachFromParameterAsync);
            ActionsAsync.Add(ActionsAsyncLoopPlugin.StartLoopFor, ActionStartLoopForAsync);
        }

        #region StartLoopFor

        /// <summary>
        /// Starts or advances a counting loop. Its parameters are parsed only inside the factory
        /// passed to Loop. That factory runs only when no loop of this name is stored, or when the
        /// stored one is being rebuilt after completion or after a break without a counter value;
        /// on every other call the stored loop is advanced and these values are not parsed.
        /// </summary>
        public virtual async Task ActionStartLoopForAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            // The name is read outside the factory because every call needs it as the dictionary
            // key. All calls and conditions that use the same name operate on the same stored
            // loop.
            var loopName = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName, String.Empty, true);

            await Loop(
                processInstance,
                loopName,
                async () =>
                {
                    // Any counter type other than Int, as returned by HelperEnum.GetValue, goes to
                    // the date-time branch below.
                    var typeCounter =
                        HelperEnum.GetValue<CounterType>(
                            this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.CounterType),
                            true);
                    Loop newLoop;
                    if (typeCounter == CounterType.Int)
                    {
                        // For example, StartValue 0, Step 2 and EndValue 10 give a LoopForInt
                        // holding those three integers. Int32.Parse throws FormatException for
                        // text such as 2.5 and OverflowException for values outside the Int32
                        // range.
                        newLoop = new LoopForInt
                        {
                            StartValue =
                                Int32.Parse(
                                    this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.StartValue)),
                            Step =
                                Int32.Parse(
                                    this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Step)),
                            EndValue =
                                Int32.Parse(
                                    this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.EndValue))
                        };
                    }
                    else
                    {
                        // Start and end values pass through ToLongDateTime, while Step stays as
                        // text in the form described by the Step format's comment, such as 1d or
                        // 1h.
                        newLoop = new LoopForDateTime
                        {
                            StartValue =
                                this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.StartValue)
                                    .ToLongDateTime(),
                            Step =
                                this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Step),
                            EndValue =
                                this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.EndValue)
                                    .ToLongDateTime()
                        };
                    }

                    // The foreach actions set the same three fields. The counter-value name is
                    // also the process parameter that Loop removes when a broken loop still has a
                    // current counter value.
                    newLoop.Name = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName);
                    newLoop.StateParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopStateParameterName);
                    newLoop.CounterValueParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);
                    // StepType is parsed through HelperEnum.GetValue in the same way as the
                    // counter type.
                    newLoop.StepType =
                        HelperEnum.GetValue<StepsType>(this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.StepType), true);
                    // Defaults to the lowercase text of false. Boolean.Parse accepts true or false
                    // in any letter case and throws FormatException for other text, such as 1 or
                    // yes.
                    newLoop.IncludeLastValue =
                        Boolean.Parse(this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.IncludeLastValue, false.ToLowerCaseString(), false));
                    return newLoop;
                }
                ).ConfigureAwait(false);
        }

        #endregion
        #region StartLoopForeach

        /// <summary>
        /// Starts or advances a loop over the delimited text in the Values parameter. As with the
        /// counting loop, the text is parsed only when Loop asks for a new loop.
        /// </summary>
        public virtual async Task ActionStartLoopForeachAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopName = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName, String.Empty, true);
            await Loop(
                processInstance,
                loopName,
                async () =>
                {
                    // The comma fallback matches the separator default offered by
                    // FormatStartLoopForeach.
                    var separator = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Separator, ",", true);
                    // Reverse follows the same parsing rules as IncludeLastValue in the counting
                    // loop.
                    var reverse = Boolean.Parse(this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Reverse, false.ToLowerCaseString(), false));
                    // The Values text is split and, if requested, reversed by ParseValue before
                    // the name fields are set on the result.
                    var newLoop = ParseValue(this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Values, String.Empty, true), separator, reverse);
                    newLoop.Name = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName);
                    newLoop.StateParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopStateParameterName);
                    newLoop.CounterValueParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);
                    return newLoop;
                }
                ).ConfigureAwait(false);
        }

        #endregion
        #region StartLoopForeachFromParameter

        /// <summary>
        /// Works like the literal foreach, but takes its items from the process parameter named by
        /// ParameterName, read when the factory runs. The item list handed to LoopForeach is a copy
        /// made at that moment.
        /// </summary>
        public virtual async Task ActionStartLoopForeachFromParameterAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var loopName = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName, String.Empty, true);
            await Loop(
                processInstance,
                loopName,
                async () =>
                {
                    Loop newLoop;
                    var parameterName =
                        this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.ParameterName, String.Empty, true);
                    var separator = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Separator, ",", true);
                    var reverse = Boolean.Parse(this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.Reverse, false.ToLowerCaseString(), false));
                    // The branch below depends on the runtime type of this parameter's value.
                    var parameter = await processInstance.GetParameterAsync(parameterName).ConfigureAwait(false);
                    // Arrays and List<T> implement the non-generic ICollection and are enumerated
                    // item by item. A string is not an ICollection, and neither is a collection
                    // that implements only generic interfaces, such as HashSet<T>, so those values
                    // take the text branch.
                    if (parameter.Value is ICollection)
                    {
                        var enumerable = parameter.Value as IEnumerable;
                        newLoop = ParseValue(enumerable, reverse);
                    }
                    else
                    {
                        // A non-collection value is converted to text with CastAs and split by the
                        // separator, so a parameter holding a, b, c behaves like the same text
                        // given as Values in the literal foreach.
                        newLoop = ParseValue(parameter.Value.CastAs<String>(), separator, reverse);
                    }

                    newLoop.Name = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName);
                    newLoop.StateParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopStateParameterName);
                    newLoop.CounterValueParameterName = this.GetParameter<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopCounterValueParameterName);
                    return newLoop;
                }
            ).ConfigureAwait(false);
        }
        #endregion
        /// <summary>
        /// Text path shared by both foreach actions. It splits with SplitWithTrim and passes the
        /// pieces to the enumerable overload, so reversing and list building happen in one place.
        /// </summary>
        private static Loop ParseValue(String value, String separator, bool reverse)
        {
            var list = value.SplitWithTrim(separator);
            return ParseValue(list, reverse);
        }

        /// <summary>
        /// Builds a foreach loop from any non-generic enumerable.
        /// </summary>
        private static Loop ParseValue(IEnumerable enumerable, bool reverse)
        {
            // Cast<object> boxes value types, and ToList copies the items into a new list. The
            // reverse below therefore changes only this copy, never the caller's collection or the
            // parameter value.
            var list = enumerable.Cast<object>().ToList();
            if (reverse)
            {
                // Reverses in place; for example, a, b, c becomes c, b, a.
                list.Reverse();
            }
            // LoopForeach receives the copied list, not the source sequence.
            return new LoopForeach(list);
        }

        /// <summary>
        /// State machine behind all three start actions; the factory builds a loop from the
        /// action's parameters and is called only through the local NewLoop. A call either creates
        /// a loop and returns without stepping it, or works on the stored loop: Continue resumes it
        /// and then treats it as Default. Complete removes and rebuilds it. Break clears the
        /// counter parameter, or rebuilds the loop if there is no counter value. Default completes
        /// a finished loop and otherwise takes one step.
        /// </summary>
        private async Task Loop(ProcessInstance processInstance, String loopName, Func<Task<Loop>> getNewLoopFromParameter)
        {
            // All loops of a process share this one dictionary parameter. A missing parameter
            // comes back null, and a new empty dictionary is used instead and stored at the end.
            var loopsDictionary = await processInstance.GetParameterAsync<Dictionary<String, Loop>>(ParametersLoopPlugin.LoopsDictionary.Name()).ConfigureAwait(false);
            if (loopsDictionary == null)
            {
                loopsDictionary = new Dictionary<String, Loop>();
            }

            // Set only when this call created the loop, so the first call initialises the loop
            // without also continuing, completing or stepping it.
            var itNewLoop = false;
            Loop loop;

            // An existing entry is reused whatever parameters this call carries. Changed values or
            // bounds take effect only after the loop is rebuilt.
            if (loopsDictionary.ContainsKey(loopName))
            {
                loop = loopsDictionary[loopName];
            }
            else
            {
                // NewLoop also adds the loop to the dictionary, so the key is occupied from here
                // on.
                loop = await NewLoop().ConfigureAwait(false);
                itNewLoop = true;
            }

            // Every branch below is chosen from the state the loop itself reports for this
            // process.
            var loopState = await loop.GetStateAsync(processInstance).ConfigureAwait(false);

            if (!itNewLoop)
            {
                if (loopState == LoopState.Continue)
                {
                    // After ContinueAsync the local state is reset to Default, so the same call
                    // falls through to the completion check and can complete or step the loop.
                    await loop.ContinueAsync(processInstance).ConfigureAwait(false);
                    loopState = LoopState.Default;
                }
                else if (loopState == LoopState.Complete)
                {
                    // The key must be removed before NewLoop, because its Dictionary.Add would
                    // otherwise throw ArgumentException for the existing name.
                    loopsDictionary.Remove(loopName);
                    // The rebuilt loop replaces the old one in the dictionary. The local loop and
                    // loopState still refer to the completed loop, so both Default checks below
                    // are skipped and the new loop takes no step in this call.
                    await NewLoop().ConfigureAwait(false);
                }
                else if (loopState == LoopState.Break)
                {
                    // A break that still has a current counter value keeps the loop stored and
                    // only removes its counter-value parameter from the process. A break with a
                    // null counter value rebuilds the loop in the same way as completion. In both
                    // cases no step follows in this call.
                    var counter = await loop.GetCurrentCounterValueAsync(processInstance).ConfigureAwait(false);
                    if (counter != null)
                    {
                        processInstance.RemoveParameter(loop.CounterValueParameterName);
                    }
                    else
                    {
                        // The name is removed before NewLoop for the same duplicate-key reason as
                        // in the Complete branch.
                        loopsDictionary.Remove(loopName);
                        await NewLoop().ConfigureAwait(false);
                    }
                }

                // Reached with Default either as read from the loop or after a Continue. A loop
                // that reports itself finished is completed instead of stepped.
                if (loopState == LoopState.Default)
                {
                    if (await loop.IsCompletedAsync(processInstance).ConfigureAwait(false))
                    {
                        await loop.CompleteAsync(processInstance).ConfigureAwait(false);
                        // Setting Complete locally prevents the step below. The next call reads
                        // the loop's state again and rebuilds the loop if it reports Complete.
                        loopState = LoopState.Complete;
                    }
                }

                if (loopState == LoopState.Default)
                {
                    // Takes one step per action call: a loop in Default that is not finished
                    // advances once, and the workflow must call the action again for each further
                    // step.
                    await loop.DoStepAsyncAsync(processInstance).ConfigureAwait(false);
                }
            }


            // The dictionary is written back after every call, including calls that only stepped,
            // so additions and removals are persisted with the process. The conditions read this
            // same parameter.
            await processInstance.SetParameterAsync(ParametersLoopPlugin.LoopsDictionary.Name(), loopsDictionary, ParameterPurpose.Persistence).ConfigureAwait(false);

            // Builds a loop through the factory, initialises it for the process and registers it
            // under loopName. The caller must make sure the name is not already present.
            async Task<Loop> NewLoop()
            {
                // Parameter parsing, and any FormatException it raises, happens here, so a
                // malformed parameter fails only when a loop is created or rebuilt.
                var newloop = await getNewLoopFromParameter().ConfigureAwait(false);
                await newloop.InitAsync(processInstance).ConfigureAwait(false);
                loopsDictionary.Add(loopName, newloop);
                return newloop;
            }
        }
        #endregion

        #region Conditions
        /// <summary>
        /// Empty, because all loop conditions are asynchronous and are registered in
        /// InitialConditionsAsync.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        #endregion

        #region Conditions Async
        /// <summary>
        /// Registers six state conditions, each with a matching format added in
        /// InitialFormatsConditionsAsync.
        /// </summary>
        protected virtual void InitialConditionsAsync()
        {
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsBroken, ConditionLoopIsBrokenAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsCompleted, ConditionLoopIsCompletedAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsCompletedOrBroken, ConditionLoopIsCompletedOrBrokenAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsDefault, ConditionLoopIsDefaultAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsNotDefault, ConditionLoopIsNotDefaultAsync);
            ConditionsAsync.Add(ConditionsAsyncLoopPlugin.LoopIsNotCompletedAndBroken, ConditionLoopIsNotCompletedAndBrokenAsync);
        }

        /// <summary>
        /// True only when the loop reports Break.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var state = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return state == LoopState.Break;
        }

        /// <summary>
        /// True only when the loop reports Complete.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsCompletedAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var state = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return state == LoopState.Complete;
        }

        /// <summary>
        /// True when the loop reports either Complete or Break.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsCompletedOrBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var state = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return state == LoopState.Complete || state == LoopState.Break;
        }

        /// <summary>
        /// True only for Default, the state in which the next action call checks completion and may
        /// step the loop.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsDefaultAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var state = await GetLoopStateAsync(processInstance, parameters).ConfigureAwait(false);
            return state == LoopState.Default;
        }

        /// <summary>
        /// Negates ConditionLoopIsDefaultAsync, so any state other than Default, including
        /// Continue, Complete and Break, yields true.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsNotDefaultAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var state = await ConditionLoopIsDefaultAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
            return !state;
        }

        /// <summary>
        /// Negates ConditionLoopIsCompletedOrBrokenAsync: true when the loop is neither Complete
        /// nor Break, for example Default or Continue.
        /// </summary>
        public virtual async Task<bool> ConditionLoopIsNotCompletedAndBrokenAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var state = await ConditionLoopIsCompletedOrBrokenAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
            return !state;
        }

        /// <summary>
        /// Берем текущий цикл, получаем его состояние
        /// </summary>
        protected virtual async Task<LoopState> GetLoopStateAsync(ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            // Uses the same name key as the start actions.
            var loopName = this.GetParameterOrDefault<ParametersLoopPlugin>(parameters, ParametersLoopPlugin.LoopName, String.Empty, true);
            var loopsDictionary = await processInstance.GetParameterAsync<Dictionary<String, Loop>>(ParametersLoopPlugin.LoopsDictionary.Name()).ConfigureAwait(false);
            // The loop must already be stored by a start action. A missing dictionary parameter
            // makes this indexer call fail on null, and an unknown name throws
            // KeyNotFoundException.
            var state = await loopsDictionary[loopName].GetStateAsync(processInstance).ConfigureAwait(false);
            return state;
        }
        #endregion

        #region Formats Actions

        /// <summary>
        /// Empty, because no synchronous actions exist to describe.
        /// </summary>
        protected virtual void InitialFormatsActions()
        {
        }

        #endregion

        #region Formats Actions Async

        /// <summary>
        /// Registers parameter definitions under the same keys as InitialActionsAsync, so each
        /// start action has a description of the parameters it reads.
        /// </summary>
        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopForeach, FormatStartLoopForeach);
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopForeachFromParameter, FormatStartLoopForeachFromParameter);
            ActionsAsyncFormats.Add(ActionsAsyncLoopPlugin.StartLoopFor, FormatStartLoopFor);
        }

        #region StarLoopFor
        /// <summary>
        /// Returns nine definitions, one for each value ActionStartLoopForAsync reads. Each Name
        /// comes from the same ParametersLoopPlugin member the action passes to GetParameter, and
        /// each Title is that name passed through CamelCasingToPhrase. Start and end values have no
        /// default, and their comments give the date format used when the counter type is not Int.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopFor()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    DefaultValue = "Loop",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)),
                    DefaultValue = "LoopState",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)),
                    DefaultValue = "LoopCounterValue",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<CounterType>(true, CounterType.NotCorrect),
                    DefaultValue = HelperEnum.GetName<CounterType>(CounterType.Int),
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.CounterType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.CounterType)),
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StartValue),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StartValue)),
                    Comment = "DateTime: format: yyyy-MM-dd HH:mm:ss.fff, min value: 0001-01-01 00:00:00.000",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Step),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Step)),
                    Comment = "DateTime format: 1y 1mm 1d 1h 1m 1s 1ms",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<StepsType>(true, StepsType.NotCorrect),
                    DefaultValue = HelperEnum.GetName<StepsType>(StepsType.Increment),
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StepType),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.StepType)),
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.EndValue),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.EndValue)),
                    Comment = "DateTime: format: yyyy-MM-dd HH:mm:ss.fff, min value: 0001-01-01 00:00:00.000",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Checkbox,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.IncludeLastValue),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.IncludeLastValue)),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }
        #endregion
        #region StartLoopForeach

        /// <summary>
        /// Returns six definitions for the literal foreach. Values and Separator are required here,
        /// and the comma default for the separator matches the action's own fallback.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopForeach()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    DefaultValue = "Loop",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)),
                    DefaultValue = "LoopState",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)),
                    DefaultValue = "LoopCounterValue",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.TextArea,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Values),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Values)),
                    Comment = "If values don't from parameter. Example: value1, value2, value3",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator)),
                    DefaultValue = ",",
                    Comment = "If values don't from parameter",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersLoopPlugin.Reverse.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersLoopPlugin.Reverse.Name()),
                    Comment = "Reverse values collections",
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }
        #endregion
        #region StartLoopForeachFromParameter

        /// <summary>
        /// Same layout as the literal foreach, but ParameterName replaces Values and is the only
        /// optional entry. The separator matters only when the named parameter's value is not an
        /// ICollection.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatStartLoopForeachFromParameter()
        {
            return new List<CodeActionParameterDefinition>
            {
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    DefaultValue = "Loop",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopStateParameterName)),
                    DefaultValue = "LoopState",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopCounterValueParameterName)),
                    DefaultValue = "LoopCounterValue",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.ParameterName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.ParameterName)),
                    Comment = "If values from parameter",
                    IsRequired = false
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.Separator)),
                    DefaultValue = ",",
                    Comment = "If values don't from parameter",
                    IsRequired = true
                },
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Checkbox,
                    Name =ParametersLoopPlugin.Reverse.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersLoopPlugin.Reverse.Name()),
                    Comment = "Reverse values collections",
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }
        #endregion
        #endregion

        #region Formats Conditions

        /// <summary>
        /// Empty, because no synchronous conditions exist to describe.
        /// </summary>
        protected virtual void InitialFormatsConditions()
        {
        }

        #endregion

        #region Formats Conditions Async

        /// <summary>
        /// Adds one format for each condition registered in InitialConditionsAsync, under the same
        /// keys.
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

        #region LoopIsBroken

        /// <summary>
        /// Every condition format asks only for the loop name. Unlike the start actions, no default
        /// is offered, so the entered name must match a loop that has already been started.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatLoopIsBroken()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }
        #endregion
        #region LoopIsCompleted

        public virtual List<CodeActionParameterDefinition> FormatLoopIsCompleted()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }
        #endregion

        #region LoopIsCompletedOrBroken

        public virtual List<CodeActionParameterDefinition> FormatLoopIsCompletedOrBroken()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }
        #endregion
        #region LoopIsDefault

        public virtual List<CodeActionParameterDefinition> FormatLoopIsDefault()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }

        #endregion


        #region LoopIsNotCompletedAndBroken

        public virtual List<CodeActionParameterDefinition> FormatLoopIsNotCompletedAndBroken()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }

        #endregion

        #region LoopIsNotDefault

        public virtual List<CodeActionParameterDefinition> FormatLoopIsNotDefault()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.GetName<ParametersLoopPlugin>(ParametersLoopPlugin.LoopName)),
                    IsRequired = true,
                }
            };
        }
        #endregion
		#endregion

		/// <summary>
		/// Fixed plugin name; the protected setter lets a derived class change it.
		/// </summary>
		public override string Name { get; protected set; } = "LoopPlugin";

        /// <summary>
        /// Runs in this order: handlers, conditions, action formats, condition formats, the exclude
        /// hook, and validation last, after every registration has run. Each step is a virtual call
        /// from the base constructor, so a derived override runs before the derived constructor
        /// body and must not rely on fields that body sets.
        /// </summary>
        public LoopPlugin()
        {
            #region Initializing Actions

            InitialActions();
            #endregion

            #region Initializing Actions Async
            InitialActionsAsync();
            #endregion

            #region Initializing Conditions
            InitialConditions();
            #endregion

            #region Initializing Conditions Async
            InitialConditionsAsync();
            #endregion

            #region Initializing Format Actions

            InitialFormatsActions();
            #endregion

            #region Initializing Format Actions Async

            InitialFormatsActionsAsync();
            #endregion

            #region Initializing Format Conditions

            InitialFormatsConditions();
            #endregion

            #region Initializing Format Conditions Async

            InitialFormatsConditionsAsync();
            #endregion

            #region Initializing Exclude
            InitialExclude();
            #endregion

            #region Validate
            ICustomMixProviderExtension.Validate(this);
            #endregion
        }

        /// <summary>
        /// Empty hook run after all registrations and before validation; a derived class can
        /// override it.
        /// </summary>
        protected virtual void InitialExclude()
        {
        }

        
        /// <summary>
        /// Does no setup here and no teardown in OnPluginRemove, because loops are kept in each
        /// process's parameters rather than in the plugin.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<String> schemes = null)
        {
        }

        public override void OnPluginRemove(WorkflowRuntime runtime)
        {
        }

    }
}
