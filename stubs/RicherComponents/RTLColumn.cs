// Stand-in for the tree-list control library: columns, hit-test results and event arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using RicherComponents.ControlsV4.Common;

namespace RicherComponents.ControlsV4.RichTreeListNS
{
    public class RTLColumn
    {
        private string m_text = "";
        private int m_width = 100;
        private bool m_visible = true;
        private bool m_checkBoxes;
        private ContentAlignment m_alignment = ContentAlignment.MiddleLeft;
        internal RichTreeList m_list;

        public RTLColumn()
        {
        }

        public RTLColumn(string text)
        {
            m_text = text ?? "";
        }

        /// <summary>Header text.</summary>
        public string Text
        {
            get { return m_text; }
            set { m_text = value ?? ""; Changed(); }
        }

        /// <summary>Kept for the caller; the header shows Text.</summary>
        public string Name { get; set; }

        /// <summary>Kept for the caller; the list has no header images.</summary>
        public int ImageIndex { get; set; } = -1;

        public int Width
        {
            get { return m_width; }
            set { m_width = Math.Max(0, value); Changed(); }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; Changed(); }
        }

        /// <summary>Shows each node's check box in this column.</summary>
        public bool CheckBoxes
        {
            get { return m_checkBoxes; }
            set { m_checkBoxes = value; Changed(); }
        }

        /// <summary>Horizontal alignment of the header and cell text.</summary>
        public ContentAlignment TextAlignment
        {
            get { return m_alignment; }
            set { m_alignment = value; Changed(); }
        }

        public SortTypes SortType { get; set; } = SortTypes.Default;

        /// <summary>Used when ComparerHelper is null: Integer compares the text as numbers.</summary>
        public ItemComparerTypes ItemComparerType { get; set; } = ItemComparerTypes.AnyType;

        /// <summary>When set, a header click sorts with it instead of by text.</summary>
        public IComparerHelper ComparerHelper { get; set; }

        private void Changed()
        {
            if (m_list != null)
            {
                m_list.OnColumnsChanged();
            }
        }
    }

    public class RTLColumnCollection : IEnumerable<RTLColumn>
    {
        private readonly List<RTLColumn> m_columns = new List<RTLColumn>();
        private readonly RichTreeList m_list;

        internal RTLColumnCollection(RichTreeList list)
        {
            m_list = list;
        }

        public int Count
        {
            get { return m_columns.Count; }
        }

        public RTLColumn this[int index]
        {
            get { return m_columns[index]; }
        }

        public RTLColumn Add(string text)
        {
            RTLColumn column = new RTLColumn(text);
            Add(column);
            return column;
        }

        public RTLColumn Add(string text, int width)
        {
            RTLColumn column = new RTLColumn(text);
            column.Width = width;
            Add(column);
            return column;
        }

        public void Add(RTLColumn column)
        {
            column.m_list = m_list;
            m_columns.Add(column);
            m_list.OnColumnsChanged();
        }

        public void AddRange(RTLColumn[] columns)
        {
            foreach (RTLColumn column in columns)
            {
                Add(column);
            }
        }

        public IEnumerator<RTLColumn> GetEnumerator()
        {
            return m_columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum RCListRegions
    {
        rclNone,
        rclColumnTitles,
        rclNodes
    }

    /// <summary>What lies under a point of the list (see RichTreeList.InterpretCoords).</summary>
    public class RTLCoords
    {
        internal RTLCoords(RCListRegions region, int column, int visibleColumn, RTLTreeNode node)
        {
            TreeListRegion = region;
            ColumnIndex = column;
            VisibleColumnIndex = visibleColumn;
            Node = node;
        }

        public RCListRegions TreeListRegion { get; }

        /// <summary>Index in Columns, or -1 outside every column.</summary>
        public int ColumnIndex { get; }

        /// <summary>Index among the visible columns, or -1.</summary>
        public int VisibleColumnIndex { get; }

        /// <summary>The node of the row under the point, or null.</summary>
        public RTLTreeNode Node { get; }
    }

    public delegate void RTLCheckChangeEventHandler(object sender, RTLCheckChangeEventArgs e);

    public class RTLCheckChangeEventArgs : EventArgs
    {
        internal RTLCheckChangeEventArgs(RTLTreeNode node)
        {
            TreeNode = node;
        }

        public RTLTreeNode TreeNode { get; }

        /// <summary>Set in BeforeCheck to keep the old state.</summary>
        public bool Cancel { get; set; }
    }

    public class GTSelectionChangedEventArgs : EventArgs
    {
        internal GTSelectionChangedEventArgs(RTLTreeNode node, bool newValue)
        {
            TreeNode = node;
            NewValue = newValue;
        }

        public RTLTreeNode TreeNode { get; }

        /// <summary>True when the node became selected, false when it was deselected.</summary>
        public bool NewValue { get; }
    }
}
