/*
 * Records labels in a shared static stack during a test, then checks them against an expected
 * sequence. Trace pushes a label only when Enable is true and the filter given to Reset does not
 * reject it. Assert pops records newest first while walking the expected list backwards, so it
 * consumes them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace RenvoVio.Workflow.Core.TestTrace;

public static class TestTracer
{
    private static readonly ConcurrentStack<string> _run = new ConcurrentStack<string>();
    public static bool Enable { get; set; } = false;

    private static Func<string, bool> _labelFilter = null;

    /// <summary>
    /// Enumeration runs newest first and each element is prepended, so pushes A, B, C give
    /// "A\nB\nC".
    /// </summary>
    public static string CurrentTrace => _run.Aggregate((next, prev) => prev + "\n" + next);

    public static void Clear()
    {
        _run.Clear();
    }

    public static void Reset(Func<string, bool> labelFilter)
    {
        Clear();
        _labelFilter = labelFilter;
    }

    public static void Trace(string label)
    {
        if(!Enable)
            return;
        // A null filter lets every label through, and a label is dropped only when the filter
        // returns false.
        if (_labelFilter?.Invoke(label) == false)
            return;
        _run.Push(label);
    }

    public static void Assert(string expected, Func<string, bool> filter = null)
    {
        Assert(expected.Replace("\r", "").Split('\n').ToArray(), filter);
    }

    public static void Assert(string[] expected, Func<string, bool> filter = null)
    {
        if (expected == null || expected.Length == 0)
        {
            if (!_run.IsEmpty)
                Throw("Expected trace is empty but records exist");
            return;
        }

        foreach (var label in expected.Reverse())
        {
            if (!_run.TryPop(out var actual))
            {
                Throw("not found record: " + label);
            }

            // A label the filter rejects still pops and discards one record, and any records older
            // than the expected count stay on the stack.
            if (filter == null || filter(label))
            {
                if (label != actual)
                {
                    Throw("expected is " + label + " but actual is " + actual);
                }
            }
        }
    }

    private static void Throw(string msg)
    {
        throw new Exception(msg);
    }
}
