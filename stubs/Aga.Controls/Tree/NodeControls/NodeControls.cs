// Stand-in for part of the Aga.Controls tree-grid library: the node controls that draw one
// bound property of each node in a column of the tree view, and edit it (a text box, a check
// box and a drop-down list).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Aga.Controls.Tree.NodeControls
{
    public abstract class NodeControl
    {
        public TreeViewAdv Parent { get; internal set; }

        public TreeColumn ParentColumn { get; set; }

        /// <summary>The name of the node object's property that this control shows.</summary>
        public string DataPropertyName { get; set; }

        public event EventHandler<NodeControlValueEventArgs> IsVisibleValueNeeded;

        internal object GetValue(TreeNodeAdv node)
        {
            return PropertyAccessor.Get(node.Tag, DataPropertyName);
        }

        public void SetValue(TreeNodeAdv node, object value)
        {
            PropertyAccessor.Set(node.Tag, DataPropertyName, value);
        }

        internal bool IsVisible(TreeNodeAdv node)
        {
            var args = new NodeControlValueEventArgs(node, true);
            IsVisibleValueNeeded?.Invoke(this, args);
            return args.Value;
        }

        /// <summary>The width the control takes in its column; 0 takes the rest of the column.</summary>
        internal virtual int Width => 0;

        internal abstract void Draw(TreeNodeAdv node, Graphics graphics, Rectangle bounds);

        /// <summary>A left click on the control's cell.</summary>
        internal virtual void MouseDown(TreeNodeAdv node)
        {
        }
    }

    public abstract class EditableControl : NodeControl
    {
        public bool EditEnabled { get; set; }

        public event EventHandler<NodeControlValueEventArgs> IsEditEnabledValueNeeded;

        /// <summary>Raised when the editor has been created, before it is shown.</summary>
        public event EventHandler<EditEventArgs> EditorShowing;

        /// <summary>Raised after an edited value has been stored in the node.</summary>
        public event EventHandler ChangesApplied;

        internal bool IsEditEnabled(TreeNodeAdv node)
        {
            var args = new NodeControlValueEventArgs(node, EditEnabled);
            IsEditEnabledValueNeeded?.Invoke(this, args);
            return args.Value;
        }

        /// <summary>Opens the editor on the tree's current node, when shown and editable there.</summary>
        public void BeginEdit()
        {
            TreeNodeAdv node = Parent?.CurrentNode;
            if (node != null && IsVisible(node) && IsEditEnabled(node))
            {
                Parent.StartEdit(this, node);
            }
        }

        internal virtual Control CreateEditor(TreeNodeAdv node)
        {
            return null;
        }

        internal void ShowEditor(TreeNodeAdv node, Control editor)
        {
            EditorShowing?.Invoke(this, new EditEventArgs(node, editor));
        }

        internal virtual void ApplyEditor(TreeNodeAdv node, Control editor)
        {
            SetValue(node, editor.Text);
            ChangesApplied?.Invoke(this, EventArgs.Empty);
        }

        protected void DrawCellText(TreeNodeAdv node, Graphics graphics, Rectangle bounds, EventHandler<DrawEventArgs> handler)
        {
            var args = new DrawEventArgs(node, Parent.ForeColor);
            handler?.Invoke(this, args);
            if (args.BackgroundBrush != null)
            {
                graphics.FillRectangle(args.BackgroundBrush, bounds);
            }
            TextRenderer.DrawText(graphics, GetValue(node)?.ToString() ?? "", Parent.Font, bounds, args.TextColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    public class NodeTextBox : EditableControl
    {
        public event EventHandler<DrawEventArgs> DrawText;

        /// <summary>Raised after an edited text has been stored in the node.</summary>
        public event EventHandler<LabelEventArgs> LabelChanged;

        internal override void Draw(TreeNodeAdv node, Graphics graphics, Rectangle bounds)
        {
            DrawCellText(node, graphics, bounds, DrawText);
        }

        internal override Control CreateEditor(TreeNodeAdv node)
        {
            return new TextBox { Text = GetValue(node)?.ToString() ?? "" };
        }

        internal override void ApplyEditor(TreeNodeAdv node, Control editor)
        {
            string oldLabel = GetValue(node)?.ToString();
            base.ApplyEditor(node, editor);
            LabelChanged?.Invoke(this, new LabelEventArgs(node.Tag, oldLabel, editor.Text));
        }
    }

    public class NodeComboBox : EditableControl
    {
        public event EventHandler<DrawEventArgs> DrawText;

        internal override void Draw(TreeNodeAdv node, Graphics graphics, Rectangle bounds)
        {
            DrawCellText(node, graphics, bounds, DrawText);
        }

        internal override Control CreateEditor(TreeNodeAdv node)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        }
    }

    public class NodeCheckBox : EditableControl
    {
        public event EventHandler<TreePathEventArgs> CheckStateChanged;

        internal override int Width => 18;

        internal override void Draw(TreeNodeAdv node, Graphics graphics, Rectangle bounds)
        {
            var state = GetValue(node) is CheckState value && value == CheckState.Checked ? ButtonState.Checked : ButtonState.Normal;
            if (!IsEditEnabled(node))
            {
                state |= ButtonState.Inactive;
            }
            ControlPaint.DrawCheckBox(graphics, new Rectangle(bounds.X + 2, bounds.Y + (bounds.Height - 13) / 2, 13, 13), state);
        }

        /// <summary>A click flips the check state and reports the node's path.</summary>
        internal override void MouseDown(TreeNodeAdv node)
        {
            if (!IsEditEnabled(node)) return;
            bool isChecked = GetValue(node) is CheckState value && value == CheckState.Checked;
            SetValue(node, isChecked ? CheckState.Unchecked : CheckState.Checked);
            CheckStateChanged?.Invoke(this, new TreePathEventArgs(Parent.GetPath(node)));
            Parent.Invalidate();
        }
    }
}
