using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DBCommon;
using Database;
using Database.Elements;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Tabs.StateControls
{
    /// <summary>
    /// The DX9 lights of the selected ergs: a light chosen by name at the top, and its properties
    /// below. With several ergs selected the grid shows each light in all of them at once, so a
    /// value that differs between ergs is left blank.
    /// </summary>
    public class Lights : UserControl
    {
        private Control m_parent;
        private ComboBox m_comboLights;
        private PropertyGrid m_propertyGrid;
        private List<INamedProperty> m_lightBlocks = new List<INamedProperty>();
        private bool m_dying;

        public Lights(Control parent)
        {
            // Like the other DX9 state views, the controls go on the given parent, not on this
            // control.
            m_parent = parent;

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 30;

            Label label = new Label();
            label.Text = LocalizationStrings.LightTab_LabelLightIndex;
            label.AutoSize = true;
            label.Location = new Point(6, 8);
            top.Controls.Add(label);

            m_comboLights = new ComboBox();
            m_comboLights.DropDownStyle = ComboBoxStyle.DropDownList;
            m_comboLights.Location = new Point(60, 4);
            m_comboLights.Width = 150;
            m_comboLights.SelectedIndexChanged += comboLights_SelectedIndexChanged;
            top.Controls.Add(m_comboLights);

            m_propertyGrid = new PropertyGrid();
            m_propertyGrid.Dock = DockStyle.Fill;
            m_propertyGrid.ToolbarVisible = false;

            // Fill first, then Top, so the grid takes the room the panel leaves.
            m_parent.Controls.Add(m_propertyGrid);
            m_parent.Controls.Add(top);
        }

        /// <summary>
        /// Reads the light data blocks of the selection; the lists are rebuilt when they arrive.
        /// </summary>
        public void LightSelectionChanged(List<ID> lightBlockIds)
        {
            Main.Cutie.GetDataBlocks(lightBlockIds, LightDataBlocksCallback);
        }

        /// <summary>
        /// After this, callbacks that come late return without touching the controls.
        /// </summary>
        public void Deleting()
        {
            m_dying = true;
        }

        /// <summary>
        /// Can be called on any thread; it posts itself to the UI thread.
        /// </summary>
        protected void LightDataBlocksCallback(List<DataBlock> dataBlocks)
        {
            if (m_dying)
                return;

            if (m_parent.InvokeRequired)
            {
                m_parent.BeginInvoke(new DataBlocksCallback(LightDataBlocksCallback), dataBlocks);
                return;
            }

            m_lightBlocks = dataBlocks.Select(block => block.MyLiaison as INamedProperty).Where(block => block != null).ToList();

            // Every light that any selected erg has, in the order first met; the chosen one stays
            // chosen if it is still there.
            string selected = m_comboLights.SelectedItem as string;
            List<string> names = new List<string>();
            foreach (INamedProperty block in m_lightBlocks)
            {
                foreach (string name in block.GetNames())
                {
                    if (!names.Contains(name))
                        names.Add(name);
                }
            }

            m_comboLights.BeginUpdate();
            m_comboLights.Items.Clear();
            m_comboLights.Items.AddRange(names.ToArray());
            m_comboLights.EndUpdate();

            if (names.Count == 0)
                ShowLight();
            else
                m_comboLights.SelectedIndex = Math.Max(0, names.IndexOf(selected));
        }

        private void comboLights_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowLight();
        }

        /// <summary>
        /// Shows the chosen light from every selected erg that has it.
        /// </summary>
        private void ShowLight()
        {
            string name = m_comboLights.SelectedItem as string;
            if (name == null)
            {
                m_propertyGrid.SelectedObjects = null;
                return;
            }

            m_propertyGrid.SelectedObjects = m_lightBlocks
                .Where(block => block.GetNames().Contains(name))
                .Select(block => block.GetProperty(name))
                .ToArray();
        }
    }
}
