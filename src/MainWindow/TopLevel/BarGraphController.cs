/*
 * Drives a bar graph with one bar per log entry of type T. The bar width comes from a user-chosen
 * X metric and the height from a Y metric. The height can also be a stacked per-shader-stage GPU
 * time breakdown. Setup builds the element list and the axis menus, then subscribes to the chosen
 * metrics. Metric results may arrive on a worker thread; GotMetricResults moves them to the UI
 * thread, caches them by metric ID, and rebuilds every series in DisplayMetricValues. Dirty,
 * revert and user-metric-set callbacks are held back with SomethingIsDirty until playback is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Database;
using Database.Playback;
using Database.Playback.Metrics;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;

using DBCommon;
using System.Windows.Forms;

using Database.Elements;

namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// Derived classes supply the elements, tooltip text, selection handling and persisted axis
    /// settings. This base keeps all the metric bookkeeping that feeds the view.
    /// </summary>
    public abstract class BarGraphController<T> : BarGraphControllerBase, IControl
        where T : LogEntry
    {
        /// <summary>
        /// Guards m_playbackReady and m_waitingForPlaybackReady together, so a dirty request cannot
        /// be lost between the check and the flag being set.
        /// </summary>
        private readonly object m_playbackReadyLock = new object();
        /// <summary>
        /// Guards the axis menu lists and m_nameOfMetricId while they are rebuilt, and while the
        /// metric names are read for the perf log.
        /// </summary>
        private readonly object m_unwarrantedParanoiaLockObject = new object();
        /// <summary>
        /// Passed to the view as the variance bar threshold when the range setting is on; -1 is
        /// passed instead to hide the bars.
        /// </summary>
        private const int s_varianceThreshold = 100;        // Currently statickly defined

        #region Members

        /// <summary>
        /// Maps each element's ID to its position in Elements. That position is also the index used
        /// into every metric value list in DisplayMetricValues.
        /// </summary>
        protected Dictionary<ID, int> m_ergIdToIndexLookup = new Dictionary<ID, int>();
        /// <summary>
        /// True while the original, unmodified metrics apply. It is set by a revert and cleared by
        /// the next dirty notification that is not consuming a revert.
        /// </summary>
        protected bool m_useOriginalMetrics = true;
        protected bool m_bGPUBreakdown = true;
        /// <summary>
        /// Serializes PlaybackIsReady with the two axis menu handlers, because they all rewrite the
        /// axis IDs and subscriptions.
        /// </summary>
        protected Mutex m_mutex = new Mutex();
        private bool m_isZoomMode;
        private Cursor m_cursorZoom;
        /// <summary>
        /// Latest non-empty result list per metric ID. QueryAxisVals copies from it, and an empty
        /// result never replaces an earlier one.
        /// </summary>
        protected Dictionary<ID, MetricValues> m_metricValuesForID = new Dictionary<ID, MetricValues>();
        /// <summary>
        /// Built from the user metrics in SetupUserMetricVars; the perf log in GotMetricResults
        /// looks up each reported metric here.
        /// </summary>
        protected Dictionary<ID, string> m_nameOfMetricId = new Dictionary<ID, string>();
        /// <summary>
        /// Rebuilt from scratch by UpdateMetricSubscriptions before OnUpdateMetricSubscriptions
        /// lets a derived class act on it.
        /// </summary>
        protected List<ID> m_currentlySubscribedMetricIDs  = new List<ID>();
        /// <summary>
        /// Format used for the tooltip's first line: {0} takes the Y metric name and {1} the Y
        /// total. YAxisMenuChanged swaps it by metric type.
        /// </summary>
        protected string m_metricFormatString = LocalizationStrings.GraphTipErgFormatTime;

        /// <summary>
        /// Axis and per-stage metric IDs. MetricInvalid means "not chosen" or "not found"; the axes
        /// may also hold the Constant or GPU breakdown sentinels.
        /// </summary>
        ID m_idXAxis;
        ID m_idYAxis;
        ID m_idVS;
        ID m_idHS;
        ID m_idDS;
        ID m_idGS;
        ID m_idPS;
        ID m_idCS;
        ID m_idGPUDuration;

        /// <summary>
        /// Set in InitializeContents from the graphics API and DirectX version. They decide which
        /// stage series exist and how tooltip segments are labelled.
        /// </summary>
        protected bool m_bShowGeometryShader;
        protected bool m_bShowHullDomainAndComputeShader;

        /// <summary>
        /// Sorted copy of the current user metrics. GetMetricInfoForID searches it, and the menus
        /// list metrics in this order.
        /// </summary>
        List<MetricInfo> m_userMetrics;     // all user metric Vals

        // This bool keeps track of if this is the first time metric values have been sent to this graph.
        // This is used to perform some tasks that can only be done once such as triggering the initial
        // SelectionChanged() notification that is normally triggered when the graph has bars added to it.
        bool m_firstMetricsArrived = true;

        /// <summary>
        /// Once set, no code here clears it, so deferral only happens before the first
        /// PlaybackIsReady.
        /// </summary>
        private bool m_playbackReady;
        private bool m_waitingForPlaybackReady;
        /// <summary>
        /// Set by a revert so that the next dirty notification consumes it and keeps
        /// m_useOriginalMetrics true.
        /// </summary>
        private bool m_revertPending;

        /// <summary>
        /// Set first during shutdown so that late metric results and metric-set changes return
        /// before touching the disposed graph.
        /// </summary>
        protected bool m_dying;

        #region GPU Breakdown Metric Values
        /// <summary>
        /// Copies of each stage's values, filled only in GPU breakdown mode. They are null when a
        /// stage has no metric or no data yet.
        /// </summary>
        protected List<MetricValue> m_valuesVS;
        protected List<MetricValue> m_valuesHS;
        protected List<MetricValue> m_valuesDS;
        protected List<MetricValue> m_valuesGS;
        protected List<MetricValue> m_valuesPS;
        protected List<MetricValue> m_valuesCS;
        #endregion
        /// <summary>
        /// Copies of the current Y and X axis values. When null, DisplayMetricValues draws a
        /// constant height or width.
        /// </summary>
        protected List<MetricValue> m_valuesY;
        protected List<MetricValue> m_valuesX;

        /// <summary>
        /// The name lists and ID lists are parallel: the menu entry at index i selects
        /// m_userMetricsX[i] or m_userMetricsY[i].
        /// </summary>
        protected List<string> m_userMetricNamesX = new List<string>(); //User metric strings to populate dropdown menu
        protected List<string> m_userMetricNamesY = new List<string>(); //User metric strings to populate dropdown menu
        protected List<ID> m_userMetricsX = new List<ID>();
        protected List<ID> m_userMetricsY = new List<ID>();

        /// <summary>
        /// Elements come from InitializeElements. Their order is the bar order and the index into
        /// the metric value lists.
        /// </summary>
        protected List<T> Elements { get; private set; }            // all the objects associated with an axis of this bar graph should be setting or getting using these values

        /// <summary>
        /// A value of -1 until SetupUserMetricVars picks an entry; OnActivate hands these to the
        /// toolbar when it repopulates the menus.
        /// </summary>
        protected int m_menuSelectionIndexX = -1;
        protected int m_menuSelectionIndexY = -1;

        /// <summary>
        /// Start time and memory markers for Program.mem_perf; SnapShot advances them by ref on
        /// each logged update.
        /// </summary>
        protected long t0;
        protected long m0;

        // We will use these as indicator values to the Database to tell it what we're looking for that isn't an actual metricID
        private ID MetricIDConstant = (ID)0xFFFFFFFD;
        /// <summary>
        /// Sentinel IDs for menu choices that are not real metrics. ConvertMetricIdtoUri and
        /// ConvertUriToMetricId map them to the two URI strings below.
        /// </summary>
        private ID MetricIDGPUBreakdown = (ID)0xFFFFFFFE;
        private ID MetricInvalid = (ID)0xFFFFFFFF;
        private const string URIGpuBreakdown = "GPUBreakdown";
        private const string URIConstant = "Constant";
        #endregion

        #region Constructors

        /// <summary>
        /// Runs the abstract SetupBarChartTypes before any derived constructor body. Derived
        /// overrides can only rely on field initializers at that point.
        /// </summary>
        protected BarGraphController(IBarGraphButtons mToolBar, gpaBarGraph.IBarGraphView barGraph, MenuBar menuBar)
            : base(mToolBar, barGraph)
        {
            // Records the starting markers that the first "First graph display" snapshot is
            // measured against.
            Program.mem_perf.Start(out t0, out m0);

            m_barGraph.MouseClick += BarGraphMouseClick;

            RegisterForGraphSelectionNotification();

            m_barGraph.SetBarStringCallback(tipTextBar);

            menuBar.RegisterShowMetricValuesRangeHandler(menuItemShowMetricValuesRange_click);
            // Applies the saved range setting once at startup, using the same handler the menu
            // calls later.
            menuItemShowMetricValuesRange_click(null, null);

            System.Reflection.Assembly callingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            using (System.IO.Stream strm = callingAssembly.GetManifestResourceStream("Framealyzer.Resources.CursorZoom.cur"))
            {
                m_cursorZoom = new Cursor(strm);
            }

            Main.Instance.CleaningUp += MainCleaningUp;
            // Registered with no groups to calculate; selection changes arrive through
            // ErgSelectionChanged.
            Main.ErgManager.RegisterControl(null, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);

            // Clicking empty space keeps the current selection instead of clearing it.
            barGraph.EmptyClicksResetSelection = false;

            SetupBarChartTypes();
        }

        #endregion

        #region Contnet object called functions
        // Shutdown
        private void MainCleaningUp(object sender, EventArgs e)
        {
            // Must come before the graph is disposed, because metric callbacks check this flag
            // before using m_barGraph.
            m_dying = true;

            // Cleanup internal values
            OnDeleteContents();

            // Do my life times objects
            m_valuesX = null;
            m_valuesY = null;
            m_valuesCS = null;
            m_valuesDS = null;
            m_valuesHS = null;
            m_valuesGS = null;
            m_valuesVS = null;
            m_valuesPS = null;
            m_metricValuesForID.Clear();

            // Shut off other events
            ((IDisposable)m_barGraph).Dispose();
            // After this, m_barGraph is null, so any later path that skips the m_dying check would
            // fail on it.
            m_barGraph = null;
        }

        // Content loading
        public void InitializeContents()
        {
            // Dictionary.Add throws on a repeated key, so every element ID must be unique.
            Elements = new List<T>(InitializeElements());
            int x = 0;
            foreach (T s in Elements)
            {
                m_ergIdToIndexLookup.Add(s.Id, x++);
            }

            var devConfig = Main.Cutie.GraphicsApi;
            // Stage flags, worked out from the API version. Any specified DirectX version adds the
            // geometry shader. Versions other than 9.3 also add hull, domain and compute. Other
            // APIs get only pixel and vertex.
            if (GRAPHICS_API.GRAPHICS_API_DIRECTX == devConfig)
            {
                // Only go create these if really necessary
                if (GRAPHICS_DX_VERSION.GRAPHICS_DX_VERSION_UNSPECIFIED != Main.Cutie.GraphicsDXVersion)
                    m_bShowGeometryShader = true;
                if (GRAPHICS_DX_VERSION.GRAPHICS_DX_VERSION_UNSPECIFIED != Main.Cutie.GraphicsDXVersion
                    && GRAPHICS_DX_VERSION.GRAPHICS_DX_9_3 != Main.Cutie.GraphicsDXVersion)
                {
                    m_bShowHullDomainAndComputeShader = true;
                }
            }
            // Restores or resets the saved axis choices and builds the menus before a derived
            // class initializes its contents.
            HandleUserSettings();
            OnInitializeContents();

            // These callbacks can fire before playback is ready; SomethingIsDirty defers their
            // work until then.
            Main.Cutie.RequestUserMetricSetChangeNotification(SynchronizeWithCurrentUserMetricSet);
            Main.Cutie.DirtyLiaisonsNotifications += DirtyNotification;
            Database.FrameDB.MrsCutie.RegisterOnRevertHandler(OnRevertHandler);
            Main.Cutie.RegisterHideNewMetricValuesHandler(OnHideNewMetricValues);

            // Called last, so any dirty request that arrived during setup is flushed now with
            // fresh subscriptions.
            PlaybackIsReady();
        }

        public void DeleteContents()
        {
            OnDeleteContents();
        }
        #endregion

        #region Make render target aware
        public override void MakeRenderTargetAware(ISideshowTest sideshow)
        {
            sideshow.RendertargetSelected += RegionSelectionChanged;
        }

        protected virtual void RegionSelectionChanged(object sender, RendertargetState rts) {}
        #endregion

        #region Liaison callbacks
        /// <summary>
        /// Marks playback ready. If SomethingIsDirty was deferred, it resubscribes and replays the
        /// dirty notification once.
        /// </summary>
        private void PlaybackIsReady()
        {
            m_mutex.WaitOne();
            lock (m_playbackReadyLock)
            {
                m_playbackReady = true;
                if (m_waitingForPlaybackReady)
                {
                    m_waitingForPlaybackReady = false;
                    UpdateMetricSubscriptions();
                    SomethingIsDirty();
                }
            }
            m_mutex.ReleaseMutex();
        }

        //Veryfy that the changes made to the liaisons have been recognized by the backend
        //Triggered by callback from DB
        private void DirtyNotification()
        {
            if (m_revertPending)
            {
                m_revertPending = false;
            }
            else
            {
                m_useOriginalMetrics = false;
            }
            SomethingIsDirty();
        }

        /// <summary>
        /// Runs OnSomethingIsDirty now if playback is ready; otherwise it records a single pending
        /// request, however many calls arrive.
        /// </summary>
        protected void SomethingIsDirty()
        {
            lock (m_playbackReadyLock)
            {
                if (m_playbackReady)
                {
                    OnSomethingIsDirty();
                }
                else
                {
                    m_waitingForPlaybackReady = true;
                }
            }
        }

        /// <summary>
        /// Only sets flags; the matching DirtyNotification that follows triggers the redraw.
        /// </summary>
        private void OnRevertHandler(object source, EventArgs args)
        {
            m_useOriginalMetrics = true;
            m_revertPending = true;
        }

        /// <summary>
        /// Hiding new metric values is handled the same way as a revert.
        /// </summary>
        private void OnHideNewMetricValues(object source, EventArgs args)
        {
            OnRevertHandler(source, args);
        }

        /// <summary>
        /// Rebuilds the menus with Constant X and GPU duration Y as defaults. Still-valid current
        /// axis choices take precedence inside SetupUserMetricVars.
        /// </summary>
        protected void SynchronizeWithCurrentUserMetricSet()
        {
            if (m_dying) return;

            SetupUserMetricVars();
            UpdateMetricSubscriptions();
            SomethingIsDirty();
        }

        #endregion

        #region Toolbar callbacks
        private void menuItemShowMetricValuesRange_click(object sender, EventArgs e)
        {
            // Example: with ShowMetricValuesRange on, the view gets 100; off, it gets -1.
            int variance = -1;  // -1 will turn off the variance bars.

            if (Properties.Settings.Default.ShowMetricValuesRange)
                variance = s_varianceThreshold;

            m_barGraph.DrawVarianceBarsThreshold(variance);
        }

        /// <summary>
        /// Clears every axis and stage ID before InitializeContents. HandleUserSettings then sees
        /// no current choice and applies the saved or default ones.
        /// </summary>
        protected override void OnInitialize()
        {
            // Initialize the metric values to invalid (clear out any old user vals)
            m_idXAxis = MetricInvalid;
            m_idYAxis = MetricInvalid;
            m_idVS = MetricInvalid;
            m_idHS = MetricInvalid;
            m_idDS = MetricInvalid;
            m_idGS = MetricInvalid;
            m_idPS = MetricInvalid;
            m_idCS = MetricInvalid;
            m_idGPUDuration = MetricInvalid;

            InitializeContents();
        }

        /// <summary>
        /// Re-fills the toolbar menus with the lists and selections built by SetupUserMetricVars.
        /// </summary>
        protected override void OnActivate()
        {
            m_toolBar.PopulateAxisMenuX(m_userMetricNamesX, m_menuSelectionIndexX);
            m_toolBar.PopulateAxisMenuY(m_userMetricNamesY, m_menuSelectionIndexY);
        }

        protected override void ZoomOutButtonClicked(object sender, EventArgs e)
        {
            // Resets the vertical zoom factor to 1.
            m_barGraph.SetZoomY(1, true);
        }

        protected override void YScaleIncrease(object sender, EventArgs e)
        {
            // Scales Y by 1/1.2, about 0.833, per click; the decrease button scales by 1.25.
            m_barGraph.ZoomY(1f / 1.2f);
        }

        protected override void YScaleDecrease(object sender, EventArgs e)
        {
            m_barGraph.ZoomY(1.25f);
        }

        protected override void XScaleIncrease(object sender, EventArgs e)
        {
            m_barGraph.ZoomOutX();
        }

        protected override void XScaleDecrease(object sender, EventArgs e)
        {
            m_barGraph.ZoomInX();
        }

        /// <summary>
        /// Selects the X metric by menu index. Indexes outside the list only record the index and
        /// redraw with the existing values.
        /// </summary>
        protected override void XAxisMenuChanged(object sender, EventArgs e)
        {
            m_mutex.WaitOne();
            int value = ((ToolStripComboBox)sender).SelectedIndex;
            m_menuSelectionIndexX = value;
            if (value >= 0 && value < m_userMetricsX.Count)
            {
                m_idXAxis = m_userMetricsX[value];
                // May be null until results for the new metric arrive; DisplayMetricValues then
                // uses width 1.
                m_valuesX = QueryAxisVals(m_idXAxis);
                string Xname = "";
                if (m_idXAxis == MetricIDConstant)
                    Xname = "Constant - no metric";
                else
                {
                    var xMetric = GetMetricInfoForID(m_idXAxis);
                    if (xMetric != null)
                    {
                        // Label format: units "ms" give "Name, ms", "%" gives "Name %", and no
                        // units give just the name.
                        if (xMetric.Units.Length > 0)
                        {
                            if (!xMetric.Units.Equals("%"))
                            {
                                Xname = string.Format("{0}, {1}", xMetric.Name, xMetric.Units);
                            }
                            else
                            {
                                Xname = string.Format("{0} {1}", xMetric.Name, xMetric.Units);
                            }
                        }
                        else
                        {
                            Xname = string.Format("{0}", xMetric.Name);
                        }
                    }
                }
                m_barGraph.SetSeriesXLabel(Xname);
                UpdateMetricSubscriptions();
                SomethingIsDirty();
                // Constant also counts as valid here, so it is persisted too.
                if (IsValid(m_idXAxis))
                {
                    SettingsXMetric = m_idXAxis;
                    Properties.Settings.Default.Save();
                }
            }
            DisplayMetricValues();
            m_mutex.ReleaseMutex();
        }

        protected override void YAxisMenuChanged(object sender, EventArgs e)
        {
            m_mutex.WaitOne();
            int value = ((ToolStripComboBox)sender).SelectedIndex;
            m_menuSelectionIndexY = value;

            if (value >= 0 && value < m_userMetricsY.Count)
            {
                m_idYAxis = m_userMetricsY[value];
                // Stage lists are cleared and the breakdown flag dropped for every new choice.
                // Only the breakdown sentinel turns them back on below.
                m_valuesVS = m_valuesHS = m_valuesDS = m_valuesGS = m_valuesPS = m_valuesCS = null;
                m_bGPUBreakdown = false;

                string Yname = "";
                if (m_idYAxis == MetricIDConstant)
                {
                    Yname = "Constant - no metric";
                    m_metricFormatString = LocalizationStrings.GraphTipErgFormatCount;
                }
                else if (m_idYAxis == MetricIDGPUBreakdown)
                {
                    m_bGPUBreakdown = true;
                    Yname = "GPU breakdown, us";

                    // Stage values are copied only for stages that have a metric; the others stay
                    // null and draw as zero.
                    if (IsValid(m_idVS)) m_valuesVS = QueryAxisVals(m_idVS);
                    if (IsValid(m_idGS)) m_valuesGS = QueryAxisVals(m_idGS);
                    if (IsValid(m_idHS)) m_valuesHS = QueryAxisVals(m_idHS);
                    if (IsValid(m_idDS)) m_valuesDS = QueryAxisVals(m_idDS);
                    if (IsValid(m_idPS)) m_valuesPS = QueryAxisVals(m_idPS);
                    if (IsValid(m_idCS)) m_valuesCS = QueryAxisVals(m_idCS);
                    m_metricFormatString = LocalizationStrings.GraphTipErgFormatTime + ", us";
                }
                else
                {
                    var yMetric = GetMetricInfoForID(m_idYAxis);
                    if (yMetric != null)
                    {
                        if (yMetric.Units.Length > 0)
                        {
                            if (!yMetric.Units.Equals("%"))
                            {
                                Yname = string.Format("{0}, {1}", yMetric.Name, yMetric.Units);
                            }
                            else
                            {
                                Yname = string.Format("{0} {1}", yMetric.Name, yMetric.Units);
                            }
                        }
                        else
                        {
                            Yname = string.Format("{0}", yMetric.Name);
                        }
                        // Metric types not listed here keep whatever format string the previous
                        // selection left.
                        switch (yMetric.Type)
                        {
                            case GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER:
                                m_metricFormatString = LocalizationStrings.GraphTipErgFormatCount + " " + yMetric.Units;
                                break;
                            case GT_METRIC_TYPE.GT_METRIC_TYPE_MAXIMUM:
                                m_metricFormatString = LocalizationStrings.GraphTipErgFormatNumber + " " + yMetric.Units;
                                break;
                            case GT_METRIC_TYPE.GT_METRIC_TYPE_RATIO:
                                m_metricFormatString = LocalizationStrings.GraphTipErgFormatPercent;
                                break;
                            case GT_METRIC_TYPE.GT_METRIC_TYPE_TIMING:
                                m_metricFormatString = LocalizationStrings.GraphTipErgFormatTime + " " + yMetric.Units;
                                break;
                            case GT_METRIC_TYPE.GT_METRIC_TYPE_VALUE:
                                m_metricFormatString = LocalizationStrings.GraphTipErgFormatValue + " " + yMetric.Units;
                                break;
                        }
                    }
                }
                m_barGraph.SetSeriesYLabel(Yname);
                // For the breakdown sentinel this returns the GPU duration values, which form the
                // base series of the stack.
                m_valuesY = QueryAxisVals(m_idYAxis);

                UpdateMetricSubscriptions();

                SomethingIsDirty();
                if (IsValid(m_idYAxis))
                {
                    SettingsYMetric = m_idYAxis;
                    Properties.Settings.Default.Save();
                }
            }
            DisplayMetricValues();
            m_mutex.ReleaseMutex();
        }

        /// <summary>
        /// A middle click toggles zoom mode; other buttons are ignored here.
        /// </summary>
        private void BarGraphMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle)
                ToggleZoomMode();
        }

        private void ToggleZoomMode()
        {
            m_isZoomMode = !m_isZoomMode;

            // The view and the cursor are switched together so the cursor always shows the current
            // mode.
            m_barGraph.SelectionModeZoom(m_isZoomMode);

            // We must also change the mouse cursors
            if (m_isZoomMode)
            {
                m_barGraph.Cursor = m_cursorZoom;
            }
            else
            {
                // Clears the zoom cursor when leaving zoom mode.
                m_barGraph.Cursor = null;
            }
        }
        #endregion

        /// <summary>
        /// Returns a copy of the values received for the given metric, or null if none have arrived yet.
        /// The GPU breakdown indicator is mapped to the GPU duration metric.
        /// </summary>
        /// <param name="metric">Metric ID</param>
        /// <returns>All of values for the metric</returns>
        private List<MetricValue> QueryAxisVals(ID metric)
        {
            // The breakdown has no values of its own; the total GPU duration stands in for it.
            if (MetricIDGPUBreakdown == metric)
            {
                metric = m_idGPUDuration;
            }
            List<MetricValue> values = null;
            if (m_metricValuesForID.ContainsKey(metric))
            {
                // Copied so that a later result replacing the cached entry does not change lists
                // already handed out.
                values = new List<MetricValue>(m_metricValuesForID[metric].Values);
            }
            return values;
        }

        /// <summary>
        /// Builds one tooltip line per non-zero stage segment, marking the segment under the mouse.
        /// The X value line is added last.
        /// </summary>
        protected string CreateTooltipText(int index, float YValTotal, int level, float[] YSegmentValue, int[] YSegmentTypes, float xval)
        {
            string result = "";

            string graphTipText;

            if (m_bGPUBreakdown)
            {
                graphTipText = "";

                // Compared with the segment index before it is remapped, so the "under mouse" mark
                // follows the series position.
                int currentLevel = level;

                level = 0;
                for (; level < YSegmentValue.Length; level++)
                {
                    bool bCurrentLevel = level == currentLevel ? true : false;
                    float val = YSegmentValue[level];

                    // Remaps segment indexes to labels when stages are absent. The series order is
                    // total, PS, [GS], [DS, HS], VS, [CS]. Example: with only PS and VS, segments
                    // 0, 1, 2 map to Other, Pixel, Vertex. The jump to 5 then ends the loop at 6.
                    if (!m_bShowGeometryShader && !m_bShowHullDomainAndComputeShader)
                    {
                        if (2 == level)
                        {
                            level = 5;
                        }
                    }
                    else if (m_bShowGeometryShader && !m_bShowHullDomainAndComputeShader)
                    {
                        if (3 == level)
                        {
                            level = 5;
                        }
                    }

                    // Zero-valued segments add no line.
                    if (0 != val)
                    {
                        switch (level)
                        {
                            case 0:
                                //other
                                result = Environment.NewLine + String.Format("Other (non-shader): {0:0.0} us", val);
                                break;
                            case 1:
                                //PS
                                result = Environment.NewLine + String.Format("Pixel Shader: {0:0.0} us", val);
                                break;
                            case 2:
                                //GS
                                result = Environment.NewLine + String.Format("Geometry Shader: {0:0.0} us", val);
                                break;
                            case 3:
                                //DS
                                result = Environment.NewLine + String.Format("Domain Shader: {0:0.0} us", val);
                                break;
                            case 4:
                                //HS
                                result = Environment.NewLine + String.Format("Hull Shader: {0:0.0} us", val);
                                break;
                            case 5:
                                //VS
                                result = Environment.NewLine + String.Format("Vertex Shader: {0:0.0} us", val);
                                break;
                            case 6:
                                result = Environment.NewLine + String.Format("Compute Shader: {0:0.0} us", val);
                                break;
                        }

                        graphTipText += result;
                        if (bCurrentLevel)
                        {
                            graphTipText += " (under mouse)";
                        }
                    }
                }
                result = graphTipText;
            }

            string xvalResult = "";
            // The X line shows only when the X axis is a user metric; Constant has no MetricInfo,
            // so the line stays empty.
            if (IsValid(m_idXAxis))
            {
                var xMetric = GetMetricInfoForID(m_idXAxis);
                if (xMetric != null)
                {
                    xvalResult = String.Format("(X) {0}: {1:0.0} {2}", xMetric.Name, xval, xMetric.Units);
                }
            }

            // m_metricFormatString is filled with the Y total, and the stage lines and the X value
            // are appended after it. When there is no breakdown, result is still an empty string.
            // The format strings take the metric's name as {0} and the value as {1}.
            MetricInfo yInfo = GetMetricInfoForID(m_idYAxis == MetricIDGPUBreakdown ? m_idGPUDuration : m_idYAxis);
            return String.Format(m_metricFormatString, yInfo != null ? yInfo.Name : "", YValTotal) + result + Environment.NewLine + xvalResult;
        }

        #region Common bargraph marvel methods

        /// <summary>
        /// The breakdown menu entry needs at least two stage metrics. Example: pixel and vertex
        /// durations found gives a count of 2, so the entry is offered.
        /// </summary>
        protected bool UseGpuBreakdown()
        {
            int numPipeStages = 0;
            if (IsValid(m_idVS)) numPipeStages++;
            if (IsValid(m_idPS)) numPipeStages++;
            if (IsValid(m_idHS)) numPipeStages++;
            if (IsValid(m_idDS)) numPipeStages++;
            if (IsValid(m_idGS)) numPipeStages++;
            if (IsValid(m_idCS)) numPipeStages++;
            bool useBreakdown = numPipeStages >= 2;
            return useBreakdown;
        }

        private void HandleUserSettings()
        {
            GT_DEVICE_CONFIG deviceInfo = Database.FrameDB.MrsCutie.GetDeviceInfo();
            // Packs vendor and device into one value, vendor in the upper 16 bits. Example: vendor
            // 0x1234, device 0x0042 gives 0x12340042.
            uint currentGPU = deviceInfo.vendorId << 16 | deviceInfo.deviceId;
            uint prevGPU = SettingsPrevGPU;

            if (currentGPU == prevGPU)
            {                              // they are on the same GPU as before
                ID metricIdX = SettingsXMetric;
                ID metricIdY = SettingsYMetric;
                // Same GPU: the saved IDs are tried, and they are used only if they still exist in
                // the user metric set.
                SetupUserMetricVars(metricIdX, metricIdY);
            }
            else
            {                               // they are using a different GPU than before so don't use the settings
                SettingsPrevGPU = currentGPU;
                ID metricIdX = MetricIDConstant;
                ID metricIdY = m_idGPUDuration;
                // Stores Constant for X and the value m_idGPUDuration holds at this moment for Y.
                SettingsXMetric = metricIdX;
                SettingsYMetric = metricIdY;
                // Passing MetricInvalid for both makes SetupUserMetricVars fall back to Constant
                // for X, and to GPU duration for Y (or Constant when there are no user metrics).
                SetupUserMetricVars(MetricInvalid, MetricInvalid);             // force it to use the default.
            }
        }
        #endregion

        protected void SetupUserMetricVars()
        {
            SetupUserMetricVars(MetricIDConstant, m_idGPUDuration);
        }

        /// <summary>
        /// Resolves the stage and GPU duration IDs from the user metrics, then keeps the current
        /// axes or the requested ones. It rebuilds both menus and pushes them to the toolbar.
        /// </summary>
        protected void SetupUserMetricVars(ID metricIdX, ID metricIdY)
        {
            ID tempX = metricIdX;
            ID tempY = metricIdY;

            // Current valid axes override the arguments, so a metric-set change keeps the user's
            // choice when it still exists.
            if (IsValid(m_idXAxis)) tempX = m_idXAxis;
            if (IsValid(m_idYAxis)) tempY = m_idYAxis;

            m_userMetrics = new List<MetricInfo>(Main.Cutie.MetricInfoUser);
            m_userMetrics.Sort();

            m_idVS = MetricInvalid;
            m_idHS = MetricInvalid;
            m_idDS = MetricInvalid;
            m_idGS = MetricInvalid;
            m_idPS = MetricInvalid;
            m_idCS = MetricInvalid;
            m_idXAxis = MetricInvalid;
            m_idYAxis = MetricInvalid;
            m_idGPUDuration = MetricInvalid;

            for (int i = 0; i < m_userMetrics.Count; i++)
            {
                string uri = m_userMetrics[i].Uri;
                ID id = m_userMetrics[i].Id;

                // Each stage is recognized by its duration URI. GPU duration is checked last, as
                // an else-if, so a stage metric is never taken as the timing metric.
                if (uri == "sw.gpu.wm.ps_duration" || uri == "com.intel.gpu.wm_ps_duration")
                {
                    m_idPS = id;
                }
                else if (uri == "sw.gpu.gs.gs_duration" || uri == "com.intel.gpu.gs_duration")
                {
                    m_idGS = id;
                }
                else if (uri == "com.intel.gpu.ds_duration")
                {
                    m_idDS = id;
                }
                else if (uri == "com.intel.gpu.hs_duration")
                {
                    m_idHS = id;
                }
                else if (uri == "sw.gpu.vs.vs_duration" || uri == "com.intel.gpu.vs_duration")
                {
                    m_idVS = id;
                }
                else if (uri == "com.intel.gpu.cs_duration")
                {
                    m_idCS = id;
                }
                else if (id == Main.Cutie.TimingMetricID)
                {
                    m_idGPUDuration = id;
                }

                // An axis is kept only if its ID appears in the new user metric list; otherwise it
                // stays MetricInvalid.
                if (id == tempX)
                {
                    m_idXAxis = id;
                }

                if (id == tempY)
                {
                    m_idYAxis = id;
                }
            }

            // Sentinels are never in the user list, so they are restored here from the requested
            // values.
            if (tempX == MetricIDConstant)
            {
                m_idXAxis = tempX;
            }

            if (tempY == MetricIDConstant || tempY == MetricIDGPUBreakdown)
            {
                m_idYAxis = tempY;
            }

            lock (m_unwarrantedParanoiaLockObject)
            {
                m_userMetricNamesX.Clear();     //populate array of metrics
                m_userMetricNamesY.Clear();     //populate array of metrics
                m_userMetricsX.Clear();     //populate array of metrics
                m_userMetricsY.Clear();     //populate array of metrics
                m_nameOfMetricId.Clear();

                // Menu layout: Constant first, then for Y "GPU breakdown" when available, then
                // each user metric in sorted order. Example: metrics A, B, C with breakdown give Y
                // list [Constant, GPU breakdown, A, B, C] and X list [Constant, A, B, C]. B is Y
                // index 3 and X index 2.
                m_userMetricNamesX.Add("Constant - no metric");
                m_userMetricNamesY.Add("Constant - no metric");
                m_userMetricsX.Add(MetricIDConstant);
                m_userMetricsY.Add(MetricIDConstant);
                bool useBreakdown = UseGpuBreakdown();
                if (useBreakdown)
                {
                    m_userMetricNamesY.Add("GPU breakdown");
                    m_userMetricsY.Add(MetricIDGPUBreakdown);
                }

                foreach (MetricInfo cur in m_userMetrics)
                {
                    m_userMetricNamesX.Add(cur.Name);
                    m_userMetricNamesY.Add(cur.Name);
                    m_userMetricsX.Add(cur.Id);
                    m_userMetricsY.Add(cur.Id);
                    // Dictionary.Add throws if two user metrics share an ID.
                    m_nameOfMetricId.Add(cur.Id, cur.Name);
                }

                int menuSelectionIndexX = GetMenuIndexForMetric(m_userMetricsX, m_idXAxis);
                int menuSelectionIndexY = GetMenuIndexForMetric(m_userMetricsY, m_idYAxis);

                // An X axis that was not found falls back to Constant, which is always index 0.
                if (menuSelectionIndexX < 0)
                {
                    menuSelectionIndexX = GetMenuIndexForMetric(m_userMetricsX, MetricIDConstant);
                }

                // A missing Y axis falls back to GPU duration when user metrics exist, and to
                // Constant otherwise or when GPU duration is absent.
                if (menuSelectionIndexY < 0)
                {
                    if (m_userMetrics.Count == 0)
                    {
                        menuSelectionIndexY = GetMenuIndexForMetric(m_userMetricsY, MetricIDConstant);
                    }
                    else
                    {
                        menuSelectionIndexY = GetMenuIndexForMetric(m_userMetricsY, m_idGPUDuration);
                    }

                    if (menuSelectionIndexY < 0)
                    {
                        menuSelectionIndexY = GetMenuIndexForMetric(m_userMetricsY, MetricIDConstant);
                    }
                }
                
                m_menuSelectionIndexX = menuSelectionIndexX;
                m_menuSelectionIndexY = menuSelectionIndexY;

                m_toolBar.PopulateAxisMenuX(m_userMetricNamesX, m_menuSelectionIndexX);
                m_toolBar.PopulateAxisMenuY(m_userMetricNamesY, m_menuSelectionIndexY);
            }
        }

        /// <summary>
        /// Linear search returning the first matching index, or -1 when the ID is not in the menu.
        /// </summary>
        private int GetMenuIndexForMetric(List<ID> menuMapping, ID metric)
        {
            for( int i = 0; i < menuMapping.Count; i++)
            {
                if (menuMapping[i] == metric) return i;
            }
            return -1;
        }

        /// <summary>
        /// Searches only the user metrics, so sentinel IDs and metrics outside the user set return
        /// null.
        /// </summary>
        private MetricInfo GetMetricInfoForID(ID metric)
        {
            foreach (var mi in m_userMetrics)
            {
                if (mi.Id == metric)
                {
                    return mi;
                }
            }
            return null;
        }

        /// <summary>
        /// Sentinels count as valid; only MetricInvalid does not.
        /// </summary>
        private bool IsValid(ID metricId)
        {
            return metricId != MetricInvalid;
        }

        /// <summary>
        /// Clears both axes first so the arguments are not overridden. The breakdown sentinel is
        /// never in the X list, so X falls back to Constant. Y gets the GPU duration ID as it stood
        /// before the call.
        /// </summary>
        public override void ResetMetricSelection()
        {
            m_idXAxis = MetricInvalid;
            m_idYAxis = MetricInvalid;

            SetupUserMetricVars(MetricIDGPUBreakdown, m_idGPUDuration);
        }

        /// <summary>
        /// Builds the list of metrics to request. The breakdown Y subscribes to GPU duration, and
        /// every stage metric found is subscribed even outside breakdown mode.
        /// </summary>
        private void UpdateMetricSubscriptions()
        {
            m_currentlySubscribedMetricIDs.Clear();
            if (m_idYAxis == MetricIDGPUBreakdown)
            {
                m_currentlySubscribedMetricIDs.Add(m_idGPUDuration);
            }
            else if( IsValid(m_idYAxis) )
            {
                m_currentlySubscribedMetricIDs.Add(m_idYAxis);
            }

            if (IsValid(m_idXAxis))
            {
                m_currentlySubscribedMetricIDs.Add(m_idXAxis);
            }
            if (IsValid(m_idVS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idVS);
            }
            if (IsValid(m_idHS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idHS);
            }
            if (IsValid(m_idDS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idDS);
            }
            if (IsValid(m_idGS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idGS);
            }
            if (IsValid(m_idPS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idPS);
            }
            if (IsValid(m_idCS))
            {
                m_currentlySubscribedMetricIDs.Add(m_idCS);
            }

            OnUpdateMetricSubscriptions();
        }

        /// <summary>
        /// The database calls this from another thread. That pass logs a perf snapshot, then
        /// re-posts itself to the UI thread and returns. The UI pass stores the results and
        /// redraws.
        /// </summary>
        protected void GotMetricResults(MetricValueSet metricValueSet)
        {
            if (m_dying) return;

            if (m_barGraph.InvokeRequired)
            {
                string msg;
                lock (m_unwarrantedParanoiaLockObject)
                {
                    // Log text example for version 7 with metrics A and B: "Graph update [7] (A, B
                    // )". The separator changes to " )" on the last entry.
                    msg = m_metricValuesForID.Count == 0 ? "First graph display" : "Graph update";
                    msg += string.Format(" [{0}] (", metricValueSet.Version);
                    string sep = ", ";
                    for (int i = 0; i < metricValueSet.Metrics.Count; i++)
                    {
                        ID metric = metricValueSet.Metrics[i];
                        if (metricValueSet.Metrics.Count - 1 == i)
                        {
                            sep = " )";
                        }
                        // Each reported metric must be in m_nameOfMetricId, or the indexer throws
                        // KeyNotFoundException.
                        msg += m_nameOfMetricId[metric] + sep;
                    }
                }
                Program.mem_perf.SnapShot(msg, ref t0, ref m0);
            }

            if (m_barGraph.InvokeRequired)
            {                           // this is called by the database when it has the results.  We need to be on the thread
                // BeginInvoke queues the call without waiting, so this thread does not block on
                // the UI.
                m_barGraph.BeginInvoke(new MetricCallback(GotMetricResults), new object[] { metricValueSet });
                return;
            }

            if (null == metricValueSet)
            {
                throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.MANAGED_ERROR_CLASS_PLAYBACK, GT.MANAGED_RETURN.MANAGED_RETURN_BAD_OBJECT, "null MetricValueSet returned");
            }
            for (int i = 0; i < metricValueSet.Metrics.Count; i++)
            {
                ID metric = metricValueSet.Metrics[i];

                // Empty result lists are skipped so the previous values for that metric stay on
                // screen.
                if (metricValueSet.ValueList[i].Values.Count > 0)
                {
                    m_metricValuesForID[metric] = metricValueSet.ValueList[i];
                }
            }

            m_valuesX = QueryAxisVals(m_idXAxis);
            m_valuesY = QueryAxisVals(m_idYAxis);

            // Outside breakdown mode the stage lists are left unchanged.
            if (m_bGPUBreakdown)
            {
                if (IsValid(m_idVS)) m_valuesVS = QueryAxisVals(m_idVS);
                if (IsValid(m_idHS)) m_valuesHS = QueryAxisVals(m_idHS);
                if (IsValid(m_idDS)) m_valuesDS = QueryAxisVals(m_idDS);
                if (IsValid(m_idGS)) m_valuesGS = QueryAxisVals(m_idGS);
                if (IsValid(m_idPS)) m_valuesPS = QueryAxisVals(m_idPS);
                if (IsValid(m_idCS)) m_valuesCS = QueryAxisVals(m_idCS);
            }

            DisplayMetricValues();
        }

        protected virtual void OnInitializeContents()
        {
        }

        protected virtual void OnDeleteContents()
        {
        }

        protected abstract IEnumerable<T> InitializeElements();

        protected abstract string tipTextBar(int index, float YValTotal, int level, float[] YSegmentValue, int[] YSegmentTypes, float xval);

        protected virtual void OnSomethingIsDirty()
        {
        }

        #region Communication with the ERG manager

        public abstract void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive);

        // Erg selection change notifications go here
        protected abstract void RegisterForGraphSelectionNotification();

        #endregion

        /// <summary>
        /// Turns the cached axis values into one data point per element and hands the series to the
        /// view. Each value list must hold at least Elements.Count entries because it is read by
        /// element position.
        /// </summary>
        private void DisplayMetricValues()
        {
            if (null == Elements) return;

            int index = 0;

            List<gpaBarGraph.GraphDataPoint> arrayInputs =
                new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
            List<gpaBarGraph.GraphDataPoint> arrayOutputs =
                new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
            List<gpaBarGraph.GraphDataPoint> arrayVS = null;
            List<gpaBarGraph.GraphDataPoint> arrayHS = null;
            List<gpaBarGraph.GraphDataPoint> arrayDS = null;
            List<gpaBarGraph.GraphDataPoint> arrayGS = null;
            List<gpaBarGraph.GraphDataPoint> arrayPS = null;
            List<gpaBarGraph.GraphDataPoint> arrayCS = null;
            // Stage series are created only in breakdown mode, and only for the stages the API
            // supports.
            if (m_bGPUBreakdown)
            {
                arrayVS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                arrayPS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                if (m_bShowGeometryShader)
                {
                    arrayGS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                }
                if (m_bShowHullDomainAndComputeShader)
                {
                    arrayDS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                    arrayHS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                    arrayCS = new List<gpaBarGraph.GraphDataPoint>(Elements.Count);
                }
            }

            foreach (var element in Elements)
            {
                MetricValue mv;
                if (null == m_valuesY)
                {
                    // Without Y values every bar gets the same height from MetricValue(1).
                    mv = new MetricValue(1);
                }
                else
                {
                    mv = m_valuesY[index];
                }

                float cur;
                if (null == m_valuesX)
                {
                    cur = 1;
                }
                else
                {
                    cur = (float)m_valuesX[index].value;
                }

                var newInput = new gpaBarGraph.GraphDataPoint();
                if (0 == cur)
                    newInput.dataValue = 0.01f;       //Do not allow an invisible callout if a 0 is present.  This turns it into an undecipherable callout.
                else
                    newInput.dataValue = cur;
                arrayInputs.Add(newInput);

                var newOutput = new gpaBarGraph.GraphDataPoint();
                newOutput.dataValue = (float)mv.value;
                newOutput.dataMin = (float)mv.min;
                newOutput.dataMax = (float)mv.max;
                // The main series takes its bar type from the element's call subtype; stage series
                // use fixed stage types.
                newOutput.type = (int)(element.MyLiaison.GetCallSubType());
                arrayOutputs.Add(newOutput);

                if (m_bGPUBreakdown)
                {
                    var newOutputPS = new gpaBarGraph.GraphDataPoint();

                    // A stage with no data still adds a point, leaving its default value, so every
                    // series keeps one point per element.
                    if (null != m_valuesPS)
                    {
                        var mvPS = m_valuesPS[index];
                        newOutputPS.dataValue = (float)mvPS.value;
                        newOutputPS.dataMin = (float)mvPS.min;
                        newOutputPS.dataMax = (float)mvPS.max;
                    }

                    newOutputPS.type = (int)GraphSubCallTypes.RenderTPixel_CUSTOM;
                    arrayPS.Add(newOutputPS);

                    if (m_bShowGeometryShader)
                    {
                        var newOutputGS = new gpaBarGraph.GraphDataPoint();

                        if (null != m_valuesGS)
                        {
                            var mvGS = m_valuesGS[index];
                            newOutputGS.dataValue = (float)mvGS.value;
                            newOutputGS.dataMin = (float)mvGS.min;
                            newOutputGS.dataMax = (float)mvGS.max;
                        }
                        newOutputGS.type = (int)GraphSubCallTypes.RenderTGeometry_CUSTOM;
                        arrayGS.Add(newOutputGS);
                    }

                    if (m_bShowHullDomainAndComputeShader)
                    {
                        var newOutputHS = new gpaBarGraph.GraphDataPoint();

                        if (null != m_valuesHS)
                        {
                            var mvHS = m_valuesHS[index];
                            newOutputHS.dataValue = (float)mvHS.value;
                            newOutputHS.dataMin = (float)mvHS.min;
                            newOutputHS.dataMax = (float)mvHS.max;
                        }

                        newOutputHS.type = (int)GraphSubCallTypes.RenderTGeometry_Hull_CUSTOM;
                        arrayHS.Add(newOutputHS);

                        var newOutputDS = new gpaBarGraph.GraphDataPoint();

                        if (null != m_valuesDS)
                        {
                            var mvDS = m_valuesDS[index];
                            newOutputDS.dataValue = (float)mvDS.value;
                            newOutputDS.dataMin = (float)mvDS.min;
                            newOutputDS.dataMax = (float)mvDS.max;
                        }
                        newOutputDS.type = (int)GraphSubCallTypes.RenderTGeometry_Domain_CUSTOM;
                        arrayDS.Add(newOutputDS);

                        var newOutputCS = new gpaBarGraph.GraphDataPoint();

                        if (null != m_valuesCS)
                        {
                            var mvCS = m_valuesCS[index];
                            newOutputCS.dataValue = (float)mvCS.value;
                            newOutputCS.dataMin = (float)mvCS.min;
                            newOutputCS.dataMax = (float)mvCS.max;
                        }

                        newOutputCS.type = (int)GraphSubCallTypes.RenderTCompute_CUSTOM;
                        arrayCS.Add(newOutputCS);
                    }

                    var newOutputVS = new gpaBarGraph.GraphDataPoint();

                    if (null != m_valuesVS)
                    {
                        var mvVS = m_valuesVS[index];
                        newOutputVS.dataValue = (float)mvVS.value;
                        newOutputVS.dataMin = (float)mvVS.min;
                        newOutputVS.dataMax = (float)mvVS.max;
                    }

                    newOutputVS.type = (int)GraphSubCallTypes.RenderTVertex_CUSTOM;
                    arrayVS.Add(newOutputVS);
                }

                index++;
            }

            m_barGraph.SetSeriesX(arrayInputs);
            if (m_bGPUBreakdown)
            {
                // Series order here must match the segment labels in CreateTooltipText: total, PS,
                // [GS], [DS, HS], VS, [CS].
                List<List<gpaBarGraph.GraphDataPoint>> multiArrayOutputs = new List<List<gpaBarGraph.GraphDataPoint>>(3);
                multiArrayOutputs.Add(arrayOutputs);
                multiArrayOutputs.Add(arrayPS);
                if (m_bShowGeometryShader)
                {
                    multiArrayOutputs.Add(arrayGS);
                }
                if (m_bShowHullDomainAndComputeShader)
                {
                    multiArrayOutputs.Add(arrayDS);
                    multiArrayOutputs.Add(arrayHS);
                }
                multiArrayOutputs.Add(arrayVS);

                if (m_bShowHullDomainAndComputeShader)
                {
                    multiArrayOutputs.Add(arrayCS);
                }
                m_barGraph.SetSeriesY(multiArrayOutputs);
            }
            else
            {
                m_barGraph.SetSeriesY(arrayOutputs);
            }

            // The first redraw triggers the initial selection notification; later redraws skip it.
            if (m_firstMetricsArrived)
            {
                UpdateSelection();
                m_firstMetricsArrived = false;
            }
        }

        protected abstract void SetupBarChartTypes();

        protected abstract void UpdateSelection();

        protected abstract ID SettingsXMetric { get; set; }
        protected abstract ID SettingsYMetric { get; set; }
        protected abstract uint SettingsPrevGPU { get; set; }

        protected virtual void OnUpdateMetricSubscriptions()
        {
        }

        /// <summary>
        /// Real metrics from the full metric list take precedence over the sentinels. Unknown IDs
        /// give "INVALID".
        /// </summary>
        protected string ConvertMetricIdtoUri(ID id)
        {
            // Compares the raw ID values rather than the ID objects.
            var mi = Main.Cutie.MetricInfoAll.Find(m => m.Id.value == id.value);
            if (mi != null)
            {
                return mi.Uri;
            }
            else if (id == MetricIDGPUBreakdown)
            {
                return URIGpuBreakdown;
            }
            else if (id == MetricIDConstant)
            {
                return URIConstant;
            }

            return "INVALID";
        }

        /// <summary>
        /// Inverse of ConvertMetricIdtoUri. "GPUBreakdown" and "Constant" map back to their
        /// sentinels, and unknown URIs give MetricInvalid.
        /// </summary>
        protected ID ConvertUriToMetricId(string uri)
        {
            var mi = Main.Cutie.MetricInfoAll.Find(m => m.Uri.Equals(uri));
            if (mi != null)
            {
                return mi.Id;
            }
            else if (uri == URIGpuBreakdown)
            {
                return MetricIDGPUBreakdown;
            }
            else if (uri == URIConstant)
            {
                return MetricIDConstant;
            }

            return MetricInvalid;
        }
    }
}
