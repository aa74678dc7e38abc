/*
 * Carries the old and new value of a thread count for an event raised when that count changes;
 * both values are fixed at construction.
 */
using System;

namespace RenvoVio.Workflow.Core.License
{
    internal class TheadsCountChangedEventArgs : EventArgs
    {
        internal TheadsCountChangedEventArgs(int oldValue, int newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        internal int OldValue { get; }

        internal int NewValue { get; }
    }
}
