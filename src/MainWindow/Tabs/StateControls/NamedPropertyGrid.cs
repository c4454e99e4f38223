/*
 * Shows a list of property names beside a PropertyGrid. Choosing a name asks every current data
 * source for that property and shows all the returned objects at once in the grid. The names come
 * once from the source passed to the constructor, while SetDataSources swaps the sources and
 * refreshes the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.StateControls
{
    public partial class NamedPropertyGrid : UserControl
    {
        List<INamedProperty> m_dataSources;

        /// <summary>
        /// The second argument only supplies the list of names; its properties are never shown.
        /// </summary>
        public NamedPropertyGrid(Control parent, INamedProperty bogusSource)
        {
            InitializeComponent();

            this.Parent = parent;
            this.Dock = DockStyle.Fill;

            m_dataSources = new List<INamedProperty>();

            listNames.Columns.Add("");
            listNames.View = View.Details;
            listNames.Columns[0].Width = 200;
            listNames.MultiSelect = false;

            if (bogusSource != null)
            {
                foreach (var name in bogusSource.GetNames())
                {
                    ListViewItem item = new ListViewItem(name);
                    // The name is stored in Tag, and the selection handler reads it back from
                    // there.
                    item.Tag = name;
                    listNames.Items.Add(item);
                }
            }

            if (listNames.Items.Count > 0)
            {
                listNames.Items[0].Selected = true;
            }
        }

        public virtual void SetDataSources(List<INamedProperty> data)
        {
            // Passing null leaves the grid empty until non-null sources are set.
            m_dataSources = data;
            listNames_SelectedIndexChanged(null, null);
        }

        protected virtual void listNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared first so that an early return, or no selected item, leaves an empty grid.
            propertyGridData.SelectedObjects = null;
            if (m_dataSources == null)
            {
                return;
            }

            if (listNames.SelectedItems.Count > 0)
            {
                string name = listNames.SelectedItems[0].Tag as string;

                List<object> toBeSelected = new List<object>();
                foreach (var source in m_dataSources)
                {
                    // Each source returns one object for the name, in the order of the source
                    // list.
                    toBeSelected.Add(source.GetProperty(name));
                }

                propertyGridData.SelectedObjects = toBeSelected.ToArray();
            }
        }
    }
}
