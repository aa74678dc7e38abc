using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Status of a process instance. Id is the byte kept in the status table; two statuses are
    /// equal when their ids are equal, so a status read back from storage equals the static one.
    /// </summary>
    public sealed class ProcessStatus : IEquatable<ProcessStatus>
    {
        /// <summary>
        /// The process was created, and its initial activity has not run yet.
        /// </summary>
        public static readonly ProcessStatus Initialized = new ProcessStatus(0, "Initialized");

        /// <summary>
        /// The process is executing; the status row locks it for one runtime.
        /// </summary>
        public static readonly ProcessStatus Running = new ProcessStatus(1, "Running");

        /// <summary>
        /// The process waits in an activity for a command, a timer or a subprocess.
        /// </summary>
        public static readonly ProcessStatus Idled = new ProcessStatus(2, "Idled");

        /// <summary>
        /// The process reached a final activity.
        /// </summary>
        public static readonly ProcessStatus Finalized = new ProcessStatus(3, "Finalized");

        /// <summary>
        /// The process failed and has no command or timer left to leave its activity.
        /// </summary>
        public static readonly ProcessStatus Terminated = new ProcessStatus(4, "Terminated");

        /// <summary>
        /// The process failed, and a command or a timer can still move it on.
        /// </summary>
        public static readonly ProcessStatus Error = new ProcessStatus(5, "Error");

        /// <summary>
        /// The status was not read from storage. It is never stored, so it is not in All.
        /// </summary>
        public static readonly ProcessStatus Unknown = new ProcessStatus(byte.MaxValue, "Unknown");

        /// <summary>
        /// Every status a process can be stored with, in the order of their ids.
        /// </summary>
        public static IReadOnlyList<ProcessStatus> All { get; } = new List<ProcessStatus>
        {
            Initialized,
            Running,
            Idled,
            Finalized,
            Terminated,
            Error
        }.AsReadOnly();

        /// <summary>
        /// A status with a custom id may have a null name; it is then shown by its id.
        /// </summary>
        public ProcessStatus(byte id, string name)
        {
            Id = id;
            Name = name;
        }

        public byte Id { get; }

        public string Name { get; }

        public bool Equals(ProcessStatus other)
        {
            return other is not null && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProcessStatus);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Name ?? Id.ToString();
        }

        public static bool operator ==(ProcessStatus left, ProcessStatus right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ProcessStatus left, ProcessStatus right)
        {
            return !(left == right);
        }
    }
}
