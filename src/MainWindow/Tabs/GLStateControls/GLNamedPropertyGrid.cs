/*
 * Fills the parent with a two-pane view: a single-column list of the names the IGLNamedProperty
 * source returns, and a property grid showing the object the source gives for the selected name.
 * Each list item stores its name in Tag, which the selection handler passes back to GetProperty.
 */
using System;
using System.Windows.Forms;
using Database.Liaisons.OpenGL.Structures;

namespace Framealyzer.MainWindow.Tabs.GLStateControls
{
    public partial class GLNamedPropertyGrid : UserControl
    {
        IGLNamedProperty m_dataSource;

        public GLNamedPropertyGrid(Control parent, IGLNamedProperty dataSource)
            : base()
        {
            InitializeComponent();

            this.Parent = parent;
            this.Dock = DockStyle.Fill;

            m_dataSource = dataSource;

            // Build list
            listNames.Columns.Add(dataSource.GetKeyName());
            listNames.View = View.Details;
            listNames.MultiSelect = false;

            string[] names = m_dataSource.GetNames();
            foreach (string name in names)
            {
                ListViewItem item = new ListViewItem(name);
                item.Tag = name;
                listNames.Items.Add(item);
            }

            // The first name is selected only when the list is non-empty, so an empty source
            // leaves the grid blank.
            if (listNames.Items.Count > 0)
                listNames.Items[0].Selected = true;
        }

        private void listNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selection changes also fire when an item is deselected; with nothing selected the
            // grid keeps its previous object.
            if (listNames.SelectedItems.Count > 0)
            {
                string name = (string)listNames.SelectedItems[0].Tag;
                propertyGridData.SelectedObject = m_dataSource.GetProperty(name);
            }
        }
    }
}
