// Stand-in for the tree-list control library: a tree with columns, drawn on a Windows Forms
// control under a header row. Expand boxes, check boxes, single or multiple selection, column
// resizing by dragging a header edge, and sorting by clicking a header.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RicherComponents.ControlsV4.Common;

namespace RicherComponents.ControlsV4.RichTreeListNS
{
    public class RichTreeList : Control, IRTLNodeDesc
    {
        private const int Indent = 16;
        private const int BoxSize = 13;

        private readonly string m_licenseKey;
        private readonly RTLTreeNodeCollection m_nodes;
        private readonly RTLColumnCollection m_columns;
        private readonly VScrollBar m_vScroll = new VScrollBar();
        private readonly HScrollBar m_hScroll = new HScrollBar();
        private readonly List<Keys> m_ignoreKeys = new List<Keys>();
        // The rows on show (expanded levels flattened) and the depth of each.
        private readonly List<RTLTreeNode> m_rows = new List<RTLTreeNode>();
        private readonly List<int> m_depths = new List<int>();
        private readonly List<RTLTreeNode> m_selected = new List<RTLTreeNode>();
        private bool m_rowsDirty = true;
        private bool m_layoutDirty = true;
        private bool m_inLayout;
        // Whether the scroll bars are wanted (their Visible reads false while the list is hidden).
        private bool m_showV;
        private bool m_showH;
        private int m_updateCount;
        private int m_topRow;
        private int m_scrollX;
        private int m_hotRow = -1;
        private RTLTreeNode m_focus;
        private RTLTreeNode m_anchor;
        private int m_sortColumn = -1;
        private GSortDirectionTypes m_sortDirection;
        private int m_resizeColumn = -1;
        private int m_resizeStartX;
        private int m_resizeStartWidth;
        private int m_pressedColumn = -1;
        private int m_nodeHeight;
        private bool m_alternatingColors;
        private Color m_alternateBackground = SystemColors.ControlLight;
        private Color m_hotTrackingColor = SystemColors.HotTrack;
        private Color m_selectedTextColor = SystemColors.HighlightText;
        private Color m_selectionColor = SystemColors.Highlight;
        private Color m_unfocusedSelectionColor = SystemColors.Control;
        private bool m_fullRowSelect;

        /// <summary>The key is kept as given; the stand-in checks nothing.</summary>
        public RichTreeList(string licenseKey)
        {
            m_licenseKey = licenseKey;
            m_nodes = new RTLTreeNodeCollection(this, null);
            m_columns = new RTLColumnCollection(this);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            m_nodeHeight = Font.Height + 3;

            m_vScroll.Dock = DockStyle.Right;
            m_vScroll.Visible = false;
            m_vScroll.ValueChanged += (s, e) => { m_topRow = m_vScroll.Value; Invalidate(); };
            m_hScroll.Dock = DockStyle.Bottom;
            m_hScroll.Visible = false;
            m_hScroll.ValueChanged += (s, e) => { m_scrollX = m_hScroll.Value; Invalidate(); };
            Controls.Add(m_vScroll);
            Controls.Add(m_hScroll);
        }

        #region Properties

        public RTLColumnCollection Columns
        {
            get { return m_columns; }
        }

        /// <summary>The top level of the tree.</summary>
        public RTLTreeNodeCollection Nodes
        {
            get { return m_nodes; }
        }

        /// <summary>Every node of the tree, depth first, expanded or not.</summary>
        public IEnumerable<RTLTreeNode> AllNodes
        {
            get
            {
                List<RTLTreeNode> all = new List<RTLTreeNode>();
                m_nodes.CollectAll(all);
                return all;
            }
        }

        /// <summary>A copy of the selected nodes, in the order they were selected.</summary>
        public IList<RTLTreeNode> SelectedNodes
        {
            get
            {
                EnsureRows();
                return new List<RTLTreeNode>(m_selected);
            }
        }

        /// <summary>The node in the first row on show, or null.</summary>
        public RTLTreeNode TopNode
        {
            get
            {
                EnsureLayout();
                return m_topRow < m_rows.Count ? m_rows[m_topRow] : null;
            }
        }

        public VScrollBar VerticalScrollbar
        {
            get { return m_vScroll; }
        }

