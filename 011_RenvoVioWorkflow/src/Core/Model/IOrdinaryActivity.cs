/*
 * Declares the data of an ordinary activity: names and the scheme it came from, a record of
 * inlining, state, and initial, final and set-state flags. It also holds auto scheme update, three
 * persistence switches, implementation and pre-execution action lists, and annotations.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model
{
    public interface IOrdinaryActivity
    {
        string OriginalName { get; set; }
        string OriginalSchemeCode { get; set; }
        string LastTimeInlineName { get; set; }
        bool WasInlined { get; set; }
        string? Name { get; set; }
        string? State { get; set; }
        bool IsInitial { get; set; }
        bool IsFinal { get; set; }
        bool IsForSetState { get; set; }

        bool IsAutoSchemeUpdate { get; set; }

        /// <summary>
        /// The Disable flags are true to turn persistence off, so false, the default, keeps it on.
        /// </summary>
        bool DisablePersistState { get; set; }

        bool DisablePersistTransitionHistory { get; set; }

        bool DisablePersistParameters { get; set; }

        List<ActionDefinitionReference> Implementation { get; set; }
        List<ActionDefinitionReference> PreExecutionImplementation { get; set; }

        List<Annotation> Annotations { get; set; }
        bool IsState { get; }
        bool HaveImplementation { get; }
        bool HavePreExecutionImplementation { get; }
    }
}
