/*
 * Enumerations for the loops plugin: loop completion states, step direction, counter kind, loop
 * kind, and the names of its actions, conditions and parameters. Every enum starts with NotCorrect
 * as member zero, so a default or unset value falls on it rather than on a meaningful state. The
 * sync action and condition enums hold only that member, while the async ones list the
 * loop-starting, state-setting and loop-checking operations.
 */
using System;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin
{
    public enum CompleteType
    {
        NotCorrect,
        NotCompleted,
        LastIteration,
        Completed
    }

    public enum StepsType
    {
        NotCorrect,
        Increment,
        Decrement
    }

    public enum CounterType
    {
        NotCorrect,
        Int,
        DateTime
    }

    public enum LoopsType
    {
        NotCorrect,
        For,
        Foreach
    }

    public enum ActionsLoopPlugin
    {
        NotCorrect
    }

    public enum ActionsAsyncLoopPlugin
    {
        NotCorrect,

        StartLoopForeach,

        StartLoopForeachFromParameter,

        StartLoopFor,

        SetLoopState
    }

    public enum ConditionsLoopPlugin
    {
        NotCorrect
    }

    public enum ConditionsAsyncLoopPlugin
    {
        NotCorrect,

        LoopIsCompleted,

        LoopIsBroken,

        LoopIsCompletedOrBroken,

        LoopIsDefault,

        LoopIsNotDefault,

        LoopIsNotCompletedAndBroken
    }

    public enum ParametersLoopPlugin
    {
        NotCorrect,

        LoopName,

        LoopStateParameterName,

        LoopCounterValueParameterName,

        Step,

        StepType,

        CounterType,

        Reverse,

        StartValue,

        EndValue,

        IncludeLastValue,

        Values,

        ParameterName,

        Separator,

        LoopsDictionary,

        LoopsTypesDictionary,

        LoopState
    }
}
