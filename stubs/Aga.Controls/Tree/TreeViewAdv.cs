// Stand-in for part of the Aga.Controls tree-grid library: the tree view that shows a TreeModel
// as rows under column headers, each column drawn by its node controls, with expanding and
// collapsing, selection, check boxes and in-place editors.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
    public class TreeNodeAdv
    {
        private readonly TreeViewAdv _tree;

        internal TreeNodeAdv(TreeViewAdv tree, Node node, TreeNodeAdv parent)
        {
            _tree = tree;
            Tag = node;
            Parent = parent;
            Level = parent == null ? 0 : parent.Level + 1;
        }

        /// <summary>The model's node that this row shows.</summary>
        public object Tag { get; }

        internal TreeNodeAdv Parent { get; }

        internal int Level { get; }

        internal bool IsExpanded { get; private set; }

        internal bool HasChildren => ((Node)Tag).Nodes.Count > 0;

        /// <summary>
        /// Expanding raises only the tree's Expanded event in this stub; the library raises
        /// Expanding before it as well.
        /// </summary>
        internal void Expand()
        {
            if (IsExpanded) return;
            IsExpanded = true;
            _tree.OnExpanded(this);
        }

        /// <summary>
        /// Unlike the library, where collapsing a node raises the tree's Collapsing and Collapsed
        /// events, this stub only clears the flag and redraws, so no event reports a collapse.
        /// </summary>
        public void Collapse()
        {
            if (!IsExpanded) return;
            IsExpanded = false;
            _tree.Invalidate();
        }
    }

    public class TreeViewAdv : Control
    {
        private const int HeaderHeight = 20;
        private const int Indent = 16;
        private const int RowHeight = 20;

        private readonly Dictionary<Node, TreeNodeAdv> _nodes = new Dictionary<Node, TreeNodeAdv>();
        /// <summary>
        /// This stub has only a vertical scroll bar, so columns wider than the control are cut off;
        /// the library also has a horizontal scroll bar for scrolling sideways.
        /// </summary>
        private readonly VScrollBar _scrollBar = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        private TreeModel _model;
        private TreeNodeAdv _selectedNode;
        private int _updateCount;
        private Control _editor;
        private EditableControl _editingControl;
        private TreeNodeAdv _editingNode;

        public TreeViewAdv()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = SystemColors.Window;
            NodeControls = new NodeControlCollection(this);
            _scrollBar.ValueChanged += (s, e) => { EndEdit(true); Invalidate(); };
            Controls.Add(_scrollBar);
        }

        public Collection<TreeColumn> Columns { get; } = new Collection<TreeColumn>();

        public Collection<NodeControl> NodeControls { get; }

        public TreeModel Model
        {
            get { return _model; }
            set
            {
                _model = value;
                _nodes.Clear();
                _selectedNode = null;
                Invalidate();
            }
        }

        /// <summary>
        /// Only a single row can be selected in this stub; the library also offers selecting
        /// several rows through its selection mode.
        /// </summary>
        public TreeNodeAdv SelectedNode
        {
            get { return _selectedNode; }
            set
            {
                if (_selectedNode == value) return;
                _selectedNode = value;
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The node that editing and keyboard commands act on: the selected one.</summary>
        public TreeNodeAdv CurrentNode => _selectedNode;

        public event EventHandler SelectionChanged;

        public event EventHandler<TreeViewAdvEventArgs> Expanded;

        public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseDoubleClick;

        public void BeginUpdate()
        {
            _updateCount++;
        }

        /// <summary>Drops the rows of nodes no longer in the model, then draws the tree again.</summary>
        public void EndUpdate()
        {
            if (_updateCount > 0 && --_updateCount > 0) return;
            foreach (Node node in _nodes.Keys.Where(n => !IsInModel(n)).ToList())
            {
                _nodes.Remove(node);
            }
            if (_selectedNode != null && !IsInModel((Node)_selectedNode.Tag))
            {
                SelectedNode = null;
            }
            Invalidate();
        }

        /// <summary>The row of the path's last node, or null when it is not in the model.</summary>
        public TreeNodeAdv FindNode(TreePath path)
        {
            var node = path.LastNode as Node;
            return node != null && IsInModel(node) ? GetNode(node) : null;
        }

        internal TreePath GetPath(TreeNodeAdv node)
        {
            var path = new List<object>();
            for (; node != null; node = node.Parent)
            {
                path.Insert(0, node.Tag);
            }
            return new TreePath(path.ToArray());
        }

        internal void OnExpanded(TreeNodeAdv node)
        {
            Invalidate();
            Expanded?.Invoke(this, new TreeViewAdvEventArgs(node));
        }

        private bool IsInModel(Node node)
        {
            while (node != null && _model != null && node != _model.Root)
            {
                node = node.Parent;
            }
            return node != null;
        }

        private TreeNodeAdv GetNode(Node node)
        {
            TreeNodeAdv row;
            if (!_nodes.TryGetValue(node, out row))
            {
                TreeNodeAdv parent = node.Parent == _model.Root ? null : GetNode(node.Parent);
                row = new TreeNodeAdv(this, node, parent);
                _nodes[node] = row;
            }
            return row;
        }

        /// <summary>The rows shown: top-level nodes and the children of expanded rows, in order.</summary>
        private List<TreeNodeAdv> GetRows()
        {
            var rows = new List<TreeNodeAdv>();
            if (_model != null)
            {
                AddRows(_model.Root, rows);
            }
            return rows;
        }

        private void AddRows(Node parent, List<TreeNodeAdv> rows)
        {
            foreach (Node node in parent.Nodes)
            {
                TreeNodeAdv row = GetNode(node);
                rows.Add(row);
                if (row.IsExpanded)
                {
                    AddRows(node, rows);
                }
            }
        }

        private int VisibleRowCount => Math.Max(1, (ClientSize.Height - HeaderHeight) / RowHeight);

        private int RowTop(int index) => HeaderHeight + (index - _scrollBar.Value) * RowHeight;

        private int ColumnLeft(TreeColumn column) => Columns.TakeWhile(c => c != column).Sum(c => c.Width);

        private int ColumnWidth(TreeColumn column)
        {
            int width = ClientSize.Width - (_scrollBar.Visible ? _scrollBar.Width : 0);
            // The last column takes the rest of the width.
            return column == Columns.Last() ? Math.Max(column.Width, width - ColumnLeft(column)) : column.Width;
        }

        /// <summary>The cells of the controls shown for NODE in a row starting at TOP.</summary>
        private IEnumerable<KeyValuePair<NodeControl, Rectangle>> GetCells(TreeNodeAdv node, int top)
        {
            foreach (TreeColumn column in Columns)
            {
                int left = ColumnLeft(column);
                int right = left + ColumnWidth(column);
                if (column == Columns.First())
                {
                    left += (node.Level + 1) * Indent;
                }
                foreach (NodeControl control in NodeControls.Where(c => c.ParentColumn == column))
                {
                    if (!control.IsVisible(node)) continue;
                    int width = control.Width > 0 ? control.Width : Math.Max(0, right - left);
                    yield return new KeyValuePair<NodeControl, Rectangle>(control, new Rectangle(left, top, width, RowHeight));
                    left += width;
                }
            }
        }

        private void UpdateScrollBar(int rowCount)
        {
            bool visible = rowCount > VisibleRowCount;
            int maximum = Math.Max(0, rowCount - 1);
            if (_scrollBar.Maximum != maximum) _scrollBar.Maximum = maximum;
            if (_scrollBar.LargeChange != VisibleRowCount) _scrollBar.LargeChange = VisibleRowCount;
            if (_scrollBar.Visible != visible) _scrollBar.Visible = visible;
            int value = visible ? Math.Min(_scrollBar.Value, rowCount - VisibleRowCount) : 0;
            if (_scrollBar.Value != value) _scrollBar.Value = value;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (_updateCount > 0) return;
            List<TreeNodeAdv> rows = GetRows();
            UpdateScrollBar(rows.Count);

            foreach (TreeColumn column in Columns)
            {
                var bounds = new Rectangle(ColumnLeft(column), 0, ColumnWidth(column), HeaderHeight);
                g.FillRectangle(SystemBrushes.Control, bounds);
                g.DrawRectangle(SystemPens.ControlDark, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                TextRenderer.DrawText(g, column.Header, Font, Rectangle.Inflate(bounds, -3, 0), SystemColors.ControlText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            for (int index = _scrollBar.Value; index < rows.Count && RowTop(index) < ClientSize.Height; index++)
            {
                TreeNodeAdv node = rows[index];
                int top = RowTop(index);
                if (node == _selectedNode)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(204, 232, 255)))
                    {
                        g.FillRectangle(brush, 0, top, ClientSize.Width, RowHeight);
                    }
                }
                if (node.HasChildren)
                {
                    var box = new Rectangle(node.Level * Indent + 4, top + (RowHeight - 9) / 2, 8, 8);
                    g.DrawRectangle(SystemPens.ControlDarkDark, box);
                    g.DrawLine(SystemPens.ControlText, box.Left + 2, box.Top + 4, box.Right - 2, box.Top + 4);
                    if (!node.IsExpanded)
                    {
                        g.DrawLine(SystemPens.ControlText, box.Left + 4, box.Top + 2, box.Left + 4, box.Bottom - 2);
                    }
                }
                foreach (var cell in GetCells(node, top))
                {
                    cell.Key.Draw(node, g, cell.Value);
                }
                g.DrawLine(SystemPens.ControlLight, 0, top + RowHeight - 1, ClientSize.Width, top + RowHeight - 1);
            }
            foreach (TreeColumn column in Columns.Skip(1))
            {
                g.DrawLine(SystemPens.ControlLight, ColumnLeft(column), HeaderHeight, ColumnLeft(column), ClientSize.Height);
            }
        }

        private TreeNodeAdv RowAt(int y, List<TreeNodeAdv> rows)
        {
            if (y < HeaderHeight) return null;
            int index = (y - HeaderHeight) / RowHeight + _scrollBar.Value;
            return index < rows.Count ? rows[index] : null;
        }

        private NodeControl ControlAt(TreeNodeAdv node, int top, int x)
        {
            return GetCells(node, top).FirstOrDefault(c => c.Value.Left <= x && x < c.Value.Right).Key;
        }

        private void Toggle(TreeNodeAdv node)
        {
            if (node.IsExpanded) node.Collapse();
            else if (node.HasChildren) node.Expand();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            EndEdit(true);
            Focus();
            List<TreeNodeAdv> rows = GetRows();
            TreeNodeAdv node = RowAt(e.Y, rows);
            if (node == null || e.Button != MouseButtons.Left) return;
            if (e.X < (node.Level + 1) * Indent)
            {
                Toggle(node);
                return;
            }
            SelectedNode = node;
            ControlAt(node, RowTop(rows.IndexOf(node)), e.X)?.MouseDown(node);
        }

        /// <summary>A double click opens the editor under the mouse and expands or collapses the row.</summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            List<TreeNodeAdv> rows = GetRows();
            TreeNodeAdv node = RowAt(e.Y, rows);
            if (node == null || e.Button != MouseButtons.Left || e.X < (node.Level + 1) * Indent) return;
            NodeControl control = ControlAt(node, RowTop(rows.IndexOf(node)), e.X);
            NodeMouseDoubleClick?.Invoke(this, new TreeNodeAdvMouseEventArgs(control));
            if (control is EditableControl editable && !(control is NodeCheckBox))
            {
                editable.BeginEdit();
            }
            Toggle(node);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!_scrollBar.Visible) return;
            int value = _scrollBar.Value - Math.Sign(e.Delta) * 3;
            _scrollBar.Value = Math.Max(0, Math.Min(value, _scrollBar.Maximum - _scrollBar.LargeChange + 1));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Only the four arrow keys act in this stub, to move the selection or to expand and
        /// collapse it; the library also handles keys such as Page Up, Page Down, Home and End.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            List<TreeNodeAdv> rows = GetRows();
            int index = rows.IndexOf(_selectedNode);
            switch (e.KeyCode)
            {
                case Keys.Up:
                    if (index > 0) SelectedNode = rows[index - 1];
                    break;
                case Keys.Down:
                    if (index < rows.Count - 1) SelectedNode = rows[index + 1];
                    break;
                case Keys.Right:
                    _selectedNode?.Expand();
                    return;
                case Keys.Left:
                    _selectedNode?.Collapse();
                    return;
                default:
                    return;
            }
            index = rows.IndexOf(_selectedNode);
            if (index < _scrollBar.Value) _scrollBar.Value = index;
            else if (index >= _scrollBar.Value + VisibleRowCount) _scrollBar.Value = index - VisibleRowCount + 1;
        }

        /// <summary>Puts CONTROL's editor over its cell in NODE's row.</summary>
        internal void StartEdit(EditableControl control, TreeNodeAdv node)
        {
            EndEdit(true);
            List<TreeNodeAdv> rows = GetRows();
            int index = rows.IndexOf(node);
            if (index < 0) return;
            var cell = GetCells(node, RowTop(index)).FirstOrDefault(c => c.Key == control);
            Control editor = control.CreateEditor(node);
            if (cell.Key == null || editor == null) return;
            editor.Bounds = cell.Value;
            editor.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    EndEdit(e.KeyCode == Keys.Enter);
                }
            };
            editor.LostFocus += (s, e) => BeginInvoke(new Action(() => { if (_editor == s && !_editor.ContainsFocus) EndEdit(true); }));
            if (editor is ComboBox combo)
            {
                combo.DropDownClosed += (s, e) => BeginInvoke(new Action(() => { if (_editor == s) EndEdit(true); }));
            }
            _editor = editor;
            _editingControl = control;
            _editingNode = node;
            control.ShowEditor(node, editor);
            Controls.Add(editor);
            editor.Focus();
        }

        /// <summary>Closes the open editor, storing its value in the node when APPLY is set.</summary>
        private void EndEdit(bool apply)
        {
            Control editor = _editor;
            if (editor == null) return;
            _editor = null;
            bool hadFocus = editor.ContainsFocus;
            Controls.Remove(editor);
            if (hadFocus) Focus();
            if (apply)
            {
                _editingControl.ApplyEditor(_editingNode, editor);
            }
            editor.Dispose();
            Invalidate();
        }

        private class NodeControlCollection : Collection<NodeControl>
        {
            private readonly TreeViewAdv _owner;

            public NodeControlCollection(TreeViewAdv owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, NodeControl item)
            {
                item.Parent = _owner;
                base.InsertItem(index, item);
            }
        }
    }
}
