/*
 * Toolbar user control that exposes its zoom buttons and axis and view combo boxes as events, and
 * tracks whether the revert button should be enabled. Most events forward their subscriptions
 * straight to the child controls. The view combo box is kept index-aligned with a list of graph
 * controllers. Dirty notifications from Main.Cutie enable the revert button, except for the one
 * notification that follows a revert, which is skipped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Database;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;


namespace Framealyzer.MainWindow.Controls
{
    public partial class ToolStripPanel : UserControl, IControl, IToolBar, IBarGraphSelector, IBarGraphButtons
    {
        private List<IErgBarGraphController> m_danceControllers = new List<IErgBarGraphController>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ToolStripPanel()
        {
            InitializeComponent();

            // Initialize all controls events
            toolStripButtonRevert.Click += new EventHandler(ToolStripEventHandler);

            // Anchoring to the right keeps the strip against the right edge when the panel is
            // resized.
            ts_buttons.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;

            // We monitor changes to make realtime analysis easier.
            Main.Cutie.DirtyLiaisonsNotifications += new VoidCallback(SomethingIsDirty);

            // Revert stays disabled until the first dirty notification arrives in
            // SomethingIsDirty.
            toolStripButtonRevert.Enabled = false;
        }


        void IControl.InitializeContents()
        {
            Main.Cutie.RegisterHideNewMetricValuesHandler(new EventHandler(OnHideNewMetricValues));

            // Under REAL_TIME_STATE the revert button is hidden rather than only disabled, so the
            // dirty logic below can still toggle Enabled without effect.
            if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.REAL_TIME_STATE)
            {
                toolStripButtonRevert.Visible = false;
            }
        }

        void IControl.DeleteContents()
        {
            
        }

        void IControl.ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            return;
        }


        #region IToolBar Members

        /// <summary>
        /// Add and remove hand the handler to the button itself, so subscribers receive the
        /// ToolStripButton as sender, not this panel.
        /// </summary>
        public event EventHandler XPlusClick
        {
            add { this.toolStripButtonXPlus.Click += value; }
            remove { this.toolStripButtonXPlus.Click -= value; }
        }

        public event EventHandler XMinusClick
        {
            add { this.toolStripButtonXMinus.Click += value; }
            remove { this.toolStripButtonXMinus.Click -= value; }
        }

        public event EventHandler YPlusClick
        {
            add { this.toolStripButtonYPlus.Click += value; }
            remove { this.toolStripButtonYPlus.Click -= value; }
        }

        public event EventHandler YMinusClick
        {
            add { this.toolStripButtonYMinus.Click += value; }
            remove { this.toolStripButtonYMinus.Click -= value; }
        }

        public event EventHandler ZoomOutClick
        {
            add { this.toolStripButtonZoomOut.Click += value; }
            remove { this.toolStripButtonZoomOut.Click -= value; }
        }

        /// <summary>
        /// Fires whenever the X combo box index changes, including when code sets it in
        /// PopulateAxisMenuX or SetMertricsOnChart.
        /// </summary>
        public event EventHandler XAxisSelectionChanged
        {
            add { this.toolStripComboBoxX.SelectedIndexChanged += value; }
            remove { this.toolStripComboBoxX.SelectedIndexChanged -= value; }
        }

        public event EventHandler YAxisSelectionChanged
        {
            add { this.toolStripComboBoxY.SelectedIndexChanged += value; }
            remove { this.toolStripComboBoxY.SelectedIndexChanged -= value; }
        }

        #endregion


        #region IBarGraphSelectionControl Members

        /// <summary>
        /// Items and m_danceControllers are appended in step, so combo index N maps to controller
        /// N; the first option added is auto-selected, which raises SelectedViewChanged for
        /// handlers that are already attached.
        /// </summary>
        public void AddViewOption(string name, IErgBarGraphController ergBarGraphController)
        {
            toolStripComboBoxView.Items.Add(name);
            m_danceControllers.Add(ergBarGraphController);

            if (toolStripComboBoxView.Items.Count == 1)
            {
                toolStripComboBoxView.SelectedIndex = 0;
            }
        }

        public event EventHandler SelectedViewChanged
        {
            add { this.toolStripComboBoxView.SelectedIndexChanged += value; }
            remove { this.toolStripComboBoxView.SelectedIndexChanged -= value; }
        }

        public IErgBarGraphController CurrentSelection
        {
            // Relies on that index alignment; the combo index is used directly as the list
            // position.
            get { return this.m_danceControllers[this.toolStripComboBoxView.SelectedIndex]; }
            set {

                // Selects by the display name, so value.Name must match the name passed to
                // AddViewOption.
                this.toolStripComboBoxView.SelectedItem = value.Name;
            }
        }
        #endregion

        public void PopulateAxisMenuX(List<string> metricNames, int selectedIndex)
        {
            this.toolStripComboBoxX.Items.Clear();

            foreach (string metric_name in metricNames)
            {
                toolStripComboBoxX.Items.Add("X: " + metric_name);
            }

            // After Clear, an index at or past the new item count leaves the box with no
            // selection; for example, 3 names with selectedIndex 3 selects nothing.
            if (selectedIndex < toolStripComboBoxX.Items.Count)
            {
                toolStripComboBoxX.SelectedIndex = selectedIndex;
            }
        }

        public void PopulateAxisMenuY(List<string> metricNames, int selectedIndex)
        {
            this.toolStripComboBoxY.Items.Clear();

            foreach (string metric_name in metricNames)
            {
                toolStripComboBoxY.Items.Add("Y: " + metric_name);
            }

            if (selectedIndex < toolStripComboBoxY.Items.Count)
            {
                toolStripComboBoxY.SelectedIndex = selectedIndex;
            }
        }
        #region Mystery Handlers
        /// <summary>
        /// Set when a revert is under way, so that the next dirty notification is taken as caused
        /// by the revert and skipped; it is read and written only on the UI thread.
        /// </summary>
        private bool m_revertPending = false;

        private void ToolStripEventHandler(object sender, EventArgs e)
        {
            if (toolStripButtonRevert == sender)
            {
                Main.Cutie.RevertAllModifications();
                m_revertPending = true;
                toolStripButtonRevert.Enabled = false;
                
            }
        }

        private void SomethingIsDirty()
        {
            // Notifications can come from other threads, so the method re-posts itself to the UI
            // thread before touching the button or m_revertPending.
            if (InvokeRequired)
            {
                BeginInvoke(new VoidCallback(SomethingIsDirty));
                return;
            }

            // Consumes the flag once: only the first notification after a revert is skipped, and a
            // later edit enables the button again.
            if (m_revertPending)
            {
                // we did this ourselves
                m_revertPending = false;
                return;
            }

            toolStripButtonRevert.Enabled = true;
        }

        private void OnHideNewMetricValues(object source, EventArgs args)
        {
            // We need to Invoke this earlier, in case they do all this on
            // the ui thread. (can get in a deadlock since the new graphics
            // will want access to the ui thread and pause automatically if
            // there's a revert happening)
            BeginInvoke(new VoidCallback(SomeSortOfRevertHappened));
        }
        /// <summary>
        /// Runs on the UI thread through BeginInvoke and applies the same state as a revert started
        /// from the button.
        /// </summary>
        private void SomeSortOfRevertHappened()
        {
            toolStripButtonRevert.Enabled = false;
            m_revertPending = true;
        }

        #endregion

        public void SetMertricsOnChart(string axis, string metric_name)
        {
            // The axis comparison ignores case, so "X" and "x" both match.
            if (axis.ToLower().Equals("x"))
            {
                foreach (object o in toolStripComboBoxX.Items)
                {
                    // Matching is by prefix and the first hit wins; with items "X: Time" and "X:
                    // TimeTotal", asking for "Time" selects "X: Time", while asking for "Ti"
                    // selects whichever of them comes first.
                    if (o.ToString().StartsWith("X: " + metric_name))
                    {
                        toolStripComboBoxX.SelectedIndex = toolStripComboBoxX.Items.IndexOf(o);
                        return;
                    }
                }
            }
            else if (axis.ToLower().Equals("y"))
            {
                foreach (object o in toolStripComboBoxY.Items)
                {
                    if (o.ToString().StartsWith("Y: " + metric_name))
                    {
                        toolStripComboBoxY.SelectedIndex = toolStripComboBoxY.Items.IndexOf(o);
                        return;
                    }
                }
            }
            // Reached when the axis is neither x nor y, or when no item starts with the metric
            // name.
            throw (new GT.ManagedException(GT.MANAGED_ERROR_CLASS.MANAGER, GT.MANAGED_RETURN.INVALID_ARGUMENT, "Incorrect metric name: " + metric_name + "; or axis name: " + axis));
        }
    }
}
