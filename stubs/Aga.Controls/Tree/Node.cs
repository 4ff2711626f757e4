// Stand-in for part of the Aga.Controls tree-grid library: the model of the tree (nodes, the
// model that holds them, and paths from the top to a node).
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Aga.Controls.Tree
{
    public class Node
    {
        public Node()
        {
            Nodes = new NodeCollection(this);
        }

        public virtual string Text { get; set; }

        public object Tag { get; set; }

        public Collection<Node> Nodes { get; }

        public Node Parent { get; internal set; }

        public CheckState CheckState { get; set; }

        /// <summary>Keeps each child's Parent pointing at the node that holds it.</summary>
        private class NodeCollection : Collection<Node>
        {
            private readonly Node _owner;

            public NodeCollection(Node owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, Node item)
            {
                item.Parent = _owner;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, Node item)
            {
                this[index].Parent = null;
                item.Parent = _owner;
                base.SetItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (Node node in this)
                {
                    node.Parent = null;
                }
                base.ClearItems();
            }
        }
    }

    public class TreeModel
    {
        public Node Root { get; } = new Node();

        public Collection<Node> Nodes => Root.Nodes;

        /// <summary>The nodes from the top level down to NODE; the root is not part of it.</summary>
        public TreePath GetPath(Node node)
        {
            var path = new System.Collections.Generic.List<object>();
            for (; node != null && node != Root; node = node.Parent)
            {
                path.Insert(0, node);
            }
            return new TreePath(path.ToArray());
        }
    }

    public class TreePath
    {
        public TreePath(object[] path)
        {
            FullPath = path;
        }

        internal object[] FullPath { get; }

        public object FirstNode => FullPath.Length > 0 ? FullPath[0] : null;

        public object LastNode => FullPath.Length > 0 ? FullPath[FullPath.Length - 1] : null;
    }

    public class TreeColumn
    {
        public TreeColumn(string header, int width)
        {
            Header = header;
            Width = width;
        }

        public string Header { get; set; }

        public int Width { get; set; }
    }
}
