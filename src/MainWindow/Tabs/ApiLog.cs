/*
 * Shows a capture's API call log as a tree with one node per erg, and shows only the ergs in the
 * current selection. InitializeContents asks Main.Cutie for the erg ids and the log entry ids. The
 * id callback starts a background thread that requests the entries in chunks of 1024, and a
 * ManualResetEvent keeps at most one chunk outstanding. Each chunk is handled on the UI thread by
 * LogEntriesCallback. It appends calls under the open erg node, nests calls that have a parent id
 * under the last top-level call, closes the erg at each DEVICE call, marks failing calls red, and
 * fills the id/node lookups. ErgSelectionChanged rebuilds the visible root list from those
 * lookups. Separately, a support thread waits for a metric notification and a device id found in
 * the log, then copies device-specific flags into Main.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Database;
using Database.Elements;
using Database.Playback.Metrics;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;
using RicherComponents.ControlsV4.Common;
using RicherComponents.ControlsV4.RichTreeListNS;
using CALL_TYPE = DBCommon.CALL_TYPE;
using ID = DBCommon.ID;
using Factory=Framealyzer.MainWindow.Controls.Factory;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary> ApiLog. </summary>
    public class ApiLog : UserControl, IControl
    {
        #region Designer stuff
        /// <summary> Bah.  Reqd. </summary>
        private System.ComponentModel.IContainer components;
	    /// <summary> HelpProvider. </summary>
	    private HelpProvider helpProvider1;

	    protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.SuspendLayout();
            // 
            // ApiLog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ApiLog";
            this.helpProvider1.SetShowHelp(this, true);
            this.Size = new System.Drawing.Size(351, 376);
            this.Resize += new System.EventHandler(this.ApiLog_Resize);
            this.ResumeLayout(false);

        }
        #endregion

        #region Constants
        /// <summary>
        /// Number of entries per GetLogEntries request. Only the last chunk can be shorter: 2500
        /// ids give chunks of 1024, 1024 and 452.
        /// </summary>
        private const int cNumberOfLogEntriesFetchedPerChunk = 1024;
        #endregion

        #region Fields
        /// <summary> m_ergIdToNodeLookup. </summary>
        private readonly Dictionary<ID, RTLTreeNode> m_ergIdToNodeLookup = new Dictionary<ID, RTLTreeNode>();

	    /// <summary> m_nodeToErgidLookup. </summary>
	    private readonly Dictionary<RTLTreeNode, ID> m_nodeToErgidLookup = new Dictionary<RTLTreeNode, ID>();

	    /// <summary> m_currentlySelectedErgs. </summary>
	    private readonly Dictionary<ID, bool> m_currentlySelectedErgs = new Dictionary<ID, bool>();

	    /// <summary> Context menu. </summary>
        private readonly ContextMenu m_contextMenu = new ContextMenu();
	    /// <summary> m_treeList. </summary>
	    private RichTreeList m_treeList;
	    /// <summary> m_displayErrorFont. </summary>
	    private Font m_displayErrorFont;
	    /// <summary> m_foundFirstError. </summary>
	    private bool m_foundFirstError;
	    /// <summary> m_dying. </summary>
	    private bool m_dying; // if true, then we're shutting down and some things need to be ignored.

	    /// <summary> m_logchunkWaitEvent. </summary>
	    private readonly ManualResetEvent m_logchunkWaitEvent = new ManualResetEvent(true); // start out allowing the first chunk to process
	    /// <summary> m_currentErgIndex. </summary>
	    private int m_currentErgIndex;
	    /// <summary> If this control should flag API calls as part of someone else's call ... this is right. </summary>
	    private bool m_isCurrentlyInternalFlag;
	    /// <summary> m_currentParentNode. </summary>
	    private RTLTreeNode m_currentParentNode;
	    /// <summary> m_previousParent. </summary>
	    private RTLTreeNode m_previousParent;
	    /// <summary> m_lastAddedNode. </summary>
	    private RTLTreeNode m_lastAddedNode;
	    /// <summary> m_unknownNode. </summary>
	    private RTLTreeNode m_unknownNode;
	    /// <summary> m_lastErgId. </summary>
	    private ID m_lastErgId = 0;
	    /// <summary> m_currentlyActive. </summary>
	    private List<ID> m_currentlyActive;
	    /// <summary> m_tracker. </summary>
	    private readonly ComponentProgressTracker m_tracker = Main.MasterProgress.CreateClient();
	    /// <summary> m_toolStripStatus. </summary>
	    private readonly ToolStripStatusLabel m_toolStripStatus;

	    /// <summary> m_bQueryCompleted. </summary>
	    private bool m_bQueryCompleted;
	    /// <summary> m_deviceID. </summary>
	    private uint m_deviceID;
        #endregion Fields

        #region Constructors
        /// <summary> Constructor. </summary>
        /// <param name="toolStripStatus">Tool strip status.</param>
        public ApiLog(ToolStripStatusLabel toolStripStatus)
        {
            InitializeComponent();
            InitializeControls();
            m_toolStripStatus = toolStripStatus;

            // Registers this control with the erg manager, which calls the IControl members below.
            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
            
            helpProvider1.HelpNamespace = GT.OnlineHelp.GetURLRoot() + @"Tab_API_Log.htm";
        }

        private void InitializeControls()
        {
            // setup context menu
            var aContextMenuItem = new MenuItem(LocalizationStrings.ApiLog_SelectErgs, contextMenuSelectErgs_Click);
            m_contextMenu.MenuItems.Add(aContextMenuItem);
            m_contextMenu.Popup += m_contextMenu_Popup;

            // setup RichTreeList (which displays the API calls)
            m_treeList = Factory.SudoMakeMeATreeList();
            
            var erg = new RTLColumn();
            erg.ImageIndex = -1;
            erg.Name = LocalizationStrings.ApiLogColumnName_Erg;
            erg.Text = LocalizationStrings.ApiLogColumnName_Erg;
            erg.SortType = SortTypes.None;

            m_treeList.Columns.AddRange(new[] { erg });
            m_treeList.Dock = DockStyle.Fill;
            m_treeList.HotTrackingColor = SystemColors.HotTrack;
            m_treeList.MultiSelect = true;
            m_treeList.SelectedTextColor = SystemColors.HighlightText;
            m_treeList.SelectionColor = SystemColors.Highlight;
            m_treeList.UnfocusedSelectionColor = SystemColors.Control;
            // Keeps the single column as wide as the visible area whenever the scrollbar appears
            // or disappears.
            m_treeList.VerticalScrollbar.VisibleChanged += VerticalScrollbar_VisibleChanged;
            // Space is listed as ignored by the tree list, and ApiLog_KeyUp below uses it instead
            // to activate the selected ergs.
            m_treeList.IgnoreKeyList.Add(Keys.Space);
            m_treeList.KeyUp += ApiLog_KeyUp;
            m_treeList.ContextMenu = m_contextMenu;
            m_treeList.OptimizeForHighNodeCount = true;
            m_treeList.MultiSelect = false;


            Controls.Add(m_treeList);
            // Placeholder root. The first chunk uses Nodes[0] as its starting parent, and every
            // chunk clears the root list when it finishes.
            m_treeList.Nodes.Add(new RTLTreeNode("...")); // initial node is "...", it will update after we get the log

            // setup error display font
            m_displayErrorFont = new Font(DefaultFont, FontStyle.Bold);
        }

        #endregion Constructors

        #region Properties
        #endregion Properties

        #region Methods
        #region Control overrides
        #endregion Control overrides
        #region IControl Members
        /// <summary>
        /// Starts three independent chains. ErgIDsCallback records the last erg id. IDsCallback
        /// starts the chunked loader. The metric subscription and the support thread later read the
        /// device info.
        /// </summary>
        void IControl.InitializeContents()
        {
            // get all Erg ids
            Main.Cutie.GetErgIDList(ErgIDsCallback);
            //get all log entry from the Cutie
            Main.Cutie.GetLogEntriesIDList(IDsCallback);
            // query all timing metrics
            SubscribeToMetrics();
            // Thread to wait for new metrics
            CreateQuerySupportThread();
        }

        private void CreateQuerySupportThread()
        {
            var t = new Thread(QuerySupportThread);
            t.Name = "QuerySupportThread";
            // Background thread, so it cannot keep the process alive while it polls.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Polls every 100 ms until NewMetricsAvailable has set m_bQueryCompleted and GetDeviceID
        /// has found a device. There is no timeout, so it waits as long as either is missing.
        /// </summary>
        private void QuerySupportThread()
        {
            do
            {
                // pause the thread until the metrics arrived and the device is known
                Thread.Sleep(100);
            } while (!m_bQueryCompleted || m_deviceID == 0);

            try
            {
                var deviceInfo = Database.FrameDB.MrsCutie.GetDeviceSpecificInfo(m_deviceID);
                // Each flag test masks deviceInfo and compares with the mask, so every bit of that
                // flag must be set.
                var masterPresent = (deviceInfo & (uint)DEVICE_SPECIFIC_INFO.MASTER_AVAILABLE) == (uint)DEVICE_SPECIFIC_INFO.MASTER_AVAILABLE;
                var eventsUsed = (deviceInfo & (uint)DEVICE_SPECIFIC_INFO.EVENTS_USED) == (uint)DEVICE_SPECIFIC_INFO.EVENTS_USED;

                // The warning appears only when events are used and no master is available.
                if (false == masterPresent)
                {
                    if (eventsUsed)
                    {
                        ShowEventQueryWarning();
                    }
                }
                // save dsi information for later
                Main.DepthStencilSupported = ((deviceInfo & (uint)DEVICE_SPECIFIC_INFO.DEPTH_STENCIL_AVAILABLE) == (uint)DEVICE_SPECIFIC_INFO.DEPTH_STENCIL_AVAILABLE);
                // Reached only if nothing above threw. On an exception both Main values keep
                // whatever they held before.
                Main.DeviceSpecificInfoAvailable = true;
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // ignore exceptions for missing metric
            }
            // Runs whether or not the query succeeded. The subscription was needed only to learn
            // that metrics arrived, and both trigger fields are then reset.
            Main.Cutie.UnSubscribeToMyErgMetricNotifications(NewMetricsAvailable);
            m_bQueryCompleted = false;
            m_deviceID = 0;
        }

        private void ShowEventQueryWarning()
        {
            // Called from the support thread. Invoke re-enters on the UI thread and blocks until
            // the label is set.
            if (InvokeRequired)
            {
                Invoke(new VoidCallback(ShowEventQueryWarning));
                return;
            }
            m_toolStripStatus.Text = "Using Event Queries, which provide less accurate timing metrics";
        }

        void IControl.DeleteContents()
        {
            // Read by the loader thread and by LogEntriesCallback to stop further loading. Nothing
            // here clears it again.
            m_dying = true;
        }
        
        private void VerticalScrollbar_VisibleChanged(object sender, EventArgs e)
        {
            m_treeList.Columns[0].Width = m_treeList.Width - m_treeList.VerticalScrollbar.Width - 5;
        }

		#endregion IControl Members
        #region IDB chatter
        private void ErgIDsCallback(List<ID> ids)
        {
            var lastIndex = ids.Count - 1;
            // Only the last erg id is kept. ErgSelectionChanged uses it to decide whether the
            // trailing unknown node is shown.
            m_lastErgId = ids[lastIndex];
        }

        private void ApiLogLoadingThread(object param)
        {
            var ids = (List<ID>) param;
            // launch background thread to fetch chunks of log entries, and go load up the call logs
            for (var i = 0; i < ids.Count; i += cNumberOfLogEntriesFetchedPerChunk)
            {
                // Shortens the final chunk. With 2500 ids and i = 2048, 2048 + 1024 > 2500, so
                // length becomes 2500 - 2048 = 452.
                var length = cNumberOfLogEntriesFetchedPerChunk;
                if (i + cNumberOfLogEntriesFetchedPerChunk > ids.Count)
                    length = ids.Count - i;
                
                // pause
                m_logchunkWaitEvent.WaitOne();
                
                // Checked after the wait, so closing while a chunk is pending stops any further
                // requests.
                if (m_dying) // short circuit here if we're not actually doing the work
                    break;
                
                // Reset before requesting, so the next iteration blocks until LogEntriesCallback
                // sets the event after this chunk is in the tree. This keeps one chunk in flight
                // and the chunks in order.
                m_logchunkWaitEvent.Reset();
                m_tracker.Busy = true;
                // The busy flag is cleared again at the end of LogEntriesCallback.
                Main.Cutie.GetLogEntries(ids.GetRange(i, length), LogEntriesCallback);
            }
        }

        private void IDsCallback(List<ID> ids)
        {
            // Loading runs on its own thread because it blocks on the wait event between chunks.
            var t = new Thread(ApiLogLoadingThread)
            {
                Name = @"API Log background loader", 
                IsBackground = true
            };
            t.Start(ids);
        }

        private string BuildParameterString(NameValueCollection callParams)
        {
            // Joins only the values, in key order, between "( " and " )". For values 1 and 2 it
            // gives "( 1, 2 )", and for no parameters it gives "(  )".
            var builder = new StringBuilder("( ");
            var i = 0;
            foreach (string key in callParams.AllKeys)
            {
                if (i != 0)
                    builder.Append(", ");
                builder.Append(callParams[key]);
                i++;
            }
            builder.Append(" )");
            return builder.ToString();
        }

        public delegate void TwoStringsCallback(string string1, string string2);
        /// <summary> 
        /// Boot up a MessageBox indicating that there was, indeed, an API error.
        /// </summary>
        /// <param name="title">Title of Window</param>
        /// <param name="message">Text of error message</param>
        private void DisplayFirstCaptureError(string title, string message)
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts the call to the UI thread without waiting for the modal box to
                // close.
                BeginInvoke(new TwoStringsCallback(DisplayFirstCaptureError), 
                    new object[] { title, message });
                return;
            }
            MessageBox.Show(message, title);
        }
        #endregion IDB chatter

        /// <summary>
        /// Initial metric subscription required to get the device information.
        /// </summary>
        private void SubscribeToMetrics()
        {
            // With no metric info nothing is subscribed, and NewMetricsAvailable cannot be reached
            // through this path.
            if (Main.Cutie.MetricInfoAll.Count == 0)
            {
                return;
            }
            // Only the timing metric's id is used. The notification arriving is what matters, not
            // the metric.
            var timingInfo = Main.Cutie.MetricInfoAll[Main.Cutie.TimingMetricIndexAllAvailable];
            var metricIds = new List<ID> { timingInfo.Id };
            // Subscribe to this metric, it doesn't matter what it is
            Main.Cutie.SubscribeToErgMetricNotifications(metricIds, NewMetricsAvailable);
        }
        private void NewMetricsAvailable(Database.VERSION version)
        {
            // Ignores version. It only flips the flag that the support thread polls.
            m_bQueryCompleted = true;
        }
        /// <summary>
        /// Takes the object id of the first DEVICE entry with no parent. Once an id is found, later
        /// chunks skip the scan.
        /// </summary>
        private void GetDeviceID(List<LogEntry> logs)
        {
            if (m_deviceID == 0)
            {
                foreach (var log in logs)
                {
                    if (log.Type == CALL_TYPE.DEVICE)
                    {
                        if (log.MyLiaison.GetParentId() == 0)
                        {
                            m_deviceID = log.MyLiaison.GetObjectId();
                            break;
                        }
                    }
                }
            }
        }

        private void LogEntriesCallback(List<LogEntry> logs)
        {
            // guard against Callback coming in if we're being closed
            if (m_dying)
                return;
            // The callback may arrive on another thread. It re-posts itself with BeginInvoke and
            // returns, so the rest always runs on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new LogEntriesCallback(LogEntriesCallback), new object[] { logs });
                return;
            }

            // for determine if mapping metrics etc apply
            var processedIdsForCutie = new List<ID>(logs.Count);
            
            // try to find the device id in the logs that have been fetched.
            GetDeviceID(logs);
            // The same lock is taken by ErgSelectionChanged and the indent helpers. Locks are
            // reentrant on one thread, so the nested calls below do not block.
            lock (m_treeList)
            {
                m_treeList.BeginNodeListChange();
                m_treeList.BeginUpdate();
                // First chunk only. The placeholder root becomes the parent, and a child "..."
                // node under it is opened for the first erg.
                if (m_currentParentNode == null)
                {
                    m_currentParentNode = m_treeList.Nodes[0];
                    IncreaseIndent();
                }
                // Counted per chunk, so an erg split across two chunks reports only the errors
                // seen in the chunk where its DEVICE call arrives.
                var errorCount = 0;
                foreach (var log in logs)
                {
                    var node = new RTLTreeNode();
                    processedIdsForCutie.Add(log.Id);
                    var nodeText = "";
                    
                    // For calls A (parent 0), B (parent set) and C (parent 0): B switches to
                    // internal mode and is nested under A, and C ends it and goes under the erg
                    // node. The m_lastAddedNode check keeps a leading child call at top level.
                    if (log.MyLiaison.GetParentId() != 0 && 
                                m_isCurrentlyInternalFlag == false && m_lastAddedNode != null)
                    {
                        StartInternal();
                    }
                    else if (m_isCurrentlyInternalFlag == true && log.MyLiaison.GetParentId() == 0)
                    {
                        EndInternal();
                    }
                    
                    {
                        uint returnValue;
                        nodeText += log.MyLiaison.GetCall(false);
                        string parameters = BuildParameterString(log.MyLiaison.GetParams(out returnValue));
                        // A zero return value adds no suffix. Otherwise it is shown as eight hex
                        // digits, so 1 appears as " => 0x00000001".
                        if (returnValue == 0)
                        {
                            node.Text = nodeText + parameters;
                        }
                        else
                        {
                            node.Text = nodeText + parameters + String.Format(" => 0x{0:x8}", returnValue);
                            // Only values with the high bit set count as errors. 0x00000001 is
                            // shown but not marked, while 0x80000001 is marked red.
                            if (!m_isCurrentlyInternalFlag && (returnValue & 0x80000000u) != 0) // internal calls don't count
                            {
                                // The message box appears at most once per control, and never in
                                // test mode. Later errors are only colored.
                                if (!m_foundFirstError)
                                {
                                    m_foundFirstError = true;
                                    if (false == Main.TestMode)
                                    {
                                        DisplayFirstCaptureError("Capture file contained at least one error",
                                        "One or more DirectX errors were noted.  Please see the API Log tab for more information." +
                                          Environment.NewLine + String.Format("Error at captured Erg {0}:", m_currentErgIndex) +
                                          Environment.NewLine + String.Format("{0}", nodeText + parameters) +
                                          Environment.NewLine + String.Format("return error value 0x{0:x8}", returnValue));
                                    }
                                }
                                node.Font = m_displayErrorFont;
                                node.ForeColor = Color.Red;
                                errorCount++;
                            }
                        }
                    }
                    // A DEVICE call closes the open erg: the erg node gets its title and error
                    // count, and a fresh node is opened for the calls that follow.
                    if (CALL_TYPE.DEVICE == log.Type)
                    {
                        // m_currentErgIndex counts DEVICE calls across all chunks, so ergs are
                        // numbered 0, 1, 2 and so on.
                        var ergText = string.Format("{0}: {1}", m_currentErgIndex++, log.MyLiaison.GetCall(true));
                        // errorCount holds the failing top-level calls seen since the previous
                        // device call in this chunk.
                        if (errorCount == 0)
                        {
                            m_currentParentNode.Text = String.Format(LocalizationStrings.ApiLogErgDisplayNormal_FormatString, ergText);
                        }
                        else
                        {
                            m_currentParentNode.ForeColor = Color.Red;
                            m_currentParentNode.Text = String.Format(LocalizationStrings.ApiLogErgDisplayError_FormatString, ergText, errorCount);
                            errorCount = 0;
                        }

                        // The tag marks this node as an erg node. m_contextMenu_Popup relies on
                        // that.
                        m_currentParentNode.Tag = log.Id;
                        // The DEVICE call itself becomes the last child of the erg it closes,
                        // unless internal mode routes it under the last top-level call.
                        AddNodeAtCurrent(node);
                        // Stepping up to the root and back down through IncreaseIndent opens the
                        // next erg's "..." node as a sibling and makes it current.
                        DecreaseIndent();
                        IncreaseIndent();
                        m_currentParentNode.Text = LocalizationStrings.ApiLogErgType_Unknown;
                        // Both lookups use the node holding the DEVICE call, which is the erg just
                        // closed, not the new current node.
                        m_ergIdToNodeLookup[log.Id] = node.ParentNode;
                        m_nodeToErgidLookup[node.ParentNode] = log.Id;
                        node.ParentNode.Collapse();
                        if (m_currentlySelectedErgs.ContainsKey(log.Id))
                            ChangeNodeSelectedRecursive(node.ParentNode, true);
                        // Tracks the trailing open erg node, which holds the calls after the last
                        // DEVICE call seen so far.
                        m_unknownNode = m_currentParentNode;
                    }
                    else
                    {
                        AddNodeAtCurrent(node);
                    }
                }
                if (m_unknownNode != null) m_unknownNode.Collapse();
                // The built nodes stay reachable through the lookups and m_unknownNode. The root
                // list is emptied so that only ErgSelectionChanged decides what is shown.
                m_treeList.Nodes.Clear();
                m_treeList.EndUpdate();
                m_treeList.EndNodeListChange();
                // Reapplies the last selection so ergs completed by this chunk appear. Before any
                // selection the list stays empty.
                if (m_currentlyActive != null)
                    ErgSelectionChanged(m_currentlyActive, null, null);

            }
            Invalidate();
            Main.Cutie.AllDone(processedIdsForCutie);
            
            m_tracker.Busy = false;
            // Releases the loader thread to request the next chunk.
            m_logchunkWaitEvent.Set();
        }

        private void IncreaseIndent()
        {
            lock (m_treeList)
            {
                m_previousParent = m_currentParentNode;
                // The new "..." child becomes the current parent, so the following calls land
                // under it.
                var currentParentNode = new RTLTreeNode("...");
                m_currentParentNode.Nodes.Add(currentParentNode);
                m_currentParentNode = currentParentNode;
            }
        }

        private void AddNodeAtCurrent(RTLTreeNode node)
        {
            lock (m_treeList)
            {
                // In internal mode the node goes under the last top-level call, and
                // m_lastAddedNode is not advanced. A run of internal calls therefore shares one
                // parent.
                if (m_isCurrentlyInternalFlag == true)
                {
                    AddInternalNodeToLastNode(node);
                }
                else
                {   
                    m_currentParentNode.Nodes.Add(node);
                    m_lastAddedNode = node;
                }
            }
        }

        private void DecreaseIndent()
        {
            lock (m_treeList)
            {
                // At the top of the tree the current parent stays unchanged.
                if (m_currentParentNode.ParentNode != null)
                    m_currentParentNode = m_currentParentNode.ParentNode;
            }
        }

        private void StartInternal()
        {
            m_isCurrentlyInternalFlag = true;
        }

        private void EndInternal()
        {
            m_isCurrentlyInternalFlag = false;
        }

        private void AddInternalNodeToLastNode(RTLTreeNode node)
        {
            // Drops the node when no top-level call has been added yet.
            if (m_lastAddedNode != null)
                m_lastAddedNode.Nodes.Add(node);
        }

        /// <summary>
        /// Recolors the node and all its descendants: LightGray for selected, White otherwise.
        /// </summary>
        private void ChangeNodeSelectedRecursive(RTLTreeNode parentNode, bool selected)
        {
            if (selected)
                parentNode.BackColor = Color.LightGray;
            else
                parentNode.BackColor = Color.White;
            
            foreach (RTLTreeNode node in parentNode.Nodes)
            {
                ChangeNodeSelectedRecursive(node, selected);
            }
        }

        /// <summary>
        /// Rebuilds the root list from scratch, in the order of currentlyActive. Ids without a
        /// completed erg node are skipped. The trailing unknown node is shown only when the last
        /// erg id is active and that node has children.
        /// </summary>
        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            lock (m_treeList)
            {
                m_currentlySelectedErgs.Clear();
                m_treeList.BeginNodeListChange();
                m_treeList.BeginUpdate();
                m_treeList.Nodes.Clear();
                foreach (var id in currentlyActive)
                {
                    RTLTreeNode node;
                    if (m_ergIdToNodeLookup.TryGetValue(id, out node))
                    {
                        m_treeList.Nodes.Add(node);
                    }
                }
                if (currentlyActive.Contains(m_lastErgId) && m_unknownNode != null && m_unknownNode.GetAllChildNodes().Count > 0)
                    m_treeList.Nodes.Add(m_unknownNode);
                m_treeList.EndUpdate();
                m_treeList.EndNodeListChange();
                // Stored so LogEntriesCallback can reapply this selection after each chunk.
                m_currentlyActive = currentlyActive;
            }
        }

        private void ApiLog_Resize(object sender, EventArgs e)
        {
            // Guarded because InitializeComponent hooks this handler before InitializeControls
            // creates m_treeList.
            if (m_treeList != null && m_treeList.Columns.Count > 0)
                m_treeList.Columns[0].Width = Width - 5;
        }

        /// <summary>
        /// Collects erg ids only for selected nodes found in the lookup, so call nodes and the
        /// unknown node are ignored. Nothing is activated when none match.
        /// </summary>
        private void MakeSelectedNodesActive()
        {
            var ergs = new List<ID>();
            foreach (RTLTreeNode curNode in m_treeList.SelectedNodes)
            {
                ID ergId;
                if (m_nodeToErgidLookup.TryGetValue(curNode, out ergId))
                    ergs.Add(ergId);
            }
            if (ergs.Count > 0)
                Main.ErgManager.SetActive(ergs);
        }

        private void ApiLog_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
                MakeSelectedNodesActive();
        }

        private void contextMenuSelectErgs_Click(object sender, EventArgs e)
        {
            MakeSelectedNodesActive();
        }

        /// <summary>
        /// Enables the menu item when any selected node has a Tag. Only erg nodes get one, when
        /// their DEVICE call is processed.
        /// </summary>
        private void m_contextMenu_Popup(object sender, EventArgs e)
        {
            for (var i = 0; i < m_treeList.SelectedNodes.Count; i++)
            {
                var curNode = m_treeList.SelectedNodes[i];
                if (curNode.Tag != null)
                {
                    m_contextMenu.MenuItems[0].Enabled = true;
                    return;
                }
            }
            m_contextMenu.MenuItems[0].Enabled = false;
        }
        #endregion Methods
    }
}
