/*
 * Converts a core process-instance tree into this API record tree by recursion. Each node copies
 * the id, name and starting transition, and IsRoot is set when the core node has no parent.
 */
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Api.Models;

internal record ProcessInstancesTree
{
    public ProcessInstancesTree(Guid id, string name, string startingTransitionName, bool isRoot)
    {
        Id = id;
        Name = name;
        StartingTransitionName = startingTransitionName;
        IsRoot = isRoot;
    }
    public Guid Id { get; init; }
    public string Name { get; init; }
    public string StartingTransitionName { get; init; }
    public bool IsRoot { get; init; }
    /// <summary>
    /// Starts empty, so a node built by the constructor alone is a leaf until children are added.
    /// </summary>
    public List<ProcessInstancesTree> Children { get; init; } = new ();

    public static ProcessInstancesTree MapFromCoreModel(Core.Subprocess.ProcessInstancesTree tree)
    {
        var processInstancesTree = new ProcessInstancesTree(tree.Id, tree.Name, tree.StartingTransitionName, tree.Parent is null);
        foreach (var childTree in tree.Children)
        {
            // One recursive call per child copies the whole subtree depth-first, using one stack
            // frame per level of depth.
            processInstancesTree.Children.Add(MapFromCoreModel(childTree));
        }

        return processInstancesTree;
    }
}
