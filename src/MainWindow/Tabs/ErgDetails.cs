/*
 * Shows the user's chosen metrics in a tree list with original value, current value, change and
 * percent change, for the whole frame or for the selected erg calls, as set by the frameOverview
 * flag. SynchronizeWithCurrentUserMetricSet builds category, group and metric nodes and subscribes
 * to metric notifications. NewMetricsAvailable moves each notification to the UI thread, where
 * CollectCurrentMetrics requests values that return through GotMetricResults into UpdateContents.
 * In erg mode, UpdateContents also writes a timing summary to the status bar, using totals from
 * GotSummaryTimingMetric. Nothing is collected before PlaybackIsReady, and m_dying blocks
 * callbacks after DeleteContents.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using GT;


using Framealyzer.Internals;

using DBCommon;
using Database;
using Database.Elements;
using Database.Liaisons;
using Database.Playback;
using Database.Playback.Metrics;

namespace Framealyzer.MainWindow.Tabs
{
	/// <summary>
	/// In erg mode it is registered with Main.ErgManager, so selection changes arrive through
	/// ErgSelectionChanged. In frame-overview mode it has no selection and shows the region
	/// returned first by GetRegionIDList.
	/// </summary>
	public class ErgDetails : UserControl, IControl
	{
		/// <summary>
		/// Every number in the four value columns is shown with one decimal place, so a value such
		/// as 3.04 appears as "3.0".
		/// </summary>
		private const string s_precisionString = "N01";
		/// <summary>
		/// Filled in as value, min, max. For example, 4.0, 3.5 and 4.6 give "4.0 (3.5 to 4.6)".
		/// </summary>
		private const string s_rangeFormat = "{0:N01} ({1:N01} to {2:N01})";
		/// <summary>
		/// Also used by bNoChange, which compares formatted strings rather than raw doubles.
		/// </summary>
		private const string s_singleValueFormat = "{0:N01}";

		/// <summary>
		/// The node whose description tooltip is currently set. d_MouseMove compares against it so
		/// the tooltip is only reset when the pointer moves to another row.
		/// </summary>
		private RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode m_lastToolTipNode = null;

		/// Either we're showing a frame overview, or we're showing the details of individually selected erg calls.
		private bool		m_frameOverview;

		/// <summary>
		/// The deduplicated metric IDs shown in the tree. The same list is used both to subscribe
		/// to notifications and to request values.
		/// </summary>
		private List<ID>	m_metricIds;
		/// <summary>
		/// Holds exactly one region ID, the first one GotTheRegions receives. It stays null until
		/// that callback runs with a non-empty list.
		/// </summary>
		private List<ID>	m_entireFrameRegionId;

		/// Set to true once the liaisons are prepared.
		private bool m_playbackReady = false;

		/// Set to true after the currently viewed playback metrics have been modified.
		private bool m_anythingChanged = false;

		/// Set to true after a revert is ordered, to repress the obsolete "SomethingIsDirty" callbacks that may come in later.
		private bool m_revertPending = false;

		/// Set to true after DeleteContents and forward.
		private bool m_dying = false;

		//# status bar
		private ToolStripStatusLabel	m_statusLabel;

		/// <summary>
		/// Receives a copy of the status label's text each time the summary is written.
		/// </summary>
		private StatusStrip m_statusText;

		/// The currently active erg calls.
		private List<ID> m_currentlyActiveErgs = new List<ID>();

		/// The ids representing all erg calls.
		private List<ID> m_ergIds = null;

		/// The id representing the per-erg call timing metric.
		private ID m_timingMetric = 0;

		/// <summary>
		/// The timing metric summed over every erg, for each version. UpdateContents uses it as the
		/// denominator of the status bar's work percentage.
		/// </summary>
		private double m_totalDurationOriginal;
		private double m_totalDurationModified;

		/// <summary>
		/// The ID of the geometry shader duration metric, found by URI. It stays 0 if the user's
		/// metric set has neither URI.
		/// </summary>
		private ID m_gsDurationMetricId = 0;
		/// <summary>
		/// True when at least one currently selected erg has a geometry shader bound. When false,
		/// UpdateContents shows the geometry shader duration as zero.
		/// </summary>
		private bool m_bSelectedErgsHaveGS;
		/// <summary>
		/// Maps each erg ID to whether its original state binds a geometry shader. An erg missing
		/// from the map counts as having none.
		/// </summary>
		private Dictionary<ID, bool> m_ergHasGS = new Dictionary<ID, bool>();
		/// <summary>
		/// Records for each metric whether values from several ergs are summed (true) or averaged
		/// (false). It is rebuilt whenever the metric set changes.
		/// </summary>
		private Dictionary<ID, bool> m_id2bSum;

		/// Contains the list of metric categories (Render and Compute)
		List<RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode> m_categoryNodes = new List<RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode>();

		/// <summary>
		/// The tree has six columns: name, original, current, change, percent and description.
		/// Every node carries five sub-items so that indexes 1 to 5 always exist.
		/// </summary>
		private Framealyzer.MainWindow.Controls.RichTreeListEx detailsList;

		/// <summary>
		/// Metric rows are drawn in this colour once fresh values arrive. They are drawn in the
		/// stale colour while a new collection is pending.
		/// </summary>
		private System.Drawing.Color s_colorCurrent = System.Drawing.Color.Black;
		private System.Drawing.Color s_colorStale = System.Drawing.Color.DarkGray;

		/// TBDR == true for mobile gpus
		private bool m_tileBasedRendering = false;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel panelDetails;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.HelpProvider helpProvider1;

		/// <summary>
		/// frameOverview is fixed for the control's lifetime and decides the layout, the help page,
		/// and whether the control registers for erg selection changes.
		/// </summary>
		public ErgDetails(ToolStripStatusLabel	statusLabel, StatusStrip statusText, Framealyzer.MainWindow.Controls.MenuBar menuBar, bool frameOverview)
		{
			m_statusLabel = statusLabel;
			m_statusText = statusText;
			m_frameOverview = frameOverview;

			menuBar.RegisterShowMetricValuesRangeHandler(new System.EventHandler(menuItemShowMetricValuesRange_click));

			// The list must exist before InitializeComponent and SetupDisplay, because
			// SetupDisplay adds its columns.
			detailsList = Framealyzer.MainWindow.Controls.Factory.SudoMakeMeATreeList();

			// Required for Windows Form Designer support
			InitializeComponent();

			SetupDisplay();

			detailsList.Dock = System.Windows.Forms.DockStyle.Fill;
			detailsList.FullRowSelect = true;
			detailsList.Location = new System.Drawing.Point(0, 0);
			detailsList.Name = "detailsList";

			detailsList.TabIndex = 1;
			detailsList.MultiSelect = false;
			
			// This is the erg-details help page. The frame-overview branch below replaces it.
			helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Tab_Details.htm";

			if (m_frameOverview)
			{
				detailsList.Parent = panelDetails;

				helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Tab_Frame_Overview.htm";
				helpProvider1.SetShowHelp(this, true);
			}
			else
			{
				// In erg mode a read-only note sits in a top panel fixed at 20 pixels, with the
				// tree list filling the lower panel.
				TextBox warningBox = new TextBox();
				warningBox.Text = "Note:  The sum of the selected erg metrics will not equal the total frame measurements.  See help for more information.";
				warningBox.Dock = System.Windows.Forms.DockStyle.Fill;
				warningBox.ReadOnly = true;

				System.Windows.Forms.SplitContainer splitContainerWarningBox = new System.Windows.Forms.SplitContainer();
				splitContainerWarningBox.Dock = System.Windows.Forms.DockStyle.Fill;
				splitContainerWarningBox.Parent = panelDetails;
				splitContainerWarningBox.Orientation = System.Windows.Forms.Orientation.Horizontal;
				splitContainerWarningBox.Panel1MinSize = 20;
				// The splitter is placed at the minimum size and locked, so the note's strip
				// cannot be resized.
				splitContainerWarningBox.SplitterDistance = splitContainerWarningBox.Panel1MinSize;
				splitContainerWarningBox.IsSplitterFixed = true;
				splitContainerWarningBox.FixedPanel = FixedPanel.Panel1;

				warningBox.Parent = splitContainerWarningBox.Panel1;
				detailsList.Parent = splitContainerWarningBox.Panel2;
			}

			if									(!m_frameOverview)	{
				// Only erg mode receives selection changes. The overview always shows the
				// whole-frame region instead.
				Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
			}
		}

		private void SetupDisplay()
		{
			// The column order fixes the sub-item indexes used everywhere else: 1 original, 2
			// current, 3 change, 4 percent, 5 description.
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_Metric, 225);
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_OriginalValue, 100);
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_CurrentValue, 100);
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_Change, 100);
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_Percentage, 100);
			detailsList.Columns.Add(LocalizationStrings.ErgDetailsColumnName_Description, 200);

			//# add right-aligned number comparison & sorting
			detailsList.Columns[1].ItemComparerType = RicherComponents.ControlsV4.Common.ItemComparerTypes.Object;
			// The value columns sort by the objects stored in each sub-item's Tag, not by the
			// text. So every node must tag sub-items 1 and 2 with a MetricValue and sub-items 3
			// and 4 with a double.
			detailsList.Columns[1].ComparerHelper = new CompareAsMetricValue();
			detailsList.Columns[2].ItemComparerType = RicherComponents.ControlsV4.Common.ItemComparerTypes.Object;
			detailsList.Columns[2].ComparerHelper = new CompareAsMetricValue();
			detailsList.Columns[3].ItemComparerType = RicherComponents.ControlsV4.Common.ItemComparerTypes.Object;
			detailsList.Columns[3].ComparerHelper = new CompareAsDouble();
			detailsList.Columns[4].ItemComparerType = RicherComponents.ControlsV4.Common.ItemComparerTypes.Object;
			detailsList.Columns[4].ComparerHelper = new CompareAsDouble();

			for									(int i = 1; i <= 4; ++i)	{
				detailsList.Columns[i].TextAlignment = ContentAlignment.MiddleRight;
			}

			// Shows each row's description as a tooltip while the pointer is over the name column.
			detailsList.MouseMove += new MouseEventHandler(d_MouseMove);

		}

		///# IControl interface implementation.

		void IControl.InitializeContents()
		{
			// This first call builds the tree and m_metricIds, but its CollectCurrentMetrics
			// returns early because m_playbackReady is still false. PlaybackIsReady below then
			// subscribes using the m_metricIds built here.
			SynchronizeWithCurrentUserMetricSet();
			if (m_frameOverview)							{
				Main.Cutie.GetRegionIDList(GotTheRegions);
				Main.Cutie.GetErgIDList(ErgsCallback);
				// Reads m_ergIds when more than one category exists. That list is filled by
				// ErgsCallback.
				UpdateVisibleCategoryNodes();
			}
			else											{
				Main.Cutie.GetErgIDList(ErgsCallback);
				UpdateVisibleCategoryNodes();
			}
			PlaybackIsReady();
			Main.Cutie.RegisterOnRevertHandler(OnRevertHandler);
			Main.Cutie.RegisterHideNewMetricValuesHandler(OnHideNewMetricValues);
			// Each later change to the user's metric set rebuilds the tree and re-subscribes,
			// through the same method.
			Main.Cutie.RequestUserMetricSetChangeNotification(SynchronizeWithCurrentUserMetricSet);
			GT_HW_RENDER_ARCH arch = Database.FrameDB.MrsCutie.GetDeviceInfo().renderArch;
			// On tile-based devices, UpdateContents replaces the timing summary with a summary of
			// selected and total erg counts only.
			m_tileBasedRendering = (arch == GT_HW_RENDER_ARCH.TBDR);
		}

		///# IControl interface implementation.
		void IControl.DeleteContents()
		{
			// Set first so any metric or dirty callback that arrives late returns without touching
			// the control.
			m_dying = true;
			// Removing a newly built delegate works because delegate equality compares target and
			// method.
			Main.Cutie.DirtyLiaisonsNotifications -= new Database.VoidCallback(SomethingIsDirty);
		}

		private void CheckErgsForGeometryShaders()
		{
			// -1 means the platform has no geometry stage. In that case the map stays empty and no
			// erg counts as having a geometry shader.
			int stage = LiaisonsBase.MisterOfficer.GetShaderStage(ShaderStage.Geometry);
			if (stage == -1)	{
				return;
			}

			// The ergs and state blocks are walked by the same index i, so the two lists must line
			// up one to one.
			List<Erg> ergs = Main.Cutie.GetErgsWithState();
			List<StateBlock> blocks = Main.Cutie.GetStateBlocks();

			int i = 0;
			foreach (Erg e in ergs)	{
				List<ID> shaders = blocks[i].MyOriginalLiaison.GetShaders();
				// A shader ID of 0 at the geometry stage means no geometry shader is bound for
				// that erg.
				if (shaders[stage] == 0)
				{
					m_ergHasGS[e.Id] = false;
				}
				else
				{
					m_ergHasGS[e.Id] = true;
				}
				++i;
			}
		}

		protected void ErgsCallback(List<ID> ergIds)
		{
			m_ergIds = ergIds;
			// The geometry-shader map is refreshed each time the erg list arrives.
			CheckErgsForGeometryShaders();
		}

		protected void GotTheRegions(List<ID> regionIds)
		{
			//#ErgDetails want only the entire frame region.
			if (regionIds.Count > 0)	{
				// Only the first region is kept, wrapped in a one-item list because
				// GetRegionMetrics takes a list of regions. If the list is empty, the previous
				// value stays.
				m_entireFrameRegionId = new List<ID>(1) { regionIds[0] };
			}
		}

		///# Check if input parameter metric value contains valid values
		private bool bNoChange(MetricValue v)
		{
			// Values count as equal when they look the same at one decimal. For example, value
			// 3.04, min 2.96 and max 3.01 all format as "3.0", so no range is shown.
			if											(string.Format(s_singleValueFormat, v.value) != string.Format(s_singleValueFormat, v.min))	{
				return false;
			}
			if											(string.Format(s_singleValueFormat, v.value) != string.Format(s_singleValueFormat, v.max))	{
				return false;
			}
			return true;
		}

		///# ToolTips in description column
		private void d_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			RicherComponents.ControlsV4.RichTreeListNS.RTLCoords rtlCoords = detailsList.InterpretCoords(e.X, e.Y);

			RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode node = rtlCoords.Node;
            int x = rtlCoords.VisibleColumnIndex;
            // Category nodes have no Tag, so only group and metric rows get a tooltip, and only in
            // visible column 0.
            if ((node != null) && (node.Tag != null) && (x == 0))
            {
                if (node != m_lastToolTipNode)
                {
                    m_lastToolTipNode = node;
                    // Sub-item 5 is the description column.
                    string toolTipString = node.SubItems[5].Text;
                    toolTip1.SetToolTip(detailsList, toolTipString);
                    // Hiding the current tooltip keeps the previous row's text from staying on
                    // screen.
                    toolTip1.Hide(detailsList);
                }
            }
            else
            {
                // Clears the tooltip once when the pointer leaves a tagged name cell, not on every
                // move.
                if (m_lastToolTipNode != null)
                {
                    m_lastToolTipNode = null;
                    toolTip1.SetToolTip(detailsList, null);
                    toolTip1.Hide(detailsList);
                }
            }
		}

		///# Interpret user selected metrics and create GUI construct containing them
		protected void SynchronizeWithCurrentUserMetricSet()
		{
			detailsList.BeginUpdate();
			detailsList.Nodes.Clear();
			// This is an index into MetricInfoUser, duplicates included, and is compared with i
			// below.
			int timingMetricIndex = Main.Cutie.TimingMetricIndexUserSelected;

			string Empty = "";
			double total = 0.0;
			string totalString = total.ToString();
			m_metricIds = new List<ID>(Main.Cutie.MetricInfoUser.Count);
			m_id2bSum = new Dictionary<ID, bool>(Main.Cutie.MetricInfoUser.Count);
			// The first metric seen with a given URI is kept, and later entries with the same URI
			// are skipped.
			List<string> uriList	= new List<string>(Main.Cutie.MetricInfoUser.Count);

			m_categoryNodes.Clear();
			for								(int i = 0; i < Main.Cutie.MetricInfoUser.Count; ++i)				{
				MetricInfo m			= Main.Cutie.MetricInfoUser[i];

				bool dup			= uriList.Contains(m.Uri);

				if							(!dup)			{
					uriList.Add(m.Uri);

					//# find the metric's category

					//# looking for category Render, Compute

					string cat = ( m.Category.Length == 0 ? "Render":m.Category);
					// Empty categories default to "Render" and empty groups default to "Main". For
					// example, a metric with no category and no group ends up under Render → Main.
					string grp = ( m.MetricGroup.Length == 0 ? "Main":m.MetricGroup);

					//# Iterate through the category delimited by "_" or ";". 
					//# Look for nodes to match those that have already been created
					string[]	rtlNodes					= cat.Split(new char[] { '_',';'});
					RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode currentCategoryNode;
					RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode node_child = null;

					foreach						(string nodeText in rtlNodes)	{
						currentCategoryNode	= null;
						// Reset for every piece. A newly created category therefore always gets a
						// new group node, while an existing one is searched for a group with
						// matching text.
						node_child		= null;	
						foreach				(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode n in m_categoryNodes)	{
							if				(n.Text == nodeText)	{
								currentCategoryNode	= n;
								break;
							}
						}

						//# If node is not found, then create a new one
						if				(currentCategoryNode == null){
							currentCategoryNode = new RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode(nodeText);

							m_categoryNodes.Add(currentCategoryNode);

							// nodes need to contain the same number of sub-items
							currentCategoryNode.SubItems.Add(new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty));
							currentCategoryNode.SubItems.Add(new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty));
							currentCategoryNode.SubItems.Add(new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty));
							currentCategoryNode.SubItems.Add(new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty));
							currentCategoryNode.SubItems.Add(new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty));

							// Category rows are tagged like metric rows, so the value columns can
							// sort every row.
							currentCategoryNode.SubItems[1].Tag = new MetricValue(0.0);
							currentCategoryNode.SubItems[2].Tag = new MetricValue(0.0);
							currentCategoryNode.SubItems[3].Tag = 0.0;
							currentCategoryNode.SubItems[4].Tag = 0.0;
						}	else	{
							foreach			(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode node in currentCategoryNode.Nodes)	{
								if			(node.Text.Equals(grp))	{
									node_child = node;
									break;
								}
							}
						}
						if				(node_child == null){
							node_child = new RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode(grp);
							// Group rows have a non-null Tag, which also gives them a tooltip in
							// d_MouseMove.
							node_child.Tag = 0;
							currentCategoryNode.Nodes.Add(node_child);

							// nodes need to contain the same number of sub-items
							RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub1 = new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
							RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub2 = new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
							RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub3 = new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
							RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub4 = new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
							RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub5 = new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);

							node_child.SubItems.Add(sub1);
							node_child.SubItems.Add(sub2);
							node_child.SubItems.Add(sub3);
							node_child.SubItems.Add(sub4);
							node_child.SubItems.Add(sub5);

							node_child.SubItems[1].Tag = new MetricValue(0.0);
							node_child.SubItems[2].Tag = new MetricValue(0.0);
							node_child.SubItems[3].Tag = 0.0;
							node_child.SubItems[4].Tag = 0.0;
						}

						// A metric split across several categories is recorded in m_metricIds and
						// m_id2bSum only once, though it gets a tree node in each category.
						if								(!m_metricIds.Contains(m.Id))	{
							m_metricIds.Add(m.Id);

							switch						(m.Type)	{
							case GT_METRIC_TYPE.GT_METRIC_TYPE_USAGE:
							case GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER:
							case GT_METRIC_TYPE.GT_METRIC_TYPE_DURATION:
								// Additive kinds are summed across ergs, because their totals are
								// meaningful.
								m_id2bSum[m.Id] = true;
								break;
							case GT_METRIC_TYPE.GT_METRIC_TYPE_RATIO:
							case GT_METRIC_TYPE.GT_METRIC_TYPE_OTHER:
								// Ratios and other non-additive kinds are averaged across ergs
								// instead.
								m_id2bSum[m.Id] = false;
								break;
							}

							if						(i == timingMetricIndex)	{
								m_timingMetric = m.Id;
							}
							// Both URIs identify the geometry shader duration, whose display
							// depends on the selected ergs having a geometry shader.
							if						(m.Uri.Equals("sw.gpu.gs.gs_duration") || m.Uri.Equals("com.intel.gpu.gs_duration"))   
	                        {
								m_gsDurationMetricId = m.Id;
							}
						}

						//# make a valiant attempt at coming up with a name for the metric
						string str2 = "";
						if							(m.Units.Length > 0)	{
							// A percent unit uses its own name format, separate from other units.
							if						(!m.Units.Equals("%"))	{
								str2	= string.Format(LocalizationStrings.ErgDetails_MetricName, m.Name, m.Units);
							}	else	{
								str2	= string.Format(LocalizationStrings.ErgDetails_MetricNamePercent, m.Name, m.Units);
							}
						}	else	{
							str2	= string.Format(LocalizationStrings.ErgDetails_MetricNameNoUnit, m.Name);
						}

						string desc	= m.Description;

						RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode metricNode	= new RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode(str2);

						// Shows "0" until the first values arrive.
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem metricSub1	= new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(totalString);
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem metricSub2	= new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem metricSub3	= new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem metricSub4	= new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(Empty);
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem metricSub5	= new RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem(desc);

						metricNode.SubItems.Add(metricSub1);
						metricNode.SubItems.Add(metricSub2);
						metricNode.SubItems.Add(metricSub3);
						metricNode.SubItems.Add(metricSub4);
						metricNode.SubItems.Add(metricSub5);

						// The metric ID in the node's Tag is how UpdateContents matches incoming
						// values to rows.
						metricNode.Tag = m.Id;
						metricNode.SubItems[1].Tag = new MetricValue(0.0);
						metricNode.SubItems[2].Tag = new MetricValue(0.0);
						metricNode.SubItems[3].Tag = 0.0;
						metricNode.SubItems[4].Tag = 0.0;

						node_child.Nodes.Add(metricNode);
					}
				}
			}


			// With a single category, its groups are placed directly at the top level and the
			// category row is left out. UpdateVisibleCategoryNodes then leaves the list alone.
			if									(m_categoryNodes.Count == 1)	{
				foreach								(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in m_categoryNodes[0].Nodes) {
					detailsList.Nodes.Add(rtlNode);
				}
			}	else	{
				// Populate the list with categories
				foreach								(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in m_categoryNodes) {
					detailsList.Nodes.Add(rtlNode);
				}
			}
			detailsList.EndUpdate();

			//# expand the categories
			foreach								(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in detailsList.Nodes) {
				rtlNode.CollapseAll();
				rtlNode.ExpandAll();
			}

			if									(m_frameOverview)	{
				// Both versions are subscribed, so edits and re-measurements of either side
				// trigger a refresh.
				Main.Cutie.SubscribeToRegionMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.ORIGINAL);
				Main.Cutie.SubscribeToRegionMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.MODIFIED);
			}	else	{
				Main.Cutie.SubscribeToErgMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.ORIGINAL);
				Main.Cutie.SubscribeToErgMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.MODIFIED);
			}
			// Collects both versions immediately. This does nothing until PlaybackIsReady has set
			// m_playbackReady.
			CollectCurrentMetrics(true, true);
		}

		///# Retrieve and update the selected data ( from user selected metrics )
		private void UpdateContents(MetricValueSet mvs)
		{
			detailsList.BeginUpdate();

			// After the timing metric's row has been handled, m holds its per-erg values and
			// timingValue holds their total. Ratio metrics that come later in ValueList are
			// weighted by them.
			MetricValues m = null;
			MetricValue timingValue = null;
			bool sglErg = false;

			foreach							(MetricValues values in mvs.ValueList)	{
	
				sglErg = false;

				// Each category is searched separately, and rtlGroupNode is reset per category. So
				// a metric listed under several categories is updated in each.
				foreach			(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlCategoryNode in m_categoryNodes) {
					RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlGroupNode = null;
					foreach					(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in rtlCategoryNode.Nodes) {
						foreach				(RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlChildNode in rtlNode.Nodes)	{
							ID id = (ID) rtlChildNode.Tag;

							// After the break, this reflects whether the matched metric is the
							// geometry shader duration.
							sglErg = (id == m_gsDurationMetricId);

							if			(id == values.MetricID)	{
								rtlGroupNode = rtlChildNode;
								break;
							}
						}

						if			(rtlGroupNode != null)	{
							break;
						}
					}

					if			(rtlGroupNode != null){
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub1 = rtlGroupNode.SubItems[1];
						RicherComponents.ControlsV4.RichTreeListNS.RTLSubItem sub2 = rtlGroupNode.SubItems[2];

						int count = values.Values.Count;
						MetricValue t;
						// The weights line up with values.Values by erg position. For example,
						// timing values of 30 and 10 for two ergs (total 40) give weights 0.75 and
						// 0.25. Without a timing total, such as in frame-overview mode, a plain
						// average is used.
						if					(count > 0 && !m_id2bSum[values.MetricID])	{
							// bSum is false meaning it  is a ratio or "Other" of some kind. We should weight it 
							// by relative length of the call. If the weight is zero we'll just average instead.
							if				(m != null && timingValue != null && timingValue.value != 0.0)	{
								List<double> weights = new List<double>();
								for			(int i = 0; i < count; ++i)	{
									double weight = m.Values[i].value / timingValue.value;
									weights.Add(weight);
								}
								t = MetricValue.AverageMetrics(values.Values, weights);
							}	else	{
								t = MetricValue.AverageMetrics(values.Values);
							}
						}	else	{
							t = MetricValue.SumMetrics(values.Values);
						}

						MetricValue t0;
						MetricValue t1;
						// The other version's last value is kept in its sub-item Tag. An update of
						// one version is therefore always compared with the most recent value of
						// the other.
						if						(mvs.Version == VERSION.MODIFIED)	{
							t0 = (MetricValue) sub1.Tag;
							t1 = t;
							sub2.Tag = t;
						}	else	{
							t1 = (MetricValue) sub2.Tag;
							t0 = t;
							sub1.Tag = t;
						}

						//# geometry shader usage based upon selected ergs
						if		(sglErg && !m_bSelectedErgsHaveGS)	{
							// With no geometry shader among the selected ergs, both sides show
							// zero instead of a leftover measurement.
							t0 = t1 = new MetricValue(0.0);
						}

						double lDelta = t1.value - t0.value;
						// Changes smaller than 0.05 would display as 0.0 anyway. Zeroing them
						// keeps such noise from tinting the row.
						if					(Math.Abs(lDelta) < 0.05)	{
							lDelta = 0.0;
						}
						double lPercentDelta = 0.0;
						// Without a positive original value the percentage stays 0, which avoids
						// dividing by zero.
						if					(t0.value > 0.0)	{
							lPercentDelta = 100.0 * lDelta / t0.value;
						}

						if					(bNoChange(t0))	{
							rtlGroupNode.SubItems[1].Text = string.Format(s_singleValueFormat, t0.value);
						}	else	{
							if				(Properties.Settings.Default.ShowMetricValuesRange)	{
								rtlGroupNode.SubItems[1].Text = string.Format(s_rangeFormat, t0.value, t0.min, t0.max);
							}	else	{
								rtlGroupNode.SubItems[1].Text = string.Format(s_singleValueFormat, t0.value);
							}
						}

						// Until something has been edited, the current, change and percent columns
						// stay blank and the row stays white.
						if					(m_anythingChanged)	{
							if				(bNoChange(t1))	{
								rtlGroupNode.SubItems[2].Text = string.Format(s_singleValueFormat, t1.value);
							}	else	{
								if			(Properties.Settings.Default.ShowMetricValuesRange)	{
									rtlGroupNode.SubItems[2].Text = string.Format(s_rangeFormat, t1.value, t1.min, t1.max);
								}	else	{
									rtlGroupNode.SubItems[2].Text = string.Format(s_singleValueFormat, t1.value);
								}
							}

							// The Tag holds the raw double so column sorting does not depend on
							// the formatted text.
							rtlGroupNode.SubItems[3].Text = lDelta.ToString(s_precisionString);
							rtlGroupNode.SubItems[3].Tag = lDelta;

							rtlGroupNode.SubItems[4].Text = lPercentDelta.ToString(s_precisionString) + "%";
							rtlGroupNode.SubItems[4].Tag = lPercentDelta;

							// An increase shades the row red and a decrease shades it green. Full
							// saturation is reached at 55 percent. For example, +27.5% gives
							// 255*(1-0.5)=127, so the colour is (255,127,127), and +60% gives pure
							// red.
							if				(lDelta > 0.0)	{
								byte gb = 0;
								if			(lPercentDelta < 55.0)	{
									gb = (byte) (255.0 * (1.0 - lPercentDelta / 55.0));
								}
								rtlGroupNode.BackColor = System.Drawing.Color.FromArgb(255, gb, gb);
							}	else if		(lDelta < 0.0)	{
								byte rb = 0;
								if			(lPercentDelta > -55.0)	{
									rb = (byte) (255.0 * (1.0 - -lPercentDelta / 55.0));
								}
								rtlGroupNode.BackColor = System.Drawing.Color.FromArgb(rb, 255, rb);
							}	else	{
								rtlGroupNode.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
							}

							rtlGroupNode.ForeColor = s_colorCurrent;
						}	else	{
							string Empty = "";
							for			(int i = 2; i <= 4; ++i)	{
								rtlGroupNode.SubItems[i].Text = Empty;
							}
							rtlGroupNode.BackColor = System.Drawing.Color.FromArgb(255, 255, 255);
							rtlGroupNode.ForeColor = s_colorCurrent;
						}

						//# Update status bar with timing metric
						if					((ID) rtlGroupNode.Tag == m_timingMetric && !m_frameOverview)	{
							int numCurrentErgs = m_currentlyActiveErgs.Count;
							int numErgs = m_ergIds.Count;
							if			(m_anythingChanged)	{
								// For example, a modified value of 2,000,000 against a modified
								// total of 8,000,000 gives a work percentage of 25.
								double numeratorNS = t1.value;
								double denominatorNS = m_totalDurationModified;
								double deltaNS = (t1.value - t0.value);
								double percentWork = 0.0;
								double percentSpeedup = 0.0;
								if		(denominatorNS != 0.0)	{
									percentWork = 100.0 * (numeratorNS / denominatorNS);
									percentSpeedup = lPercentDelta;
								}

								string deltaSign = "";
								string deltaWord = "";
								if		(deltaNS > 0.0)	{
									deltaSign = "+";
									deltaWord = LocalizationStrings.ErgDetails_Worse;
									m_statusLabel.ForeColor = System.Drawing.Color.Red;
								}	else if	(deltaNS < 0.0)	{
									deltaSign = "-";
									deltaWord = LocalizationStrings.ErgDetails_Better;
									m_statusLabel.ForeColor = System.Drawing.Color.Green;
									// The sign is carried by deltaSign and deltaWord, so the
									// numbers shown are made positive.
									deltaNS = -deltaNS;
									percentSpeedup = -percentSpeedup;
								}	else	{
									m_statusLabel.ForeColor = s_colorCurrent;
								}

								//!! Summary window for TBDR.
								if(m_tileBasedRendering)
								{
									m_statusLabel.ForeColor = s_colorCurrent;
									m_statusLabel.Text = string.Format(LocalizationStrings.ErgDetails_SummaryFormatTBDR,
																				 numCurrentErgs, numErgs);
								}
								else
									m_statusLabel.Text = string.Format(LocalizationStrings.ErgDetails_SummaryFormat,
																				 numCurrentErgs, numErgs, numeratorNS, denominatorNS, percentWork,
																				 deltaSign, deltaNS, percentSpeedup, deltaWord);
								m_statusText.Text = m_statusLabel.Text;
							}	else	{
								// With no edits, the summary uses the original value against the
								// original total over all ergs.
								double numeratorNS = t0.value;
								double denominatorNS = m_totalDurationOriginal;
								double percentWork = 0.0;
								if		(denominatorNS != 0.0)	{
									percentWork = 100.0 * (numeratorNS / denominatorNS);
								}

								//!! Summary window for TBDR.
								if(m_tileBasedRendering)
								{
									m_statusLabel.ForeColor = s_colorCurrent;
									m_statusLabel.Text = string.Format(LocalizationStrings.ErgDetails_SummaryFormatTBDR,
																				 numCurrentErgs, numErgs);
								}
								else
									m_statusLabel.Text = string.Format(LocalizationStrings.ErgDetails_SummaryFormatNoChanges,
																			  numCurrentErgs, numErgs, numeratorNS, denominatorNS, percentWork);
								
								m_statusLabel.ForeColor = s_colorCurrent;
								m_statusText.Text = m_statusLabel.Text;

							}

							// Saved for weighting any ratio metrics later in the same ValueList.
							// This only happens in erg mode, where this branch runs.
							m			= values;
							timingValue	= t;
						}	
					}
				}
			}
			detailsList.EndUpdate();
		}

		///# If selected ergs have Geometry Shader stage
		private void CheckSelectedErgsForGeometryShaders(List<ID> ergIds)
		{
			// Stops at the first selected erg known to have a geometry shader. Ergs missing from
			// the map are treated as having none.
			m_bSelectedErgsHaveGS = false;
			foreach (ID erg in ergIds)	{
				bool hasGS = false;
				bool ok = m_ergHasGS.TryGetValue(erg, out hasGS);
				if (ok)	{
					if (hasGS)	{
						m_bSelectedErgsHaveGS = true;
						break;
					}
				}
			}
		}

		public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
		{
			CheckSelectedErgsForGeometryShaders(currentlyActive);

			//# remember what's currently active
			m_currentlyActiveErgs = currentlyActive;

			UpdateVisibleCategoryNodes();

			if (currentlyActive.Count > 0)	{
				// Both versions are re-requested for the new selection.
				CollectCurrentMetrics(true, true);
			}	else	{
				//# if there are no ergs, make a fake equivalence of a zero valued
				// MetricValueSet, in order to zero out all erg metrics

				GotMetricResults(new MetricValueSet(currentlyActive, m_metricIds, VERSION.ORIGINAL));
				GotMetricResults(new MetricValueSet(currentlyActive, m_metricIds, VERSION.MODIFIED));

				m_statusLabel.Text = "";
				m_statusText.Text = "";
			}
		}

		private void GotMetricResults(MetricValueSet metricValueSet)
		{
			//# avoid late incoming
			if (m_dying)	{
				return;
			}

			//# cross threads
			if (InvokeRequired) {
				// Results may arrive on another thread. They are re-posted to the UI thread before
				// any tree node is touched.
				BeginInvoke(new MetricCallback(GotMetricResults), new object[] { metricValueSet });
				return;
			}

			UpdateContents(metricValueSet);
		}

		private void GotSummaryTimingMetric(MetricValueSet metricValueSet)
		{
			//# sum the timing metric over all ergs
			double sum = 0.0;
			// Only the timing metric is requested for this callback, so the first value list holds
			// it, with one value per erg.
			foreach (MetricValue mv in metricValueSet.ValueList[0].Values) {
				sum += mv.value;
			}

			if (metricValueSet.Version == VERSION.ORIGINAL)
				m_totalDurationOriginal = sum;
			else
				m_totalDurationModified = sum;
		}

		private void PlaybackIsReady()
		{
			m_playbackReady = true;
			// Subscribed here and removed in DeleteContents, so edits mark the view as changed.
			Main.Cutie.DirtyLiaisonsNotifications += new Database.VoidCallback(SomethingIsDirty);

			// subscribe to metric notifications
			if (m_frameOverview)	{
				Main.Cutie.SubscribeToRegionMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.ORIGINAL);
				Main.Cutie.SubscribeToRegionMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.MODIFIED);
			}	else	{
				Main.Cutie.SubscribeToErgMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.ORIGINAL);
				Main.Cutie.SubscribeToErgMetricNotifications(m_metricIds, NewMetricsAvailable, VERSION.MODIFIED);
			}
		}

		private void OnRevertHandler(object source, System.EventArgs args)
		{
			// The next dirty notification is taken to be the revert's own echo and is swallowed.
			// m_revertPending covers exactly one such callback.
			m_anythingChanged = false;
			m_revertPending = true;

			//# force the current ergs to appear properly un-changed
			GotMetricResults(new MetricValueSet(new List<ID>(), m_metricIds, VERSION.MODIFIED));
		}

		private void OnHideNewMetricValues(object source, System.EventArgs args)
		{
			// Hiding new values is handled exactly like a revert.
			OnRevertHandler(source, args);
		}

		private void NewMetricsAvailable(VERSION version)
		{
			//# avoid late incoming
			if (m_dying || IsDisposed || !IsHandleCreated)	{
				return;
			}

			// handle it on the UI thread
			bool original = (version == VERSION.ORIGINAL);
			// ORIGINAL maps to (true, false) and MODIFIED maps to (false, true), so only the
			// version that changed is re-collected.
			BeginInvoke(new VoidFunctionBoolParam(WeveGotSomethingToDoNow), new object[] { original, !original });
		}

		///# fired when the user edits erg calls
		private void SomethingIsDirty()
		{
			if (m_dying)	{
				return;
			}

			if (m_revertPending)	{
				//# ignore dirty editor callbacks for reverts
				m_revertPending = false;
				return;
			}

			// From now on UpdateContents fills the current, change and percent columns and colours
			// the rows.
			m_anythingChanged = true;
		}

		///# fired when new metric values come in
		private void WeveGotSomethingToDoNow(bool collectOriginal, bool collectModified)
		{
			// In erg mode with nothing selected there is nothing to fetch, so rows keep their
			// zeroed values.
			if (m_frameOverview || m_currentlyActiveErgs.Count > 0)	{
				foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlCategoryNode in m_categoryNodes) {
					foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in rtlCategoryNode.Nodes) {
						foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlChildNode in rtlNode.Nodes) {
							// Metric rows turn grey until UpdateContents sets them back to the
							// current colour as their values arrive.
							rtlChildNode.ForeColor = s_colorStale;
						}
					}
				}
				CollectCurrentMetrics(collectOriginal, collectModified);
			}
		}

		private void CollectCurrentMetrics(bool collectOriginal, bool collectModified)
		{
			// Requests before PlaybackIsReady are ignored. This includes the one made from the
			// first SynchronizeWithCurrentUserMetricSet.
			if (!m_playbackReady)	{
				return;
			}

			List<ID> timingMetrics = new List<ID>(1);
			timingMetrics.Add(m_timingMetric);

			if (m_frameOverview)	{
				if (collectOriginal)	{
					// The overview asks for the whole-frame region only, using the single ID from
					// GotTheRegions.
					Main.Cutie.GetRegionMetrics(m_entireFrameRegionId, m_metricIds, GotMetricResults, VERSION.ORIGINAL, false);
				}
				if (collectModified)	{
					Main.Cutie.GetRegionMetrics(m_entireFrameRegionId, m_metricIds, GotMetricResults, VERSION.MODIFIED, false);
				}
			}	else if (m_currentlyActiveErgs != null && m_currentlyActiveErgs.Count > 0)	{
				if (collectOriginal)	{
					Main.Cutie.GetErgMetrics(m_currentlyActiveErgs, m_metricIds, GotMetricResults, VERSION.ORIGINAL, false);
					// Besides the selected ergs' values, the timing metric over all ergs is
					// fetched so GotSummaryTimingMetric can refresh that version's total.
					Main.Cutie.GetAllErgMetrics(timingMetrics, GotSummaryTimingMetric, VERSION.ORIGINAL);
				}
				if (collectModified)	{
					Main.Cutie.GetErgMetrics(m_currentlyActiveErgs, m_metricIds, GotMetricResults, VERSION.MODIFIED, false);
					Main.Cutie.GetAllErgMetrics(timingMetrics, GotSummaryTimingMetric, VERSION.MODIFIED);
				}
			}
		}

		private void menuItemShowMetricValuesRange_click(object sender, System.EventArgs e)
		{
			// Copies the range setting into the playback option before re-collecting, so min and
			// max come back for the range display.
			Main.Cutie.mmMultipassEnabled = Properties.Settings.Default.ShowMetricValuesRange;
			//# force a new collection & display of metrics
			CollectCurrentMetrics(true, true);
		}

		private void UpdateVisibleCategoryNodes()
		{
			// Don't bother doing anything unless there's more than one category to mess with.
			if (m_categoryNodes.Count == 1)	{
				return;
			}

			detailsList.BeginUpdate();
			detailsList.Nodes.Clear();

			//# offer only the categories of erg that is selected
			if (m_currentlyActiveErgs.Count > 0 && !m_frameOverview)	{
				foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode categoryNode in m_categoryNodes) {
					if (m_currentlyActiveErgs.Exists(id => GetErgCategory(id) == categoryNode.Text))
						detailsList.Nodes.Add(categoryNode);
				}
			}
			else //#full frame analysis - show all the ergs
			{
				foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode categoryNode in m_categoryNodes) {
					if (m_ergIds.Exists(id => GetErgCategory(id) == categoryNode.Text))
						detailsList.Nodes.Add(categoryNode);
				}
			}

			detailsList.EndUpdate();

			//# expand the categories
			foreach (RicherComponents.ControlsV4.RichTreeListNS.RTLTreeNode rtlNode in detailsList.Nodes) {
				rtlNode.CollapseAll();
				rtlNode.ExpandAll();
			}
		}

		/// <summary>
		/// Compute calls map to "Compute" and every other call maps to "Render". These strings are
		/// matched against category node text.
		/// </summary>
		private string GetErgCategory(ID id)
		{
			LogEntry e = (LogEntry)Main.Cutie.GetErgById(id);
			string cat = "Render";

			if (e.MyLiaison.GetCallSubType() == CALL_SUB_TYPE.COMPUTE)
				cat = "Compute";
			return cat;
		}

		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.panelDetails = new System.Windows.Forms.Panel();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.SuspendLayout();
			// 
			// panelDetails
			// 
			this.panelDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelDetails.Location = new System.Drawing.Point(0, 3);
			this.panelDetails.Name = "panelDetails";
			this.helpProvider1.SetShowHelp(this.panelDetails, true);
			this.panelDetails.Size = new System.Drawing.Size(394, 382);
			this.panelDetails.TabIndex = 0;
			// 
			// ErgDetails
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panelDetails);
			this.Name = "ErgDetails";
			this.Size = new System.Drawing.Size(394, 388);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The signature used to post WeveGotSomethingToDoNow to the UI thread with its two
		/// collection flags.
		/// </summary>
		private delegate void VoidFunctionBoolParam(bool param0, bool param1);

	}
}
