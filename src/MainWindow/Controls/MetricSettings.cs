/*
 * Shows a dialog where the user ticks which metrics to collect from the full list held by
 * Main.Cutie. On load it copies the current user selection into a working list and fills the list
 * view. Ticking and unticking rows edit that working list; OK writes it back to
 * Main.Cutie.MetricInfoUser, while Cancel discards it. The timing metric is pinned as a grey first
 * row that cannot be unticked, both when rows are inserted and under column sorting. Typing in the
 * search box rebuilds the rows from the full list and keeps tick state from the working list.
 */
using Database.Playback.Metrics;
using GT;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

namespace Framealyzer.MainWindow.Controls
{
    public class MetricSettings : Form
    {
        private IContainer components = null;
        private Button metricSettingsButtonOK;
        private Button metricSettingsButtonCancel;
        private ToolTip toolTipMetricSettings;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the container's components, such as the tool tip; base.Dispose runs in
            // every case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// The Ascending sort order set here is replaced by None in the constructor, so rows stay
        /// in insertion order until a header is clicked.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Framealyzer.MainWindow.Controls.MetricSettings));
            this.metricSettingsButtonOK = new System.Windows.Forms.Button();
            this.metricSettingsButtonCancel = new System.Windows.Forms.Button();
            this.toolTipMetricSettings = new System.Windows.Forms.ToolTip(this.components);
            this.metricSearchTextBox = new MetricSettingSearch();
            this.AllMetricsListView = new System.Windows.Forms.ListView();
            this.MetricName = new System.Windows.Forms.ColumnHeader();
            this.MetricUnit = new System.Windows.Forms.ColumnHeader();
            this.MetricDescription = new System.Windows.Forms.ColumnHeader();
            this.labelSearch = new System.Windows.Forms.Label();
            this.SelectAllMetricsButton = new System.Windows.Forms.Button();
            this.UnselectAllMetricsButton = new System.Windows.Forms.Button();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.F1HelpLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // metricSettingsButtonOK
            // 
            this.metricSettingsButtonOK.Location = new System.Drawing.Point(598, 342);
            this.metricSettingsButtonOK.Name = "metricSettingsButtonOK";
            this.metricSettingsButtonOK.Size = new System.Drawing.Size(85, 28);
            this.metricSettingsButtonOK.TabIndex = 5;
            this.metricSettingsButtonOK.Text = "&OK";
            this.metricSettingsButtonOK.UseVisualStyleBackColor = true;
            this.metricSettingsButtonOK.Click += new System.EventHandler(this.metricSettingsButtonOK_Click);
            this.metricSettingsButtonOK.Anchor = (AnchorStyles.Right|AnchorStyles.Bottom);
            // 
            // metricSettingsButtonCancel
            // 
            this.metricSettingsButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.metricSettingsButtonCancel.Location = new System.Drawing.Point(698, 342);
            this.metricSettingsButtonCancel.Name = "metricSettingsButtonCancel";
            this.metricSettingsButtonCancel.Size = new System.Drawing.Size(85, 28);
            this.metricSettingsButtonCancel.TabIndex = 6;
            this.metricSettingsButtonCancel.Text = "&Cancel";
            this.metricSettingsButtonCancel.UseVisualStyleBackColor = true;
            this.metricSettingsButtonCancel.Click += new System.EventHandler(this.metricSettingsButtonCancel_Click);
            this.metricSettingsButtonCancel.Anchor = (AnchorStyles.Right|AnchorStyles.Bottom);
            // 
            // metricSearchTextBox
            // 
            this.metricSearchTextBox.Anchor = (AnchorStyles.Left|AnchorStyles.Bottom);
            this.metricSearchTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.metricSearchTextBox.Location = new System.Drawing.Point(18, 347);
            this.metricSearchTextBox.Name = "metricSearchTextBox";
            this.metricSearchTextBox.Size = new System.Drawing.Size(247, 20);
            this.metricSearchTextBox.TabIndex = 0;
            this.toolTipMetricSettings.SetToolTip(this.metricSearchTextBox, "search for metrics based upon strings");
            this.metricSearchTextBox.TextChanged += new System.EventHandler(this.metricSearchTextBox_TextChanged);
            // 
            // AllMetricsListView
            // 
            this.AllMetricsListView.Alignment = System.Windows.Forms.ListViewAlignment.Default;
            this.AllMetricsListView.Anchor = (AnchorStyles)((AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right));
            this.AllMetricsListView.AutoArrange = false;
            this.AllMetricsListView.CheckBoxes = true;
            this.AllMetricsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.MetricName,
            this.MetricUnit,
            this.MetricDescription});
            this.AllMetricsListView.Location = new System.Drawing.Point(12, 12);
            this.AllMetricsListView.MinimumSize = new Size(200,200);
            this.AllMetricsListView.Name = "AllMetricsListView";
            this.AllMetricsListView.ShowItemToolTips = true;
            this.AllMetricsListView.Size = new System.Drawing.Size(770, 297);
            this.AllMetricsListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.AllMetricsListView.TabIndex = 0;
            this.AllMetricsListView.UseCompatibleStateImageBehavior = false;
            this.AllMetricsListView.View = System.Windows.Forms.View.Details;
            // 
            // MetricName
            // 
            this.MetricName.Text = "Name";
            this.MetricName.Width = 175;
            // 
            // MetricUnit
            // 
            this.MetricUnit.Text = "Unit";
            this.MetricUnit.Width = 100;
            // 
            // MetricDescription
            // 
            this.MetricDescription.Text = "Description";
            this.MetricDescription.Width = 485;
            // 
            // labelSearch
            // 
            this.labelSearch.Anchor = (AnchorStyles.Left|AnchorStyles.Bottom);
            this.labelSearch.Location = new System.Drawing.Point(18, 324);
            this.labelSearch.Name = "labelSearch";
            this.labelSearch.Size = new System.Drawing.Size(60, 13);
            this.labelSearch.TabIndex = 1;
            this.labelSearch.Text = "&Search:";
            // 
            // SelectAllMetricsButton
            // 
            this.SelectAllMetricsButton.Location = new System.Drawing.Point(297, 342);
            this.SelectAllMetricsButton.Name = "SelectAllMetricsButton";
            this.SelectAllMetricsButton.Size = new System.Drawing.Size(122, 27);
            this.SelectAllMetricsButton.TabIndex = 3;
            this.SelectAllMetricsButton.Text = "Select &All Metrics";
            this.SelectAllMetricsButton.UseVisualStyleBackColor = true;
            this.SelectAllMetricsButton.Click += new System.EventHandler(this.SelectAllMetricsButton_Click);
            this.SelectAllMetricsButton.Anchor = (AnchorStyles.Right|AnchorStyles.Bottom);
            // 
            // UnselectAllMetricsButton
            // 
            this.UnselectAllMetricsButton.Location = new System.Drawing.Point(425, 342);
            this.UnselectAllMetricsButton.Name = "UnselectAllMetricsButton";
            this.UnselectAllMetricsButton.Size = new System.Drawing.Size(122, 28);
            this.UnselectAllMetricsButton.TabIndex = 4;
            this.UnselectAllMetricsButton.Text = "&Unselect All Metrics";
            this.UnselectAllMetricsButton.UseVisualStyleBackColor = true;
            this.UnselectAllMetricsButton.Click += new System.EventHandler(this.UnselectAllMetricsButton_Click);
            this.UnselectAllMetricsButton.Anchor = (AnchorStyles.Right|AnchorStyles.Bottom);
            // 
            // F1HelpLabel
            // 
            this.F1HelpLabel.AutoSize = true;
            this.F1HelpLabel.Location = new System.Drawing.Point(18, 375);
            this.F1HelpLabel.Name = "F1HelpLabel";
            this.F1HelpLabel.Size = new System.Drawing.Size(122, 13);
            this.F1HelpLabel.TabIndex = 4;
            this.F1HelpLabel.Text = "Press F1 for more details.";
            this.F1HelpLabel.Anchor = (AnchorStyles.Left|AnchorStyles.Bottom);
            // 
            // Metric Settings
            // 
            this.AcceptButton = this.metricSettingsButtonOK;
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Dialog;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.metricSettingsButtonCancel;
            this.ClientSize = new System.Drawing.Size(795, 404);
            this.Controls.Add(this.UnselectAllMetricsButton);
            this.Controls.Add(this.SelectAllMetricsButton);
            this.Controls.Add(this.metricSearchTextBox);
            this.Controls.Add(this.labelSearch);
            this.Controls.Add(this.AllMetricsListView);
            this.Controls.Add(this.metricSettingsButtonCancel);
            this.Controls.Add(this.metricSettingsButtonOK);
            this.Controls.Add(this.F1HelpLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MaximumSize = new Size(1200, 1200);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(811, 420);
            this.Name = "MetricSettings";
            this.helpProvider1.SetShowHelp(this, true);
            this.ShowInTaskbar = false;
            this.Text = "Metric Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Text box that paints its own placeholder hint while it is empty and unfocused, by
        /// switching WinForms to user painting only in that state.
        /// </summary>
        private class MetricSettingSearch : TextBox
        {
            private bool m_bUserPaint;

            public MetricSettingSearch()
            {
                UserPaint = true;
            }

            /// <summary>
            /// Turning on ControlStyles.UserPaint makes WinForms call the OnPaint and
            /// OnPaintBackground overrides below instead of the native text box drawing; the setter
            /// calls SetStyle only when the value changes.
            /// </summary>
            private bool UserPaint
            {
                get
                {
                    return m_bUserPaint;
                }
                set
                {
                    if (m_bUserPaint != value) SetStyle(ControlStyles.UserPaint, m_bUserPaint = value);
                }
            }

            protected override void OnLostFocus(EventArgs e)
            {
                // Leaving the box brings the hint back only if nothing was typed.
                UserPaint = ("" == base.Text);
                base.OnLostFocus(e);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                // Gaining focus always returns to native painting, so the caret and typed text are
                // shown.
                UserPaint = false;
                base.OnGotFocus(e);
            }

            protected override void OnTextChanged(EventArgs e)
            {
                // Text set from code while the box is unfocused, for example cleared to empty,
                // turns the hint back on.
                if (this.Focused) UserPaint = false;
                else UserPaint = ("" == base.Text);
                base.OnTextChanged(e);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (UserPaint)
                    e.Graphics.FillRectangle(Brushes.White, this.ClientRectangle);
                else
                    base.OnPaintBackground(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (UserPaint)
                {
                    // The hint uses a regular face, unlike the bold font set on the box in
                    // InitializeComponent.
                    Font dumbFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                    e.Graphics.DrawString("(type metric search strings here)", dumbFont, Brushes.LightGray, new PointF(0, 0));
                }
                else
                    base.OnPaint(e);
            }
        }

        private MetricSettingSearch metricSearchTextBox;
        private ListView AllMetricsListView;
        private ColumnHeader MetricName;
        private ColumnHeader MetricUnit;
        private ColumnHeader MetricDescription;
        private Label labelSearch;
        private Button SelectAllMetricsButton;
        private Button UnselectAllMetricsButton;
        private HelpProvider helpProvider1;
        private Label F1HelpLabel;
        /// <summary>
        /// Index of the column last sorted on; it starts at 0, the Name column, and decides whether
        /// a header click flips the order or starts ascending.
        /// </summary>
        private int m_column;

        /// <summary>
        /// Orders rows by the text of one column, but always ranks the row whose Tag is the timing
        /// metric first; the descending flip applies only to the text comparison, so that row stays
        /// on top in both orders.
        /// </summary>
        private class AllMetricsListComparer : IComparer
        {
            public AllMetricsListComparer()
            {
                m_column = 0;
                m_sortOrder = SortOrder.Ascending;
            }

            public AllMetricsListComparer(int column, SortOrder sortOrder, MetricInfo gpuDurationMetricInfo)
            {
                m_column = column;
                m_sortOrder = sortOrder;
                m_gpuDurationMetricInfo = gpuDurationMetricInfo;
            }

            public int Compare(object obj1, object obj2)
            {
                int result = 0;

                ListViewItem item1 = (ListViewItem)obj1;
                ListViewItem item2 = (ListViewItem)obj2;

                // NOTE: gpu duration moved to the first row, cannot be compare here

                // lookup
                if (m_gpuDurationMetricInfo == ((MetricInfo)item1.Tag))
                {
                    if (m_gpuDurationMetricInfo == ((MetricInfo)item2.Tag))
                    {
                        result = 0;
                    }
                    else
                    {
                        result = -1;
                    }
                }
                else if (m_gpuDurationMetricInfo == ((MetricInfo)item2.Tag))
                {
                    result = 1;
                }
                else
                {
                    // string.Compare is culture-aware, so a column of numbers sorts as text, for
                    // example "10" before "9".
                    string text1 = item1.SubItems[m_column].Text;
                    string text2 = item2.SubItems[m_column].Text;

                    result = string.Compare(text1, text2);
                    if (SortOrder.Descending == m_sortOrder)
                    {
                        result *= -1;
                    }
                }
                return result;
            }

            private int m_column;
            private SortOrder m_sortOrder;
            private MetricInfo m_gpuDurationMetricInfo;
        };

        /// <summary>
        /// Both values are read from Main.Cutie when the form is constructed; the index picks the
        /// timing metric out of the available list, and the reference comparisons below use that
        /// entry to find its row.
        /// </summary>
        private int m_timingMetricIndex = Main.Cutie.TimingMetricIndexAllAvailable;
        /// <summary>
        /// Working copy of the selection, created in the Load handler; it stays null until then,
        /// and the ItemChecked handler needs it.
        /// </summary>
        private List<MetricInfo> m_selectedMetricData;
        private List<MetricInfo> m_AvailableMetricData = Main.Cutie.MetricInfoAll;

        public MetricSettings()
        {
            InitializeComponent();

            AllMetricsListView.TabStop = false;
            AllMetricsListView.FullRowSelect = true;
            AllMetricsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Clickable;
            AllMetricsListView.Sorting = SortOrder.None;
            // Header clicks switch sorting to the custom comparer in allMetricsList_ColumnClick.
            AllMetricsListView.ColumnClick += new ColumnClickEventHandler(allMetricsList_ColumnClick);
            AllMetricsListView.ColumnWidthChanged += new ColumnWidthChangedEventHandler(AllMetricsListView_ColumnWidthChanged);
            Load += new EventHandler(MetricSettings_Load);
            AllMetricsListView.ItemChecked += new ItemCheckedEventHandler(AllMetricsListView_ItemChecked);
            AllMetricsListView.SizeChanged += new EventHandler(AllMetricsListView_SizeChanged);
            helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Menu_Edit_FA.htm";
        }

        private void AllMetricsListView_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            //for last column don't allow 0 width set it to automatic
            if (AllMetricsListView.Columns[e.ColumnIndex].Width == 0)
                AllMetricsListView.Columns[e.ColumnIndex].Width = -1; //-1 is the value for AUTO
        }

        /// <summary>
        /// Runs on every resize of the list, so the description column keeps filling whatever width
        /// remains.
        /// </summary>
        private void AllMetricsListView_SizeChanged(object sender, EventArgs e)
        {
            AllMetricsListView.Columns[AllMetricsListView.Columns.Count - 1].Width = -2; //make width of last column span out list view control area
        }

        private void AddMetricToList(MetricInfo metric, bool bChecked)
        {
            ListViewItem item = new ListViewItem(new string[] { metric.Name, metric.Units, metric.Description }, AllMetricsListView.Items.Count);
            item.ToolTipText = metric.Description;
            item.Tag = metric;
            item.Checked = bChecked;

            // The timing metric goes in at index 0 in grey; every other metric is appended.
            if ((object)m_AvailableMetricData[m_timingMetricIndex] == (object)metric) // reference equality
            {
                item.ForeColor = Color.DarkGray;
                AllMetricsListView.Items.Insert(0, item);
            }
            else
            {
                AllMetricsListView.Items.Add(item);
            }
        }

        private void AllMetricsListView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Re-ticks the timing row whenever it is unticked, which also undoes Unselect All for
            // that row; this handler never adds that metric to the working list or removes it.
            if ((object)m_AvailableMetricData[m_timingMetricIndex] == (object)e.Item.Tag) // reference equality
            {
                if (false == e.Item.Checked) e.Item.Checked = true;
            }
            else
            {
                // Adds only metrics not yet in the selection, since this event also fires when
                // ticked rows are added to the list view again.
                if (e.Item.Checked)
                {
                    if (!m_selectedMetricData.Contains((MetricInfo)e.Item.Tag)) m_selectedMetricData.Add((MetricInfo)e.Item.Tag);
                }
                else
                    m_selectedMetricData.Remove((MetricInfo)e.Item.Tag);
            }
        }

        private void MetricSettings_Load(object sender, EventArgs e)
        {
            // Created before any rows are added, since the ItemChecked handler reads it during
            // population; working on a copy leaves MetricInfoUser untouched until OK.
            m_selectedMetricData = new List<MetricInfo>(Main.Cutie.MetricInfoUser);
            AllMetricsListView.BeginUpdate();
            foreach (MetricInfo metric in m_AvailableMetricData)
            {
                bool bChecked = m_selectedMetricData.Contains(metric);
                AddMetricToList(metric, bChecked);
            }
            AllMetricsListView.EndUpdate();
        }

        private void metricSearchTextBox_TextChanged(object sender, EventArgs e)
        {
            // Splits the lowered text on spaces and keeps a metric only if every non-empty word
            // occurs in its name, units or description; "gpu time" keeps a metric whose name
            // contains gpu and whose description contains time. Empty text lists every metric.
            AllMetricsListView.Items.Clear();
            string[] words = metricSearchTextBox.Text.ToLower().Split(' ');
            foreach (MetricInfo info in m_AvailableMetricData)
            {
                bool IMatchAllWords = true; // innocent until proven guilty

                foreach (string word in words)
                {
                    string trimword = word.Trim();
                    if ("" == trimword)
                        continue;

                    if ((false == info.Name.ToLower().Contains(trimword)) &&
                        (false == info.Units.ToLower().Contains(trimword)) &&
                        (false == info.Description.ToLower().Contains(trimword)))
                    {
                        IMatchAllWords = false;
                        break;
                    }
                }

                if (IMatchAllWords)
                {
                    // Tick state comes from the working list, so ticks survive rows being filtered
                    // out and back in.
                    bool bChecked = m_selectedMetricData.Contains(info);
                    AddMetricToList(info, bChecked);
                }
            }
        }

        private void metricSettingsButtonCancel_Click(object sender, EventArgs e)
        {
            // Closes without writing back, leaving MetricInfoUser as it was.
            Close();
        }

        private void metricSettingsButtonOK_Click(object sender, EventArgs e)
        {
            // Hands over the working list itself as the new user selection.
            Main.Cutie.MetricInfoUser = m_selectedMetricData;
            Close();
        }

        private void allMetricsList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Clicking the same column again flips between ascending and descending; clicking
            // another column remembers that column and starts ascending.
            if (AllMetricsListView.Sorting == SortOrder.None)
                AllMetricsListView.Sorting = SortOrder.Ascending;

            if (e.Column == m_column)
            {
                if (SortOrder.Ascending == AllMetricsListView.Sorting)
                {
                    AllMetricsListView.Sorting = SortOrder.Descending;
                }
                else if (SortOrder.Descending == AllMetricsListView.Sorting)
                {
                    AllMetricsListView.Sorting = SortOrder.Ascending;
                }
            }
            else
            {
                m_column = e.Column;
                AllMetricsListView.Sorting = SortOrder.Ascending;
            }

            // Assigning a new comparer re-sorts the rows by the chosen column and order.
            AllMetricsListView.ListViewItemSorter = new AllMetricsListComparer(e.Column, AllMetricsListView.Sorting, m_AvailableMetricData[m_timingMetricIndex]);
        }

        private void SelectAllMetricsButton_Click(object sender, EventArgs e)
        {
            SelectAllMetrics(true);
        }

        private void UnselectAllMetricsButton_Click(object sender, EventArgs e)
        {
            SelectAllMetrics(false);
        }

        /// <summary>
        /// Ticks or unticks only the rows currently shown, so a search narrows its effect; each
        /// change goes through ItemChecked and updates the working list.
        /// </summary>
        private void SelectAllMetrics(bool bSelect)
        {
            foreach (ListViewItem metricItem in AllMetricsListView.Items)
            {
                metricItem.Checked = bSelect;
            }
        }
    }

}
