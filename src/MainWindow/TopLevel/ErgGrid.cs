/*
 * Presents a capture's regions, ergs and markers as three tree lists (regions only, ergs only,
 * full tree), fills five metric columns per node, and keeps the row checkboxes in step with the
 * active erg set held by Main.ErgManager. The tree is built only once four lists have arrived
 * asynchronously: ergs, regions, markers and log entries. A background thread turns request counts
 * into metric requests of at most 128 IDs, in four stages: original ergs, original regions,
 * modified ergs, modified regions. Each result is marshalled to the UI thread, written into the
 * cells, and then triggers the next request. Teardown is signalled through m_dying under
 * m_dyingLock. CSV export waits for both versions of every user metric before writing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using RicherComponents.ControlsV4.RichTreeListNS;
using RicherComponents.ControlsV4.Common;
using Database.Elements;
using Region = Database.Elements.Region;
using Database.Playback;
using Database.Playback.Metrics;
using Database.Playback.State;
using Database;
using DBCommon;
using GT;
using Framealyzer.Internals;
using Framealyzer.Properties;
using Framealyzer.MainWindow.Controls;


namespace Framealyzer.MainWindow.TopLevel
{
   /// <summary>
   /// Hosts the three RichTreeList views in panelTreeLists and acts as an IControl, so
   /// InitializeContents and DeleteContents bracket its working life.
   /// </summary>
   public class ErgGrid : UserControl, IControl
   {
      /// <summary>
      /// The numeric values index m_items, the m_views array and the selectView items alike, so the
      /// three must stay in the same order; Count sizes those arrays.
      /// </summary>
      enum ViewOption
      {
         RegionsOnly = 0,
         ErgsOnly = 1,
         Everything = 2,

         Count = 3,
      };

      /// <summary>
      /// Each value is an offset from m_metricsBeginAtColumn to one of the five metric cells of a
      /// node. It also indexes the short and long name arrays and the volatile flags, so all of
      /// them share this order.
      /// </summary>
      enum MetricVariation
      {
         Original = 0,
         Modified = 1,
         RawChange = 2,
         PercentageChanged = 3,
         Varience = 4,

         Count = 5,
      };

      /// <summary>
      /// Standard numeric "N" format with one decimal and group separators; for example 1234.56
      /// becomes "1,234.6" in an en-US culture. PrepareStringForCSV strips the separator again for
      /// export.
      /// </summary>
      const string s_metricPrecisionString = "N01";

      const string s_percentageStringFormat = "{0:0.0}%";
      /// <summary>
      /// Variance text followed by the summed min/max spread; a variance of 12.345 with a spread of
      /// 3.21 renders as "12.3% (3.2)".
      /// </summary>
      const string s_varianceStringFormat = "{0:0.0}% ({1:0.0})";
      const string s_blank = "";

      /// <summary>
      /// Largest number of IDs sent in one metric request; 300 ergs are requested as batches of
      /// 128, 128 and 44.
      /// </summary>
      const int s_updateLimitCount = 128;

      readonly Color s_colorCurrent = Color.Black;
      /// <summary>
      /// Volatile metric cells switch to this colour while a recalculation is pending and go back
      /// to s_colorCurrent when fresh values arrive.
      /// </summary>
      readonly Color s_colorStale = Color.DarkGray;

      /// <summary>
      /// One shared instance is used as the Tag of blank or zeroed metric cells, so UpdateItemState
      /// can always cast a cell Tag to MetricValue without meeting null.
      /// </summary>
      readonly MetricValue s_zeroMetricValue = new MetricValue(0);

      /// <summary>
      /// Metric IDs to subscribe to; after every synchronisation this holds only m_metricToView.
      /// </summary>
      HashSet<ID> m_selectedMetrics = new HashSet<ID>();

      readonly string[] m_metricVariationNamesShort = new string[(int)MetricVariation.Count]
         {
            LocalizationStrings.MetricVariationNamesShort_OriginalValue,
            LocalizationStrings.MetricVariationNamesShort_CurrentValue,
            LocalizationStrings.MetricVariationNamesShort_Change,
            LocalizationStrings.MetricVariationNamesShort_Percent,
            LocalizationStrings.MetricVariationNamesShort_Variance
         };

      readonly string[] m_metricVariationNamesLong = new string[(int)MetricVariation.Count]
         {
            LocalizationStrings.MetricVariationNamesLong_OriginalValue,
            LocalizationStrings.MetricVariationNamesLong_CurrentValue,
            LocalizationStrings.MetricVariationNamesLong_Change,
            LocalizationStrings.MetricVariationNamesLong_Percent,
            LocalizationStrings.MetricVariationNamesLong_Variance
         };

      /// <summary>
      /// True marks the columns that depend on modified values (Modified, RawChange,
      /// PercentageChanged); ColorVolatileNodeItems greys only these when something goes dirty.
      /// </summary>
      readonly bool[] m_metricVariationVolatile = new bool[(int)MetricVariation.Count]
         {
            false,
            true,
            true,
            true,
            false
         };

      /// <summary>
      /// Names of the three leading columns; the count matches m_metricsBeginAtColumn, and
      /// GetMetricForColumn indexes this array directly for columns below it.
      /// </summary>
      readonly string[] m_earlyColumnNames = new string[3]
         {
            LocalizationStrings.EarlyColumnNames_Id,
            LocalizationStrings.EarlyColumnNames_Type,
            LocalizationStrings.EarlyColumnNames_PrimCount
         };

      // for DX10 and DX11 this maps state block to primitive topology, the irrelevant versions are left empty
      Dictionary<ID, uint> m_sbID2PrimitiveTopology = new Dictionary<ID, uint>();

      /// <summary>
      /// Sets both the number of progress tracker clients and the tree node height.
      /// </summary>
      const int s_progressTrackerDivisions = 15;


      /// <summary>
      /// Sub-item index of the first metric cell: SubItems 0 to 2 hold the text, type and primitive
      /// count, and 3 to 7 hold the five variations.
      /// </summary>
      private int m_metricsBeginAtColumn = 3;
      /// <summary>
      /// Export target; ExportMetricData sets it and ExportDataThread closes it and sets it back to
      /// null.
      /// </summary>
      private Stream m_Stream;

      // we can't rely on the list in Main.Cutie, because it can change
      List<ID> m_subscribedMetrics;

      /// <summary>
      /// The one metric whose values are shown. UpdateContents ignores value lists for any other
      /// metric ID.
      /// </summary>
      ID m_metricToView = (ID)0u;

      bool m_bDX9;
      /// <summary>
      /// When true, no metric columns are created, UpdateContents does nothing, and the export
      /// writes only the leading columns.
      /// </summary>
      bool m_tileBasedRendering;

      /// <summary>
      /// The four lists stay null until their callbacks run; HandleInitializationDataRetrieved
      /// builds the trees only once all four are set.
      /// </summary>
      List<Erg> m_ergs;
      List<Region> m_regions;
      List<Marker> m_markers;
      List<LogEntry> m_logs;
      List<StateBlock> m_stateBlocks;
      /// <summary>
      /// One dictionary per ViewOption, mapping an element ID to that view's node. Each view owns a
      /// separate node instance (the regions and ergs views get clones), so every change must be
      /// applied per view.
      /// </summary>
      Dictionary<ID, RTLTreeNode>[] m_items;
      /// <summary>
      /// Ordered as ViewOption (regions, ergs, everything), so m_views[(int)m_currentView] is the
      /// visible view.
      /// </summary>
      RichTreeList[] m_views;
      ViewOption m_currentView;

      RichTreeList m_viewEverything;
      RichTreeList m_viewRegions;
      RichTreeList m_viewErgs;

      /// <summary>
      /// Nesting depth of view_AfterCheck calls; only the outermost call updates ancestor check
      /// states.
      /// </summary>
      int m_checkboxStackDepth = 0;
      /// <summary>
      /// Set while view_BeforeCheck copies a check change to the other selected nodes, so the
      /// nested BeforeCheck events do not spread it again.
      /// </summary>
      bool m_iBeChecking;

      /// <summary>
      /// Index into Main.Cutie.MetricInfoUser of m_metricToView, used to name columns in tooltips.
      /// </summary>
      int m_metricToViewCutieIdx;

      bool m_bEditingShaders;

      /// <summary>
      /// Set while ErgSelectionChanged applies outside changes, so view_BeforeCheck does not copy
      /// them to the selected nodes.
      /// </summary>
      bool m_externalSelectionChange;

      ToolTip m_tip = new ToolTip();
      /// <summary>
      /// Column whose header tooltip is showing, or -1 when the mouse is not over a header.
      /// </summary>
      int m_prevTipColumn = -1;

      /// <summary>
      /// Number of active ergs at the last selection change; the export writes only checked ergs
      /// when this is non-zero.
      /// </summary>
      int m_currentlyActiveCount;

      /// <summary>
      /// ID used by the scroll-to-selected command; (ID)0u means there is none.
      /// </summary>
      ID m_lastSelectedErg;

      /// <summary>
      /// m_playbackReady and m_waitingForPlaybackReady are read and written under
      /// m_playbackReadyLock. A RetrieveData call made before readiness only sets the waiting flag,
      /// and PlaybackIsReady replays it.
      /// </summary>
      bool m_playbackReady;
      bool m_waitingForPlaybackReady;
      object m_playbackReadyLock = new object();

      /// <summary>
      /// DeleteContents sets m_dying under this lock. Code that walks m_views takes the same lock,
      /// so it does not run while the views are being torn down.
      /// </summary>
      object m_dyingLock = new object();
      private bool m_dying;

      // if anything has changed, then the "current" value column can be hidden before the user does the next round of editing
      bool m_anythingChanged;
      // after a "Revert to Capture", there's a race condition, ignore the "new metrics" message after the call to "Revert to Capture"
      // use the old metrics instead until the shader that's being reverted is finished
      bool m_revertPending;

      /// <summary>
      /// Rebuilt from Main.Cutie.MetricInfoUser by each SynchronizeWithCurrentUserMetricSet call;
      /// RetrieveData locks it while it swaps subscriptions.
      /// </summary>
      List<ID> m_metrics;      // protected by lock on itself!


      // set of graphs, outer list is depth of graph, inner list are erg ids, inner list sorted
      // graph is region on top of erg, or ergs without a region
      List<List<ID>> m_ergGroupings = new List<List<ID>>();
      /// <summary>
      /// Starts as one list of region IDs per tree depth (root at index 0).
      /// LoadBalanceErgAndRegionGroupings then splits any list longer than 128 and appends the
      /// pieces.
      /// </summary>
      List<List<ID>> m_regionGroupings = new List<List<ID>>();

      /// <summary>
      /// Reset to 0 when cleaning starts and incremented by each ReallyGatherMetricData call, so a
      /// value of 1 marks the first call after a dirty signal.
      /// </summary>
      int m_cleanCount;
      /// <summary>
      /// Request stage 0 to 3 (original ergs, original regions, modified ergs, modified regions);
      /// any higher value means no work is left.
      /// </summary>
      int m_currentMetricRequestStage;
      int m_currentIndexRequest;

      /// <summary>
      /// Pending request count. Any number of GatherMetricData calls between two polls of the
      /// gathering thread produce a single ReallyGatherMetricData call.
      /// </summary>
      int m_metricRequestCount;

      TextBox m_statusMetrics;

      /// <summary>
      /// Keeps a second export from starting while one runs; it is set under m_bExportPendingLock
      /// and cleared by the writer thread.
      /// </summary>
      bool m_bExportPending;
      object m_bExportPendingLock = new object();

      /// <summary>
      /// Both sets are filled by GotExportMetricResults, and the writer thread waits until neither
      /// is null.
      /// </summary>
      MetricValueSet m_exportMetricsOriginal;
      MetricValueSet m_exportMetricsModified;

      // Helps the user see progress in discrete steps (fake progress bar)
      ComponentProgressTracker[] m_trackers;


      /// <summary>
      /// Graph object we use to calculate where to put the graph lines
      /// </summary>
      private class GraphRegionTest
      {
         public string Name { get; set; }
         /// <summary>
         /// Fields set from the region's start and end ergs: IDs come from the Erg objects and
         /// indices are positions in m_ergs.
         /// </summary>
         public uint m_id;
         public uint m_firstErgId;
         public int m_firstErgIndex;
         public uint m_lastErgId;
         public int m_lastErgIndex;
         /// <summary>
         /// Nesting depth: 0 for a region with no enclosing region found, otherwise the parent's
         /// depth plus one.
         /// </summary>
         public int m_depth;
      }


      /// <summary>
      /// Signature of StartCleaningWhatIsDirty, so it can be queued with BeginInvoke from other
      /// threads.
      /// </summary>
      delegate void VoidReturnTwoBoolParameters(bool param0, bool param1);


      /// <summary>
      /// Builds the designer controls, wires the menu commands, and registers with Main.ErgManager,
      /// which calls ErgSelectionChanged on selection changes. Contents are loaded later, by
      /// IControl.InitializeContents.
      /// </summary>
      public ErgGrid(MenuBar menuBar, TextBox statusMetrics)
      {
         m_statusMetrics = statusMetrics;
         InitializeComponent();
         // Docked below the tool strip rather than anchored: under Mono an anchored panel keeps a
         // wrong bottom edge once the grid has been smaller than it, hiding the last rows.
         panelTreeLists.Dock = DockStyle.Fill;
         // Controls docked later in z-order get the remaining space, so bringing the filled panel
         // to the front docks it after the tool strip and keeps it clear of it.
         panelTreeLists.BringToFront();
         menuBar.RegisterSelectAllMenuHandler(new EventHandler(SelectAll));
         menuBar.RegisterScrollToSelectedErgMenuHandler(new EventHandler(ScrollToSelectedErg));
         Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.NewlyActiveAndInactive);
         // F1 help for this pane opens the scene overview page under the online help root.
         helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Pane_Scene_Overview.htm";
      }


      /********************************************************
       * PRIVATE
       ********************************************************/

      protected override void Dispose(bool disposing)
      {
         // Only the designer container is released here; the tree views are disposed in
         // IControl.DeleteContents.
         if (disposing && components != null)
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }


      #region Component Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify 
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.panelTreeLists = new System.Windows.Forms.Panel();
         this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
         this.ErgGridToolStrip = new System.Windows.Forms.ToolStrip();
         this.selectView = new System.Windows.Forms.ToolStripComboBox();
         this.selectMetric = new System.Windows.Forms.ToolStripComboBox();
         this.toolStripButtonSave = new System.Windows.Forms.ToolStripButton();
         this.helpProvider1 = new System.Windows.Forms.HelpProvider();
         this.ErgGridToolStrip.SuspendLayout();
         this.SuspendLayout();
         // 
         // panelTreeLists
         // 
         this.panelTreeLists.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right))); 
         this.panelTreeLists.Location = new System.Drawing.Point(4, 28);
         this.panelTreeLists.Name = "panelTreeLists";
         this.panelTreeLists.Size = new System.Drawing.Size(312, 269);
         this.panelTreeLists.TabIndex = 10;
         // 
         // ErgGridToolStrip
         // 
         this.ErgGridToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
         this.ErgGridToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.selectView,
            this.selectMetric,
            this.toolStripButtonSave});
         this.ErgGridToolStrip.Location = new System.Drawing.Point(0, 0);
         this.ErgGridToolStrip.Name = "ErgGridToolStrip";
         this.ErgGridToolStrip.Padding = new System.Windows.Forms.Padding(4, 0, 2, 0);
         this.ErgGridToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
         this.ErgGridToolStrip.Size = new System.Drawing.Size(319, 25);
         this.ErgGridToolStrip.TabIndex = 12;
         this.ErgGridToolStrip.Text = "ErgGridToolStrip";
         // 
         // selectView
         // 
         this.selectView.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
         this.selectView.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
         this.selectView.Name = "selectView";
         this.selectView.Size = new System.Drawing.Size(121, 25);
         // 
         // selectMetric
         // 
         this.selectMetric.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
         this.selectMetric.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
         this.selectMetric.Name = "selectMetric";
         this.selectMetric.Size = new System.Drawing.Size(150, 25);
         // 
         // toolStripButtonSave
         // 
         this.toolStripButtonSave.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
         this.toolStripButtonSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
         this.toolStripButtonSave.Image = global::Framealyzer.Properties.Resources.saveFile;
         this.toolStripButtonSave.ImageTransparentColor = System.Drawing.Color.Magenta;
         this.toolStripButtonSave.Name = "toolStripButtonSave";
         this.toolStripButtonSave.Size = new System.Drawing.Size(23, 22);
         this.toolStripButtonSave.Text = "Save Selected Erg(s)...";
         this.toolStripButtonSave.ToolTipText = "Save Selected Erg(s)...";
         // 
         // ErgGrid
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.ErgGridToolStrip);
         this.Controls.Add(this.panelTreeLists); 
         this.Name = "ErgGrid";
         this.helpProvider1.SetShowHelp(this, true);
         this.Size = new System.Drawing.Size(319, 300);
         this.ErgGridToolStrip.ResumeLayout(false);
         this.ErgGridToolStrip.PerformLayout();
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.Panel panelTreeLists;
      private System.Windows.Forms.SaveFileDialog saveFileDialog;
      private System.Windows.Forms.ToolStrip ErgGridToolStrip;
      private System.Windows.Forms.ToolStripComboBox selectView;
      private System.Windows.Forms.ToolStripComboBox selectMetric;
      private System.Windows.Forms.ToolStripButton toolStripButtonSave;
      private System.Windows.Forms.HelpProvider helpProvider1;

      #endregion

      #region IControl Members

      /// <summary>
      /// The order of steps matters. The API and tiling flags are set before InitializeControls,
      /// because column creation reads m_tileBasedRendering. The progress trackers are created
      /// there, before the gathering thread that reads them starts. The state-block topology map is
      /// filled before regions, markers and logs are requested, so it is ready when the last
      /// callback builds the tree.
      /// </summary>
      void IControl.InitializeContents()
      {
         if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.OGL)
         {
            // Hides the save button for OpenGL captures, leaving no way to reach CSV or playback
            // export.
            toolStripButtonSave.Visible = false;             
         }
         
         // DX9 primitive counts are found from instance markers in the log, and other APIs use
         // state-block topologies; see HandleInitializationDataRetrieved.
         m_bDX9 = Main.Cutie.GraphicsApi == GRAPHICS_API.DX && GRAPHICS_DX_VERSION.DX9 == Main.Cutie.GraphicsDXVersion;

         GT_HW_RENDER_ARCH arch = FrameDB.MrsCutie.GetDeviceInfo().renderArch;
         // A tile-based renderer gets no metric columns, and the metric selector is disabled.
         m_tileBasedRendering = (arch == GT_HW_RENDER_ARCH.TBDR);

         InitializeControls();
         List<Erg> ergs = Main.Cutie.GetErgs();
         // m_regions is still null at this point, so this only stores the erg list; the tree is
         // built when the last of the callbacks below arrives.
         ProcessErgs(ergs);         

         // With the select-all launch argument, the whole erg ID list becomes the active set once
         // the main window's Initializing event fires.
         if (Program.LaunchArgs.select_all)
         {
            // Selected once the layout's Initializing handlers have run: the bar graphs learn
            // their ergs there and can't take a selection before.
            Main.Instance.Initializing += (s, e) => Main.Cutie.GetErgIDList(SelectTheseErgsPlease);
         }

         // The tree builder reads this map with the indexer for every erg, so every state block an
         // erg refers to, including ID 0, must be a key.
         if (!m_bDX9)
         {
            m_stateBlocks = Main.Cutie.GetStateBlocks();
            // A place holder that presents a default state block so we can handle clear capture while
            // running a DX10+ capture file in FA DX9!
            m_sbID2PrimitiveTopology.Add((ID)0u, 0u);
            if (m_stateBlocks != null)
            {
               foreach (StateBlock sb in m_stateBlocks)
               {
                  m_sbID2PrimitiveTopology.Add(sb.Id, sb.MyLiaison.GetPrimitiveTopology());
               }
            }
         }

         // Background thread that turns queued request counts into metric requests and drives the
         // progress trackers until m_dying is set.
         Thread t = new Thread(MetricDataGatheringThread);
         t.Name = "Erg Grid Metric Data Gathering";
         t.IsBackground = true;
         t.Start();

         // Each callback stores its list and calls HandleInitializationDataRetrieved, which
         // proceeds only when all four lists are present.
         Main.Cutie.GetRegions(RegionsCallback, REGION_TYPE.ALL_REGIONS);
         Main.Cutie.GetMarkers(MarkersCallback);
         Main.Cutie.GetLogEntries(LogEntriesCallback);

         // Any RetrieveData call made during InitializeControls only recorded that it was waiting;
         // this replays it now.
         PlaybackIsReady();

         // A change to the user's metric set reruns the reconciliation of the metric selector and
         // the subscriptions.
         Main.Cutie.RequestUserMetricSetChangeNotification(SynchronizeWithCurrentUserMetricSet);

         Main.Cutie.RegisterOnRevertHandler(OnRevertHandler);
         Main.Cutie.RegisterHideNewMetricValuesHandler(OnHideNewMetricValues);
      }

      /// <summary>
      /// Sets m_dying first, under m_dyingLock, so the gathering thread, metric callbacks and
      /// initialisation stop touching the views. It then drops the data lists and disposes the
      /// three tree views.
      /// </summary>
      void IControl.DeleteContents()
      {
         lock (m_dyingLock)
         {
            m_dying = true;
            m_stateBlocks = null;
            m_items = null;
            m_ergs = null;
            m_regions = null;
            m_markers = null;
            m_logs = null;
            m_views = null;
            m_statusMetrics = null;
            if (null != m_viewEverything)
            {
               m_viewEverything.Dispose();
               m_viewEverything = null;
            }

            if (null != m_viewRegions)
            {
               m_viewRegions.Dispose();
               m_viewRegions = null;
            }

            if (null != m_viewErgs)
            {
               m_viewErgs.Dispose();
               m_viewErgs = null;
            }

            this.Controls.Clear();
         }
      }

      #endregion

      /// <summary>
      /// SynchronizeWithCurrentUserMetricSet creates the three views, so it must run before their
      /// MouseEnter handlers are attached. The view selection is set last; that raises
      /// selectView_SelectedIndexChanged, which makes exactly one view visible.
      /// </summary>
      void InitializeControls()
      {
         SynchronizeWithCurrentUserMetricSet();

         selectView.Items.Add(Program.ResourceManager.GetString("ErgGridViewOption_RegionsOnly", Program.CultureInfo));
         selectView.Items.Add(Program.ResourceManager.GetString("ErgGridViewOption_DrawCalls", Program.CultureInfo));
         selectView.Items.Add(Program.ResourceManager.GetString("ErgGridViewOption_FullTree", Program.CultureInfo));

         toolStripButtonSave.Click += new EventHandler(Event_FileSave);

         selectView.SelectedIndexChanged += new EventHandler(selectView_SelectedIndexChanged);
         selectMetric.SelectedIndexChanged += new EventHandler(selectMetric_SelectedIndexChanged);

         m_viewEverything.MouseEnter += new EventHandler(m_viewEverything_MouseEnter);
         m_viewRegions.MouseEnter += new EventHandler(m_viewRegions_MouseEnter);
         m_viewErgs.MouseEnter += new EventHandler(m_viewErgs_MouseEnter);
         // A saved view index is used only if it lies inside the item range; a stored 5 with three
         // items, or -1, falls back to Everything.
         selectView.SelectedIndex = (-1 < Settings.Default.ErgGridView && selectView.Items.Count > Settings.Default.ErgGridView)
                                       ? Settings.Default.ErgGridView : (int)ViewOption.Everything;
      }

      /// <summary>
      /// Callback of GetErgIDList; makes every listed erg active through the erg manager, which
      /// then updates the checkboxes through ErgSelectionChanged.
      /// </summary>
      private void SelectTheseErgsPlease( List<ID> ids )
      {
         Main.ErgManager.SetActive(ids);
      }

      private void m_viewEverything_MouseEnter(object sender, EventArgs e)
      {
         // Takes focus only while this control's form is the active window, so hovering the grid
         // does not pull focus from another window.
         if (Form.ActiveForm == FindForm())
         {
            m_viewEverything.Focus();
         }
      }

      private void m_viewRegions_MouseEnter(object sender, EventArgs e)
      {
         if (Form.ActiveForm == FindForm())
         {
            m_viewRegions.Focus();
         }
      }

      private void m_viewErgs_MouseEnter(object sender, EventArgs e)
      {
         if (Form.ActiveForm == FindForm())
         {
            m_viewErgs.Focus();
         }
      }

      /// <summary>
      /// Turns a vertex count into a primitive count for a topology. Examples: TRIANGLELIST 9 gives
      /// 3, TRIANGLESTRIP 5 gives 3, LINESTRIP 4 gives 3, TRIANGLEFAN 2 gives 0. An unknown
      /// topology returns the count unchanged.
      /// </summary>
      uint VertexToPrimitive(uint vertexCount, uint primitiveTopology)
      {
         uint rval = vertexCount;
         // A zero count returns at once, so the subtracting cases never run on zero.
         if (rval == 0)
         {
            return rval;
         }

         switch (primitiveTopology)
         {
            case (uint)D3DPRIMITIVETOPOLOGY.POINTLIST:
               break;

            case (uint)D3DPRIMITIVETOPOLOGY.LINELIST:
               rval /= 2;
               break;

            case (uint)D3DPRIMITIVETOPOLOGY.LINESTRIP:
               rval--;
               break;

            case (uint)D3DPRIMITIVETOPOLOGY.TRIANGLELIST:
               rval /= 3;
               break;

            case (uint)D3DPRIMITIVETOPOLOGY.TRIANGLESTRIP:
               rval -= 2;
               break;

            case 10: // (uint) D3DPRIMITIVETOPOLOGY.D3DPT_QUADLIST  GT appears to be using this value in some odd places
               rval /= 4;                  
               break;

            case (uint) D3DPRIMITIVETOPOLOGY.TRIANGLEFAN:
               rval = (rval >= 3) ? rval - 2 : 0;
               break;

            case (uint) D3DPRIMITIVETOPOLOGY.PATCH:
               rval /= 6;
               break;

            case (uint) D3DPRIMITIVETOPOLOGY.LINELOOP:
               rval = rval / 2 - 2;
               break;

            default:
               break;
         }

         return rval;
      }

      /// <summary>
      /// Called at startup, when the user metric set changes, and after the metric selector
      /// changes. The first call creates the three views. Every call reconciles the selector items
      /// with the current metric names, picks the metric to show when needed, and resubscribes
      /// through RetrieveData.
      /// </summary>
      void SynchronizeWithCurrentUserMetricSet()
      {
         // reset the selected metrics list if the user metrics changed
         m_metrics = new List<ID>(Main.Cutie.MetricInfoUser.Count);
         lock (m_metrics)
         {
            foreach (MetricInfo mi in Main.Cutie.MetricInfoUser)
            {
               m_metrics.Add(mi.Id);
            }
         }

         // The ID-to-node maps are created once and reused across later synchronisations.
         if (null == m_items)
         {
            m_items = new Dictionary<ID, RTLTreeNode>[(int)ViewOption.Count];
            for (int viewIndex = 0; viewIndex < (int)ViewOption.Count; viewIndex++)
            {
               m_items[viewIndex] = new Dictionary<ID, RTLTreeNode>();
            }
         }

         bool bNewViews = false;
         // The views do not exist yet only on the first call, so bNewViews is true just once.
         if (null == m_viewEverything)
         {
            m_viewEverything = Framealyzer.MainWindow.Controls.Factory.SudoMakeMeATreeList();
            m_viewRegions = Framealyzer.MainWindow.Controls.Factory.SudoMakeMeATreeList();
            m_viewErgs = Framealyzer.MainWindow.Controls.Factory.SudoMakeMeATreeList();
            m_viewEverything.OptimizeForHighNodeCount = true;
            m_viewRegions.OptimizeForHighNodeCount = true;
            m_viewErgs.OptimizeForHighNodeCount = true;
            //
            // setup the erg grid
            // defaults are general to all views, specifics added elsewhere
            //
            lock (m_dyingLock)
            {
               // This order must match the ViewOption values, because m_views is indexed by the
               // view enum.
               m_views = new RichTreeList[] { m_viewRegions, m_viewErgs, m_viewEverything };

               foreach (RichTreeList view in m_views)
               {
                  view.Parent = panelTreeLists;
                  view.Dock = DockStyle.Fill;

                  view.AllowColumnReorder = true;
                  view.AlternatingColors = true;
                  view.AlternateBackground = SystemColors.ButtonFace;

                  view.MultiSelect = true;
                  view.HotTrackingColor = SystemColors.HotTrack;
                  view.SelectedTextColor = SystemColors.HighlightText;
                  view.SelectionColor = SystemColors.Highlight;
                  view.UnfocusedSelectionColor = SystemColors.Control;

                  // Node height is set from the progress division constant, 15.
                  view.NodeHeight = s_progressTrackerDivisions;
                  view.Columns.Add(m_earlyColumnNames[0], 150);
                  view.Columns.Add(m_earlyColumnNames[1], 150);
                  // The primitive count column sorts as integers, so "100" sorts after "99".
                  RTLColumn col = view.Columns.Add(m_earlyColumnNames[2], 65);
                  col.TextAlignment = ContentAlignment.MiddleRight;
                  col.ItemComparerType = ItemComparerTypes.Integer;

                  // One cell per MetricVariation is added, in enum order, so column 3 + n is
                  // variation n.
                  if (!m_tileBasedRendering)
                  {
                     for (int columnIndex = 0; columnIndex < (int)MetricVariation.Count; columnIndex++)
                     {
                        string var = m_metricVariationNamesShort[columnIndex];
                        RTLColumn column = new RTLColumn(var);
                        column.TextAlignment = System.Drawing.ContentAlignment.MiddleRight;
                        column.Visible = true;
                        column.Width = 75;
                        column.ItemComparerType = RicherComponents.ControlsV4.Common.ItemComparerTypes.AnyType;
                        // Metric cells carry MetricValue Tags, and this comparer is used when a
                        // metric column is sorted.
                        column.ComparerHelper = new CompareAsMetricValue();

                        view.Columns.Add(column);
                     }
                  }
                  else
                  {
                     selectMetric.Enabled = false;
                  }

                  view.MouseMove += new MouseEventHandler(Event_MouseMove);
                  m_tip.Active = true;

                  // The column for sorting by erg/region name will use our character sorting strategy
                  view.Columns[0].ItemComparerType = ItemComparerTypes.AnyType;
                  view.Columns[0].ComparerHelper = new CompareAsInt();

                  // Checkboxes in the first column drive erg activation through view_BeforeCheck
                  // and view_AfterCheck.
                  view.Columns[0].CheckBoxes = true;
               }
            }
            bNewViews = true;
         }

         // A working copy: the loop below removes each name it finds in the selector, so whatever
         // is left afterwards is new.
         List<MetricInfo> metricInfos = new List<MetricInfo>(Main.Cutie.MetricInfoUser);

         // Look at the available metrics and compare them to what we already have
         // Add only the new ones & only remove those that are no longer available.
         bool changeMade = false;

         // Check handlers and progress trackers are set up only when the views were just created,
         // so later calls do not attach the handlers twice.
         if (bNewViews)
         {
            changeMade = true;
            lock (m_dyingLock)
            {
               foreach (RichTreeList itemTree in m_views)   // hard-coded hook to each of our tree views
               {
                  itemTree.BeforeCheck += new RTLCheckChangeEventHandler(view_BeforeCheck);
                  itemTree.AfterCheck += new RTLCheckChangeEventHandler(view_AfterCheck);
               }
            }

            // Fifteen trackers when at least one metric exists, otherwise none, in which case the
            // gathering thread's tracker loop does nothing. The count is fixed at the first call.
            int count = 0;
            if (m_metrics.Count > 0)
            {
               count = s_progressTrackerDivisions;
            }
            m_trackers = new ComponentProgressTracker[count];
            for (int i = 0; i < m_trackers.Length; i++)
            {
               m_trackers[i] = Main.MasterProgress.CreateClient();
            }
         }

         // With no metrics there is nothing to subscribe to, so it returns before RetrieveData.
         if (m_metrics.Count == 0)
         {
            m_selectedMetrics.Clear();
            return;
         }

         // The index moves on only when an item is kept, because RemoveAt shifts the next item
         // into the current slot.
         for (int nameIdx = 0; nameIdx < selectMetric.Items.Count; )
         {
            bool bInCurrentMetrics = false;
            for (int metricIdx = 0; metricIdx < metricInfos.Count; ++metricIdx)
            {
               // A name that is found is taken out of metricInfos, so it is not appended again
               // below.
               if (selectMetric.Items[nameIdx].Equals(metricInfos[metricIdx].Name))
               {
                  metricInfos.RemoveAt(metricIdx);
                  bInCurrentMetrics = true;
                  break;
               }
            }

            if (bInCurrentMetrics)
            {
               ++nameIdx;
               continue; // no new metrics by this name, see if the next one still exists
            }

            // Removing the selected metric forces a new choice below.
            if (selectMetric.SelectedIndex == nameIdx)
            {
               changeMade = true;
            }
            selectMetric.Items.RemoveAt(nameIdx);
         }

         // Example: selector [A, B, C] and user set [B, C, D]: A is removed, B and C stay, D is
         // appended, giving [B, C, D].
         foreach (MetricInfo mi in metricInfos)
         {
            selectMetric.Items.Add(mi.Name);
         }

         if (changeMade)
         {
            // Defaults to the user-selected timing metric; on the first build a saved metric name
            // found in MetricInfoUser takes its place.
            int gpuTime = Main.Cutie.TimingMetricIndexUserSelected;

            if (bNewViews && !string.IsNullOrEmpty(Settings.Default.ErgViewMetric))
            {
               int foundIndex = Main.Cutie.MetricInfoUser.FindIndex(mi => mi.Name == Settings.Default.ErgViewMetric);
               gpuTime = -1 < foundIndex ? foundIndex : gpuTime;
            }


            for (int combo = 0; combo < selectMetric.Items.Count; ++combo)
            {
               if (selectMetric.Items[combo].Equals(Main.Cutie.MetricInfoUser[gpuTime].Name))
               {
                  // Setting the index raises selectMetric_SelectedIndexChanged, which clears the
                  // metric cells and calls this method again; that nested pass finds nothing to
                  // reconcile and only resubscribes.
                  selectMetric.SelectedIndex = combo;
                  break;
               }
            }

            m_metricToView = Main.Cutie.MetricInfoUser[gpuTime].Id;
            m_metricToViewCutieIdx = gpuTime;
            selectMetric.ToolTipText = Main.Cutie.MetricInfoUser[gpuTime].Description;
         }

         // Only the displayed metric is subscribed, so a selector change means a new subscription
         // and a new round of requests.
         m_selectedMetrics.Clear();
         m_selectedMetrics.Add(m_metricToView);

         // On the first build, true restarts the stages and greys the volatile cells; later calls
         // restart the stages without recolouring.
         RetrieveData(bNewViews);

         return;
      }

      /// <summary>
      /// Shows the full tree again and selects the timing metric by name; both assignments act
      /// through the selectors' change handlers.
      /// </summary>
      public void ResetMetricSelection()
      {
         selectView.SelectedIndex = (int) ViewOption.Everything;
         for (int combo = 0; combo < selectMetric.Items.Count; ++combo)
         {
            if (selectMetric.Items[combo].Equals(Main.Cutie.MetricInfoUser[Main.Cutie.TimingMetricIndexUserSelected].Name))
            {
               selectMetric.SelectedIndex = combo;
               break;
            }
         }
      }

      /// <summary>
      /// Example: original value 10 (min 9, max 11) and modified 12 (min 11, max 13) give delta 2,
      /// percent 20, and total variation (13 + 11) - (11 + 9) = 4. Variance is then 100 * 4 / 22,
      /// about 18.2. Returns true when the original is below 0.01, in which case percent is left at
      /// 0.
      /// </summary>
      private bool GetMetricDeltaAndVariance(MetricValue valOrig, MetricValue valMod, out double delta, out double percent, out double variance, out double totalVariation)
      {
         bool zeroOriginal = false;
         delta = valMod.value - valOrig.value;
         // Differences smaller than 0.05 in magnitude count as no change.
         if (Math.Abs(delta) < 0.05)
         {
            delta = 0.0;
         }

         if (valOrig.value < 0.01)
         {
            zeroOriginal = true;
            percent = 0.0;
         }
         else
         {
            percent = 100 * delta / valOrig.value;
         }

         double oldNewSum = valOrig.value + valMod.value;
         totalVariation = (valMod.max + valOrig.max) - (valMod.min + valOrig.min);
         variance = 0.0;
         // A zero sum of both values leaves variance at 0 instead of dividing by zero.
         if (oldNewSum != 0)
         {
            variance = 100 * totalVariation / oldNewSum;
         }

         return zeroOriginal;
      }

      /// <summary>
      /// Makes a number formatted in the current culture readable as a CSV field. In a culture with
      /// "." grouping and "," decimals, "1.234,5" first becomes "1234,5" and then "1234.5".
      /// </summary>
      string PrepareStringForCSV(string in_string)
      {
         string string_to_csv = in_string.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "");
         string number_decimal_separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

         if (number_decimal_separator.Equals(","))
         {
            // A comma decimal separator would clash with the CSV field separator
            string_to_csv = string_to_csv.Replace(number_decimal_separator, ".");
         }

         return string_to_csv;
      }

      /// <summary>
      /// Runs on its own thread and polls every 50 ms until no metric work is left, playback is
      /// ready, and both export sets have arrived. It then writes a header and one row per checked
      /// erg to m_Stream, and clears m_bExportPending to release the waiting UI thread.
      /// </summary>
      private void ExportDataThread()
      {
         while (Main.Cutie.GetMetricWorkRemaining() > 0 || (!m_playbackReady || m_exportMetricsOriginal == null || m_exportMetricsModified == null))
         {
            Thread.Sleep(50);
         }

         StreamWriter outFile = new StreamWriter(m_Stream);

         String columnName;
         int index;
         int variationIndex;

         string logLine = "LogEntry";
         logLine += string.Format(",{0}", m_earlyColumnNames[0]);
         logLine += string.Format(",{0}", m_earlyColumnNames[1]);
         logLine += string.Format(",{0}", m_earlyColumnNames[2]);
         // The header gets five long-form columns per metric, in the order of the original export
         // set's metric list, each matched by ID in MetricInfoUser.
         if (!m_tileBasedRendering)
         {
            index = variationIndex = 0;
            for (index = 0; index < m_exportMetricsOriginal.Metrics.Count; ++index)
            {
               foreach (MetricInfo mi in Main.Cutie.MetricInfoUser)
               {
                  if (mi.Id == m_exportMetricsOriginal.Metrics[index])
                  {
                     for (variationIndex = 0; variationIndex < (int)MetricVariation.Count; ++variationIndex)
                     {
                        columnName = GetColumnName(mi, variationIndex, true);
                        logLine += string.Format(",{0}", columnName);
                     }
                  }
               }
            }
         }
         outFile.WriteLine(logLine);

         // traverse nodes
         for (int ergIndex = 0; ergIndex < m_ergs.Count; ++ergIndex)
         {
            RTLTreeNode node = null;
            m_items[1].TryGetValue(m_ergs[ergIndex].Id, out node);
            if (null == node)
            {
               continue;
            }
            // With no active ergs every erg is written; otherwise unchecked ergs are left out.
            if (0 != m_currentlyActiveCount && false == node.Checked)     // if there is some selection and not this one, then skip this erg
            {
               continue;
            }

            uint id = m_ergs[ergIndex].Id.value;
            logLine = id.ToString();
            logLine += string.Format(",{0}", node.SubItems[0].Text);
            logLine += string.Format(",{0}", node.SubItems[1].Text);
            logLine += string.Format(",{0}", node.SubItems[2].Text);
            variationIndex = index = 0;
            if (!m_tileBasedRendering)
            {
               bool bExportPending = false;
               int idx = 0;
               // Finds the erg's position in the export set; that position indexes every metric's
               // Values list below.
               for (; idx < m_exportMetricsOriginal.IDs.Count; idx++)
               {
                  if (m_exportMetricsOriginal.IDs[idx] == m_ergs[ergIndex].Id)
                  {
                     bExportPending = true;
                     break;
                  }
               }

               // this can happen when custom regions are present
               if (false == bExportPending)
               {
                  // An erg missing from the export set is skipped whole, including its leading
                  // columns, because this continue comes before WriteLine.
                  continue;
               }

               // Despite its name, variationIndex walks the metrics here; each metric adds five
               // fields.
               for (variationIndex = 0; variationIndex < m_exportMetricsOriginal.Metrics.Count; ++variationIndex)
               {
                  double origVal = m_exportMetricsOriginal.ValueList[variationIndex].Values[idx].value;
                  double modVal = m_exportMetricsModified.ValueList[variationIndex].Values[idx].value;

                  double delta, percent, variance, sum;

                  bool zeroOriginal = GetMetricDeltaAndVariance(m_exportMetricsOriginal.ValueList[variationIndex].Values[idx],
                                                                m_exportMetricsModified.ValueList[variationIndex].Values[idx],
                                                                out delta, out percent, out variance, out sum);

                  string formattedValue = origVal.ToString(s_metricPrecisionString);
                  logLine = logLine + "," + PrepareStringForCSV(formattedValue);

                  // When nothing has changed, the three empty fields after the original keep the
                  // variance in the fifth column, matching the header.
                  if (false == m_anythingChanged)
                  {
                     logLine += ",,,";
                     formattedValue = string.Format(s_varianceStringFormat, variance, sum);
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue);
                  }
                  else if (false == zeroOriginal)
                  {
                     formattedValue = modVal.ToString(s_metricPrecisionString);
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue);
                     formattedValue = delta.ToString(s_metricPrecisionString);
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue);
                     formattedValue = string.Format(s_percentageStringFormat, percent);
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue);
                     formattedValue = string.Format(s_varianceStringFormat, variance, sum);
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue);
                  }
                  else
                  {
                     formattedValue = modVal.ToString(s_metricPrecisionString);
                     // Zero original: the modified value is written with fixed zero change,
                     // percent and variance texts, as in the grid.
                     logLine = logLine + "," + PrepareStringForCSV(formattedValue) + ",0,0%,0% (0)";
                  }
               }
            }
            outFile.WriteLine(logLine);
         }

         // Closes the writer, then the stream, and clears the export sets so the next export waits
         // for fresh results.
         outFile.Close();

         m_Stream.Close();
         m_Stream = null;

         m_exportMetricsOriginal = null;
         m_exportMetricsModified = null;

         // Clearing this flag ends the wait loop in ExportMetricData.
         m_bExportPending = false;
      }

      /// <summary>
      /// Strips the directory after the last backslash and the ".gpa_frame" extension, matched
      /// case-insensitively; "C:\caps\Game.GPA_FRAME" becomes "Game".
      /// </summary>
      private string GetCaptureFileBaseName()
      {
         string captureFileName = FrameDB.MrsCutie.CaptureFileName;
         int index = captureFileName.LastIndexOf("\\");
         captureFileName = captureFileName.Substring(index + 1);
         index = captureFileName.ToLowerInvariant().IndexOf(".gpa_frame"); // Remove the file extension
         captureFileName = captureFileName.Remove(index, ".gpa_frame".Length);
         return (captureFileName);
      }

      /// <summary>
      /// Opens the file named in saveFileDialog and exports into it; ExportMetricData returns only
      /// when writing has finished or failed.
      /// </summary>
      private void CreateCSVFile()
      {
         Stream stream = saveFileDialog.OpenFile();
         if (stream == null)
         {
            throw new Exception("Could not create the CSV file");
         }

         ExportMetricData(stream);
      }

      /// <summary>
      /// The lower-cased name is compared with the extension, so a lowercase extension matches any
      /// case: "Out.CSV" stays as is, "out" becomes "out.csv".
      /// </summary>
      private void UpdateFileExtension(ref String fileName, String fileExtension)
      {
         // If the file extension is not already appended to file name, append the file extension to the file name.
         string fileNameLowerCase = fileName.ToLower();
         if (!fileNameLowerCase.EndsWith(fileExtension))
         {
            fileName = fileName + fileExtension;
         }
      }

      /// <summary>
      /// Asks for a target file, starting in the last CSV folder or else the data directory. Filter
      /// index 2 builds a playback executable from a temporary CSV, and any other filter writes a
      /// plain CSV. The chosen folder is saved only after success; any exception goes to the error
      /// report dialog.
      /// </summary>
      void Event_FileSave( object source, System.EventArgs e )
      {
         try
         {
            string defaultPath;
            if (!string.IsNullOrEmpty(Settings.Default.PreviousCsvPath))
            {
               // Use the previous path if there was one
               defaultPath = Settings.Default.PreviousCsvPath;
            }
            else
            {
               // Use the data directory if there was no previous path
               CommonSettings settings = new CommonSettings();
               defaultPath = settings.GetDataDirectory();
            }

            saveFileDialog.InitialDirectory = defaultPath;
            saveFileDialog.Filter = LocalizationStrings.CSVFilesFilter;
            saveFileDialog.FileName = GetCaptureFileBaseName();

            if (DialogResult.OK == saveFileDialog.ShowDialog())
            {
               // SaveFileDialog filter indices start at 1, so 2 is the second filter entry.
               if (saveFileDialog.FilterIndex == 2) // User selected gpa context file (a.k.a playback_stub.exe) to build a playback file 
               {
                  CommonSettings settings = new CommonSettings();
                  string folder = settings.GetInstallationDirectory();
                  if (folder == null)
                  {
                     throw new Exception("Could not get the installation directory");
                  }

                  String playbackPlayer = folder + "playback_stub.exe";

                  String fileName = saveFileDialog.FileName;
                  UpdateFileExtension(ref fileName, ".exe");

                  // The CSV is written next to the target as "<name>.exe" plus the CSV extension,
                  // passed to PlaybackBuilder with the capture file, and then deleted.
                  String tempCsvFileName = fileName + LocalizationStrings.CSVFileExtension;
                  saveFileDialog.FileName = tempCsvFileName;
                  CreateCSVFile();

                  PlaybackBuilder.BuildPlayer(playbackPlayer, tempCsvFileName, FrameDB.MrsCutie.CaptureFileName, fileName);

                  File.Delete(tempCsvFileName);
               }
               else // User selected comma-separated-values file to save
               {
                  String fileName = saveFileDialog.FileName;
                  UpdateFileExtension(ref fileName, LocalizationStrings.CSVFileExtension);
                  saveFileDialog.FileName = fileName;
                  CreateCSVFile();
               }

               FileInfo fileInfo = new FileInfo(saveFileDialog.FileName);
               Settings.Default.PreviousCsvPath = fileInfo.DirectoryName;
               Settings.Default.Save();
            }
         }
         catch (Exception exception)
         {
            ManagedException mgd = new ManagedException(exception);
            Main.CurrentError = mgd;
            ErrorReportDialog erDlg = new ErrorReportDialog(mgd, false);
            erDlg.ShowErrorDialog(this);
         }
      }

      /// <summary>
      /// Guards against overlapping exports, requests both metric versions for all ergs and all
      /// user metrics, and starts ExportDataThread. It then blocks the calling thread, refreshing
      /// the status text every 50 ms, until the writer clears m_bExportPending. An exception on the
      /// writer thread is rethrown here.
      /// </summary>
      private void ExportMetricData(Stream stream)
      {
         lock (m_bExportPendingLock)
         {
            if (m_bExportPending)
            {
               // A second export while one runs returns silently, leaving the passed stream open.
               return;
            }
            m_bExportPending = true;
         }

         m_Stream = stream;
         Exception exportError = null;

         List<ID> metricIDs = new List<ID>(Main.Cutie.MetricInfoUser.Count);
         foreach (MetricInfo metricInfo in Main.Cutie.MetricInfoUser)
         {
            metricIDs.Add(metricInfo.Id);
         }

         {
            List<ID> ergIDs = new List<ID>(m_ergs.Count);
            foreach (Erg erg in m_ergs)
            {
               ergIDs.Add(erg.Id);
            }

            // Both sets are cleared before the requests, so the writer cannot use results from an
            // earlier export.
            m_exportMetricsOriginal = null;
            m_exportMetricsModified = null;
            Main.Cutie.GetErgMetrics(ergIDs, metricIDs, GotExportMetricResults, VERSION.Original, false);
            Main.Cutie.GetErgMetrics(ergIDs, metricIDs, GotExportMetricResults, VERSION.Modified, false);

            Thread writeOut = new Thread(() =>
            {
               try
               {
                  ExportDataThread();
               }
               catch (Exception ex)
               {
                  exportError = ex;
                  // Clearing the flag on failure ends the wait loop below, which then rethrows the
                  // captured exception.
                  m_bExportPending = false;
               }
            });
            writeOut.Name = "ExportDataThread";
            writeOut.Start();
         }

         while (m_bExportPending)
         {
            Thread.Sleep(50);
            UpdateMetricStatus();
         }

         if (null != exportError)
         {
            throw exportError;
         }
      }

      /// <summary>
      /// Stores the result directly on the calling thread, with no BeginInvoke, so the export can
      /// finish while the UI thread is in ExportMetricData's wait loop.
      /// </summary>
      void GotExportMetricResults(MetricValueSet metricValueSet)
      {
         if (m_dying)
         {
            return;
         }

         if (metricValueSet.Version == VERSION.Original)
         {
            m_exportMetricsOriginal = metricValueSet;
         }
         else
         {
            m_exportMetricsModified = metricValueSet;
         }
      }


      /// <summary>
      /// Event Handler for when the user moves the mouse over a TreeView item.
      /// If the user hovers the mouse over a column title the tool tip displays the title name rather than the default of not display.
      /// This is a mainly a workaround to ensure the column title is displayed even if it has been shortened to space.
      /// </summary>
      private void Event_MouseMove( object sender, MouseEventArgs e )
      {
         // Get the RichTreeList that owns the treelist being hovered.
         RichTreeList view = (RichTreeList)sender;

         // Determine the cell within the tree list under the mouse cursor. 
         RTLCoords coordinates = view.InterpretCoords(e.X, e.Y);

         if (RCListRegions.rclColumnTitles == coordinates.TreeListRegion)
         {
            // The tooltip is shown only when the hovered header column changes, not on every mouse
            // move.
            if (coordinates.ColumnIndex != m_prevTipColumn)
            {
               // Get the title of the column hovered and show as tooltip.
               string column = GetMetricForColumn(coordinates.ColumnIndex, true);
               m_tip.Show(column, view);
            }

            m_prevTipColumn = coordinates.ColumnIndex;
         }
         else
         {
            m_prevTipColumn = -1;
            m_tip.Hide(view);
         }
      }

      
      /// <summary>
      /// Request the metric counters for each region and erg.
      /// </summary>
      private void RetrieveData(bool bReset)
      {
         // If playback is ready, swaps the metric subscriptions to m_selectedMetrics and queues a
         // cleaning pass that restarts at stage 0. Otherwise it only records the request for
         // PlaybackIsReady to replay.
         lock (m_playbackReadyLock)
         {
            if (m_playbackReady)
            {
               lock (m_metrics)
               {
                  // The handlers are removed before being added again, so repeated calls do not
                  // register NewMetricsAvailable or SomethingIsDirty twice.
                  if (m_subscribedMetrics != null)
                  {
                     Main.Cutie.DirtyLiaisonsNotifications -= SomethingIsDirty;

                     Main.Cutie.UnSubscribeToMyErgMetricNotifications(NewMetricsAvailable, VERSION.Original);
                     Main.Cutie.UnSubscribeToMyErgMetricNotifications(NewMetricsAvailable, VERSION.Modified);
                     Main.Cutie.UnSubscribeToMyRegionMetricNotifications(NewMetricsAvailable, VERSION.Original);
                     Main.Cutie.UnSubscribeToMyRegionMetricNotifications(NewMetricsAvailable, VERSION.Modified);
                  }

                  // A copy is kept, so later edits to m_selectedMetrics do not change what the
                  // requests ask for.
                  m_subscribedMetrics = new List<ID>(m_selectedMetrics);

                  Main.Cutie.DirtyLiaisonsNotifications += SomethingIsDirty;

                  Main.Cutie.SubscribeToErgMetricNotifications(m_subscribedMetrics, NewMetricsAvailable, VERSION.Original);
                  Main.Cutie.SubscribeToErgMetricNotifications(m_subscribedMetrics, NewMetricsAvailable, VERSION.Modified);
                  Main.Cutie.SubscribeToRegionMetricNotifications(m_subscribedMetrics, NewMetricsAvailable, VERSION.Original);
                  Main.Cutie.SubscribeToRegionMetricNotifications(m_subscribedMetrics, NewMetricsAvailable, VERSION.Modified);
               }

               // startOver is true, so stages restart; bReset decides whether volatile cells are
               // greyed.
               BeginInvoke(new VoidReturnTwoBoolParameters(StartCleaningWhatIsDirty), new object[] { true, bReset});
            }
            else
            {
               m_waitingForPlaybackReady = true;
            }
         }
      }

      /// <summary>
      /// Marks playback ready and replays a RetrieveData that arrived too early; both steps hold
      /// m_playbackReadyLock, so a concurrent RetrieveData cannot slip in between.
      /// </summary>
      void PlaybackIsReady()
      {
         lock (m_playbackReadyLock)
         {
            m_playbackReady = true;
            if (m_waitingForPlaybackReady)
            {
               m_waitingForPlaybackReady = false;
               RetrieveData(true);
            }
         }
      }

      /// <summary>
      /// Hides the modified-value columns again, and makes SomethingIsDirty ignore its next call
      /// instead of marking the data changed.
      /// </summary>
      void OnRevertHandler( object source, EventArgs args )
      {
         m_anythingChanged = false;
         m_revertPending = true;
      }

      void OnHideNewMetricValues(object source, EventArgs args)
      {
         OnRevertHandler(source, args);
      }

      /// <summary>
      /// Called when the subscribed metrics produce new data. An original-version notice restarts
      /// the stages from 0, and a modified one continues the current stage. Neither greys any
      /// cells.
      /// </summary>
      private void NewMetricsAvailable(VERSION version)
      {
         // Rendering details data is ready
         bool bOriginal = (version == VERSION.Original);
         
         bool bAppendOnly = false;
         BeginInvoke(new VoidReturnTwoBoolParameters(StartCleaningWhatIsDirty), new object[] { bOriginal, bAppendOnly});

         if (null != m_statusMetrics)
         {
            BeginInvoke(new GT.VoidCallback(UpdateMetricStatus));
         }
      }

      /// <summary>
      /// The first dirty notice after a revert or hide is swallowed; any other marks the data
      /// changed, so modified columns become visible. Cleaning is then queued without restarting
      /// the stages, and volatile cells are greyed.
      /// </summary>
      void SomethingIsDirty()
      {
         if (m_dying)
         {
            return;
         }

         if (m_revertPending)
         {
            m_revertPending = false;
         }
         else
         {
            m_anythingChanged = true;
         }

         BeginInvoke(new VoidReturnTwoBoolParameters(StartCleaningWhatIsDirty), new object[] { false, true });
      }

      /// <summary>
      /// Runs on the UI thread through BeginInvoke. Resetting m_cleanCount makes the next
      /// ReallyGatherMetricData call see 1 and rewind any modified-stage work. startOver rewinds to
      /// stage 0.
      /// </summary>
      void StartCleaningWhatIsDirty(bool startOver, bool indicateDirtyState)
      {
         Interlocked.Exchange(ref m_cleanCount, 0);

         if (startOver)
         {
            m_currentMetricRequestStage = 0;
            m_currentIndexRequest = 0;
         }

         if (indicateDirtyState)
         {
            lock (m_dyingLock)
            {
               foreach(RichTreeList itemTree in m_views)
               {
                  itemTree.BeginNodeListChange();
                  // Only Modified, RawChange and PercentageChanged cells are greyed; they turn
                  // black again as UpdateContents and UpdateItemState refresh them.
                  ColorVolatileNodeItems(itemTree.Nodes, s_colorStale);
                  itemTree.EndNodeListChange();
               }
            }
         }

         GatherMetricData();
      }

      /// <summary>
      /// Only queues a request; the gathering thread picks it up within about 10 ms.
      /// </summary>
      private void GatherMetricData()
      {
         Interlocked.Increment(ref m_metricRequestCount);
      }

      /// <summary>
      /// Loops until m_dying is set. When a request is pending it sends one batch. Otherwise it
      /// waits a further 100 ms and shows the share of finished metric work on the trackers. Only
      /// ManagedException is caught, and it ends the thread.
      /// </summary>
      private void MetricDataGatheringThread()
      {
         try
         {
            while (true)
            {
               // Debounce rapid metric requests: pending requests are collected and handled together
               Thread.Sleep(10);

               if (m_dying)
               {
                  return;
               }

               bool bWillRequestMetricData = false;
               // Reads and clears the count in one step, so requests queued meanwhile are kept for
               // the next pass.
               int temp = Interlocked.Exchange(ref m_metricRequestCount, 0);
               if (temp != 0)
               {
                  bWillRequestMetricData = true;
               }

               if (bWillRequestMetricData)
               {
                  ReallyGatherMetricData();
               }
               else
               {
                  Thread.Sleep(100);
                  int metricWorkRemaining = FrameDB.MrsCutie.GetMetricWorkRemaining();
                  int metricWorkTotal = FrameDB.MrsCutie.GetMetricWorkRequired();
                  float remainingPercentage = 1.0f - (float) metricWorkRemaining / (float) metricWorkTotal;
                  // Example: 30 of 100 units left gives 0.7 * 15 = 10, so trackers 0 to 9 show
                  // idle and 10 to 14 busy.
                  int trackerMax = (int) (remainingPercentage * m_trackers.Length);
                  for (int i = 0; i < m_trackers.Length; ++i)
                  {
                     m_trackers[i].Busy = (i >= trackerMax);
                  }
               }
            }
         }
         catch (ManagedException exception)
         {
            Main.HandleError(ref exception);
         }
      }
      
      // @DOC: GatherMetricData & GotMetricResults are cooperative recursive functions
      private void ReallyGatherMetricData()
      {
         // reset counting and stage if a dirty signal happened while we were working
         if (1 == Interlocked.Increment(ref m_cleanCount))
         {
            // Example: a dirty signal during stage 3 at batch 2 resumes at stage 2 batch 0, so
            // every modified erg and region is fetched again. Original-value stages are not
            // rewound.
            if (m_currentMetricRequestStage >= 2)    // is there pending modified metrics to retrieve?
            {
               m_currentMetricRequestStage = 2;       // modified regions
               m_currentIndexRequest = 0;
            }
         }

         bool shouldAccumulateResults = false;
         VERSION version;
         bool bNewRequest = false;
         switch (m_currentMetricRequestStage)
         {
            case 0:
               version = VERSION.Original;               // original metrics
               break;

            case 1:
               version = VERSION.Original;               // add regions
               shouldAccumulateResults = true;
               break;

            case 2:
               version = VERSION.Modified;               // modified erg metrics
               break;

            case 3:
            {
               version = VERSION.Modified;               // add modified region metrics
               shouldAccumulateResults = true;
               break;
            }

            default:
               return;
         }

         // Region stages walk m_regionGroupings and erg stages walk m_ergGroupings, with one
         // grouping per call.
         if (shouldAccumulateResults)      // regions
         {
            if (m_currentIndexRequest < m_regionGroupings.Count)
            {
               List<ID> regionIDs = m_regionGroupings[m_currentIndexRequest];
               ++m_currentIndexRequest;

               lock (m_subscribedMetrics)
               {
                  Main.Cutie.GetRegionMetrics(regionIDs, m_subscribedMetrics, GotMetricResults, version, false);
                  bNewRequest = true;
               }
            }
         }
         else    // ergs
         {
            if (m_currentIndexRequest < m_ergGroupings.Count)
            {
               List<ID> currentBatch = m_ergGroupings[m_currentIndexRequest];
               ++m_currentIndexRequest;

               lock (m_subscribedMetrics)
               {
                  Main.Cutie.GetErgMetrics(currentBatch, m_subscribedMetrics, GotMetricResults, version, false);
                  bNewRequest = true;
               }
            }
         }

         // The stage's batches are used up: the next stage starts at batch 0, and a request is
         // queued so the next loop pass moves on without waiting for a result.
         if (!bNewRequest)
         {
            m_currentIndexRequest = 0;
            ++m_currentMetricRequestStage;
            GatherMetricData(); // there was no more work to do, start the next metric request
         }
      }

      /// Updates all the cells in a Nodes collection to a color.
      private void ColorVolatileNodeItems( RTLTreeNodeCollection nodes, Color color )
      {
         foreach (RTLTreeNode node in nodes)
         {
            int columnIdx = 0;      // equal to: (SubItemIdx - m_metricsBeginAtColumn) % 5
            for (int subItemIdx = m_metricsBeginAtColumn; subItemIdx < node.SubItems.Count; ++subItemIdx, ++columnIdx)
            {
               if (columnIdx >= (int)MetricVariation.Count)
               {
                  columnIdx = 0;
               }

               if (m_metricVariationVolatile[columnIdx] == true)
               {
                  node.SubItems[subItemIdx].ForeColor = color;
               }
            }

            if (node.Nodes.Count != 0)
            {
               ColorVolatileNodeItems(node.Nodes, color);
            }
         }
      }

      /// <summary>
      /// Shows only the chosen view and saves the index. An index that matches no case changes no
      /// visibility but is still saved.
      /// </summary>
      private void selectView_SelectedIndexChanged(object sender, EventArgs e)
      {
         this.m_currentView = (ViewOption)selectView.SelectedIndex;
         switch (this.m_currentView)
         {
            case ViewOption.RegionsOnly:
               {
                  m_viewRegions.Visible = true;
                  m_viewErgs.Visible = false;
                  m_viewEverything.Visible = false;
                  break;
               }
            case ViewOption.ErgsOnly:
               {
                  m_viewRegions.Visible = false;
                  m_viewErgs.Visible = true;
                  m_viewEverything.Visible = false;
                  break;
               }
            case ViewOption.Everything:
               {
                  m_viewRegions.Visible = false;
                  m_viewErgs.Visible = false;
                  m_viewEverything.Visible = true;
                  break;
               }
         }

         Settings.Default.ErgGridView = selectView.SelectedIndex;
         Settings.Default.Save();
      }

      /// <summary>
      /// Finds the chosen metric by name, records its ID, index and description, and saves the
      /// name. It then blanks the metric cells of every view, with sorting reset, and
      /// resynchronises, which subscribes to the new metric and restarts the requests.
      /// </summary>
      private void selectMetric_SelectedIndexChanged( object sender, EventArgs e )
      {
         List<MetricInfo> metricInfos = new List<MetricInfo>(Main.Cutie.MetricInfoUser);
         for (int index = 0; index < metricInfos.Count; ++index)
         {
            MetricInfo metricInfo = metricInfos[index];
            if (selectMetric.SelectedItem.Equals(metricInfo.Name))
            {
               m_metricToView = metricInfo.Id;
               m_metricToViewCutieIdx = index;
               selectMetric.ToolTipText = metricInfo.Description;
               Settings.Default.ErgViewMetric = metricInfo.Name;
               Settings.Default.Save();
               break;
            }
         }

         // If the user requests a re-sort of the metrics, then they must want all the columns erased
         // before new numbers get entered.  (will make validation easier to visually see.)
         lock (m_dyingLock)
         {
            foreach (RichTreeList itemTree in m_views)
            {
               itemTree.LastSortColumnIndex = -1;
               itemTree.BeginUpdate();

               foreach (RTLTreeNode parentNode in itemTree.Nodes)
               {
                  ClearAllMetrics(parentNode);
               }

               itemTree.EndUpdate();
            }
         }

         SynchronizeWithCurrentUserMetricSet();
      }

      /// <summary>
      /// Blanks the text of a node's five metric cells and those of all its descendants; the cell
      /// Tags keep their old MetricValues.
      /// </summary>
      private void ClearAllMetrics( RTLTreeNode node )
      {
         for (int column = 0; column < (int)MetricVariation.Count; ++column)
         {
            node.SubItems[m_metricsBeginAtColumn + column].Text = s_blank;
         }

         for (int i = 0; i < node.Nodes.Count; ++i)     // Using foreach throws an exception.
         {
            ClearAllMetrics(node.Nodes[i]);
         }

         return;
      }

      /// <summary>
      /// Copies a user's check change on a selected node to the view's other selected nodes. The
      /// event fires before the change, so a node that is now Checked is about to be unchecked, and
      /// the others are unchecked to match. Pending shader edits cancel the change.
      /// </summary>
      private void view_BeforeCheck(object source, RTLCheckChangeEventArgs args)
      {
         if (m_bEditingShaders)
         {
            MessageBox.Show(LocalizationStrings.Shader_UnappliedEditsChangeSelection, LocalizationStrings.Shader_Warning);
            
            args.Cancel = true;
            return;
         }

         if (m_externalSelectionChange)
         {
            return;
         }

         if (m_iBeChecking)
         {
            return;
         }

         if (!args.TreeNode.Selected)
         {
            // A check on a node outside the selection affects only that node.
            return;
         }

         m_iBeChecking = true;

         bool uncheckSelected = true;
         if (args.TreeNode.CheckState == CheckState.Checked)
         {
            // I'm gonna be _UN_checked, so the others should be _CHECKED_.
            uncheckSelected = false;
         }

         lock (m_dyingLock)
         {
            foreach (RTLTreeNode selectedNode in m_views[(int)m_currentView].SelectedNodes)
            {
               if (selectedNode != args.TreeNode && false == selectedNode.SubItems[0].DisableCheckbox)     // not myself
               {
                  selectedNode.Checked = uncheckSelected;
               }
            }
         }
         m_iBeChecking = false;
      }

      /// <summary>
      /// For a region, or a node with no Tag, pushes a checked or unchecked state to its direct
      /// children and mirrors it to the same region in every view. For an erg, adds it to or
      /// removes it from the active set. Only the outermost call (depth 1) then updates the
      /// ancestors.
      /// </summary>
      private void view_AfterCheck( object source, RTLCheckChangeEventArgs args )
      {
         RTLTreeNode node = args.TreeNode;
         Element element = (Element)node.Tag;
         m_checkboxStackDepth++;               // track depth because of the indeterminate updating

         if (null == element || typeof(Region) == element.GetType())
         {
            // if this is a region, then update all of the kids nodes
            switch (node.CheckState)
            {
               case CheckState.Checked:
                  UpdateItemDescendantCheckState(node);
                  break;
               case CheckState.Unchecked:
                  UpdateItemDescendantCheckState(node);
                  break;
               case CheckState.Indeterminate:
                  break;
            }

            ID id;
            if (null != element)
            {
               id = element.Id;
            }
            else
            {
               // A tagless node is looked up under default(ID) in each view.
               id = default(ID);      // special case for the loop directly below this node
            }

            for (int index = 0; index < (int)ViewOption.Count; ++index)
            {
               RTLTreeNode other = FindItem(id, (ViewOption)index);
               if (null != other)
               {
                  other.CheckState = node.CheckState;
               }
            }
         }
         else if (typeof(Erg) == element.GetType())
         {
            List<ID> actives = new List<ID> { element.Id};
            if (node.Checked)
            {
               // The erg manager then reports the change back through ErgSelectionChanged, which
               // updates the same erg in the other views.
               Main.ErgManager.AddActive(actives);
            }
            else
            {
               Main.ErgManager.RemoveActive(actives);
            }
         }

         // Now, the tricky parts...
         if (1 >= m_checkboxStackDepth)    // stop this recursion from completely happening during upside-down recursion by region nodes
         {
            UpdateItemAncestorChecks(node);
         }
         m_checkboxStackDepth--;
      }

      
      /// <summary>
      /// This function is called when the underlying Erg selection (in Main.cutie) changes.
      ///
      /// lists will be sanitized by the caller
      /// </summary>
      public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
      {
         // Sets the check state of each newly active or inactive ID in every view and then updates
         // the ancestors of the touched nodes. It also records the active count for export and
         // keeps m_lastSelectedErg pointing at an active erg.
         m_externalSelectionChange = true;             // This is done to not rebouce back into us with BeforeCheck

         // take all the ID's given and look them up in each view, then update them to the incoming state.
         // The HashSet removes duplicate nodes.
         for (int viewIndex = 0; viewIndex < (int)ViewOption.Count; ++viewIndex)
         {
            HashSet<RTLTreeNode> nodes = new HashSet<RTLTreeNode>();

            foreach (ID id in newlyActive)
            {
               RTLTreeNode node = FindItem(id, (ViewOption)viewIndex);
               if (null != node)
               {
                  bool bWasSelected = node.Selected;
                  node.Selected = false;       // checking this node resets the selection, so we temporarly reselect on the clean
                  // node checks
                  node.Checked = true;
                  node.Selected = bWasSelected;
                  nodes.Add(node);
               }
            }

            foreach (ID id in newlyInactive)
            {
               RTLTreeNode node = FindItem(id, (ViewOption)viewIndex);
               if (null != node)
               {
                  bool bWasSelected = node.Selected;
                  node.Selected = false;       // checking this node resets the selection, so we temporarly reselect on the clean
                  // node checks
                  node.Checked = false;
                  node.Selected = bWasSelected;
                  nodes.Add(node);
               }
            }

            foreach (RTLTreeNode node in nodes)
            {
               UpdateItemAncestorChecks(node);
            }
         }

         // Example: last selected 7, nothing newly active, active now [3, 9]: 7 is gone, so 3
         // becomes the last selected; with nothing active it becomes (ID)0u.
         m_currentlyActiveCount = currentlyActive.Count;
         if (newlyActive.Count != 0)
         {
            m_lastSelectedErg = newlyActive[0];
         }
         else if (m_lastSelectedErg != (ID)0u)
         {
            bool bFoundIt = false;
            foreach (ID id in currentlyActive)
            {
               if (id.value == m_lastSelectedErg.value)
               {
                  bFoundIt = true;
                  break;
               }
            }

            if (false == bFoundIt)
            {
               if (currentlyActive.Count != 0)
               {
                  m_lastSelectedErg = currentlyActive[0];
               }
               else
               {
                  m_lastSelectedErg = (ID)0u;
               }
            }
         }

         m_externalSelectionChange = false;        // We're done processing external input, return to normal checking operation.
      }

      // for regions, make sure the parent node knows about it
      // everything else uses a less sophisticated way
      private void UpdateItemAncestorChecks(RTLTreeNode node)
      {
         if (null == node.ParentNode)  // the root node has no parent
         {
            return;
         }

         bool allMyBrothersAreChecked = true;
         foreach (RTLTreeNode eachBro in node.ParentNode.Nodes)
         {
            if (eachBro.CheckState != node.CheckState && false == eachBro.SubItems[0].DisableCheckbox)      // and this is a bro who is unhappy
            {
               node.ParentNode.CheckState = CheckState.Indeterminate;
               allMyBrothersAreChecked = false;
               break;
            }
         }
         if (allMyBrothersAreChecked)
         {
            node.ParentNode.CheckState = node.CheckState;
         }

         // goto grandma!
         UpdateItemAncestorChecks(node.ParentNode);
      }


      /// <summary>
      /// update all children nodes to be selected
      /// </summary>																
      private void UpdateItemDescendantCheckState(RTLTreeNode node)
      {
         // Sets only the direct children; children with disabled checkboxes keep their state.
         foreach (RTLTreeNode eachChild in node.Nodes)
         {
            if (false == eachChild.SubItems[0].DisableCheckbox)
            {
               eachChild.CheckState = node.CheckState;
            }
         }
      }

      /// <summary>
      /// Find the node in the given treeview that matches the list of ids.
      /// If they node can not be found, caller is responsible for adding it.
      /// </summary>
      private RTLTreeNode FindItem( ID id, ViewOption view )
      {
         // Returns null when the ID has no node in that view; for example, the regions-only view
         // holds no ergs.
         RTLTreeNode foundNode = null;
         m_items[(int)view].TryGetValue(id, out foundNode);
         return foundNode;
      }

      /// <summary>
      /// Stores the ergs and tries to build; nothing is built until regions, markers and logs have
      /// also arrived.
      /// </summary>
      private void ProcessErgs( List<Erg> ergs )
      {
         m_ergs = ergs;

         HandleInitializationDataRetrieved();
      }

      private void RegionsCallback( List<Region> regions )
      {
         m_regions = regions;
         HandleInitializationDataRetrieved();
      }

      private void MarkersCallback(List<Marker> markers)
      {
         m_markers = markers;
         HandleInitializationDataRetrieved();
      }

      private void LogEntriesCallback( List<LogEntry> logs )
      {
         m_logs = logs;
         HandleInitializationDataRetrieved();
      }

      /// <summary>
      /// Builds the three trees once all four lists exist, moving to the UI thread if needed.
      /// Regions nest by erg range, and ergs and markers are merged by ID and placed under their
      /// innermost region in the full tree. The ergs view holds a flat list. Grouping for batched
      /// metric requests follows, and then the first data retrieval.
      /// </summary>
      private void HandleInitializationDataRetrieved()
      {
         if (null == m_ergs)
         {
            return;
         }

         if (null == m_regions)
         {
            return;
         }

         if (null == m_markers)
         {
            return;
         }

         if (null == m_logs)
         {
            return;
         }

         if (true == m_dying)
         {
            return;
         }

         if (true == this.InvokeRequired)
         {
            BeginInvoke(new GT.VoidCallback(HandleInitializationDataRetrieved));
            return;
         }
         long mem_counter;
         long virt_counter;
         Program.mem_perf.Start( out mem_counter, out virt_counter );

         // index erg ids collected into dictionary
         Dictionary<ID, int> idToErg = new Dictionary<ID, int>(m_ergs.Count);
         Dictionary<ID, int> idToRegion = new Dictionary<ID, int>(m_regions.Count);

         // Assigns each id to a node index.
         Dictionary<ID, int> idToNodeIndex = new Dictionary<ID, int>(m_ergs.Count + m_markers.Count);

         // Initialize a dictionary of all erg ids to a value so that we can determine who is within a region
         for (int index = 0; index < m_ergs.Count; ++index)
         {
            // Maps an erg ID to its position in m_ergs. Every erg and marker starts under node
            // index 0, the first region, until a nested region claims it.
            idToErg[m_ergs[index].Id] = index;
            idToNodeIndex[m_ergs[index].Id] = 0;
         }

         // Initialize a dictionary of all marker ids to a value so that we can determine who is within a region
         foreach (Marker marker in m_markers)
         {
            idToNodeIndex[marker.Id] = 0;
         }

         // Determine the nesting of the regions
         List<GraphRegionTest> graphRegionTests = new List<GraphRegionTest>(m_regions.Count);
         {
            for (int index = 0; index < m_regions.Count; ++index)
            {
               Region region = m_regions[index];

               // Sort regions into a graph that allows rendering the regions nested into each other
               int firstErgIndex;
               bool firstErgFound = idToErg.TryGetValue(region.ErgStart, out firstErgIndex);
               int lastErgIndex;
               bool lastErgFound = idToErg.TryGetValue(region.ErgEnd, out lastErgIndex);

               GraphRegionTest grt = new GraphRegionTest();
               grt.Name = region.MyLiaison.GetNameIfAvailable();
               grt.m_id = (uint) region.Id;
               idToRegion[region.Id] = -1;

               if (firstErgFound && lastErgFound)
               {
                  grt.m_firstErgId = m_ergs[firstErgIndex].Id.value;
                  grt.m_firstErgIndex = firstErgIndex;
                  grt.m_lastErgId = m_ergs[lastErgIndex].Id.value;
                  grt.m_lastErgIndex = lastErgIndex;
                  grt.m_depth = 0;

                  // Earlier regions are scanned from the newest back. The first one whose last erg
                  // ID reaches this region's first erg ID becomes the parent. Example: root
                  // [0..99] at index 0 and A [10..20] at index 1: 99 >= 10, so A gets depth 1
                  // under the root, and ergs 10 to 20 are placed under A.
                  for (int subIndex = graphRegionTests.Count - 1; subIndex >= 0; --subIndex)
                  {
                     GraphRegionTest parent = graphRegionTests[subIndex];
                     if (null == parent)
                     {
                        throw new ManagedException(MANAGED_ERROR_CLASS.CODE_ERROR, MANAGED_RETURN.FAILURE, "null Region found");
                     }

                     if (parent.m_lastErgId >= grt.m_firstErgId)
                     {
                        grt.m_depth = parent.m_depth + 1;
                        idToRegion[region.Id] = subIndex;
                        for (int pl = firstErgIndex; pl <= lastErgIndex; ++pl)
                        {
                           // Later, deeper regions overwrite this, so each erg ends up under the
                           // innermost claiming region.
                           idToNodeIndex[m_ergs[pl].Id] = index;
                        }

                        foreach(Marker marker in m_markers)
                        {
                           if ((uint)marker.Id >= grt.m_firstErgId && 
                               (uint)marker.Id <= grt.m_lastErgId)
                           {
                              idToNodeIndex[marker.Id] = index;
                           }
                        }
                        break;
                     }
                  }
                  graphRegionTests.Add(grt);
               }

               // A region must have both its start and end erg in m_ergs, or neither.
               if (firstErgFound != lastErgFound)
               {
                  throw new ManagedException(MANAGED_ERROR_CLASS.CODE_ERROR, MANAGED_RETURN.FAILURE, "Regions with a valid start erg must have a valid end erg.");
               }
            }
            // Bulk changes are bracketed so the views do not redraw per node; the matching End
            // calls follow once all nodes are added.
            m_viewEverything.BeginUpdate();
            m_viewErgs.BeginUpdate();
            m_viewRegions.BeginUpdate();
            m_viewEverything.BeginNodeListChange();
            m_viewErgs.BeginNodeListChange();
            m_viewRegions.BeginNodeListChange();

            uint[] primitivesPerErg = new uint[m_ergs.Count];
            // DX9 multiplies the per-erg primitive count by its instance count (4 instances of 100
            // give 400). Other APIs convert a vertex count through the topology of the erg's state
            // block.
            if (m_bDX9)
            {
               for (int index = 0; index < m_ergs.Count; ++index)
               {
                  uint instances = GetInstanceCountForErg(m_ergs[index]);
                  uint primCount = m_ergs[index].MyLiaison.GetPrimitiveCount();
                  primitivesPerErg[index] = instances * primCount;
               }
            }
            else
            {
               for (int index = 0; index < m_ergs.Count; ++index)
               {
                  uint primCount = m_ergs[index].MyLiaison.GetPrimitiveCount();
                  ID sbId = m_ergs[index].MyLiaison.GetStateBlockAssociation();
                  uint topology = (uint) m_sbID2PrimitiveTopology[sbId];
                  primitivesPerErg[index] = VertexToPrimitive(primCount, topology);
               }
            }

            Program.mem_perf.SnapShot("ErgGrid Helpers Startup", ref mem_counter, ref virt_counter);

            //
            // process regions
            // the roots nodes are shallow copies for each treeview, each view has
            // its own tree structure so pointers are needed to wade through the branches
            //
            IRTLNodeDesc[] viewsForRegions = { m_viewEverything, m_viewRegions };
            Dictionary<int, RTLTreeNode> previousEverythingView = new Dictionary<int,RTLTreeNode>();

            Dictionary<int, RTLTreeNode> previousRegionsView = new Dictionary<int,RTLTreeNode>();
            int regionIndex = 0;
            foreach (Region region in m_regions)
            {
               RTLTreeNode regionNode = new RTLTreeNode( );
               regionNode.Tag = region;

               uint primitives = 0;
               
               int firstErg;
               int lastErg;

               regionNode.Text = region.MyLiaison.GetNameIfAvailable();
               if (string.IsNullOrEmpty(regionNode.Text))
               {
                  // An unnamed first region is labelled as the root and spans every erg. Other
                  // unnamed regions are labelled by erg positions: one position "5" for a
                  // single-erg region, otherwise the formatted range.
                  if (ReferenceEquals(region, m_regions[0]))  // root region
                  {
                     regionNode.Text = LocalizationStrings.ErgGrid_RootNode;
                     firstErg = 0;
                     lastErg = m_ergs.Count - 1;
                  }
                  else
                  {
                     idToErg.TryGetValue(region.ErgStart, out firstErg);
                     idToErg.TryGetValue(region.ErgEnd, out lastErg);
                     if (firstErg == lastErg)        // single erg region
                     {
						 regionNode.Text = lastErg.ToString();
                     }
                     else
                     {
						 regionNode.Text = string.Format( LocalizationStrings.ErgGrid_RegionFormatString, firstErg, lastErg );
                     }
                  }
               }
               else
               {
                  idToErg.TryGetValue(region.ErgStart, out firstErg);
                  idToErg.TryGetValue(region.ErgEnd, out lastErg);
               }

               // add up primitive count for each erg in region
               for (int index = firstErg; index <= lastErg; ++index)
               {
                  primitives += primitivesPerErg[index];
               }

               regionNode.SubItems.Add( s_blank );
               regionNode.SubItems.Add( primitives.ToString() );

               // add metric columns to region node
               for (int column = 0; column < (int)MetricVariation.Count; ++column)
               {
                  // Each region node gets the five metric cells with the zero MetricValue Tag, so
                  // later casts succeed.
                  RTLSubItem item = regionNode.SubItems.Add( s_blank );
                  item.Tag = s_zeroMetricValue;
               }

               // Add the region to each view
               GraphRegionTest grt = graphRegionTests[regionIndex];
               // The full-tree view keeps the original node and the regions view gets a clone;
               // each is registered in its view's map. The node goes under the node recorded for
               // its parent's index, or at the view root when it has no parent.
               foreach (IRTLNodeDesc viewROR in viewsForRegions)
               {
                  IRTLNodeDesc current = viewROR;
                  if (viewROR == m_viewEverything)
                  {
                     // update mapping between id and node
                     m_items[(int)ViewOption.Everything].Add(region.Id, regionNode);
                     int lastIndex = idToRegion[(ID)grt.m_id];
                     if (-1 != lastIndex)
                     {
                        current = previousEverythingView[lastIndex];
                     }
                     previousEverythingView[regionIndex] = regionNode;
                  }

                  if (viewROR == m_viewRegions)
                  {
                     regionNode = regionNode.Clone();

                     // update mapping between id and node
                     m_items[(int)ViewOption.RegionsOnly].Add(region.Id, regionNode);
                     int lastIndex = idToRegion[(ID)grt.m_id];
                     if (-1 != lastIndex)
                     {
                        current = previousRegionsView[lastIndex];
                     }
                     previousRegionsView[regionIndex] = regionNode;
                  }

                  current.Nodes.Add(regionNode);
               }
               regionIndex++;
            }

            // Done processing regions
            Program.mem_perf.SnapShot("ErgGrid Region Startup", ref mem_counter, ref virt_counter);

            //
            // Process ergs AND markers
            // The nodes are inserted into their regions in id order.
            //

            // Since ergs and markers were collected in separate/parallel arrays, we need a way to
            // merge them into one conglomerate.
            List<LogEntry> everyone = new List<LogEntry>( m_ergs.Count + m_markers.Count );
            int ergIndex = 0;
            int markerIndex = 0;
            // Merges the ergs and markers, both in ID order, into one ID-ordered list; on equal
            // IDs the marker goes first. Example: ergs 1, 3, 5 and markers 2, 4 give 1, 2, 3, 4,
            // 5.
            while ( ergIndex + markerIndex < (m_ergs.Count + m_markers.Count) )
            {
               if ( m_markers.Count == markerIndex )
               {
                  // Only ergs left
                  everyone.Add( m_ergs[ergIndex++] );
               }
               else if ( m_ergs.Count == ergIndex )
               {
                  // Only markers left
                  everyone.Add( m_markers[markerIndex++] );
               }
               else if ( (uint)m_ergs[ergIndex].Id < (uint)m_markers[markerIndex].Id )
               {
                  everyone.Add( m_ergs[ergIndex++] );
               }
               else
               {
                  everyone.Add( m_markers[markerIndex++] );
               }
            }

            IRTLNodeDesc[] viewsForErgs = { m_viewEverything, m_viewErgs };
            // Identical "call(type)" texts share one string instance across all erg nodes.
            Dictionary<string, string> strings = new Dictionary<string, string>();

            int renumber = 0;
            int markerIdx = 0;
            for (int index = 0; index < everyone.Count; ++index)
            {
               RTLTreeNode ergNode = new RTLTreeNode();
               LogEntry logEntry = everyone[index];
               ergNode.Tag = logEntry;
               Erg erg = logEntry as Erg;
               if (null != erg)
               {
                  Erg thisErg = erg;
                  // An erg's label is its running erg index, not its ID. The merge keeps ergs in
                  // m_ergs order, so renumber also indexes primitivesPerErg.
                  ergNode.Text = renumber.ToString();
                  string calType = string.Format("{0}({1})",
                     thisErg.MyLiaison.GetCall(),
                     thisErg.MyLiaison.GetPrimitiveType());
                  string ourInstance;
                  if (!strings.TryGetValue(calType, out ourInstance))
                  {
                     strings[calType] = ourInstance = calType;
                  }
                  ergNode.SubItems.Add(ourInstance);
                  ergNode.SubItems.Add(primitivesPerErg[renumber].ToString());
               }
               else
               {
                  Marker marker = logEntry as Marker;
                  if (null == marker)
                  {
                     throw new ManagedException(MANAGED_ERROR_CLASS.CODE_ERROR, MANAGED_RETURN.NOT_FOUND, "Object was neither Erg nor Marker.");
                  }
                  ergNode.Text = marker.MyLiaison.GetNameIfAvailable();
                  if (string.IsNullOrEmpty(ergNode.Text))
                  {
                     // An unnamed marker is labelled by its running marker index with an "M"
                     // suffix, such as "2M". Marker checkboxes are disabled.
                     ergNode.Text = string.Concat(markerIdx.ToString(), "M");
                  }
                  ergNode.SubItems[0].DisableCheckbox = true;
                  ergNode.SubItems.Add(marker.Name);
                  ergNode.SubItems.Add(s_blank);
               }


               // add metric columns to erg node
               for (int column = 0; column < (int)MetricVariation.Count; ++column)
               {
                  RTLSubItem item = ergNode.SubItems.Add(s_blank);
                  item.Tag = s_zeroMetricValue;
               }

               // add ergNode to view(s)
               foreach (IRTLNodeDesc viewROR in viewsForErgs)
               {
                  IRTLNodeDesc current = viewROR;
                  if (viewROR == m_viewEverything)
                  {
                     // update mapping between id and node
                     m_items[(int)ViewOption.Everything].Add(logEntry.Id, ergNode);
                     // The parent is the innermost region that claimed this ID. The walk back
                     // skips trailing child regions that start at or after this ID, so the node is
                     // inserted before them. Example: children [E10, R(start 12)], inserting 11: R
                     // is skipped, E10 stops the walk, giving [E10, E11, R].
                     current = previousEverythingView[idToNodeIndex[logEntry.Id]];
                     int currentIndex = current.Nodes.Count;

                     for (; currentIndex > 0; currentIndex--)
                     {
                        RTLTreeNode precedingNode = current.Nodes[currentIndex - 1];
                        if ((precedingNode.Tag.GetType() != typeof(Region)) ||
                            ((uint)logEntry.Id > (uint)((Region)precedingNode.Tag).ErgStart))
                        {
                           break;
                        }
                     }

                     if (current.Nodes.Count == currentIndex)
                     {
                        current.Nodes.Add(ergNode);
                     }
                     else
                     {
                        current.Nodes.Insert(currentIndex, ergNode);
                     }
                  }

                  if (viewROR == m_viewErgs)
                  {
                     // The ergs view gets a clone appended at its root, giving a flat list in ID
                     // order.
                     ergNode = ergNode.Clone();

                     // update mapping between id and node
                     m_items[(int)ViewOption.ErgsOnly].Add(logEntry.Id, ergNode);

                     current.Nodes.Add(ergNode);
                  }
               }

               if (null != erg)
               {
                  ++renumber;
               }
               else
               {
                  ++markerIdx;
               }
            }

            // Done processing ergs
            Program.mem_perf.SnapShot("ErgGrid Ergs/Markers Startup", ref mem_counter, ref virt_counter);

            m_viewEverything.EndNodeListChange();
            m_viewErgs.EndNodeListChange();
            m_viewRegions.EndNodeListChange();

            //
            // Tweak the display in other random ways
            //

            // disable the check boxes of regions with no ergs in them
            DisableEmptyRegions(m_viewEverything.Nodes[0]);

            // Done disabling regions
            Program.mem_perf.SnapShot("ErgGrid DisableEmptyRegions", ref mem_counter, ref virt_counter);

            // Now calculate how to re-balance the erg and region list
            CreateRegionGroupings(m_viewRegions.TopNode, 0);
            LoadBalanceErgAndRegionGroupings();

            // Done reordering ergs/regions
            Program.mem_perf.SnapShot("ErgGrid CRG & LoadBalance", ref mem_counter, ref virt_counter);

            // Start the Everything treeview collapsed with only the root node expanded
            m_viewEverything.CollapseAll();
            m_viewEverything.Nodes[0].Expand();

            // Gives the first cell of every node a unique increasing integer, numbering the
            // regions view first, then the ergs view, then the full tree, in each view's AllNodes
            // order.
            int selectionKey = 0;
            RichTreeList[] treeViews = { m_viewRegions, m_viewErgs, m_viewEverything };
            
            foreach (RichTreeList itemTree in treeViews)
            {
               foreach (RTLTreeNode node in itemTree.AllNodes)
               {
                  node.SubItems[0].Tag = selectionKey++;
               }
            }

            m_viewEverything.EndUpdate();
            m_viewErgs.EndUpdate();
            m_viewRegions.EndUpdate();
            // The first retrieval restarts the stages and greys the volatile cells.
            RetrieveData(true);
         }
      }


      /// <summary>
      /// Counts the ergs in a subtree, without counting markers. A region whose count is 0 has its
      /// checkbox disabled in every view. Example: a region holding only a marker and a child
      /// region without ergs returns 0, so both are disabled.
      /// </summary>
      private int DisableEmptyRegions(RTLTreeNode node)
      {
         int ergCount = 0;

         foreach (RTLTreeNode treeNode in node.Nodes)
         {
            Element element = (Element) treeNode.Tag;
            if (typeof(Erg) == element.GetType())
            {
               ++ergCount;
            }
            else if (typeof(Marker) == element.GetType())      // markers don't disable empty regions
            {
               // do nothing
            }
            else
            {
               int count = DisableEmptyRegions(treeNode);
               ergCount += count;
            }
         }

         if (0 == ergCount)
         {
            ID id = ((Element) node.Tag).Id;
            for (int index = 0; index < (int)ViewOption.Count; ++index)
            {
               RTLTreeNode other = FindItem(id, (ViewOption)index);
               if (null != other)
               {
                  other.SubItems[0].DisableCheckbox = true;
               }
            }
         }
         return (ergCount);
      }

      /// <summary>
      /// Appends each region's ID to the list for its depth. Example: root with children A and B,
      /// where A holds C, gives [[root], [A, B], [C]].
      /// </summary>
      private void CreateRegionGroupings(RTLTreeNode treeNode, int level)
      {
         while (m_regionGroupings.Count <= level)
         {
            m_regionGroupings.Add(new List<ID>());
         }

         ID id = ((Region)treeNode.ThisNode.Tag).Id;
         m_regionGroupings[level].Add(id);
         foreach (RTLTreeNode subNode in treeNode.Nodes)
         {
            CreateRegionGroupings(subNode, level + 1);
         }
      }

      /// <summary>
      /// Cuts the ergs into consecutive batches of at most 128 (300 ergs give 128, 128, 44) and
      /// splits each region level over 128. Example: a level of 300 moves entries 128 to 255 to a
      /// new group, and then the next 44; it keeps 128, and the new groups go at the end of the
      /// list.
      /// </summary>
      private void LoadBalanceErgAndRegionGroupings()
      {
         // load balance the erg groupings
         m_ergGroupings = new List<List<ID>>();
         for (int currentOffset = 0; currentOffset < m_ergs.Count; currentOffset += s_updateLimitCount)
         {
            int lastGroupSize = m_ergs.Count - currentOffset;
            if (lastGroupSize > s_updateLimitCount)
            {
               lastGroupSize = s_updateLimitCount;
            }

            List<ID> ergir = new List<ID>(lastGroupSize);

            m_ergGroupings.Add(ergir);
            for (int index = 0; index < lastGroupSize; ++index)
            {
               ergir.Add(m_ergs[currentOffset + index].Id);
            }
         }

         // load balance the region groupings
         for (int index = 0; index < m_regionGroupings.Count; ++index)
         {
            List<ID> grouping = m_regionGroupings[index];
            // The for loop rereads Count, so groups appended here are visited too, but none of
            // them exceeds the limit.
            while (grouping.Count > s_updateLimitCount)
            {
               List<ID> newRegionGrouping = new List<ID>(s_updateLimitCount);

               m_regionGroupings.Add(newRegionGrouping);

               int lastGroupSize = grouping.Count - s_updateLimitCount;
               if (lastGroupSize > s_updateLimitCount)
               {
                  lastGroupSize = s_updateLimitCount;
               }

               for (int subIndex = 0; subIndex < lastGroupSize; ++subIndex)
               {
                  newRegionGrouping.Add(grouping[subIndex + s_updateLimitCount]);
               }

               grouping.RemoveRange(s_updateLimitCount, lastGroupSize);
            }
         }
      }

      /// <summary>
      /// Writes one metric result into every view. For each ID in the set that has a node, only the
      /// displayed metric's values are used. The value goes into the Original or Modified cell,
      /// depending on the set's version, and the derived cells are recomputed. Cells are turned
      /// black and their Tags replaced with copies of the values.
      /// </summary>
      private void UpdateContents(MetricValueSet metricValueSet)
      {
         if (m_tileBasedRendering)
         {
            return;
         }

         //
         // The metric packet contains ID's that match the Erg ID's.
         // Find the Erg by ID that matches this metric data and insert it into the right column.
         //

         lock (m_dyingLock)
         {
            foreach (RichTreeList itemTree in m_views)
            {
               itemTree.BeginNodeListChange();
               itemTree.BeginUpdate();
            }

            for ( int viewIndex = 0; viewIndex < (int)ViewOption.Count; ++viewIndex)
            {
               Dictionary<ID, RTLTreeNode> dict = m_items[viewIndex];
               for ( int metricIndex = 0; metricIndex < metricValueSet.IDs.Count; ++metricIndex )
               {
                  ID id = metricValueSet.IDs[metricIndex];
                  RTLTreeNode node = null;

                  if (dict.TryGetValue(id, out node))
                  {
                     foreach ( MetricValues values in metricValueSet.ValueList )
                     {
                        if (values.MetricID != m_metricToView)
                        {
                           continue;
                        }

                        MetricVariation metricVar = ( metricValueSet.Version == VERSION.Original ) ? MetricVariation.Original : MetricVariation.Modified;

                        int columnIndex = m_metricsBeginAtColumn + (int) metricVar;

                        if (columnIndex >= 0)      // quick sanitize, we should pro-actively do this in the code that calculates entries arriving
                        {
                           // IDs with no matching entry in this metric's value list are skipped.
                           if ( metricIndex < values.Values.Count )
                           {
                              RTLSubItem subItem = node.SubItems[columnIndex];
                              MetricValue metricValue = values.Values[metricIndex];
                              subItem.Tag = new MetricValue(metricValue);
                              subItem.ForeColor = s_colorCurrent;

                              if (metricVar != MetricVariation.Modified || m_anythingChanged)
                              {
                                 subItem.Text = metricValue.value.ToString(s_metricPrecisionString);
                              }
                              else
                              {
                                 // A modified value still becomes the Tag, so the derived columns
                                 // stay correct; only its text is hidden.
                                 subItem.Text = s_blank;      // don't show the "new" column if nothing has changed, the view would not look like Original Capture context
                              }

                              UpdateItemState(node, values.MetricID);
                           }
                        }
                     }
                  }
               }

            }

            foreach (RichTreeList itemTree in m_views)
            {
               itemTree.EndNodeListChange();
               itemTree.EndUpdate();
            }
         }
      }

      /// <summary>
      /// Recomputes the change, percent and variance cells from the Tags of the Original and
      /// Modified cells. With nothing changed, only the variance is shown; with a zero original,
      /// fixed zero texts are shown.
      /// </summary>
      private void UpdateItemState(RTLTreeNode node, ID metric)
      {
         int origIndex = m_metricsBeginAtColumn + (int)MetricVariation.Original;
         int currIndex = m_metricsBeginAtColumn + (int)MetricVariation.Modified;
         int diffIndex = m_metricsBeginAtColumn + (int)MetricVariation.RawChange;
         int pctDIndex = m_metricsBeginAtColumn + (int)MetricVariation.PercentageChanged;
         int vrncIndex = m_metricsBeginAtColumn + (int)MetricVariation.Varience;

         MetricValue origValue = (MetricValue)(node.SubItems[origIndex].Tag);
         MetricValue currValue = (MetricValue)(node.SubItems[currIndex].Tag);


         // Update the columns that show the comparison values
         double delta, percent, variance, sum;
         bool zeroOriginal = GetMetricDeltaAndVariance(origValue, currValue, out delta, out percent, out variance, out sum);

         if (false == m_anythingChanged)
         {
            // If nothing has changed, then hide the current value and changed column
            node.SubItems[diffIndex].Text = "";
            node.SubItems[diffIndex].Tag = s_zeroMetricValue;
            node.SubItems[pctDIndex].Text = "";
            node.SubItems[pctDIndex].Tag = s_zeroMetricValue;
            node.SubItems[vrncIndex].Text = string.Format(s_varianceStringFormat, variance, sum);
            node.SubItems[vrncIndex].Tag = new MetricValue(variance);
         }
         else if (false == zeroOriginal)
         {
            // The source value is not zero, so we need to recalculate things that need recalculation
            node.SubItems[diffIndex].Text = delta.ToString(s_metricPrecisionString);
            node.SubItems[diffIndex].Tag = new MetricValue(delta);
            node.SubItems[pctDIndex].Text = string.Format(s_percentageStringFormat, percent);
            node.SubItems[pctDIndex].Tag = new MetricValue(percent);
            node.SubItems[vrncIndex].Text = string.Format(s_varianceStringFormat, variance, sum);
            node.SubItems[vrncIndex].Tag = new MetricValue(variance);
         }
         else
         {
            // The original value is zero, so we zero everything that doesn't make sense to compute
            node.SubItems[diffIndex].Text = "0";
            node.SubItems[diffIndex].Tag = s_zeroMetricValue;
            node.SubItems[pctDIndex].Text = "0%";
            node.SubItems[pctDIndex].Tag = s_zeroMetricValue;
            node.SubItems[vrncIndex].Text = "0% (0)";
            node.SubItems[vrncIndex].Tag = s_zeroMetricValue;
         }

         // Since we just updated everything, we better make it current so no "stale" indicator makes it look like things are not fully updated OR loosing its marbles
         node.SubItems[diffIndex].ForeColor = s_colorCurrent;
         node.SubItems[pctDIndex].ForeColor = s_colorCurrent;
      }

      /// <summary>
      /// Returns the metric name for the given column.
      /// </summary>
      private string GetMetricForColumn(int column, bool bLongVersion)
      {
         if (column < 0)
         {
            return s_blank;
         }
         if (column < m_metricsBeginAtColumn)
         {
            return m_earlyColumnNames[column];
         }

         int variation = (column - m_metricsBeginAtColumn) % (int)MetricVariation.Count;
         // A stale index past the end of the user metric list gives a blank title.
         if (m_metricToViewCutieIdx >= Main.Cutie.MetricInfoUser.Count)
         {
            return s_blank;
         }

         return GetColumnName(Main.Cutie.MetricInfoUser[m_metricToViewCutieIdx], variation, bLongVersion);
      }

      /// <summary>
      /// DX9 only: finds the erg in the log, then walks back through earlier call-log markers whose
      /// first parameter is 0. The first such marker with a top nibble of 0 in its second parameter
      /// returns 1; one with a nibble of 4 returns the low 28 bits, so 0x40000003 gives 3. Any
      /// other case returns 1.
      /// </summary>
      private uint GetInstanceCountForErg( Erg erg )
      {
         uint instance_count = 1;
         if (false == m_bDX9)
         {
            throw new ManagedException( MANAGED_ERROR_CLASS.CODE_ERROR, MANAGED_RETURN.FAILURE, "GetInstanceCountForErg should only be called for DX9 capture files" );
         }

         // Scan through the Call lineage looking for possible TAG_BEGIN_INSTANCE.
         for ( int index = 0; index < m_logs.Count; ++index )
         {
            if (m_logs[index].Id == erg.Id)
            {
               for (int prior = index - 1; prior >= 0; --prior)
               {
                  if (CALL_TYPE.Type_CallLogMarker == m_logs[prior].Type)
                  {
                     uint numInputParams = 0;
                     NameValueCollection paramlist = m_logs[prior].MyLiaison.GetParams(out numInputParams);

                     uint marker = Convert.ToUInt32(paramlist[0]);
                     if ( 0 == marker )
                     {
                        uint type = Convert.ToUInt32( paramlist[1] );
                        uint useful_type = ( type >> 28 ) & 0xFu;
                        if (0 == useful_type)
                        {
                           return instance_count;     // This was a call that used the Marker tag in some other fashion
                        }
                        if (4 == useful_type)
                        {
                           instance_count = type & 0xFFFFFFFu;
                           return instance_count;
                        }
                     }
                  }
               }

               // Only the first log entry with this erg's ID is examined.
               break;      // we've seen this Erg, stop looking for it
            }
         }
         return instance_count;
      }

      /// <summary>
      /// Arrives on a non-UI thread and hands the result to the UI thread.
      /// </summary>
      private void GotMetricResults( MetricValueSet metricValueSet )
      {
         if (m_dying)
         {
            return;
         }

         BeginInvoke( new MetricCallback(HandleMetricResults), new object[] {metricValueSet} );
      }

      /// <summary>
      /// Shows the result and then queues the next batch; this keeps the request chain going one
      /// batch at a time.
      /// </summary>
      private void HandleMetricResults( MetricValueSet metricValueSet )
      {
         if (m_dying)
         {
            return;
         }

         UpdateContents( metricValueSet );
         GatherMetricData();
      }

      /// <summary>
      /// Shows the count of remaining metric work, or clears the status text when none is left.
      /// </summary>
      private void UpdateMetricStatus()
      {
         if (null == m_statusMetrics)
         {
            return;
         }

         int remaining = Main.Cutie.GetMetricWorkRemaining();
         if ( remaining > 0 )
         {
            m_statusMetrics.Text = string.Format(LocalizationStrings.ErgDetails_MetricStatusFormat, remaining);
         }
         else
         {
            m_statusMetrics.Text = null;
         }
      }

      /// <summary>
      /// Generates a string used as the column name.
      /// </summary>
      private string GetColumnName( MetricInfo metricInfo, int variation, bool bLongVersion )
      {
         // The long form adds the metric's units and is used by tooltips and the CSV header; the
         // short form names the column in the grid.
         if ( bLongVersion )
         {
            return string.Format( LocalizationStrings.ErgGrid_ColumnName_LongFormatString, m_metricVariationNamesLong[variation],
                                 metricInfo.Name, metricInfo.Units );
         }
         else
         {
            return string.Format( LocalizationStrings.ErgGrid_ColumnName_ShortFormatString, m_metricVariationNamesShort[variation], metricInfo.Name );
         }
      }

      /********************************************************
       * INTERNAL
       ********************************************************/


      public bool IsEditingShaders
      {
         // While true, check changes are cancelled with a warning and select-all is refused.
         set
         {
            this.m_bEditingShaders = value;
         }
      }

      /// <summary>
      /// Makes every erg active through the erg manager; the checkboxes follow through
      /// ErgSelectionChanged.
      /// </summary>
      private void SelectAll(object sender, EventArgs e)
      {
         if (m_bEditingShaders)
         {
            MessageBox.Show(LocalizationStrings.Shader_UnappliedEditsWhenSelectingErgs, LocalizationStrings.Shader_Warning);
         }
         else
         {
            List<ID> selectThese = new List<ID>(m_ergs.Count);
            foreach (Erg erg in m_ergs)
            {
               selectThese.Add(erg.Id);
            }
            Main.ErgManager.SetActive(selectThese);
         }
      }

      private void ScrollToSelectedErg(object sender, EventArgs e)
      {
         ReallyScrollToSelectedErg();
         // For some reason the tree doesn't get updated to new position if no rows are visible...??
         // See FA defect 92072 for more info
         // Let's do it again in 50 ms to make sure
         System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
         // A one-shot 50 ms timer repeats the scroll once; timer_Tick disposes the timer on its
         // first tick.
         timer.Interval = 50;
         timer.Tick += new EventHandler(this.timer_Tick);
         timer.Enabled = true;
      }

      private void timer_Tick(object sender, EventArgs e)
      {
         ((System.Windows.Forms.Timer)sender).Dispose();
         ReallyScrollToSelectedErg();
      }

      /// <summary>
      /// Scrolls the current view to the last selected erg. If the view has no node for it, as in
      /// the regions-only view, it scrolls to the last listed region whose ID range contains the
      /// erg. The search stops when that region has no node in the view.
      /// </summary>
      private void ReallyScrollToSelectedErg()
      {
         if (m_lastSelectedErg == (ID)0u)
         {
            return;
         }
         ViewOption currentView = this.CurrentView;
         int currentViewIdx = (int)currentView;
         RTLTreeNode selectedErgNode = this.FindItem(m_lastSelectedErg, currentView);
         if (selectedErgNode != null)
         {
            selectedErgNode.EnsureVisible();
         }
         else // User is viewing something other than the selected erg (not a leaf node).
         {
            // Find the nested most region (highest index) containing the selected erg
            for ( int index = m_regions.Count - 1; index >= 0; --index )
            {
               Region region = m_regions[index];
               if ( (uint)region.ErgStart <= (uint)m_lastSelectedErg && (uint)region.ErgEnd >= (uint)m_lastSelectedErg )
               {
                  selectedErgNode = this.FindItem(region.Id, currentView);
                  if (null == selectedErgNode)
                  {
                     break;
                  }
                  else
                  {
                     selectedErgNode.EnsureVisible();
                     return;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Chooses the first view item whose text starts with the given string; throws when no item
      /// matches.
      /// </summary>
      public void SelectTreeViewMode(string viewMode)
      {
         for (int i =0; i < selectView.Items.Count; i++)
         {
            if (selectView.Items[i].ToString().StartsWith(viewMode))
            {
               selectView.SelectedIndex = i;
               return;
            }
         }
         throw new ManagedException(MANAGED_ERROR_CLASS.BAD_ARGUMENTS, MANAGED_RETURN.NOT_FOUND, @"Incorrect viewMode name in SelectTreeViewMode(...)");
      }
      /// <summary>
      /// The arguments are positions in m_ergs, not erg IDs. Throws when there are more positions
      /// than ergs or any position is at or past the end; otherwise makes exactly those ergs
      /// active.
      /// </summary>
      public void SelectErgsInErgGrid(int[] ergs)
      {
         if (m_ergs.Count < ergs.Length)
         {
             throw new ManagedException(MANAGED_ERROR_CLASS.BAD_ARGUMENTS, MANAGED_RETURN.NOT_FOUND, @"Target frame has ergs count less than in ergs parameter in  SelectErgsInErgGrid(...)");
         }

         List<ID> selectThese = new List<ID>(ergs.Length);
         foreach (int erg in ergs)
         {
            if (m_ergs.Count <= erg)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.BAD_ARGUMENTS, MANAGED_RETURN.NOT_FOUND, @"Erg number " + erg + @" doesn't exist in frame");
            }
            selectThese.Add(m_ergs[erg].Id);
         }
         Main.ErgManager.SetActive(selectThese);
      }

      private ViewOption CurrentView
      {
         get { return m_currentView; }
      }
   }
}
