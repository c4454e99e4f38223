/*
 * Lists one entry per group of grouped properties instead of one per property name. Each header's
 * Tag holds the sources of that group. Choosing a header shows the objects those sources return
 * for an empty name together in the shared PropertyGrid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.StateControls
{
    public class NamedGroupedPropertyGrid : NamedPropertyGrid
    {
        /// <summary>
        /// Passes no name source, so the base adds no items of its own.
        /// </summary>
        public NamedGroupedPropertyGrid(Control parent) : base(parent, null) { }

        /// <summary>
        /// Maps a group ID to its list item so sources with the same ID share one header; it is
        /// cleared together with the list.
        /// </summary>
        Dictionary<uint, ListViewItem> m_groupHeaders = new Dictionary<uint, ListViewItem>();

        public override void SetDataSources(List<INamedProperty> data)
        {
            listNames.Items.Clear();
            m_groupHeaders.Clear();

            if (data != null)
            {
                foreach (var source in data)
                {
                    string groupDisplayString = "";

                    // Sources that are not IGroupedNamedProperty are left out of the list.
                    IGroupedNamedProperty grouped = source as IGroupedNamedProperty;
                    if (grouped != null)
                    {
                        groupDisplayString = grouped.GetGroupDisplayString();
                        uint groupID = grouped.GetGroupID();

                        ListViewItem groupHeader;
                        if (!m_groupHeaders.TryGetValue(groupID, out groupHeader))
                        {
                            groupHeader = new ListViewItem(groupDisplayString);
                            groupHeader.Tag = new List<INamedProperty>();
                            listNames.Items.Add(groupHeader);

                            m_groupHeaders.Add(groupID, groupHeader);
                        }

                        string percent = grouped.GetGroupContributionString();
                        if (percent != null)
                        {
                            groupHeader.Text += " " + percent;
                        }

                        (groupHeader.Tag as List<INamedProperty>).Add(source);
                    }
                }

                // Selects the first group so its objects are shown at once.
                if (listNames.Items.Count > 0)
                {
                    listNames.Items[0].Selected = true;
                }
            }

            // Called directly so the grid is also refreshed, to empty, when no item could be
            // selected.
            listNames_SelectedIndexChanged(null, null);
        }

        protected override void listNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listNames.SelectedItems.Count > 0)
            {
                object tag = listNames.SelectedItems[0].Tag;
                if (tag == null)
                {
                    return; // Group header
                }

                // The Tag set in SetDataSources is the group's source list; any other kind of Tag
                // leaves the grid unchanged.
                List<INamedProperty> toBeSelected = tag as List<INamedProperty>;
                if (toBeSelected == null)
                {
                    return;
                }

                List<object> newSelection = new List<object>();

                foreach (var source in toBeSelected)
                {
                    object selectedObject = source.GetProperty("");
                    newSelection.Add(selectedObject);
                }

                propertyGridData.SelectedObjects = newSelection.ToArray();
            }
            else
            {
                propertyGridData.SelectedObjects = null;
            }
        }
    }
}
