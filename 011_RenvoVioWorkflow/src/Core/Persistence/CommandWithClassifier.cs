/*
 * Data pair of a command name and its transition classifier value.
 */
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Persistence;

public class CommandWithClassifier
{
    public string Name { get; set; }
    
    public TransitionClassifier Classifier { get; set; }
}
