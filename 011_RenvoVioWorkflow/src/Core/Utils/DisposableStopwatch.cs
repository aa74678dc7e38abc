/*
 * Times a using block and, on Dispose, reports start time, end time and elapsed milliseconds to
 * the registered callbacks.
 */
using System;
using System.Diagnostics;

namespace RenvoVio.Workflow.Core.Utils
{
    public class DisposableStopwatchArgs
    {
        /// <summary>
        /// Set when the owning DisposableStopwatch is built, because its args object is created by
        /// a field initializer.
        /// </summary>
        public DateTime StartTime { get; } = DateTime.Now;
        public long During { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class DisposableStopwatch : IDisposable
    {
        private Action<DisposableStopwatchArgs>? _action;
        private readonly Stopwatch _sw;
        private readonly DisposableStopwatchArgs _args = new DisposableStopwatchArgs();
        
        public DisposableStopwatch(Action<DisposableStopwatchArgs>? action = null)
        {
            _action = action;
            _sw = Stopwatch.StartNew();
        }

        public void AddAction(Action<DisposableStopwatchArgs> action)
        {
            // Adds to the existing callbacks, while SetAction replaces them.
            _action += action;
        }
        
        public void SetAction(Action<DisposableStopwatchArgs> action)
        {
            _action = action;
        }
        
        public void Dispose()
        {
            _sw.Stop();
            _args.EndTime = DateTime.Now;
            // Elapsed time comes from the Stopwatch, not from EndTime minus StartTime.
            _args.During = _sw.ElapsedMilliseconds;

            _action?.Invoke(_args);
        }
    }
}
