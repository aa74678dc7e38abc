using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Core.Subprocess
{
    /// <summary>
    /// A node of the tree of a root process and its subprocesses. Each node knows its parent, so
    /// any node gives access to the whole tree through Root. Children can be added and removed
    /// while other threads read the tree.
    /// </summary>
    public sealed class ProcessInstancesTree
    {
        private readonly object _childrenLock = new object();
        private readonly List<ProcessInstancesTree> _children = new List<ProcessInstancesTree>();

        /// <param name="id">Id of the process</param>
        /// <param name="name">Name of the subprocess; for the root process, usually its scheme code</param>
        /// <param name="startingTransitionName">Name of the fork transition that started the
        /// subprocess; null for the root process</param>
        public ProcessInstancesTree(Guid id, string name, string startingTransitionName)
        {
            Id = id;
            Name = name;
            StartingTransitionName = startingTransitionName;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string StartingTransitionName { get; }

        /// <summary>
        /// The parent node; null for the root. Not serialized, as it points back up the tree.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ProcessInstancesTree Parent { get; private set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ProcessInstancesTree Root
        {
            get
            {
                var current = this;
                while (current.Parent != null)
                {
                    current = current.Parent;
                }

                return current;
            }
        }

        public bool IsRoot => Parent == null;

        /// <summary>
        /// Snapshot of the direct children in the order they were added.
        /// </summary>
        public IReadOnlyList<ProcessInstancesTree> Children
        {
            get
            {
                lock (_childrenLock)
                {
                    return _children.ToArray();
                }
            }
        }

        /// <summary>
        /// Attaches a node as the last child of this node, detaching it from its former parent.
        /// </summary>
        public void AddChild(ProcessInstancesTree child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            if (ReferenceEquals(child, this) || DepthFirstTraversalOf(child).Any(n => ReferenceEquals(n, this)))
                throw new ArgumentException("A node cannot become a child of itself or of its descendant", nameof(child));

            child.Parent?.RemoveChild(child);

            // The parent is set first, so a reader that finds the child already sees its parent.
            child.Parent = this;
            lock (_childrenLock)
            {
                _children.Add(child);
            }
        }

        /// <summary>
        /// Detaches a direct child; a node that is not a child of this node is ignored.
        /// </summary>
        public void RemoveChild(ProcessInstancesTree child)
        {
            if (child == null)
                return;

            bool removed;
            lock (_childrenLock)
            {
                removed = _children.Remove(child);
            }

            if (removed)
            {
                child.Parent = null;
            }
        }

        /// <summary>
        /// Finds a node by process id among this node and its descendants, or, when
        /// searchWholeTree is true, in the whole tree starting from the root. Returns null when the
        /// id is not found.
        /// </summary>
        public ProcessInstancesTree GetNodeById(Guid id, bool searchWholeTree = false)
        {
            var start = searchWholeTree ? Root : this;
            return DepthFirstTraversalOf(start).FirstOrDefault(n => n.Id == id);
        }

        /// <summary>
        /// Ids of all descendants of this node (children, their children and so on), without the
        /// id of this node. The list is new on every call.
        /// </summary>
        public List<Guid> GetAllChildrenIds()
        {
            return DepthFirstTraversal().Skip(1).Select(n => n.Id).ToList();
        }

        /// <summary>
        /// True when a direct child has the given name; names are compared ordinally.
        /// </summary>
        public bool HaveChildWithName(string name)
        {
            return Children.Any(c => string.Equals(c.Name, name, StringComparison.Ordinal));
        }

        /// <summary>
        /// This node and its descendants, each node before its children and the children in the
        /// order they were added.
        /// </summary>
        public IEnumerable<ProcessInstancesTree> DepthFirstTraversal()
        {
            return DepthFirstTraversalOf(this);
        }

        /// <summary>
        /// The nodes level by level, starting with this node when includeThis is true and with its
        /// children otherwise. The children of each node are visited in the order of childrenOrder.
        /// </summary>
        public IEnumerable<ProcessInstancesTree> BreadthFirstTraversal<TKey>(bool includeThis, Func<ProcessInstancesTree, TKey> childrenOrder)
        {
            if (childrenOrder == null)
                throw new ArgumentNullException(nameof(childrenOrder));

            var queue = new Queue<ProcessInstancesTree>();
            queue.Enqueue(this);

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (includeThis || !ReferenceEquals(node, this))
                {
                    yield return node;
                }

                foreach (var child in node.Children.OrderBy(childrenOrder))
                {
                    queue.Enqueue(child);
                }
            }
        }

        private static IEnumerable<ProcessInstancesTree> DepthFirstTraversalOf(ProcessInstancesTree start)
        {
            var stack = new Stack<ProcessInstancesTree>();
            stack.Push(start);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;

                var children = node.Children;
                // Pushed in reverse so that the first child is visited first.
                for (var i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }
    }
}
