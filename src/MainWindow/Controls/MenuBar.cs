/*
 * Builds a four-menu strip (File, Edit, View, Help) and routes most item clicks through one
 * dispatcher, MenuItemSelected, which compares the sender with each field and calls into
 * Main.Instance or Program.MainForm. A fixed set of items starts disabled and is switched by
 * SetFileReferenceState, which InitializeContents calls with true. Four fixed recent-file slots
 * are filled from RecentlyUsedFiles. Outside code attaches behaviour to select all, scroll to
 * selected erg, large view and show metric range through the Register methods. Saved settings
 * reopen the API details panel when Main raises Initializing, and they persist the metric range
 * toggle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using DBCommon;
using GT;
using Framealyzer.Internals;

namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// The control for the tool's menu bar.
    /// Provides common functionality of a menu bar,
    /// such as opening a capture file, setting or viewing options, opening the help menu, etc.
    /// </summary>
    public class MenuBar : UserControl, Internals.IControl
    {
        /// <summary>
        /// InitializeComponent never assigns this container, so the null check in Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MenuStrip menuStrip1;
        /// <summary>
        /// Despite the field names, this item's Text is "&amp;File", helpToolStripMenuItem's is
        /// "&amp;Edit", and helpToolStripMenuItem1's is "&amp;Help".
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem helloToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem menuItemOpen;
        private System.Windows.Forms.ToolStripMenuItem menuItemExit;
        private System.Windows.Forms.ToolStripMenuItem menuItemMetricConfiguration;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem menuItemSelectAllErgs;
        private System.Windows.Forms.ToolStripMenuItem menuItemScrollToSelectedErg;
        private System.Windows.Forms.ToolStripMenuItem menuItemLargeView;
        private System.Windows.Forms.ToolStripMenuItem menuItemSystemInformation;
        private System.Windows.Forms.ToolStripMenuItem menuItemOnlineHelp;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem menuItemShowMetricValuesRange;
        private System.Windows.Forms.ToolStripMenuItem menuItemApiDetails;
        private System.Windows.Forms.ToolStripMenuItem menuItemRecentFile0;
        private System.Windows.Forms.ToolStripMenuItem menuItemRecentFile1;
        private System.Windows.Forms.ToolStripMenuItem menuItemRecentFile2;
        private System.Windows.Forms.ToolStripMenuItem menuItemRecentFile3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem menuItemResetMetricSelections;
        private System.Windows.Forms.ToolStripMenuItem menuItemAbout;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem menuItemRestoreDefaults;
        private System.Windows.Forms.ToolStripMenuItem menuItemGLOpen;

        /// <summary>
        /// Holds the four recent-file items in display order, so PopulateRecentlyUsedFilesMenu can
        /// map the i-th path from GetFileList to slot i.
        /// </summary>
        private List<ToolStripMenuItem> m_menuItemRecentFiles = new List<ToolStripMenuItem>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MenuBar"/> class.
        /// </summary>
        public MenuBar()
        {
            // InitializeComponent must run first, because every menu field used below is created
            // there.
            InitializeComponent();
            // Starts in the no-capture state; the disabled items are enabled later through
            // IControl.InitializeContents.
            SetFileReferenceState(false);

            // One delegate is shared by many items, and MenuItemSelected tells them apart by
            // sender. Select all, scroll to selected erg, large view and show metric range are not
            // attached here; their behaviour comes from the Register methods.
            EventHandler handler = new EventHandler(MenuItemSelected);
            menuItemOpen.Click += handler;
            menuItemGLOpen.Click += handler;
            menuItemExit.Click += handler;
            menuItemMetricConfiguration.Click += handler;
            menuItemResetMetricSelections.Click += handler;
            menuItemApiDetails.Click += handler;
            menuItemSystemInformation.Click += handler;
            menuItemAbout.Click += handler;
            menuItemOnlineHelp.Click += handler;
            menuItemRestoreDefaults.Click += handler;

            // The large view item and the separator under it are hidden together, so the View menu
            // does not start with a lone separator.
            if (!Main.Instance.EnableWorkingView)
            {
                menuItemLargeView.Visible = false;
                toolStripSeparator2.Visible = false;
            }

            if (!Main.OpenGLSupportExposed)
            {
                menuItemGLOpen.Visible = false;
            }

            // The order of these additions fixes which path lands in which slot.
            m_menuItemRecentFiles.Add(menuItemRecentFile0);
            m_menuItemRecentFiles.Add(menuItemRecentFile1);
            m_menuItemRecentFiles.Add(menuItemRecentFile2);
            m_menuItemRecentFiles.Add(menuItemRecentFile3);
            foreach (ToolStripMenuItem menuItem in m_menuItemRecentFiles)
            {
                menuItem.Click += handler;
            }
            PopulateRecentlyUsedFilesMenu();

            // InitializedEventHandler runs when Main raises Initializing and may reopen the API
            // details panel.
            Main.Instance.Initializing += new EventHandler(InitializedEventHandler);
        }

        /// <summary>
        /// Populates the "recently used file" list.
        /// </summary>
        public void PopulateRecentlyUsedFilesMenu()
        {
            // Hides every slot first, so a slot filled by an earlier call does not stay visible
            // when the list has shrunk.
            foreach (ToolStripMenuItem menuItems in m_menuItemRecentFiles)
            {
                menuItems.Visible = false;
            }

            int i = 0;
            // Reads a fresh RecentlyUsedFiles on each call, so the menu reflects the list's
            // current contents.
            RecentlyUsedFiles recent = new RecentlyUsedFiles();
            List<string> fileList = recent.GetFileList();
            // Relies on GetFileList returning at most four paths, since m_menuItemRecentFiles has
            // four slots.
            foreach (string s in fileList)
            {
                m_menuItemRecentFiles[i].Text = s;
                m_menuItemRecentFiles[i].Visible = true;
                ++i;
            }

            // Example: two paths make slots 0 and 1 visible and leave i at 2, so the separator
            // shows. An empty list leaves i at 0, and the separator before Exit stays hidden.
            toolStripSeparator4.Visible = i != 0;
        }

        /// <summary>
        /// Selects all ergs.
        /// </summary>
        public void SelectAllErgs()
        {
            // PerformClick raises Click, so every handler given to RegisterSelectAllMenuHandler
            // runs as if the user had clicked.
            menuItemSelectAllErgs.PerformClick();
        }

        void IControl.InitializeContents()
        {
            // The setting can only set Checked to true; a false setting leaves the item's current
            // check state unchanged.
            SetFileReferenceState(true);

            if (Properties.Settings.Default.ShowMetricValuesRange)
            {
                menuItemShowMetricValuesRange.Checked = true;
            }
        }

        /// <summary>
        /// Called when the <see cref="Main"/> class is fully initialized.
        /// Opens the API details panel if the user was still using it when the last time he quit the program.
        /// </summary>
        /// <param name="sender">The object from which the event is sent.</param>
        /// <param name="e">Additional event information.</param>
        private void InitializedEventHandler(object sender, EventArgs e)
        {
            // The saved APIDetailsOpen flag decides whether the panel is reopened at startup.
            if (Properties.Settings.Default.APIDetailsOpen)
                Program.MainForm.OnApiDetails();
        }

        /// <summary>
        /// The menu bar keeps no per-capture or erg data, so this member and ErgSelectionChanged
        /// have nothing to do.
        /// </summary>
        void IControl.DeleteContents()
        {
        }

        void IControl.ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
        }

        /// <summary>
        /// Registers the handle for the <c>select all</c> menu option.
        /// </summary>
        /// <param name="handler">The <see cref="EventHandler"/> delegate.</param>
        public void RegisterSelectAllMenuHandler(EventHandler handler)
        {
            // Click handlers accumulate, so registering the same handler twice makes it run twice
            // per click.
            menuItemSelectAllErgs.Click += handler;
        }

        /// <summary>
        /// Registers the handle for the <c>scroll to selected erg</c> menu option.
        /// </summary>
        /// <param name="handler">The <see cref="EventHandler"/> delegate.</param>
        public void RegisterScrollToSelectedErgMenuHandler(EventHandler handler)
        {
            menuItemScrollToSelectedErg.Click += handler;
        }

        /// <summary>
        /// Registers the handle for the <c>large view</c> menu option.
        /// </summary>
        /// <param name="handler">The <see cref="EventHandler"/> delegate.</param>
        public void RegisterLargeViewMenuHandler(EventHandler handler)
        {
            menuItemLargeView.Click += handler;
        }

        /// <summary>
        /// Registers the handle for the <c>show metric values range</c> menu option.
        /// </summary>
        /// <param name="handler">The <see cref="EventHandler"/> delegate.</param>
        public void RegisterShowMetricValuesRangeHandler(EventHandler handler)
        {
            menuItemShowMetricValuesRange.Click += handler;
        }

        /// <summary>
        /// Called when a menu item is clicked.
        /// </summary>
        /// <param name="sender">The <see cref="ToolStripMenuItem"/> that was clicked.</param>
        /// <param name="e">Additional event info.</param>
        private void MenuItemSelected(object sender, EventArgs e)
        {
            // Reference comparisons pick the branch, and the first match wins. A sender matching
            // no field falls through with no effect.
            if (menuItemMetricConfiguration == sender)
            {
                // Forms shown with ShowDialog are not disposed when they close, which is why each
                // dialog here is disposed explicitly afterwards.
                MetricSettings metricSettingsDialog = new MetricSettings();
                metricSettingsDialog.ShowDialog();
                metricSettingsDialog.Dispose();
            }
            else if (menuItemSystemInformation == sender)
            {
                Info informationDialog = new Info();
                informationDialog.ShowDialog();
                informationDialog.Dispose();
            }
            else if (menuItemAbout == sender)
            {
                About aboutDialog = new About();
                aboutDialog.ShowDialog();
                aboutDialog.Dispose();
            }
            else if (menuItemOnlineHelp == sender)
            {
                // Checks for a network before launching a browser. Without one, the user gets a
                // message with the PDF download address instead.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    try
                    {
                        // Process.Start hands the help URL to the system's default handler; any
                        // failure is reported in an error box rather than thrown.
                        System.Diagnostics.Process.Start(OnlineHelp.GetURL(OnlineHelp.APP.FrameAnalyzer));
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(LocalizationStrings.ErrorMessage_WebBrowserException, LocalizationStrings.Info_FrameAnalyzer, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // The message is the string from Utility.GetString(70000), followed by the PDF
                    // download URL and a period.
                    MessageBox.Show(Utility.GetString(70000)
                        + OnlineHelp.GetPDFDownloadURL() + ".", LocalizationStrings.Info_FrameAnalyzer, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            else if (menuItemOpen == sender)
            {
                // The D3D and OpenGL items differ only in the graphics API passed to Main.
                Main.Instance.WantToOpenCaptureFileUsingConnectionMethod(Database.GRAPHICS_API.D3D);
            }
            else if (menuItemGLOpen == sender)
            {
                Main.Instance.WantToOpenCaptureFileUsingConnectionMethod(Database.GRAPHICS_API.OpenGL);
            }
            else if (menuItemRecentFile0 == sender)
            {
                // The slot's Text is the path set by PopulateRecentlyUsedFilesMenu, so opening a
                // recent file uses the displayed string directly.
                Main.Instance.OpenCaptureFileAndClosePrevious(menuItemRecentFile0.Text);
            }
            else if (menuItemRecentFile1 == sender)
            {
                Main.Instance.OpenCaptureFileAndClosePrevious(menuItemRecentFile1.Text);
            }
            else if (menuItemRecentFile2 == sender)
            {
                Main.Instance.OpenCaptureFileAndClosePrevious(menuItemRecentFile2.Text);
            }
            else if (menuItemRecentFile3 == sender)
            {
                Main.Instance.OpenCaptureFileAndClosePrevious(menuItemRecentFile3.Text);
            }
            else if (menuItemExit == sender)
            {
                Program.MainForm.Close();
            }
            else if (menuItemApiDetails == sender)
            {
                Program.MainForm.OnApiDetails();
            }
            else if (menuItemResetMetricSelections == sender)
            {
                Program.MainForm.OnResetMetricSelections();
            }
            else if (menuItemRestoreDefaults == sender)
            {
                ResetLayout();
            }
        }

        private void ResetLayout()
        {
            // Confirmation is asked only when a capture is open; with none open, the reset goes
            // ahead at once, and Cancel leaves everything as it was.
            bool doIt = true;
            if (Database.FrameDB.MrsCutie.IsFileOpen)
            {
                // The warning body comes from Utility.GetString(20012), and only OK lets the reset
                // proceed.
                doIt = MessageBox.Show(Utility.GetString(20012), "Restore Defaults Warning", MessageBoxButtons.OKCancel) == DialogResult.OK;
            }
            if (doIt)
            {
                // The open capture is closed before WantToOpenCaptureFile is called, so the reopen
                // starts from a closed state.
                Program.MainForm.CloseCaptureFilePlease(true);
                Program.MainForm.WantToOpenCaptureFile();
            }
        }

        /// <summary>
        /// Changes the state of certain menu bar options depending on whether a file is open or not.
        /// </summary>
        /// <param name="isOpen">Indicates whether a file is open.</param>
        public void SetFileReferenceState(bool isOpen)
        {
            // Open, the GL open item, recent files, Exit, Restore Defaults, Online Help and About
            // are not touched here and keep their current state.
            menuItemMetricConfiguration.Enabled = isOpen;
            menuItemSelectAllErgs.Enabled = isOpen;
            menuItemScrollToSelectedErg.Enabled = isOpen;
            menuItemLargeView.Enabled = isOpen;
            menuItemApiDetails.Enabled = isOpen;
            menuItemSystemInformation.Enabled = isOpen;
            menuItemShowMetricValuesRange.Enabled = isOpen;
            menuItemResetMetricSelections.Enabled = isOpen;
        }

        /// <summary>
        /// CheckOnClick flips Checked before Click is raised, so this reads the new state and saves
        /// it at once for InitializeContents to apply next time.
        /// </summary>
        private void showMetricRangeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.ShowMetricValuesRange = menuItemShowMetricValuesRange.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Releases the components container, when present, before the base control's own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the four drop-down menus and their items. The only click handler wired here is
        /// showMetricRangeToolStripMenuItem_Click; the others are attached by the constructor or
        /// the Register methods. Layout is suspended while items are added and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.helloToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemGLOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemRecentFile0 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemRecentFile1 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemRecentFile2 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemRecentFile3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemMetricConfiguration = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemResetMetricSelections = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemSelectAllErgs = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemScrollToSelectedErg = new System.Windows.Forms.ToolStripMenuItem();
            this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemLargeView = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemShowMetricValuesRange = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemApiDetails = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemRestoreDefaults = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemSystemInformation = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemOnlineHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.menuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.helloToolStripMenuItem,
                this.helpToolStripMenuItem,
                this.viewToolStripMenuItem,
                this.helpToolStripMenuItem1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.menuStrip1.Size = new System.Drawing.Size(448, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // helloToolStripMenuItem
            // 
            this.helloToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuItemOpen,
                this.menuItemGLOpen,
                this.toolStripSeparator3,
                this.menuItemRecentFile0,
                this.menuItemRecentFile1,
                this.menuItemRecentFile2,
                this.menuItemRecentFile3,
                this.toolStripSeparator4,
                this.menuItemExit});
            this.helloToolStripMenuItem.Name = "helloToolStripMenuItem";
            this.helloToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.helloToolStripMenuItem.Text = "&File";
            // 
            // menuItemOpen
            // 
            this.menuItemOpen.Name = "menuItemOpen";
            this.menuItemOpen.Size = new System.Drawing.Size(181, 22);
            this.menuItemOpen.Text = "&Open...";
            // 
            // menuItemGLOpen
            // 
            this.menuItemGLOpen.Name = "menuItemGLOpen";
            this.menuItemGLOpen.Size = new System.Drawing.Size(181, 22);
            this.menuItemGLOpen.Text = "Open a GL capture...";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(178, 6);
            // 
            // menuItemRecentFile0
            // 
            this.menuItemRecentFile0.Name = "menuItemRecentFile0";
            this.menuItemRecentFile0.Size = new System.Drawing.Size(181, 22);
            this.menuItemRecentFile0.Text = "Recent File 0";
            // 
            // menuItemRecentFile1
            // 
            this.menuItemRecentFile1.Name = "menuItemRecentFile1";
            this.menuItemRecentFile1.Size = new System.Drawing.Size(181, 22);
            this.menuItemRecentFile1.Text = "Recent File 1";
            // 
            // menuItemRecentFile2
            // 
            this.menuItemRecentFile2.Name = "menuItemRecentFile2";
            this.menuItemRecentFile2.Size = new System.Drawing.Size(181, 22);
            this.menuItemRecentFile2.Text = "Recent File 2";
            // 
            // menuItemRecentFile3
            // 
            this.menuItemRecentFile3.Name = "menuItemRecentFile3";
            this.menuItemRecentFile3.Size = new System.Drawing.Size(181, 22);
            this.menuItemRecentFile3.Text = "Recent File 3";
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(178, 6);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Name = "menuItemExit";
            this.menuItemExit.Size = new System.Drawing.Size(181, 22);
            this.menuItemExit.Text = "E&xit";
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuItemMetricConfiguration,
                this.menuItemResetMetricSelections,
                this.toolStripSeparator1,
                this.menuItemSelectAllErgs,
                this.menuItemScrollToSelectedErg});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.helpToolStripMenuItem.Text = "&Edit";
            // 
            // menuItemMetricConfiguration
            // 
            this.menuItemMetricConfiguration.Name = "menuItemMetricConfiguration";
            this.menuItemMetricConfiguration.Size = new System.Drawing.Size(195, 22);
            this.menuItemMetricConfiguration.Text = "&Metric Configuration";
            // 
            // menuItemResetMetricSelections
            // 
            this.menuItemResetMetricSelections.Name = "menuItemResetMetricSelections";
            this.menuItemResetMetricSelections.Size = new System.Drawing.Size(195, 22);
            this.menuItemResetMetricSelections.Text = "&Reset Metric Selections";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(192, 6);
            // 
            // menuItemSelectAllErgs
            // 
            this.menuItemSelectAllErgs.Name = "menuItemSelectAllErgs";
            this.menuItemSelectAllErgs.Size = new System.Drawing.Size(195, 22);
            this.menuItemSelectAllErgs.Text = "Select &All Ergs";
            // 
            // menuItemScrollToSelectedErg
            // 
            this.menuItemScrollToSelectedErg.Name = "menuItemScrollToSelectedErg";
            this.menuItemScrollToSelectedErg.Size = new System.Drawing.Size(195, 22);
            this.menuItemScrollToSelectedErg.Text = "&Scroll to Selected Erg";
            // 
            // viewToolStripMenuItem
            // 
            this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuItemLargeView,
                this.toolStripSeparator2,
                this.menuItemShowMetricValuesRange,
                this.menuItemApiDetails,
                this.menuItemRestoreDefaults});
            this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
            this.viewToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.viewToolStripMenuItem.Text = "&View";
            // 
            // menuItemLargeView
            // 
            this.menuItemLargeView.Name = "menuItemLargeView";
            this.menuItemLargeView.Size = new System.Drawing.Size(213, 22);
            this.menuItemLargeView.Text = "&Large View";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(210, 6);
            // 
            // menuItemShowMetricValuesRange
            // 
            this.menuItemShowMetricValuesRange.CheckOnClick = true;
            this.menuItemShowMetricValuesRange.Name = "menuItemShowMetricValuesRange";
            this.menuItemShowMetricValuesRange.Size = new System.Drawing.Size(213, 22);
            this.menuItemShowMetricValuesRange.Text = "&Show Metric Values Range";
            this.menuItemShowMetricValuesRange.Click += new System.EventHandler(this.showMetricRangeToolStripMenuItem_Click);
            // 
            // menuItemApiDetails
            // 
            this.menuItemApiDetails.Name = "menuItemApiDetails";
            this.menuItemApiDetails.Size = new System.Drawing.Size(213, 22);
            this.menuItemApiDetails.Text = "&API Details";
            // 
            // menuItemRestoreDefaults
            // 
            this.menuItemRestoreDefaults.Name = "menuItemRestoreDefaults";
            this.menuItemRestoreDefaults.Size = new System.Drawing.Size(213, 22);
            this.menuItemRestoreDefaults.Text = "&Restore Defaults";
            // 
            // helpToolStripMenuItem1
            // 
            this.helpToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuItemSystemInformation,
                this.menuItemOnlineHelp,
                this.toolStripSeparator5,
                this.menuItemAbout});
            this.helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            this.helpToolStripMenuItem1.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem1.Text = "&Help";
            // 
            // menuItemSystemInformation
            // 
            this.menuItemSystemInformation.Name = "menuItemSystemInformation";
            this.menuItemSystemInformation.Size = new System.Drawing.Size(254, 22);
            this.menuItemSystemInformation.Text = "&System Information";
            // 
            // menuItemOnlineHelp
            // 
            this.menuItemOnlineHelp.Name = "menuItemOnlineHelp";
            this.menuItemOnlineHelp.Size = new System.Drawing.Size(254, 22);
            this.menuItemOnlineHelp.Text = "&Online Help";
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(251, 6);
            // 
            // menuItemAbout
            // 
            this.menuItemAbout.Name = "menuItemAbout";
            this.menuItemAbout.Size = new System.Drawing.Size(254, 22);
            this.menuItemAbout.Text = "&About Intel® GPA Frame Analyzer";
            // 
            // MenuBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.menuStrip1);
            this.Name = "MenuBar";
            this.Size = new System.Drawing.Size(448, 51);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