        /// <summary>Keys the list leaves to the caller's key handlers (no navigation or toggling).</summary>
        public List<Keys> IgnoreKeyList
        {
            get { return m_ignoreKeys; }
        }

        /// <summary>Index of the column the list was last sorted by; -1 forgets the sort.</summary>
        public int LastSortColumnIndex
        {
            get { return m_sortColumn; }
            set { m_sortColumn = value; Invalidate(); }
        }

        public bool MultiSelect { get; set; }

        /// <summary>Kept for the caller; the rows are always drawn on demand.</summary>
        public bool OptimizeForHighNodeCount { get; set; }

        /// <summary>Kept for the caller; columns keep their order.</summary>
        public bool AllowColumnReorder { get; set; }

        /// <summary>Highlights the whole row of a selected node rather than its first cell.</summary>
        public bool FullRowSelect
        {
            get { return m_fullRowSelect; }
            set { m_fullRowSelect = value; Invalidate(); }
        }

        public bool AlternatingColors
        {
            get { return m_alternatingColors; }
            set { m_alternatingColors = value; Invalidate(); }
        }

        public Color AlternateBackground
        {
            get { return m_alternateBackground; }
            set { m_alternateBackground = value; Invalidate(); }
        }

        /// <summary>Text colour of the first cell of the row under the mouse.</summary>
        public Color HotTrackingColor
        {
            get { return m_hotTrackingColor; }
            set { m_hotTrackingColor = value; Invalidate(); }
        }

        /// <summary>Text colour of selected rows while the list has the focus.</summary>
        public Color SelectedTextColor
        {
            get { return m_selectedTextColor; }
            set { m_selectedTextColor = value; Invalidate(); }
        }

        public Color SelectionColor
        {
            get { return m_selectionColor; }
            set { m_selectionColor = value; Invalidate(); }
        }

        public Color UnfocusedSelectionColor
        {
            get { return m_unfocusedSelectionColor; }
            set { m_unfocusedSelectionColor = value; Invalidate(); }
        }

        /// <summary>Height of a row in pixels.</summary>
        public int NodeHeight
        {
            get { return m_nodeHeight; }
            set { m_nodeHeight = Math.Max(4, value); m_layoutDirty = true; Invalidate(); }
        }

        #endregion

        #region Events

        /// <summary>Before a node's check state changes (by the user or by code); may cancel it.</summary>
        public event RTLCheckChangeEventHandler BeforeCheck;

        /// <summary>After a node's check state changed.</summary>
        public event RTLCheckChangeEventHandler AfterCheck;

        /// <summary>Once for each node whose selection changed.</summary>
        public event EventHandler<GTSelectionChangedEventArgs> SelectedIndexChanged;

        #endregion

        #region Methods

        /// <summary>Holds back repainting until the matching EndUpdate.</summary>
        public void BeginUpdate()
        {
            m_updateCount++;
        }

        public void EndUpdate()
        {
            if (m_updateCount > 0)
            {
                m_updateCount--;
            }
            if (m_updateCount == 0)
            {
                Invalidate();
            }
        }

        /// <summary>Same as BeginUpdate: the rows are worked out again at the end.</summary>
        public void BeginNodeListChange()
        {
            BeginUpdate();
        }

        public void EndNodeListChange()
        {
            m_rowsDirty = true;
            EndUpdate();
        }

        public void CollapseAll()
        {
            m_nodes.SetExpandedAll(false);
            OnNodesChanged(true);
        }

        /// <summary>Tells what lies at a point given in the list's client coordinates.</summary>
        public RTLCoords InterpretCoords(int x, int y)
        {
            EnsureLayout();
            int visibleColumn;
            int column = ColumnAt(x, out visibleColumn);
            if (y >= 0 && y < HeaderHeight)
            {
                return new RTLCoords(column >= 0 ? RCListRegions.rclColumnTitles : RCListRegions.rclNone, column, visibleColumn, null);
            }
            int row = RowAt(y);
            if (row >= 0 && x >= 0 && x < ContentArea.Right)
            {
                return new RTLCoords(RCListRegions.rclNodes, column, visibleColumn, m_rows[row]);
            }
            return new RTLCoords(RCListRegions.rclNone, column, visibleColumn, null);
        }

