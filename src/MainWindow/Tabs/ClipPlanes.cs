/*
 * Shows clip-plane coefficients in a tree list with one row per plane index and columns for the
 * index and the A, B, C and D components. ClipPlaneSelectionChanged asks Main.Cutie for the data
 * blocks of the selected IDs, and the reply arrives in ClipPlaneDataBlocksCallback, possibly on
 * another thread. The callback gathers planes from all blocks by index. For each component, it
 * shows the value when every block agrees and "####" when they differ. After Deleting is called,
 * late replies are ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using RicherComponents.ControlsV4;
using RicherComponents.ControlsV4.RichTreeListNS;
using RicherComponents.ControlsV4.Common;
using DBCommon;
using Database;
using Database.Liaisons;
using Database.Elements;
using Framealyzer.MainWindow.Controls;
using ClipPlane = Database.Liaisons.ClipPlaneData.ClipPlane;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// The tree list is built by the factory and parented to the control passed in, and it fills
    /// that control.
    /// </summary>
    class ClipPlanes :  UserControl
    {
        private RichTreeList m_treeList;
        /// <summary>
        /// Set by Deleting so that replies arriving while the tab is being torn down do nothing.
        /// </summary>
        private bool m_dying;

        #region Constructors.
        public ClipPlanes(Control parent)
        {
            m_treeList = Factory.SudoMakeMeATreeList();
            m_treeList.Parent = parent;
            m_treeList.Dock = DockStyle.Fill;
            m_treeList.Columns.Add(LocalizationStrings.ClipPlaneColumnName_Index, 75);
            m_treeList.Columns.Add(LocalizationStrings.ClipPlaneColumnName_A, 75);
            m_treeList.Columns.Add(LocalizationStrings.ClipPlaneColumnName_B, 75);
            m_treeList.Columns.Add(LocalizationStrings.ClipPlaneColumnName_C, 75);
            m_treeList.Columns.Add(LocalizationStrings.ClipPlaneColumnName_D, 75);

            foreach (RTLColumn col in m_treeList.Columns)
            {
                col.SortType = SortTypes.Default; // This tab is special, don't sort this way.
            }
        }
        #endregion

        #region Public member functions
        /// <summary>
        /// The request is asynchronous, so the list only changes once ClipPlaneDataBlocksCallback
        /// runs.
        /// </summary>
        public void ClipPlaneSelectionChanged(List<ID> clipplaneIDs)
        {
            Main.Cutie.GetDataBlocks(clipplaneIDs, ClipPlaneDataBlocksCallback);
        }
        public void Deleting()
        {
            m_dying = true;
        }
        #endregion

        #region DB Callback functions
        /// <summary>
        /// Rebuilds the whole list from scratch on each reply. The rows come out in ascending index
        /// order because the map is a SortedDictionary.
        /// </summary>
        protected void ClipPlaneDataBlocksCallback(List<DataBlock> dataBlocks)
        {
            // Checked before marshalling and checked again when the re-posted call runs on the UI
            // thread.
            if (m_dying) return;

            // Check for thread-safe invokation
            // Delegate work to UI thread if needed, by calling this function again on it.
            if (m_treeList.InvokeRequired)
            {
                // BeginInvoke queues this same method on the UI thread and returns without waiting
                // for it.
                m_treeList.BeginInvoke(new DataBlocksCallback(ClipPlaneDataBlocksCallback), new object[] { dataBlocks });
                return;
            }

            SortedDictionary<int, List<ClipPlane>> indexToClipPlaneMap = new SortedDictionary<int, List<ClipPlane>>();
            foreach (DataBlock db in dataBlocks)
            {
                ClipPlaneData thisClipPlaneData = db.MyLiaison.ConvertToClipPlaneData();

                foreach (ClipPlane cp in thisClipPlaneData.planes)
                {
                    List<ClipPlane> existingData;
                    // A list is created only when a plane is about to be added to it, so every
                    // list in the map holds at least one plane.
                    if (!indexToClipPlaneMap.TryGetValue(cp.index, out existingData))
                    {
                        existingData = new List<ClipPlane>();
                        indexToClipPlaneMap.Add(cp.index, existingData);
                    }
                    existingData.Add(cp);
                }
            }

            m_treeList.BeginUpdate();
            m_treeList.BeginNodeListChange();
            m_treeList.Nodes.Clear();
            foreach (int index in indexToClipPlaneMap.Keys)
            {
                List<ClipPlane> cps = indexToClipPlaneMap[index];
                RTLTreeNode node = new RTLTreeNode(index.ToString());
                // One flag per component A to D. A flag is cleared as soon as any plane differs
                // from the first plane, using an exact != comparison.
                bool[] uniformity = { true, true, true, true };

                ClipPlane first = cps[0];
                for (int iCp = 1; iCp < cps.Count; iCp++)
                {
                    ClipPlane thisCp = cps[iCp];
                    for (int iComponent = 0; iComponent < 4; iComponent++)
                    {
                        if (uniformity[iComponent])
                        {
                            if (thisCp.plane[iComponent] != first.plane[iComponent])
                            {
                                // Found nonuniform data in at least one component...
                                uniformity[iComponent] = false;
                            }
                        }
                    }
                }

                for (int iComponent = 0; iComponent < 4; iComponent++)
                {
                    // Example: if index 0 comes back as (1, 0, 0, 5) from one block and (1, 0, 0,
                    // 7) from another, the row reads 1, 0, 0, ####.
                    string data = "####";
                    if (uniformity[iComponent])
                    {
                        data = first.plane[iComponent].ToString();
                    }
                    RTLSubItem item = new RTLSubItem(data);
                    node.SubItems.Add(item);
                }
                m_treeList.Nodes.Add(node);
            }
            m_treeList.EndNodeListChange();
            m_treeList.EndUpdate();
        }
        #endregion
    }
}
