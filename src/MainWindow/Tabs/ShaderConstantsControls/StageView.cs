/*
 * A WinForms control split in two: the left panel lists constant buffer names in a single-column
 * list, the right panel hosts whatever data view the presenter hands it. The presenter sets the
 * header, the names and the selection through properties, and picking a row raises BufferSelected
 * so the presenter can load that buffer's data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using DBCommon;


namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    /// <summary>
    /// A generic view for displaying the state of a shader.
    /// </summary>
    public class StageView : UserControl, IStageView
    {
        /// <summary>
        /// Initializes a new instance of the StageView class.
        /// </summary>
        public StageView()
        {
            InitializeComponent();

            listViewConstantBufferIDs.GridLines = true;
            listViewConstantBufferIDs.View = View.Details;
            listViewConstantBufferIDs.MultiSelect = false;
            listViewConstantBufferIDs.FullRowSelect = true;
            // A single column whose header shows ConstantsName; with one column it is also the
            // last, so HideSecondColumn resizes it.
            listViewConstantBufferIDs.Columns.Add("");
            listViewConstantBufferIDs.Columns[0].Width = 110;

            HideSecondColumn();
        }

        /// <summary>
        /// Gets or sets the name of the buffer type (e.g. rtvs, srvs) to display
        /// at the top of the list.
        /// </summary>
        public string ConstantsName
        {
            get { return listViewConstantBufferIDs.Columns[0].Text; }
            set { listViewConstantBufferIDs.Columns[0].Text = value; }
        }

        /// <summary>
        /// Gets or sets the buffer IDs to display in the view.
        /// </summary>
        public IEnumerable<string> ConstantsList
        {
            get { return _constantNames; }
            set
            {
                // The list is cleared even for null, so a null value leaves it empty.
                _constantNames = value;
                listViewConstantBufferIDs.Items.Clear();
                if (value == null)
                    return;
                // One item per name, its text being the name; CurrentConstantID later matches on
                // this text.
                var convertedIDs = value.Select(constantName => new ListViewItem(constantName)).ToArray();
                listViewConstantBufferIDs.Items.AddRange(convertedIDs);
            }
        }

        /// <summary>
        /// Gets or sets the ID of the constants currently selected.
        /// </summary>
        public string CurrentConstantID
        {
            get
            {
                // Returns an empty string, not null, when nothing is selected.
                var currentID = string.Empty;
                if (listViewConstantBufferIDs.SelectedIndices.Count > 0)
                {
                    var selectedIndex = listViewConstantBufferIDs.SelectedIndices[0];
                    currentID = listViewConstantBufferIDs.Items[selectedIndex].Text;
                }

                return currentID;
            }
            set
            {
                // Selects the first item whose text matches; if none matches, the current
                // selection is left as is.
                foreach (ListViewItem item in listViewConstantBufferIDs.Items)
                {
                    if (item.Text != value)
                    {
                        continue;
                    }
                    item.Selected = true;
                    break;
                }
            }
        }


        public void SetDataView(object view)
        {
            // A replaced view is detached from the panel; passing the same instance again just
            // re-docks it.
            if (_dataView != null && _dataView != view)
                _dataView.Parent = null;
            // The object must be a UserControl, or the cast throws.
            _dataView = (UserControl)view;
            _dataView.Dock = DockStyle.Fill;
            _dataView.Parent = splitContainer1.Panel2;
        }

        /// <summary>
        /// Returned when the selection of constant data changes.
        /// </summary>
        public event EventHandler<EventArgs> BufferSelected;
        /// <summary>
        /// Invokes the BufferSelected event.
        /// </summary>
        public void InvokeBufferSelected()
        {
            var handler = BufferSelected;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new SplitContainer();
            this.listViewConstantBufferIDs = new ListView();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = FixedPanel.Panel1;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.listViewConstantBufferIDs);
            this.splitContainer1.Size = new Size(258, 297);
            this.splitContainer1.SplitterDistance = 120;
            this.splitContainer1.TabIndex = 1;
            this.splitContainer1.SplitterMoved += SplitContainer1SplitterMoved;
            // 
            // listViewConstantBufferIDs
            // 
            this.listViewConstantBufferIDs.Dock = DockStyle.Fill;
            this.listViewConstantBufferIDs.HideSelection = false;
            this.listViewConstantBufferIDs.Location = new Point(0, 0);
            this.listViewConstantBufferIDs.Name = "listViewConstantBufferIDs";
            this.listViewConstantBufferIDs.Scrollable = false;
            this.listViewConstantBufferIDs.Size = new Size(120, 297);
            this.listViewConstantBufferIDs.TabIndex = 0;
            this.listViewConstantBufferIDs.UseCompatibleStateImageBehavior = false;
            this.listViewConstantBufferIDs.SelectedIndexChanged += listViewConstantBufferIDs_SelectedIndexChanged;
            // 
            // StageView
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "StageView";
            this.Size = new Size(258, 297);
            this.splitContainer1.Panel1.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        
        #endregion

        /// <summary>
        /// Hides the second column so there is no extra space to the right of the first column.
        /// </summary>
        private void HideSecondColumn()
        {
            if (listViewConstantBufferIDs.Columns.Count > 0)
                listViewConstantBufferIDs.Columns[listViewConstantBufferIDs.Columns.Count - 1].Width = -2;
        }

        #region Private instance variables

        private IEnumerable<string> _constantNames;
        private IContainer components;
        private UserControl _dataView;
        private SplitContainer splitContainer1;
        private ListView listViewConstantBufferIDs;

        #endregion
        /// <summary>
        /// Explicit interface member mapped onto the control's own Name property.
        /// </summary>
        string IStageView.Name { get { return Name; } set { Name = value; } }


        #region Event Handlers

        private void listViewConstantBufferIDs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndexChanged also fires when the selection is cleared, for example by
            // Items.Clear in ConstantsList; forwarding only when an item is selected keeps those
            // from reaching the presenter.
            if (listViewConstantBufferIDs.SelectedIndices.Count > 0)
            {
                InvokeBufferSelected();
            }
        }
        private void SplitContainer1SplitterMoved(object sender, SplitterEventArgs e)
        {
            // Refits the column to the list's new width after the splitter moves.
            HideSecondColumn();
        }
        #endregion
    }
}