        #endregion

        #region Called by nodes and columns

        internal void OnNodesChanged(bool structure)
        {
            if (structure)
            {
                m_rowsDirty = true;
            }
            if (m_updateCount == 0)
            {
                Invalidate();
            }
        }

        internal void OnColumnsChanged()
        {
            m_layoutDirty = true;
            if (m_updateCount == 0)
            {
                Invalidate();
            }
        }

        internal void OnBeforeCheck(RTLCheckChangeEventArgs e)
        {
            BeforeCheck?.Invoke(this, e);
        }

        internal void OnAfterCheck(RTLCheckChangeEventArgs e)
        {
            AfterCheck?.Invoke(this, e);
        }

        internal void SetSelected(RTLTreeNode node, bool selected)
        {
            if (node.m_selected == selected)
            {
                return;
            }
            if (selected && !MultiSelect)
            {
                ClearSelection(node);
            }
            node.m_selected = selected;
            if (selected)
            {
                m_selected.Add(node);
            }
            else
            {
                m_selected.Remove(node);
            }
            Invalidate();
            SelectedIndexChanged?.Invoke(this, new GTSelectionChangedEventArgs(node, selected));
        }

        internal void ScrollToNode(RTLTreeNode node)
        {
            m_rowsDirty = true;
            EnsureLayout();
            int row = m_rows.IndexOf(node);
            if (row >= 0)
            {
                ScrollToRow(row);
            }
        }

        #endregion

        #region Layout

        private int HeaderHeight
        {
            get { return Font.Height + 6; }
        }

        /// <summary>The area of the rows: below the header, beside the scroll bars on show.</summary>
        private Rectangle ContentArea
        {
            get
            {
                int width = ClientSize.Width - (m_showV ? m_vScroll.Width : 0);
                int height = ClientSize.Height - HeaderHeight - (m_showH ? m_hScroll.Height : 0);
                return new Rectangle(0, HeaderHeight, Math.Max(0, width), Math.Max(0, height));
            }
        }

        private int PageRows
        {
            get { return Math.Max(1, ContentArea.Height / m_nodeHeight); }
        }

        private int ColumnsWidth
        {
            get
            {
                int width = 0;
                foreach (RTLColumn column in m_columns)
                {
                    if (column.Visible)
                    {
                        width += column.Width;
                    }
                }
                return width;
            }
        }

        private void EnsureRows()
        {
            if (!m_rowsDirty)
            {
                return;
            }
            m_rowsDirty = false;
            m_layoutDirty = true;
            m_rows.Clear();
            m_depths.Clear();
            AddRows(m_nodes, 0);
            // Nodes taken out of the tree leave the selection without an event.
            m_selected.RemoveAll(node =>
            {
                if (node.TreeList == this)
                {
                    return false;
                }
                node.m_selected = false;
                return true;
            });
            if (m_focus != null && m_focus.TreeList != this)
            {
                m_focus = null;
            }
            if (m_anchor != null && m_anchor.TreeList != this)
            {
                m_anchor = null;
            }
            if (m_hotRow >= m_rows.Count)
            {
                m_hotRow = -1;
            }
        }

        private void AddRows(RTLTreeNodeCollection nodes, int depth)
        {
            foreach (RTLTreeNode node in nodes.m_nodes)
            {
                m_rows.Add(node);
                m_depths.Add(depth);
                if (node.m_expanded && node.Nodes.Count > 0)
                {
                    AddRows(node.Nodes, depth + 1);
                }
            }
        }

        /// <summary>Works out the rows and the scroll bars if anything changed.</summary>
        private void EnsureLayout()
        {
            if (m_inLayout)
            {
                return;
            }
            m_inLayout = true;
            try
            {
                EnsureRows();
                if (m_layoutDirty)
                {
                    m_layoutDirty = false;
                    UpdateScrollBars();
                }
            }
            finally
            {
                m_inLayout = false;
            }
        }

