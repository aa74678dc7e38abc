/*
 * Builds a three-level tree of process-instance nodes and checks lookups by id, child-id listings,
 * depth-first and breadth-first walks, and child-name checks. It also moves a node between
 * parents, refuses additions that would form a cycle, and detaches a subtree.
 */
using RenvoVio.Workflow.Core.Subprocess;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class ProcessInstancesTreeTests
{
    /// <summary>
    /// The root gets null as its third argument and every other node gets "Fork" followed by its
    /// name.
    /// </summary>
    private static ProcessInstancesTree Node(string name) => new(Guid.NewGuid(), name, name == "Root" ? null : "Fork" + name);

    // Root -> B, A (added in that order); B -> B1; A -> A2, A1.
    private static (ProcessInstancesTree Root, ProcessInstancesTree A, ProcessInstancesTree B, ProcessInstancesTree A1, ProcessInstancesTree A2, ProcessInstancesTree B1) ThreeLevels()
    {
        var (root, a, b, a1, a2, b1) = (Node("Root"), Node("A"), Node("B"), Node("A1"), Node("A2"), Node("B1"));
        root.AddChild(b);
        root.AddChild(a);
        b.AddChild(b1);
        a.AddChild(a2);
        a.AddChild(a1);
        return (root, a, b, a1, a2, b1);
    }

    [Fact]
    public void ThreeLevelTreeIsSearchedAndWalkedInOrder()
    {
        var (root, a, b, a1, a2, b1) = ThreeLevels();

        Assert.Same(a1, root.GetNodeById(a1.Id));
        Assert.Same(root, a1.Root);
        // Without searchWholeTree the search covers only the node's own subtree, so B cannot find
        // a node under A.
        Assert.Null(b.GetNodeById(a1.Id));
        // With searchWholeTree the search covers the whole tree, so B finds A1 even though A1 is
        // outside B's subtree.
        Assert.Same(a1, b.GetNodeById(a1.Id, searchWholeTree: true));
        Assert.Null(root.GetNodeById(Guid.NewGuid(), searchWholeTree: true));

        // Child ids come depth-first in insertion order and leave out the node itself, so B and
        // its child come before A.
        Assert.Equal(new[] { b.Id, b1.Id, a.Id, a2.Id, a1.Id }, root.GetAllChildrenIds());
        Assert.Equal(new[] { a2.Id, a1.Id }, a.GetAllChildrenIds());
        Assert.Empty(a1.GetAllChildrenIds());
        Assert.Equal(new[] { "Root", "B", "B1", "A", "A2", "A1" }, root.DepthFirstTraversal().Select(n => n.Name));
        // The key puts A before B and A1 before A2, although they were added the other way round;
        // the flag decides whether the start node is listed.
        Assert.Equal(new[] { "Root", "A", "B", "A1", "A2", "B1" }, root.BreadthFirstTraversal(true, n => n.Name).Select(n => n.Name));
        Assert.Equal(new[] { "A", "B", "A1", "A2", "B1" }, root.BreadthFirstTraversal(false, n => n.Name).Select(n => n.Name));

        Assert.True(root.HaveChildWithName("A"));
        // Only direct children are matched, and the match is case-sensitive, so "a" and the
        // grandchild "A1" are both false.
        Assert.False(root.HaveChildWithName("a"));
        Assert.False(root.HaveChildWithName("A1"));
    }

    [Fact]
    public void MovingANodeDetachesItAndCyclesAreRefused()
    {
        var (root, a, b, a1, _, _) = ThreeLevels();

        // Adding a node that already has a parent moves it: root keeps only B, and A's own subtree
        // moves with it.
        b.AddChild(a);

        Assert.Same(b, a.Parent);
        Assert.Equal(new[] { b }, root.Children);
        Assert.Equal(new[] { "Root", "B", "B1", "A", "A2", "A1" }, root.DepthFirstTraversal().Select(n => n.Name));

        // Adding an ancestor, or the node itself, throws ArgumentException and leaves the parents
        // as they were.
        Assert.Throws<ArgumentException>(() => a1.AddChild(root));
        Assert.Throws<ArgumentException>(() => a.AddChild(a));
        Assert.Same(b, a.Parent);
        Assert.True(root.IsRoot);

        // Removing A makes it the root of its own subtree, which the old root can no longer find.
        b.RemoveChild(a);
        Assert.True(a.IsRoot);
        Assert.Same(a, a1.Root);
        Assert.Null(root.GetNodeById(a1.Id));
    }
}
