/*
 * Builds the main window's whole control tree in the constructor and hands back, through the out
 * list, the parts that Main must initialize once a capture has loaded. The number of those parts
 * also sets the processing dialog's progress range. Nested split containers place the bar graph on
 * top, the erg grid on the left, and the render-target strip, the main stage and the tabs on the
 * right. Each tab's control and page are stored by Tab value, and GetTab, SelectTab and
 * HideInappropriateTabs read those dictionaries later. Shader edit events from the Shaders tab are
 * passed on to the erg grid and the bar graph controller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Database;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;
using Framealyzer.MainWindow.TopLevel;

namespace Framealyzer.MainWindow
{
    /// <summary>
    /// The main window's contents: menu, toolbar, bar graph, erg grid, render-target strip and
    /// viewer, the tabs and the status strip. It makes each part and wires them together; Main
    /// initializes the parts it hands back once a capture has loaded.
    /// </summary>
    public class MainLayout : Control, IBarGraphView
    {
        /// <summary>
        /// The tabs, numbered from 0 without gaps.
        /// </summary>
        public enum Tab
        {
            API_Log,
            DeveloperConsole,
            Details,
            FrameOverview,
            Experiments,
            Geometry,
            PixelHistory,
            State,
            ShaderConstants,
            Shaders,
            Texture,
            /// <summary>
            /// HideInappropriateTabs removes this tab's page unless the loaded capture is Direct3D
            /// 9.
            /// </summary>
            NotADraw
        }

        private MenuBar m_menuBar;
        private Controls.ToolStripPanel m_toolBar;
        private StatusStrip m_statusStrip;
        private ToolStripStatusLabel m_statusLabel;
        private TabControl m_tabControl;
        private ErgGrid m_ergGrid;
        private Sideshow m_sideshow;
        private MainStage m_mainStage;
        private BarGraphsController m_barGraphsController;
        /// <summary>
        /// Holds one controller per bar graph control, in creation order: erg graph first,
        /// render-target graph second. BarGraphsController reads it through
        /// IBarGraphView.DanceControllers.
        /// </summary>
        private List<IErgBarGraphController> m_danceControllers = new List<IErgBarGraphController>();
        private DeveloperConsole m_developerConsole;
        /// <summary>
        /// A tab that was never made has no entry in either dictionary: Geometry when it fails to
        /// load, or DeveloperConsole outside developer mode. The working view page is never entered
        /// here, so GetTab and SelectTab cannot reach it.
        /// </summary>
        private Dictionary<Tab, Control> m_tabs = new Dictionary<Tab, Control>();
        private Dictionary<Tab, TabPage> m_tabPages = new Dictionary<Tab, TabPage>();

        public MainLayout(out List<IControl> controlsToInitialize, ProcessingDialog processingDialog)
        {
            // The list is filled in creation order, and its final count becomes the processing
            // dialog's progress maximum.
            controlsToInitialize = new List<IControl>();
            Dock = DockStyle.Fill;
            // Sized like the main window, so its parts are not squeezed below nothing before it is shown.
            Size = new System.Drawing.Size(1280, 900);

            // The tracker must run before the parts that ask it for a client are made.
            m_statusStrip = new StatusStrip();
            ToolStripProgressBar progressBar = new ToolStripProgressBar();
            m_statusLabel = new ToolStripStatusLabel();
            // With Spring set, the label takes the strip's spare width, which pushes the progress
            // bar added after it to the right edge.
            m_statusLabel.Spring = true;
            m_statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            m_statusStrip.Items.Add(m_statusLabel);
            m_statusStrip.Items.Add(progressBar);
            Main.MasterProgress = new ProgressTracker(progressBar);
            Main.MasterProgress.StartTracking();

            m_menuBar = new MenuBar();
            m_menuBar.Dock = DockStyle.Top;
            m_toolBar = new Controls.ToolStripPanel();
            m_toolBar.Dock = DockStyle.Top;
            controlsToInitialize.Add(m_menuBar);
            controlsToInitialize.Add(m_toolBar);

            // Bar graph above; below it the erg grid on the left and the render targets and tabs
            // on the right.
            SplitContainer graphAndRest = NewSplit(Orientation.Horizontal, 180);
            // The distances are in pixels: 180 for the graph's height, 460 for the grid's width
            // and 300 for the stage's height. Each is set while the container has the 1280 by 900
            // size that NewSplit gives it.
            SplitContainer gridAndRest = NewSplit(Orientation.Vertical, 460);
            SplitContainer stageAndTabs = NewSplit(Orientation.Horizontal, 300);
            // Only the outer split is added to this control, at the end of the constructor; every
            // other split sits inside one of its panels.
            graphAndRest.Panel2.Controls.Add(gridAndRest);
            gridAndRest.Panel2.Controls.Add(stageAndTabs);

            // One graph control a controller; activating a controller shows its graph.
            m_danceControllers.Add(new ErgBarGraphController(m_toolBar, NewBarGraph(graphAndRest.Panel1), m_menuBar));
            m_danceControllers.Add(new RenderTargetBarGraphController(m_toolBar, NewBarGraph(graphAndRest.Panel1), Main.Cutie, m_menuBar));
            // The controller gets this layout as IBarGraphView, whose DanceControllers returns the
            // list filled just above.
            m_barGraphsController = new BarGraphsController(m_toolBar, this);

            TextBox statusMetrics = new TextBox();
            statusMetrics.ReadOnly = true;
            statusMetrics.Dock = DockStyle.Bottom;
            m_ergGrid = new ErgGrid(m_menuBar, statusMetrics);
            m_ergGrid.Dock = DockStyle.Fill;
            gridAndRest.Panel1.Controls.Add(m_ergGrid);
            // The text box is added after the grid. WinForms docks the last-added control first,
            // so the bottom box takes its height before the grid fills what is left.
            gridAndRest.Panel1.Controls.Add(statusMetrics);
            controlsToInitialize.Add(m_ergGrid);

            SplitContainer stripAndStage = NewSplit(Orientation.Vertical, 150);
            stageAndTabs.Panel1.Controls.Add(stripAndStage);
            m_sideshow = new Sideshow();
            m_sideshow.Dock = DockStyle.Fill;
            stripAndStage.Panel1.Controls.Add(m_sideshow);
            m_mainStage = new MainStage(m_sideshow, stripAndStage.Panel2, stageAndTabs.Panel1);
            m_mainStage.Dock = DockStyle.Fill;
            m_barGraphsController.MakeRenderTargetAware(m_sideshow);
            controlsToInitialize.Add(m_sideshow);
            controlsToInitialize.Add(m_mainStage);

            m_tabControl = new TabControl();
            m_tabControl.Dock = DockStyle.Fill;
            stageAndTabs.Panel2.Controls.Add(m_tabControl);

            // When enabled, the working view page is added before any other tab, so it comes first
            // in the tab strip. It has no Tab value.
            if (Main.Instance.EnableWorkingView)
            {
                WorkingView workingView = new WorkingView(true, m_menuBar, null);
                workingView.Dock = DockStyle.Fill;
                TabPage page = new TabPage(LocalizationStrings.WorkingView_Name);
                page.Controls.Add(workingView);
                m_tabControl.TabPages.Add(page);
                controlsToInitialize.Add(workingView);
            }

            AddTab(Tab.API_Log, LocalizationStrings.TabName_ApiLog, new ApiLog(m_statusLabel), controlsToInitialize);
            AddTab(Tab.Details, LocalizationStrings.TabName_Details, new ErgDetails(m_statusLabel, m_statusStrip, m_menuBar, false), controlsToInitialize);
            AddTab(Tab.FrameOverview, LocalizationStrings.TabName_FrameOverview, new ErgDetails(m_statusLabel, m_statusStrip, m_menuBar, true), controlsToInitialize);
            AddTab(Tab.Experiments, LocalizationStrings.TabName_Experiments, new Experiments(), controlsToInitialize);
            AddGeometryTab(controlsToInitialize);
            AddTab(Tab.PixelHistory, LocalizationStrings.TabName_PixelHistory, new PixelHistory(this), controlsToInitialize);
            AddTab(Tab.State, LocalizationStrings.TabName_State, new State(), controlsToInitialize);

            // The shader presenters subscribe to Main.Initializing themselves.
            ShaderConstantsView shaderConstants = new ShaderConstantsView();
            // The presenter is not stored in a field; the view is the only part of the pair that
            // this layout keeps.
            new ShaderConstantsPresenter(shaderConstants, new ShaderConstantsModel());
            AddTab(Tab.ShaderConstants, LocalizationStrings.TabName_ShaderConstants, shaderConstants, null);
            Shaders2 shaders = new Shaders2();
            shaders.ShaderEditStateChange += ShaderEditStateChange;
            AddTab(Tab.Shaders, LocalizationStrings.TabName_Shaders, shaders, null);

            AddTab(Tab.Texture, LocalizationStrings.TabName_Texture, new Texture(), controlsToInitialize);
            AddTab(Tab.NotADraw, LocalizationStrings.TabName_NotADraw, new NotADraw(), controlsToInitialize);

            // Without developer mode m_developerConsole stays null, so Python returns null.
            if (Program.LaunchArgs.super_secret_developer_mode)
            {
                m_developerConsole = new DeveloperConsole(Program.LaunchArgs.super_secret_developer_mode_output_file,
                                                          Program.LaunchArgs.script_file, this);
                AddTab(Tab.DeveloperConsole, LocalizationStrings.TabName_DeveloperConsole, m_developerConsole, controlsToInitialize);
            }

            // The bound is taken after every optional tab has been added, so it counts the working
            // view and the developer console when they are present.
            processingDialog.SetProgressBarBounds(0, controlsToInitialize.Count);
            processingDialog.SetBaseText("");

            Controls.Add(graphAndRest);
            // Order matters for docking: the menu is added after the toolbar, so it is docked
            // first and sits above it. The status strip docks to the bottom.
            Controls.Add(m_toolBar);
            Controls.Add(m_menuBar);
            Controls.Add(m_statusStrip);
        }

        /// <summary>
        /// The erg manager notifies some parts through BeginInvoke, which needs their handles even
        /// while their tab is hidden.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            CreateHandles(this);
        }

        private static void CreateHandles(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // Reading Handle creates the handle if it does not exist yet, and the value is
                // discarded. Only children that are present when this runs get a handle this way.
                IntPtr handle = child.Handle;
                // The recursion reaches tab pages and the controls nested inside them, not only
                // direct children.
                CreateHandles(child);
            }
        }

        private static SplitContainer NewSplit(Orientation orientation, int distance)
        {
            SplitContainer split = new SplitContainer();
            // Sized like the main window first, so the distance is kept in proportion once docked.
            split.Size = new System.Drawing.Size(1280, 900);
            split.Dock = DockStyle.Fill;
            split.Orientation = orientation;
            // The size is set first, so the distance fits inside the container when it is
            // assigned.
            split.SplitterDistance = distance;
            return split;
        }

        private static gpaBarGraph.BarGraphControl NewBarGraph(Control parent)
        {
            gpaBarGraph.BarGraphControl barGraph = new gpaBarGraph.BarGraphControl();
            barGraph.Dock = DockStyle.Fill;
            parent.Controls.Add(barGraph);
            return barGraph;
        }

        /// <summary>
        /// When a list is given, the control is cast to IControl and must implement it. Calling
        /// again with the same Tab overwrites both dictionary entries, but the earlier page stays
        /// in the tab control.
        /// </summary>
        private void AddTab(Tab tab, string caption, Control control, List<IControl> controlsToInitialize)
        {
            control.Dock = DockStyle.Fill;
            TabPage page = new TabPage(caption);
            m_tabControl.TabPages.Add(page);
            page.Controls.Add(control);
            m_tabs[tab] = control;
            m_tabPages[tab] = page;
            if (controlsToInitialize != null)
                controlsToInitialize.Add((IControl)control);
        }

        /// <summary>
        /// The Geometry tab hosts a WPF part; where WPF can't be loaded the layout goes on
        /// without that tab.
        /// </summary>
        private void AddGeometryTab(List<IControl> controlsToInitialize)
        {
            try
            {
                AddTab(Tab.Geometry, LocalizationStrings.TabName_Geometry, NewGeometry(), controlsToInitialize);
            }
            catch (Exception ex)
            {
                // Only the message is traced. Geometry then has no entry in m_tabs or m_tabPages,
                // so GetTab returns null and SelectTab does nothing for it.
                System.Diagnostics.Trace.WriteLine("The Geometry tab is not available: " + ex.Message);
            }
        }

        /// <summary>
        /// Kept out of line so the Geometry type, with the WPF assemblies it needs, is loaded only
        /// when this method is compiled, inside AddGeometryTab's try. If it were inlined, a load
        /// failure could arise while AddGeometryTab itself was compiled, outside the catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Control NewGeometry()
        {
            return new Geometry();
        }

        private void ShaderEditStateChange(object sender, Tabs.ShadersControls.ShaderEditStateChangeArgs e)
        {
            // The same flag goes to both parts, so the grid and the graphs agree on whether shader
            // edits are in progress.
            m_ergGrid.IsEditingShaders = e.EditsInProgress;
            m_barGraphsController.SetShaderEditing(e.EditsInProgress);
        }

        IEnumerable<IErgBarGraphController> IBarGraphView.DanceControllers
        {
            get { return m_danceControllers; }
        }

        /// <summary>
        /// The tab control of the given tab, or null where the tab was not made.
        /// </summary>
        public Control GetTab(Tab tab)
        {
            Control control;
            // When the key is missing, TryGetValue leaves control at null, which is what the
            // method returns.
            m_tabs.TryGetValue(tab, out control);
            return control;
        }

        /// <summary>
        /// Brings the tab to the front; safe to call from any thread.
        /// </summary>
        public void SelectTab(Tab tab)
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts the call and returns at once, so on other threads the tab is
                // selected after this method has returned.
                BeginInvoke(new Action<Tab>(SelectTab), tab);
                return;
            }
            TabPage page;
            // The Contains check skips pages that HideInappropriateTabs removed, whose entries
            // stay in m_tabPages.
            if (m_tabPages.TryGetValue(tab, out page) && m_tabControl.TabPages.Contains(page))
                m_tabControl.SelectedTab = page;
        }

        public PythonManager Python
        {
            get { return m_developerConsole != null ? m_developerConsole.Python : null; }
        }

        public ISideshowTest SideshowTestInterface
        {
            get { return m_sideshow; }
        }

        public IMainStageTest MainStageTestInterface
        {
            get { return m_mainStage; }
        }

        public void PopulateRecentlyUsedFilesMenu()
        {
            m_menuBar.PopulateRecentlyUsedFilesMenu();
        }

        public void SetFileOpenState(bool fileOpen)
        {
            m_menuBar.SetFileReferenceState(fileOpen);
        }

        public void ResetMetricSelections()
        {
            // The graphs and the grid keep separate metric selections, and both are reset
            // together.
            m_barGraphsController.ResetMetricSelection();
            m_ergGrid.ResetMetricSelection();
        }

        /// <summary>
        /// Hides the tabs that don't fit the loaded capture: the not-a-draw tab lists StretchRect
        /// calls, which only Direct3D 9 has.
        /// </summary>
        public void HideInappropriateTabs()
        {
            TabPage page;
            // Any API other than DirectX counts as not Direct3D 9, and so does any DirectX version
            // other than 9.
            bool dx9 = Main.Cutie.GraphicsApi == GRAPHICS_API.DIRECTX && Main.Cutie.GraphicsDXVersion == GRAPHICS_DX_VERSION.DirectX_9;
            // Nothing in this class puts the page back, so once it is removed the tab stays hidden
            // even for a later Direct3D 9 capture.
            if (!dx9 && m_tabPages.TryGetValue(Tab.NotADraw, out page))
                m_tabControl.TabPages.Remove(page);
        }
    }
}
