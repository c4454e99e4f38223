/*
 * Shows the palettes of the selected data blocks as a tree list with index and R, G, B, A columns.
 * PaletteSelectionChanged requests the blocks, and PaletteDataBlocksCallback, which may arrive on
 * another thread, rebuilds the whole tree on the UI thread. Palettes from all blocks are grouped
 * by index. Each index becomes a root, each colour position a row beneath it, and each palette's
 * colour at that position a child row. After Deleting, callbacks are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using RicherComponents.ControlsV4.Common;
using RicherComponents.ControlsV4.RichTreeListNS;
using RicherComponents.ControlsV4.TreeViewCommon;
using DBCommon;
using Database;
using Database.Elements;
using Database.Liaisons;
using Framealyzer.MainWindow.Controls;

namespace Framealyzer.MainWindow.Tabs
{
    class Palettes : UserControl
    {
        RicherComponents.ControlsV4.RichTreeListNS.RichTreeList m_treeList;
        bool m_dying = false;

        public Palettes(Control parent)
        {
            // The tree list is parented to the given control, not to this UserControl, and fills
            // it.
            m_treeList = Factory.SudoMakeMeATreeList();
            m_treeList.Parent = parent;
            m_treeList.Dock = System.Windows.Forms.DockStyle.Fill;

            m_treeList.Columns.Add(Program.ResourceManager.GetString("PaletteColumnName_Index", Program.CultureInfo), 75);
            m_treeList.Columns.Add(Program.ResourceManager.GetString("PaletteColumnName_R", Program.CultureInfo), 75);
            m_treeList.Columns.Add(Program.ResourceManager.GetString("PaletteColumnName_G", Program.CultureInfo), 75);
            m_treeList.Columns.Add(Program.ResourceManager.GetString("PaletteColumnName_B", Program.CultureInfo), 75);
            m_treeList.Columns.Add(Program.ResourceManager.GetString("PaletteColumnName_A", Program.CultureInfo), 75);

            foreach (RTLColumn c in m_treeList.Columns)
            {
                c.SortType = SortTypes.Sortable;
            }
        }

        public void PaletteSelectionChanged(List<ID> paletteIDs)
        {
            Main.Cutie.GetDataBlocks(paletteIDs, PaletteDataBlocksCallback);
        }

        public void Deleting()
        {
            m_dying = true;
        }

        protected void PaletteDataBlocksCallback(List<DataBlock> dataBlocks)
        {
            // This check runs again when the marshalled call executes, so a Deleting between the
            // two still drops it.
            if (m_dying)
                return;

            if (m_treeList.InvokeRequired)
            {
                m_treeList.BeginInvoke(new DataBlocksCallback(PaletteDataBlocksCallback), dataBlocks);
                return;
            }
            // SortedDictionary keeps roots in ascending index order. Palettes sharing an index,
            // from one block or several, join one list in arrival order.
            SortedDictionary<int, List<PaletteData.Palette>> dic = new SortedDictionary<int, List<PaletteData.Palette>>();
            foreach (DataBlock data in dataBlocks)
            {
                PaletteData paletteData = data.MyLiaison.ConvertToPaletteData();
                foreach (PaletteData.Palette p in paletteData.palettes)
                {
                    List<PaletteData.Palette> list;
                    if (!dic.TryGetValue(p.index, out list))
                    {
                        list = new List<PaletteData.Palette>();
                        dic.Add(p.index, list);
                    }
                    list.Add(p);
                }
            }
            m_treeList.BeginUpdate();
            m_treeList.BeginNodeListChange();

            // Each callback replaces the whole tree, and an empty dataBlocks list leaves it empty.
            m_treeList.Nodes.Clear();
            foreach (int index in dic.Keys)
            {
                List<PaletteData.Palette> list = dic[index];
                RTLTreeNode rootNode = new RTLTreeNode(index.ToString());
                // Rows follow the colours of the first palette with this index. A shorter palette
                // adds no row for the colours it lacks.
                for (int i = 0; i < list[0].colors.Length; i++)
                {
                    RTLTreeNode paletteNode = new RTLTreeNode(i.ToString());
                    rootNode.Nodes.Add(paletteNode);
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (i >= list[j].colors.Length)
                            continue;
                        RTLTreeNode colorNode = new RTLTreeNode("");
                        colorNode.BackColor = Color.LightYellow;
                        paletteNode.Nodes.Add(colorNode);
                        uint colorMask = list[j].colors[i];
                        // Bytes are taken from low to high, one sub-item each: 0x80FF2010 gives
                        // 16, 32, 255, 128.
                        for (int k = 0; k < 4; k++)
                        {
                            byte color = (byte)(colorMask >> k * 8);
                            RTLSubItem item = new RTLSubItem(color.ToString());
                            colorNode.SubItems.Add(item);
                        }
                    }
                    // Each column of the position row copies the first child's value, or shows
                    // #### when any palette differs, for example reds 10 and 12. The first palette
                    // always adds a child here, because i is below its length, so Nodes[0] exists.
                    for (int k = 1; k <= 4; k++)
                    {
                        RTLSubItem item = new RTLSubItem(paletteNode.Nodes[0].SubItems[k].Text);
                        paletteNode.SubItems.Add(item);
                        foreach (RTLTreeNode node in paletteNode.Nodes)
                        {
                            if (!node.SubItems[k].Text.Equals(item.Text))
                            {
                                item.Text = "####";
                                break;
                            }
                        }
                    }
                    // With one palette, its only child repeats the row's values and is removed.
                    // With several, the children stay, collapsed.
                    if (list.Count == 1)
                    {
                        paletteNode.Nodes.RemoveAt(0);
                    }
                    else
                    {
                        paletteNode.Collapse();
                    }
                }

                m_treeList.Nodes.Add(rootNode);
            }
            m_treeList.EndNodeListChange();
            m_treeList.EndUpdate();
        }

    }
}