        private void UpdateScrollBars()
        {
            int rowsHeight = m_rows.Count * m_nodeHeight;
            int columnsWidth = ColumnsWidth;
            // A list smaller than its header has no room at all (not a negative one): an empty
            // list must not ask for a scroll bar whose maximum would be -1.
            int width = ClientSize.Width;
            int height = Math.Max(0, ClientSize.Height - HeaderHeight);
            bool needV = rowsHeight > height;
            if (needV)
            {
                width -= m_vScroll.Width;
            }
            bool needH = columnsWidth > Math.Max(0, width);
            if (needH)
            {
                height = Math.Max(0, height - m_hScroll.Height);
                if (!needV && rowsHeight > height)
                {
                    needV = true;
                    width -= m_vScroll.Width;
                }
            }
            int page = Math.Max(1, height / m_nodeHeight);
            m_topRow = Math.Max(0, Math.Min(m_topRow, m_rows.Count - page));
            m_scrollX = Math.Max(0, Math.Min(m_scrollX, columnsWidth - width));
            if (needV)
            {
                m_vScroll.Minimum = 0;
                m_vScroll.Maximum = m_rows.Count - 1;
                m_vScroll.LargeChange = page;
                m_vScroll.SmallChange = 1;
                m_vScroll.Value = m_topRow;
            }
            if (needH)
            {
                m_hScroll.Minimum = 0;
                m_hScroll.Maximum = columnsWidth - 1;
                m_hScroll.LargeChange = Math.Max(1, width);
                m_hScroll.SmallChange = 16;
                m_hScroll.Value = m_scrollX;
            }
            m_showV = needV;
            m_showH = needH;
            m_vScroll.Visible = needV;
            m_hScroll.Visible = needH;
        }

        private void ScrollToRow(int row)
        {
            EnsureLayout();
            int page = PageRows;
            int top = m_topRow;
            if (row < top)
            {
                top = row;
            }
            else if (row >= top + page)
            {
                top = row - page + 1;
            }
            m_topRow = Math.Max(0, Math.Min(top, m_rows.Count - page));
            if (m_showV)
            {
                m_vScroll.Value = m_topRow;
            }
            Invalidate();
        }

        private int RowAt(int y)
        {
            Rectangle content = ContentArea;
            if (y < content.Top || y >= content.Bottom)
            {
                return -1;
            }
            int row = m_topRow + (y - content.Top) / m_nodeHeight;
            return row < m_rows.Count ? row : -1;
        }

        private int ColumnAt(int x, out int visibleColumn)
        {
            int left = -m_scrollX;
            visibleColumn = 0;
            for (int c = 0; c < m_columns.Count; c++)
            {
                RTLColumn column = m_columns[c];
                if (!column.Visible)
                {
                    continue;
                }
                if (x >= left && x < left + column.Width)
                {
                    return c;
                }
                left += column.Width;
                visibleColumn++;
            }
            visibleColumn = -1;
            return -1;
        }

        /// <summary>The column whose right edge is within 3 pixels of x, or -1.</summary>
        private int ColumnEdgeAt(int x)
        {
            int right = -m_scrollX;
            for (int c = 0; c < m_columns.Count; c++)
            {
                if (!m_columns[c].Visible)
                {
                    continue;
                }
                right += m_columns[c].Width;
                if (Math.Abs(x - right) <= 3)
                {
                    return c;
                }
            }
            return -1;
        }

        private int ColumnLeft(int column)
        {
            int left = -m_scrollX;
            for (int c = 0; c < column; c++)
            {
                if (m_columns[c].Visible)
                {
                    left += m_columns[c].Width;
                }
            }
            return left;
        }

        /// <summary>
        /// Lays out one cell: the expand box (first column only, as wide as the indent), the check
        /// box (check-box columns) and the left edge of the text, which it returns.
        /// </summary>
        private int CellParts(RTLTreeNode node, int depth, int c, Rectangle cell, out Rectangle expander, out Rectangle check)
        {
            int left = cell.Left + 2;
            expander = Rectangle.Empty;
            check = Rectangle.Empty;
            if (c == 0)
            {
                int indent = cell.Left + depth * Indent;
                if (node.Nodes.Count > 0)
                {
                    expander = new Rectangle(indent, cell.Top, Indent, cell.Height);
                }
                left = indent + Indent;
            }
            if (m_columns[c].CheckBoxes && !(c < node.SubItems.Count && node.SubItems[c].DisableCheckbox))
            {
                check = new Rectangle(left, cell.Top + (cell.Height - BoxSize) / 2, BoxSize, BoxSize);
                left += BoxSize + 3;
            }
            return left;
        }

