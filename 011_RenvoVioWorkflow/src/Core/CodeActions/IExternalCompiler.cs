/*
 * Declares a compiler that turns code items and reference locations into a nullable
 * CodeActionsInvoker and reports errors through an out dictionary.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public interface IExternalCompiler
    {
        CodeActionsInvoker? Compile(List<CodeForCompillation> codeItems, List<string> referenceLocations, bool isDebug, bool ignoreNotCompilled, out Dictionary<string, string> compileErrors);
    }
}
