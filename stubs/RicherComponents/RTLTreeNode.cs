// Stand-in for the tree-list control library: nodes, their sub-items and the node collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RicherComponents.ControlsV4.RichTreeListNS
{
    /// <summary>Anything that holds a level of nodes: the list itself or a node.</summary>
    public interface IRTLNodeDesc
    {
        RTLTreeNodeCollection Nodes { get; }
    }

    /// <summary>
    /// A row of the list. SubItems[0] is the node's own text (the first column); the sub-items
    /// added after it fill the following columns. New nodes start expanded.
    /// </summary>
    public class RTLTreeNode : IRTLNodeDesc
    {
        private readonly RTLSubItemCollection m_subItems;
        private readonly RTLTreeNodeCollection m_nodes;
        private Color m_foreColor = Color.Empty;
        private Color m_backColor = Color.Empty;
        private Font m_font;
        private CheckState m_checkState = CheckState.Unchecked;
        internal bool m_expanded = true;
        internal bool m_selected;
        // Parent node (set when added to a node's Nodes) and owning list (set when added to the
        // list's own Nodes). Adding a node elsewhere does not take it out of its first collection.
        internal RTLTreeNode m_parent;
        internal RichTreeList m_list;

        public RTLTreeNode()
            : this("")
        {
        }

        public RTLTreeNode(string text)
        {
            m_subItems = new RTLSubItemCollection(this);
            m_nodes = new RTLTreeNodeCollection(null, this);
            m_subItems.Add(text);
        }

        public string Text
        {
            get { return m_subItems.Count > 0 ? m_subItems[0].Text : ""; }
            set
            {
                if (m_subItems.Count == 0)
                {
                    m_subItems.Add(value);
                }
                else
                {
                    m_subItems[0].Text = value;
                }
            }
        }

        public object Tag { get; set; }

        /// <summary>The node itself.</summary>
        public RTLTreeNode ThisNode
        {
            get { return this; }
        }

        public RTLSubItemCollection SubItems
        {
            get { return m_subItems; }
        }

        public RTLTreeNodeCollection Nodes
        {
            get { return m_nodes; }
        }

        public RTLTreeNode ParentNode
        {
            get { return m_parent; }
        }

        /// <summary>Text colour of the row (a sub-item's own ForeColor wins); Empty for the list's.</summary>
        public Color ForeColor
        {
            get { return m_foreColor; }
            set { m_foreColor = value; Changed(false); }
        }

        /// <summary>Background of the row; Empty for the list's.</summary>
        public Color BackColor
        {
            get { return m_backColor; }
            set { m_backColor = value; Changed(false); }
        }

        /// <summary>Font of the row; null for the list's.</summary>
        public Font Font
        {
            get { return m_font; }
            set { m_font = value; Changed(false); }
        }

        /// <summary>A change raises the list's BeforeCheck (which may cancel it) and AfterCheck.</summary>
        public CheckState CheckState
        {
            get { return m_checkState; }
            set { ChangeCheck(value); }
        }

        public bool Checked
        {
            get { return m_checkState == CheckState.Checked; }
            set { ChangeCheck(value ? CheckState.Checked : CheckState.Unchecked); }
        }

        public bool Selected
        {
            get { return m_selected; }
            set
            {
                RichTreeList list = TreeList;
                if (list != null)
                {
                    list.SetSelected(this, value);
                }
                else
                {
                    m_selected = value;
                }
            }
        }

        /// <summary>Copies the node, its sub-items and its children; the copy is in no list.</summary>
        public RTLTreeNode Clone()
        {
            RTLTreeNode copy = new RTLTreeNode();
            copy.m_subItems.ClearSilently();
            for (int i = 0; i < m_subItems.Count; i++)
            {
                copy.m_subItems.Add(m_subItems[i].Copy());
            }
            copy.Tag = Tag;
            copy.m_foreColor = m_foreColor;
            copy.m_backColor = m_backColor;
            copy.m_font = m_font;
            copy.m_checkState = m_checkState;
            copy.m_expanded = m_expanded;
            foreach (RTLTreeNode child in m_nodes)
            {
                copy.m_nodes.Add(child.Clone());
            }
            return copy;
        }

        public void Expand()
        {
            SetExpanded(true, false);
        }

        public void Collapse()
        {
            SetExpanded(false, false);
        }

        public void ExpandAll()
        {
            SetExpanded(true, true);
        }

        public void CollapseAll()
        {
            SetExpanded(false, true);
        }

        /// <summary>Expands the node's parents and scrolls the list to the node.</summary>
        public void EnsureVisible()
        {
            for (RTLTreeNode parent = m_parent; parent != null; parent = parent.m_parent)
            {
                parent.m_expanded = true;
            }
            RichTreeList list = TreeList;
            if (list != null)
            {
                list.ScrollToNode(this);
            }
        }

        /// <summary>Every node below this one, depth first.</summary>
        public List<RTLTreeNode> GetAllChildNodes()
        {
            List<RTLTreeNode> all = new List<RTLTreeNode>();
            m_nodes.CollectAll(all);
            return all;
        }

        /// <summary>The list that shows this node (through itself or a parent), or null.</summary>
        internal RichTreeList TreeList
        {
            get
            {
                for (RTLTreeNode node = this; node != null; node = node.m_parent)
                {
                    if (node.m_list != null)
                    {
                        return node.m_list;
                    }
                }
                return null;
            }
        }

        internal void Changed(bool structure)
        {
            RichTreeList list = TreeList;
            if (list != null)
            {
                list.OnNodesChanged(structure);
            }
        }

        private void SetExpanded(bool expanded, bool all)
        {
            m_expanded = expanded;
            if (all)
            {
                m_nodes.SetExpandedAll(expanded);
            }
            Changed(true);
        }

        private void ChangeCheck(CheckState value)
        {
            if (m_checkState == value)
            {
                return;
            }
            RichTreeList list = TreeList;
            if (list != null)
            {
                RTLCheckChangeEventArgs before = new RTLCheckChangeEventArgs(this);
                list.OnBeforeCheck(before);
                if (before.Cancel)
                {
                    return;
                }
            }
            m_checkState = value;
            if (list != null)
            {
                list.OnNodesChanged(false);
                list.OnAfterCheck(new RTLCheckChangeEventArgs(this));
            }
        }
    }

    public class RTLSubItem
    {
        private string m_text;
        private Color m_foreColor = Color.Empty;
        internal RTLTreeNode m_owner;

        public RTLSubItem(string text)
        {
            m_text = text ?? "";
        }

        public string Text
        {
            get { return m_text; }
            set { m_text = value ?? ""; Changed(); }
        }

        /// <summary>Kept for the caller (the sorting helpers read it); not shown.</summary>
        public object Tag { get; set; }

        /// <summary>Text colour of this cell; Empty for the node's.</summary>
        public Color ForeColor
        {
            get { return m_foreColor; }
            set { m_foreColor = value; Changed(); }
        }

        /// <summary>Hides the check box of this cell's node in a check-box column.</summary>
        public bool DisableCheckbox { get; set; }

        internal RTLSubItem Copy()
        {
            RTLSubItem copy = new RTLSubItem(m_text);
            copy.Tag = Tag;
            copy.m_foreColor = m_foreColor;
            copy.DisableCheckbox = DisableCheckbox;
            return copy;
        }

        private void Changed()
        {
            if (m_owner != null)
            {
                m_owner.Changed(false);
            }
        }
    }

    public class RTLSubItemCollection
    {
        private readonly List<RTLSubItem> m_items = new List<RTLSubItem>();
        private readonly RTLTreeNode m_owner;

        internal RTLSubItemCollection(RTLTreeNode owner)
        {
            m_owner = owner;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public RTLSubItem this[int index]
        {
            get { return m_items[index]; }
        }

        public RTLSubItem Add(RTLSubItem item)
        {
            item.m_owner = m_owner;
            m_items.Add(item);
            m_owner.Changed(false);
            return item;
        }

        public RTLSubItem Add(string text)
        {
            return Add(new RTLSubItem(text));
        }

        /// <summary>Removes every sub-item, the node's own text (index 0) too.</summary>
        public void Clear()
        {
            ClearSilently();
            m_owner.Changed(false);
        }

        internal void ClearSilently()
        {
            m_items.Clear();
        }
    }

    /// <summary>The nodes of one level, owned by the list (top level) or by a node.</summary>
    public class RTLTreeNodeCollection : IEnumerable<RTLTreeNode>
    {
        internal readonly List<RTLTreeNode> m_nodes = new List<RTLTreeNode>();
        private readonly RichTreeList m_list;
        private readonly RTLTreeNode m_owner;

        internal RTLTreeNodeCollection(RichTreeList list, RTLTreeNode owner)
        {
            m_list = list;
            m_owner = owner;
        }

        public int Count
        {
            get { return m_nodes.Count; }
        }

        public RTLTreeNode this[int index]
        {
            get { return m_nodes[index]; }
        }

        public void Add(RTLTreeNode node)
        {
            Insert(m_nodes.Count, node);
        }

        public void Insert(int index, RTLTreeNode node)
        {
            m_nodes.Insert(index, node);
            Attach(node);
            Changed();
        }

        public void RemoveAt(int index)
        {
            RTLTreeNode node = m_nodes[index];
            m_nodes.RemoveAt(index);
            Detach(node);
            Changed();
        }

        public void Clear()
        {
            foreach (RTLTreeNode node in m_nodes)
            {
                Detach(node);
            }
            m_nodes.Clear();
            Changed();
        }

        public IEnumerator<RTLTreeNode> GetEnumerator()
        {
            return m_nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void CollectAll(List<RTLTreeNode> all)
        {
            foreach (RTLTreeNode node in m_nodes)
            {
                all.Add(node);
                node.Nodes.CollectAll(all);
            }
        }

        internal void SetExpandedAll(bool expanded)
        {
            foreach (RTLTreeNode node in m_nodes)
            {
                node.m_expanded = expanded;
                node.Nodes.SetExpandedAll(expanded);
            }
        }

        /// <summary>Reorders this level, then every level below, with a stable sort.</summary>
        internal void Sort(Comparison<RTLTreeNode> comparison)
        {
            List<KeyValuePair<RTLTreeNode, int>> order = new List<KeyValuePair<RTLTreeNode, int>>(m_nodes.Count);
            for (int i = 0; i < m_nodes.Count; i++)
            {
                order.Add(new KeyValuePair<RTLTreeNode, int>(m_nodes[i], i));
            }
            order.Sort((a, b) =>
            {
                int result = comparison(a.Key, b.Key);
                return result != 0 ? result : a.Value.CompareTo(b.Value);
            });
            for (int i = 0; i < order.Count; i++)
            {
                m_nodes[i] = order[i].Key;
                m_nodes[i].Nodes.Sort(comparison);
            }
        }

        private void Attach(RTLTreeNode node)
        {
            if (m_list != null)
            {
                node.m_list = m_list;
            }
            else
            {
                node.m_parent = m_owner;
            }
        }

        private void Detach(RTLTreeNode node)
        {
            if (m_list != null && node.m_list == m_list)
            {
                node.m_list = null;
            }
            else if (m_owner != null && node.m_parent == m_owner)
            {
                node.m_parent = null;
            }
        }

        private void Changed()
        {
            if (m_list != null)
            {
                m_list.OnNodesChanged(true);
            }
            else
            {
                m_owner.Changed(true);
            }
        }
    }
}