        /// <summary>The check box of a row, or Empty if it shows none.</summary>
        private Rectangle CheckBoxOf(int row)
        {
            for (int c = 0; c < m_columns.Count; c++)
            {
                if (m_columns[c].Visible && m_columns[c].CheckBoxes)
                {
                    Rectangle expander;
                    Rectangle check;
                    Rectangle cell = new Rectangle(ColumnLeft(c), RowTop(row), m_columns[c].Width, m_nodeHeight);
                    CellParts(m_rows[row], m_depths[row], c, cell, out expander, out check);
                    return check;
                }
            }
            return Rectangle.Empty;
        }

        private int RowTop(int row)
        {
            return HeaderHeight + (row - m_topRow) * m_nodeHeight;
        }

        #endregion

        #region Selection, checking, sorting

        private void ClearSelection(RTLTreeNode keep)
        {
            foreach (RTLTreeNode node in m_selected.ToArray())
            {
                if (node != keep)
                {
                    SetSelected(node, false);
                }
            }
        }

        private void SelectRow(int row, Keys modifiers)
        {
            RTLTreeNode node = m_rows[row];
            bool control = MultiSelect && (modifiers & Keys.Control) != 0;
            bool shift = MultiSelect && (modifiers & Keys.Shift) != 0 && m_anchor != null;
            if (control)
            {
                SetSelected(node, !node.m_selected);
                m_anchor = node;
            }
            else if (shift)
            {
                int from = m_rows.IndexOf(m_anchor);
                if (from < 0)
                {
                    from = row;
                }
                int first = Math.Min(from, row);
                int last = Math.Max(from, row);
                foreach (RTLTreeNode selected in m_selected.ToArray())
                {
                    int index = m_rows.IndexOf(selected);
                    if (index < first || index > last)
                    {
                        SetSelected(selected, false);
                    }
                }
                for (int r = first; r <= last; r++)
                {
                    SetSelected(m_rows[r], true);
                }
            }
            else
            {
                ClearSelection(node);
                SetSelected(node, true);
                m_anchor = node;
            }
            m_focus = node;
            ScrollToRow(row);
        }

        private static void ToggleCheck(RTLTreeNode node)
        {
            node.CheckState = node.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
        }

        /// <summary>Sorts every level by a column; a second click on it reverses the order.</summary>
        private void SortByColumn(int c)
        {
            RTLColumn column = m_columns[c];
            if (column.SortType == SortTypes.None)
            {
                return;
            }
            GSortDirectionTypes direction = GSortDirectionTypes.Ascending;
            if (m_sortColumn == c && m_sortDirection == GSortDirectionTypes.Ascending)
            {
                direction = GSortDirectionTypes.Descending;
            }
            m_sortColumn = c;
            m_sortDirection = direction;

            Comparison<RTLTreeNode> comparison;
            IComparerHelper helper = column.ComparerHelper;
            if (helper != null)
            {
                helper.ColumnIndex = c;
                helper.SortDirection = direction;
                comparison = (a, b) => helper.Comparer.Compare(a, b);
            }
            else
            {
                bool numbers = column.ItemComparerType == ItemComparerTypes.Integer;
                int sign = direction == GSortDirectionTypes.Descending ? -1 : 1;
                comparison = (a, b) => sign * CompareText(CellText(a, c), CellText(b, c), numbers);
            }
            m_nodes.Sort(comparison);
            OnNodesChanged(true);
        }

        private static string CellText(RTLTreeNode node, int c)
        {
            return c < node.SubItems.Count ? node.SubItems[c].Text : "";
        }

