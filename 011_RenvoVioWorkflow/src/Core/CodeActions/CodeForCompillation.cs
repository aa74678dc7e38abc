/*
 * A value pairing a piece of code text with an integer shift and the action definition it belongs
 * to; the constructor sets all three, and the setters are private.
 */
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public struct CodeForCompillation
    {
        public CodeForCompillation(string code, int codeShift, CodeActionDefinition codeActionDefinition)
        {
            Code = code;
            CodeShift = codeShift;
            CodeActionDefinition = codeActionDefinition;
        }

        public string Code { get; private set; }
        public int CodeShift { get; private set; }
        public CodeActionDefinition CodeActionDefinition { get; private set; }
    }
}
