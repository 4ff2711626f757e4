// Stand-in for part of the Aga.Controls tree-grid library: the event arguments of the tree
// view and its node controls.
using System;
using System.Drawing;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
    public class TreeViewAdvEventArgs : EventArgs
    {
        public TreeViewAdvEventArgs(TreeNodeAdv node)
        {
            Node = node;
        }

        public TreeNodeAdv Node { get; }
    }

    public class TreeNodeAdvMouseEventArgs : EventArgs
    {
        public TreeNodeAdvMouseEventArgs(NodeControl control)
        {
            Control = control;
        }

        /// <summary>The node control under the mouse, or null.</summary>
        public NodeControl Control { get; }
    }

    public class TreePathEventArgs : EventArgs
    {
        public TreePathEventArgs(TreePath path)
        {
            Path = path;
        }

        public TreePath Path { get; }
    }

    public class LabelEventArgs : EventArgs
    {
        public LabelEventArgs(object subject, string oldLabel, string newLabel)
        {
            Subject = subject;
            OldLabel = oldLabel;
            NewLabel = newLabel;
        }

        /// <summary>The node object (the tree node's Tag) whose label was edited.</summary>
        public object Subject { get; }

        public string OldLabel { get; }

        public string NewLabel { get; }
    }
}

namespace Aga.Controls.Tree.NodeControls
{
    public class NodeControlValueEventArgs : EventArgs
    {
        public NodeControlValueEventArgs(TreeNodeAdv node, bool value)
        {
            Node = node;
            Value = value;
        }

        public TreeNodeAdv Node { get; }

        public bool Value { get; set; }
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(TreeNodeAdv node, Color textColor)
        {
            Node = node;
            TextColor = textColor;
        }

        public TreeNodeAdv Node { get; }

        public Color TextColor { get; set; }

        /// <summary>Fills the control's cell before the text when set.</summary>
        public Brush BackgroundBrush { get; set; }
    }

    public class EditEventArgs : EventArgs
    {
        public EditEventArgs(TreeNodeAdv node, Control control)
        {
            Node = node;
            Control = control;
        }

        public TreeNodeAdv Node { get; }

        /// <summary>The editor shown over the cell (a TextBox or a ComboBox).</summary>
        public Control Control { get; }
    }
}