        private static int CompareText(string a, string b, bool numbers)
        {
            long x;
            long y;
            if (numbers && long.TryParse(a, out x) && long.TryParse(b, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion

        #region Input

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.PageUp:
                case Keys.PageDown:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || m_ignoreKeys.Contains(e.KeyCode))
            {
                return;
            }
            EnsureLayout();
            if (m_rows.Count == 0)
            {
                return;
            }
            int current = m_focus != null ? m_rows.IndexOf(m_focus) : -1;
            int target = -1;
            switch (e.KeyCode)
            {
                case Keys.Up:
                    target = Math.Max(0, current - 1);
                    break;
                case Keys.Down:
                    target = Math.Min(m_rows.Count - 1, current + 1);
                    break;
                case Keys.PageUp:
                    target = Math.Max(0, current - PageRows);
                    break;
                case Keys.PageDown:
                    target = Math.Min(m_rows.Count - 1, current + PageRows);
                    break;
                case Keys.Home:
                    target = 0;
                    break;
                case Keys.End:
                    target = m_rows.Count - 1;
                    break;
                case Keys.Left:
                    if (current >= 0)
                    {
                        RTLTreeNode node = m_rows[current];
                        if (node.m_expanded && node.Nodes.Count > 0)
                        {
                            node.Collapse();
                        }
                        else if (node.ParentNode != null)
                        {
                            target = m_rows.IndexOf(node.ParentNode);
                        }
                    }
                    break;
                case Keys.Right:
                    if (current >= 0)
                    {
                        m_rows[current].Expand();
                    }
                    break;
                case Keys.Space:
                    if (current >= 0 && CheckBoxOf(current) != Rectangle.Empty)
                    {
                        ToggleCheck(m_rows[current]);
                    }
                    break;
                default:
                    return;
            }
            if (target >= 0)
            {
                SelectRow(target, e.Modifiers & Keys.Shift);
            }
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            EnsureLayout();
            if (e.Y < HeaderHeight)
            {
                if (e.Button == MouseButtons.Left)
                {
                    int visibleColumn;
                    m_resizeColumn = ColumnEdgeAt(e.X);
                    if (m_resizeColumn >= 0)
                    {
                        m_resizeStartX = e.X;
                        m_resizeStartWidth = m_columns[m_resizeColumn].Width;
                        Capture = true;
                    }
                    else
                    {
                        m_pressedColumn = ColumnAt(e.X, out visibleColumn);
                    }
                }
            }
            else
            {
                int row = RowAt(e.Y);
                if (row >= 0 && e.X < ContentArea.Right)
                {
                    RTLTreeNode node = m_rows[row];
                    int visibleColumn;
                    int c = ColumnAt(e.X, out visibleColumn);
                    Rectangle expander = Rectangle.Empty;
                    Rectangle check = Rectangle.Empty;
                    if (c >= 0)
                    {
                        Rectangle cell = new Rectangle(ColumnLeft(c), RowTop(row), m_columns[c].Width, m_nodeHeight);
                        CellParts(node, m_depths[row], c, cell, out expander, out check);
                        if (check != Rectangle.Empty)
                        {
                            // The whole height of the row beside the box counts as the box.
                            check = new Rectangle(check.Left - 1, cell.Top, check.Width + 2, cell.Height);
                        }
                    }
                    if (e.Button == MouseButtons.Left && expander.Contains(e.Location))
                    {
                        if (node.m_expanded)
                        {
                            node.Collapse();
                        }
                        else
                        {
                            node.Expand();
                        }
                    }
                    else if (e.Button == MouseButtons.Left && check.Contains(e.Location))
                    {
                        ToggleCheck(node);
                    }
                    else if (e.Button == MouseButtons.Left)
                    {
                        SelectRow(row, ModifierKeys);
                    }
                    else if (e.Button == MouseButtons.Right && !node.m_selected)
                    {
                        SelectRow(row, Keys.None);
                    }
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (m_resizeColumn >= 0)
            {
                m_columns[m_resizeColumn].Width = Math.Max(8, m_resizeStartWidth + e.X - m_resizeStartX);
            }
            else
            {
                Cursor = e.Y < HeaderHeight && ColumnEdgeAt(e.X) >= 0 ? Cursors.VSplit : Cursors.Default;
                int hot = RowAt(e.Y);
                if (hot != m_hotRow)
                {
                    m_hotRow = hot;
                    Invalidate();
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (m_resizeColumn >= 0)
            {
                m_resizeColumn = -1;
                Capture = false;
            }
            else if (m_pressedColumn >= 0 && e.Y >= 0 && e.Y < HeaderHeight)
            {
                int visibleColumn;
                if (ColumnAt(e.X, out visibleColumn) == m_pressedColumn)
                {
                    SortByColumn(m_pressedColumn);
                }
            }
            m_pressedColumn = -1;
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int row = RowAt(e.Y);
            if (e.Button == MouseButtons.Left && row >= 0 && m_rows[row].Nodes.Count > 0
                && !CheckBoxOf(row).Contains(e.Location))
            {
                int visibleColumn;
                int c = ColumnAt(e.X, out visibleColumn);
                Rectangle expander = Rectangle.Empty;
                Rectangle check;
                if (c >= 0)
                {
                    Rectangle cell = new Rectangle(ColumnLeft(c), RowTop(row), m_columns[c].Width, m_nodeHeight);
                    CellParts(m_rows[row], m_depths[row], c, cell, out expander, out check);
                }
                if (!expander.Contains(e.Location))
                {
                    RTLTreeNode node = m_rows[row];
                    if (node.m_expanded)
                    {
                        node.Collapse();
                    }
                    else
                    {
                        node.Expand();
                    }
                }
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            m_hotRow = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            EnsureLayout();
            int top = m_topRow - e.Delta / 120 * 3;
            m_topRow = Math.Max(0, Math.Min(top, m_rows.Count - PageRows));
            if (m_showV)
            {
                m_vScroll.Value = m_topRow;
            }
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override void OnResize(EventArgs e)
        {
            m_layoutDirty = true;
            base.OnResize(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            m_layoutDirty = true;
            base.OnVisibleChanged(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        #endregion

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureLayout();
            Graphics g = e.Graphics;
            Rectangle content = ContentArea;
            using (SolidBrush back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, content);
            }
            g.SetClip(content);
            int rows = content.Height / m_nodeHeight + 1;
            for (int i = 0; i < rows && m_topRow + i < m_rows.Count; i++)
            {
                DrawRow(g, m_topRow + i, content);
            }
            g.ResetClip();
            DrawHeader(g);
            base.OnPaint(e);
        }

        private void DrawHeader(Graphics g)
        {
            Rectangle header = new Rectangle(0, 0, ClientSize.Width, HeaderHeight);
            g.FillRectangle(SystemBrushes.Control, header);
            int left = -m_scrollX;
            for (int c = 0; c < m_columns.Count; c++)
            {
                RTLColumn column = m_columns[c];
                if (!column.Visible)
                {
                    continue;
                }
                Rectangle cell = new Rectangle(left, 0, column.Width, HeaderHeight);
                Rectangle text = Rectangle.FromLTRB(cell.Left + 3, cell.Top, cell.Right - (c == m_sortColumn ? 14 : 3), cell.Bottom);
                TextRenderer.DrawText(g, column.Text, Font, text, SystemColors.ControlText, TextFlags(column.TextAlignment));
                if (c == m_sortColumn)
                {
                    // A small triangle: up for ascending, down for descending.
                    int x = cell.Right - 11;
                    int y = cell.Top + cell.Height / 2;
                    Point[] arrow = m_sortDirection == GSortDirectionTypes.Ascending
                        ? new[] { new Point(x, y + 2), new Point(x + 8, y + 2), new Point(x + 4, y - 2) }
                        : new[] { new Point(x, y - 2), new Point(x + 8, y - 2), new Point(x + 4, y + 2) };
                    g.FillPolygon(SystemBrushes.ControlDark, arrow);
                }
                g.DrawLine(SystemPens.ControlDark, cell.Right - 1, cell.Top + 2, cell.Right - 1, cell.Bottom - 3);
                left += column.Width;
            }
            g.DrawLine(SystemPens.ControlDark, 0, header.Bottom - 1, header.Right, header.Bottom - 1);
        }

        private void DrawRow(Graphics g, int row, Rectangle content)
        {
            RTLTreeNode node = m_rows[row];
            int top = RowTop(row);
            bool selected = node.m_selected;
            bool focused = Focused;
            Rectangle rowRect = new Rectangle(content.Left, top, content.Width, m_nodeHeight);
            Color back = !node.BackColor.IsEmpty ? node.BackColor
                : (m_alternatingColors && row % 2 == 1 ? m_alternateBackground : BackColor);
            Color selectionBack = focused ? m_selectionColor : m_unfocusedSelectionColor;
            using (SolidBrush brush = new SolidBrush(selected && m_fullRowSelect ? selectionBack : back))
            {
                g.FillRectangle(brush, rowRect);
            }
            Font font = node.Font ?? Font;
            for (int c = 0; c < m_columns.Count; c++)
            {
                RTLColumn column = m_columns[c];
                if (!column.Visible)
                {
                    continue;
                }
                Rectangle cell = new Rectangle(ColumnLeft(c), top, column.Width, m_nodeHeight);
                if (cell.Right < content.Left || cell.Left > content.Right)
                {
                    continue;
                }
                Rectangle expander;
                Rectangle check;
                int textLeft = CellParts(node, m_depths[row], c, cell, out expander, out check);
                if (expander != Rectangle.Empty)
                {
                    DrawExpander(g, expander, node.m_expanded);
                }
                if (check != Rectangle.Empty)
                {
                    DrawCheckBox(g, check, node.CheckState);
                }
                Rectangle textRect = Rectangle.FromLTRB(textLeft, top, cell.Right - 2, top + m_nodeHeight);
                RTLSubItem item = c < node.SubItems.Count ? node.SubItems[c] : null;
                Color fore = item != null && !item.ForeColor.IsEmpty ? item.ForeColor
                    : (!node.ForeColor.IsEmpty ? node.ForeColor : ForeColor);
                bool highlighted = selected && (m_fullRowSelect || c == 0);
                if (highlighted && !m_fullRowSelect)
                {
                    using (SolidBrush brush = new SolidBrush(selectionBack))
                    {
                        g.FillRectangle(brush, Rectangle.FromLTRB(textLeft - 1, top, cell.Right - 1, top + m_nodeHeight));
                    }
                }
                if (highlighted && focused)
                {
                    fore = m_selectedTextColor;
                }
                else if (!selected && c == 0 && row == m_hotRow)
                {
                    fore = m_hotTrackingColor;
                }
                if (item != null && item.Text.Length > 0)
                {
                    TextRenderer.DrawText(g, item.Text, font, textRect, fore, TextFlags(column.TextAlignment));
                }
            }
        }

        private static void DrawExpander(Graphics g, Rectangle slot, bool expanded)
        {
            Rectangle box = new Rectangle(slot.Left + (slot.Width - 9) / 2, slot.Top + (slot.Height - 9) / 2, 8, 8);
            g.FillRectangle(SystemBrushes.Window, box);
            g.DrawRectangle(SystemPens.ControlDark, box);
            int middle = box.Top + 4;
            g.DrawLine(SystemPens.ControlText, box.Left + 2, middle, box.Right - 2, middle);
            if (!expanded)
            {
                int centre = box.Left + 4;
                g.DrawLine(SystemPens.ControlText, centre, box.Top + 2, centre, box.Bottom - 2);
            }
        }

        private static void DrawCheckBox(Graphics g, Rectangle box, CheckState state)
        {
            Rectangle frame = new Rectangle(box.Left, box.Top, box.Width - 1, box.Height - 1);
            g.FillRectangle(SystemBrushes.Window, frame);
            g.DrawRectangle(SystemPens.ControlDarkDark, frame);
            if (state == CheckState.Checked)
            {
                using (Pen pen = new Pen(SystemColors.ControlText, 2))
                {
                    g.DrawLines(pen, new[]
                    {
                        new Point(box.Left + 3, box.Top + 6),
                        new Point(box.Left + 5, box.Top + 9),
                        new Point(box.Left + 10, box.Top + 3)
                    });
                }
            }
            else if (state == CheckState.Indeterminate)
            {
                g.FillRectangle(SystemBrushes.ControlDark, box.Left + 3, box.Top + 3, box.Width - 6, box.Height - 6);
            }
        }

        private static TextFormatFlags TextFlags(ContentAlignment alignment)
        {
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            const ContentAlignment right = ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight;
            const ContentAlignment centre = ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter;
            if ((alignment & right) != 0)
            {
                flags |= TextFormatFlags.Right;
            }
            else if ((alignment & centre) != 0)
            {
                flags |= TextFormatFlags.HorizontalCenter;
            }
            return flags;
        }

        #endregion
    }
}
