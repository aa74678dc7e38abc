/*
 * Result of converting one process: the built definition, the issues collected during import and
 * an optional hint.
 */
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public record ConvertedProcess(ProcessDefinition ProcessDefinition, ImmutableList<string> Issues, ConvertedProcessHint? Hint = null)
{
    public bool HasIssues => Issues.Count > 0;
    /// <summary>
    /// True only when a hint is present and its type is DontSave; a null hint or a Skip hint gives
    /// false.
    /// </summary>
    public bool DontSave => Hint?.HintType == ConvertedProcessHintType.DontSave;
}
public record ConvertedProcessHint(ConvertedProcessHintType HintType, string Message);

public enum ConvertedProcessHintType
{
    Skip,
    DontSave
}
