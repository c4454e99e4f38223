/*
 * Shows the history of one render-target pixel: which ergs touched it, how many times, and either
 * the resulting color or the test that rejected it, next to an image of the target with a
 * crosshair. Requests come from the static GetHistory overloads or a click in the image viewer.
 * InitiateHistoryRequest prepares them on the UI thread and queues them for one background thread,
 * which keeps only the newest queued request. The thread asks the database for the history and the
 * image, and both answers are marshalled back to the UI thread, where callbacks drop results for
 * any request that is no longer current. There are two parallel paths, chosen once in
 * InitializeContents: RequestInfo with RequestThread when the working view is enabled, and
 * RequestInfo2 with RequestThread2 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Collections;
using Database;
using Database.Liaisons;
using Database.Elements;
using Database.IO;
using DBCommon;
using GT;
using Framealyzer.Properties;
using Framealyzer.MainWindow.Controls;
using Framealyzer.Internals;
using Framealyzer.MainWindow.TopLevel;

namespace Framealyzer.MainWindow.Tabs
{
    public class PixelHistory : System.Windows.Forms.UserControl, IControl
    {
        /// <summary>
        /// Set in InitializeContents and cleared in DeleteContents; the static GetHistory overloads
        /// do nothing while it is null.
        /// </summary>
        static PixelHistory m_instance = null;
        /// <summary>
        /// Maps each erg ID to its position in the list from Main.Cutie.GetErgIDList, filled by
        /// ErgIdsCallback. The callbacks and ErgsAffectingPixel index it directly, so an erg
        /// missing from it throws KeyNotFoundException.
        /// </summary>
        Dictionary<ID, int> m_ergIdToIndex = new Dictionary<ID, int>();
        ImageViewer m_imageViewer = null;
        /// <summary>
        /// The request whose results are shown. Results arriving for any other RequestInfo instance
        /// are ignored, which is why a pixel click clones a request instead of editing this one.
        /// </summary>
        RequestInfo m_currentRequest = null;
        RequestInfo2 m_currentRequest2 = null;
        ContextMenu m_contextMenu = new ContextMenu();
        /// <summary>
        /// Filled on the UI thread and drained by RequestThread, always under a lock on the queue
        /// itself.
        /// </summary>
        Queue<RequestInfo> m_pendingRequests = new Queue<RequestInfo>();
        Queue<RequestInfo2> m_pendingRequests2 = new Queue<RequestInfo2>();
        /// <summary>
        /// The ergs from the last accepted history result, used by the Select button. It is
        /// replaced with an empty list whenever a new request starts.
        /// </summary>
        List<ID> m_ergsAffectingPixel = new List<ID>();
        MainLayout m_mainLayout = null;
        /// <summary>
        /// Starts set. The RequestInfo2 path resets it when a request starts and sets it when the
        /// result arrives or when there is nothing to ask for, so ErgsAffectingPixel blocks in
        /// between. The RequestInfo path never touches it.
        /// </summary>
        ManualResetEvent m_pixelHistoryValid = new ManualResetEvent(true);
        ComponentProgressTracker m_trackerHistory = Main.MasterProgress.CreateClient();
        ComponentProgressTracker m_trackerImage = Main.MasterProgress.CreateClient();
        Bitmap m_currentImage = null;
        /// <summary>
        /// Auto-reset, so one Set wakes the worker thread once; the thread then empties the whole
        /// queue, so several quick requests cost a single wake-up.
        /// </summary>
        EventWaitHandle m_pendingRequestsResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset and checked first in WaitAny, so once DeleteContents sets it the worker
        /// thread exits on its next wait, even if requests are pending.
        /// </summary>
        EventWaitHandle m_dying = new ManualResetEvent(false);
        MainStage m_mainStage = null;
        RendertargetState m_renderTargetState = null;

        /// <summary>
        /// One pixel-history request on the working-view path: the ergs to replay, the render
        /// target, the pixel, and the loader used to play back the render-target image. Its
        /// callbacks forward results to the owning control on the UI thread.
        /// </summary>
        class RequestInfo
        {

            public List<ID> ergIdsAffectingRenderTarget = null;
            public Resource renderTarget = null;
            public uint x = 0;
            public uint y = 0;
            public IntermediateRenderTargetLoader m_loaderObject = null;

            /// <summary>
            /// The owner is kept privately for marshalling results back through InvokeRequired and
            /// BeginInvoke.
            /// </summary>
            public RequestInfo(PixelHistory owner, IntermediateRenderTargetLoader loaderObject)
            {
                parent = owner;
                m_loaderObject = loaderObject;
            }

            /// <summary>
            /// A shallow copy that shares the erg list, render target and loader, but is a new
            /// reference, so the current-request check treats it as a separate request.
            /// </summary>
            public RequestInfo Clone()
            {
                RequestInfo ri = this.MemberwiseClone() as RequestInfo;
                if (ri == null)
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "Clone operation failed.");
                }
                return ri;
            }

            PixelHistory parent = null;
            /// <summary>
            /// Called from the database with the history. When it is off the UI thread, it re-posts
            /// itself through BeginInvoke with the same lists, and on the UI thread it hands them
            /// to PixelHistoryCallback.
            /// </summary>
            public void GotPixelHistory(List<ID> ergs, List<byte> colors, List<uint> counts, List<byte> rejectMasks)
            {
                if (parent.InvokeRequired)
                {
                    parent.BeginInvoke(new PixelHistoryCallback(GotPixelHistory), ergs, colors, counts, rejectMasks);
                    return;
                }
                parent.PixelHistoryCallback(this, ergs, colors, counts, rejectMasks);
            }

            RenderTargetRequest m_rtRequest;

            /// <summary>
            /// Fills the render-target request with one false ErgRT flag per render target ID and
            /// no depth-stencil IDs, then starts playback. RenderTargetReady receives the image.
            /// For example, two render target IDs give ErgRT_Flags [false, false].
            /// </summary>
            public void DoFrameBufferRequest(List<ID> rts, List<ID> viewIds, List<ID> ergs)
            {
                m_rtRequest.RT_IDs = rts;
                m_rtRequest.RT_View_IDs = viewIds;
                m_rtRequest.DepthStencil_IDs = new List<ID>();
                m_rtRequest.Erg_IDs = ergs;
                m_rtRequest.ErgRT_Flags = new List<bool>(rts.Count);

                foreach (ID id in rts)
                {
                    m_rtRequest.ErgRT_Flags.Add(false);
                }

                m_loaderObject.PlaybackToGenerateRenderTargets(m_rtRequest, new RenderTargetReadyCallback(RenderTargetReady));
            }

            /// <summary>
            /// Playback may call this on any thread. It is re-posted to the UI thread, and only the
            /// bitmap is passed on to the owner.
            /// </summary>
            void RenderTargetReady(IntermediateRenderTargetLoader loaderObject, ID rtID, ID rtViewID, ID ergID, SurfaceBitmap bmp, string dimensions, bool bIsScaled)
            {
                if (parent.InvokeRequired)
                {
                    parent.BeginInvoke(new RenderTargetReadyCallback(RenderTargetReady), loaderObject, rtID, rtViewID, ergID, bmp, dimensions, bIsScaled);
                    return;
                }
                parent.RenderTargetReady(this, bmp);
            }

        }

        /// <summary>
        /// One pixel-history request on the non-working-view path. index selects one colour buffer
        /// of the roustabout, and rts and mainStage are handed to the control so it can move the
        /// main stage crosshair.
        /// </summary>
        class RequestInfo2
        {

            public uint x = 0;
            public uint y = 0;
            public uint index = 0;
            public Roustabout roustabout = null;

            public RequestInfo2(PixelHistory owner, Roustabout roustabout)
            {
                parent = owner;
                this.roustabout = roustabout;
            }

            /// <summary>
            /// A shallow copy that shares the roustabout, render-target state and main stage but is
            /// a new reference for the current-request check.
            /// </summary>
            public RequestInfo2 Clone()
            {
                RequestInfo2 ri = this.MemberwiseClone() as RequestInfo2;
                if (ri == null)
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "Clone operation failed.");
                }
                return ri;
            }

            PixelHistory parent = null;
            public RendertargetState rts = null;
            public MainStage mainStage = null;

            /// <summary>
            /// Marshals to the UI thread in the same way as RequestInfo.GotPixelHistory, then calls
            /// PixelHistoryCallback2.
            /// </summary>
            public void GotPixelHistory(List<ID> ergs, List<byte> colors, List<uint> counts, List<byte> rejectMasks)
            {
                if (parent.InvokeRequired)
                {
                    parent.BeginInvoke(new PixelHistoryCallback(GotPixelHistory), ergs, colors, counts, rejectMasks);
                    return;
                }
                parent.PixelHistoryCallback2(this, ergs, colors, counts, rejectMasks);
            }

        }

        /// <summary>
        /// Reject codes as delivered per erg in rejectMasks. The callbacks compare the byte for
        /// equality, so any value outside 0 to 5 is shown as an unknown reason.
        /// </summary>
        enum RejectReason
        {
            PASS = 0,
            SCISSORTEST_FAIL,
            ZTEST_FAIL,
            STENCIL_FAIL,
            ALPHATEST_FAIL,
            DISABLED
        };

        /// <summary>
        /// InitializeComponent must run first because InitializeControls configures the
        /// designer-created controls. The static instance is not registered here but in
        /// InitializeContents.
        /// </summary>
        public PixelHistory(MainLayout mainLayout)
        {
            InitializeComponent();
            InitializeControls();
            m_mainLayout = mainLayout;
            helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Tab_Pixel_History.htm";
        }

        // NOTE: Really only makes sense to call this when the full list components have been PlayBackToGenerateRenderTargets() so as to cache anything that was dirty.
        public static void GetHistory(List<ID> ergIds, Resource renderTarget, uint x, uint y, IntermediateRenderTargetLoader loaderObject)
        {
            // With no live instance the call is silently ignored. Otherwise the request is queued,
            // then the tab is selected and coordinate display is turned on. This must run on the
            // UI thread, because InitiateHistoryRequest throws otherwise.
            if (m_instance != null)
            {
                RequestInfo request = new RequestInfo(m_instance, loaderObject);

                request.ergIdsAffectingRenderTarget = ergIds;
                request.renderTarget = renderTarget;
                request.x = x;
                request.y = y;
                m_instance.InitiateHistoryRequest(request);

                Program.MainForm.InterfaceLayout.SelectTab(MainLayout.Tab.PixelHistory);
                m_instance.m_imageViewer.EnablePixelHistoryCoordinates(true);
            }
        }

        /// <summary>
        /// Same flow as the other overload, for the RequestInfo2 path. index picks both the colour
        /// buffer ID used for the history and the colour bitmap shown.
        /// </summary>
        public static void GetHistory(uint x, uint y, Roustabout roustabout, uint index, RendertargetState rts, MainStage mainStage)
        {
            if (m_instance != null)
            {
                RequestInfo2 request = new RequestInfo2(m_instance, roustabout);

                request.x = x;
                request.y = y;
                request.index = index;
                request.rts = rts;
                request.mainStage = mainStage;
                m_instance.InitiateHistoryRequest(request);

                Program.MainForm.InterfaceLayout.SelectTab(MainLayout.Tab.PixelHistory);
                m_instance.m_imageViewer.EnablePixelHistoryCoordinates(true);
            }
        }


        /// <summary>
        /// Sets up the tile list and the image viewer. The four columns match the four strings each
        /// result item carries: identifier, call with primitive type, touched count, and colour or
        /// reject reason. The 64×64 32-bit image list matches the size of the colour swatches drawn
        /// in the callbacks.
        /// </summary>
        void InitializeControls()
        {
            this.Dock = DockStyle.Fill;

            listViewErgs.Columns.Add(new ColumnHeader());
            listViewErgs.Columns.Add(new ColumnHeader());
            listViewErgs.Columns.Add(new ColumnHeader());
            listViewErgs.Columns.Add(new ColumnHeader());

            ImageList il = new ImageList();

            Size newSize = il.ImageSize;
            il.ColorDepth = ColorDepth.Depth32Bit;
            newSize.Height = 64;
            newSize.Width = 64;
            il.ImageSize = newSize;

            listViewErgs.LargeImageList = il;
            // Each tile holds the swatch and four lines of text; without a size Mono makes tiles shorter than both.
            listViewErgs.TileSize = new Size(180, Math.Max(newSize.Height, 5 * listViewErgs.Font.Height));

            // The viewer is locked for zoom and pan and draws a square crosshair at the queried
            // pixel. Clicks in it come back through the pixel-select callback registered in
            // InitializeContents.
            m_imageViewer = new ImageViewer("pixelHistory");
            m_imageViewer.Dock = DockStyle.Fill;
            m_imageViewer.Parent = panelImage;
            m_imageViewer.UsePixelHistory(true);
            m_imageViewer.ZoomLock = true;
            m_imageViewer.CrosshairMode = ImageViewer.CROSSHAIR_MODE.Square;
            m_imageViewer.PanLock = true;
            m_imageViewer.DrawReferenceCrosshair = true;

            buttonSelectErgs.Text = LocalizationStrings.PixelHistory_ButtonSelect;
            buttonRefreshHistory.Text = LocalizationStrings.PixelHistory_ButtonRefresh;

            // The two context-menu items replace or extend the active erg selection with the
            // highlighted list items. contextMenu_Popup enables them only when something is
            // selected.
            MenuItem menuItemSelectErgOnly = new MenuItem(LocalizationStrings.PixelHistory_MenuItem_SelectErgOnly, contextMenuSelectErgOnly_Click);
            m_contextMenu.MenuItems.Add(menuItemSelectErgOnly);

            MenuItem menuItemSelectErgAdditionally = new MenuItem(LocalizationStrings.PixelHistory_MenuItem_SelectErgAdditionally, contextMenuSelectErgAdditionally_Click);
            m_contextMenu.MenuItems.Add(menuItemSelectErgAdditionally);

            m_contextMenu.Popup += new EventHandler(contextMenu_Popup);
            listViewErgs.ContextMenu = m_contextMenu;

        }


        /// <summary>
        /// Registers the instance, then starts exactly one background worker, choosing
        /// RequestThread or RequestThread2 by EnableWorkingView; the same flag picks the matching
        /// pixel-select callback further down. It is a background thread so it does not keep the
        /// process alive. GetErgIDList fills the erg index map asynchronously.
        /// </summary>
        void IControl.InitializeContents()
        {
            m_instance = this;
            Thread requestThread = null;
            if (Main.Instance.EnableWorkingView)
            {
                requestThread = new Thread(RequestThread);
            }
            else
            {
                requestThread = new Thread(RequestThread2);
            }

            requestThread.Name = "Pixel History Render Requests";
            requestThread.IsBackground = true;
            requestThread.Start();

            textRenderTarget.Text = LocalizationStrings.PixelHistory_Instructions;

            buttonSelectErgs.Enabled = false;
            buttonRefreshHistory.Enabled = false;

            Main.Cutie.GetErgIDList(ErgIdsCallback);
            buttonSelectErgs.Click += new EventHandler(buttonSelectErgs_Click);
            buttonRefreshHistory.Click += new EventHandler(buttonRefreshHistory_Click);
            // Any dirty-liaison notification enables the Refresh button through SomethingIsDirty,
            // as long as a request has been made.
            Main.Cutie.DirtyLiaisonsNotifications += new Database.VoidCallback(SomethingIsDirty);

            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
            if (Main.Instance.EnableWorkingView)
            {
                m_imageViewer.EnablePixelSelection(PixelSelectCallback);
            }
            else
            {
                m_imageViewer.EnablePixelSelection(PixelSelectCallback2);
            }
            m_imageViewer.EnablePixelHistoryCoordinates(false);

        }

        /// <summary>
        /// Worker loop for the RequestInfo2 path. After each wake-up it dequeues everything and
        /// keeps only the last request, so earlier clicks in a burst are skipped. Example: queue
        /// [r1, r2, r3] gives request = r3. It then starts the history query and loads the colour
        /// buffer image.
        /// </summary>
        void RequestThread2()
        {
            WaitHandle[] events2 = { m_dying, m_pendingRequestsResetEvent };
            while (true)
            {
                int result2 = WaitHandle.WaitAny(events2);
                if (result2 == 0)
                {
                    return;
                }

                RequestInfo2 request = null;

                // Locks the same queue object that InitiateHistoryRequest locks while enqueuing.
                lock (m_pendingRequests2)
                {
                    while (m_pendingRequests2.Count != 0)
                    {
                        request = m_pendingRequests2.Dequeue();
                    }
                }

                if (request != null)
                {
                    ID rtID = request.roustabout.ColorBufferIds[(int)request.index];

                    // Becomes current before the query starts, so results of any earlier request
                    // are recognised as stale when they arrive.
                    m_currentRequest2 = request;
                    Database.FrameDB.MrsCutie.GetPixelHistory(request.roustabout.ErgIds, rtID, VERSION.FINAL, request.x, request.y, m_currentRequest2.GotPixelHistory);
                    m_renderTargetState = request.rts;
                    m_mainStage = request.mainStage;

                    int unused = 0;
                    // Fetches all final colour buffers and shows only the one at request.index.
                    // The ref argument is not used afterwards.
                    List<SurfaceBitmap> bitmaps = request.roustabout.GetColorBuffers(VERSION.FINAL, null, ref unused);
                    SurfaceBitmap colorBitmap = bitmaps[(int)request.index];
                    UpdateImage(m_currentRequest2, colorBitmap.Bitmap, colorBitmap.GetNativeFormatName());
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, re-posting itself if needed. A stale or null bitmap is dropped.
        /// Otherwise the viewer gets the new bitmap, the previous one held in m_currentImage is
        /// disposed, and the crosshair is drawn at the request's pixel.
        /// </summary>
        private void UpdateImage(RequestInfo2 request, Bitmap bitmap, string nativeFormatName)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<RequestInfo2, Bitmap, string>(UpdateImage), request, bitmap, nativeFormatName);
                return;
            }

            // Check if something else happened between then and now.
            if (request != m_currentRequest2)
            {
                return;
            }

            if (bitmap == null)
            {
                return;
            }

            m_imageViewer.SetImage(bitmap, nativeFormatName, false);
            if (m_currentImage != null)
            {
                m_currentImage.Dispose();
            }
            m_currentImage = bitmap;
            m_imageViewer.DrawCrosshairs((int)m_currentRequest2.x, (int)m_currentRequest2.y);
            m_trackerImage.Busy = false;
        }

        /// <summary>
        /// Worker loop for the RequestInfo path, with the same drain-to-newest behaviour as
        /// RequestThread2. It throws if the render target's liaison reports no data dependencies.
        /// Otherwise it starts the history query and asks for a playback of the render target up to
        /// the last erg in the request's list.
        /// </summary>
        void RequestThread()
        {
            WaitHandle[] events = { m_dying, m_pendingRequestsResetEvent };
            while (true)
            {
                int result = WaitHandle.WaitAny(events);
                if (result == 0)
                {
                    return;
                }

                RequestInfo request = null;

                lock (m_pendingRequests)
                {
                    while (m_pendingRequests.Count != 0)
                    {
                        request = m_pendingRequests.Dequeue();
                    }
                }

                if (request != null)
                {
                    // We always do refresh, even if the data has not changed, in the event the user wanted to simulate reloading the data.
                    ID rtID = request.renderTarget.Id;

                    List<ID> modifyingErgIds = request.renderTarget.MyLiaison.GetDataDependencies();
                    if (modifyingErgIds.Count == 0)
                    {
                        throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "Render target has no data");
                    }

                    m_currentRequest = request;
                    Database.FrameDB.MrsCutie.GetPixelHistory(request.ergIdsAffectingRenderTarget, rtID, VERSION.FINAL, request.x, request.y, m_currentRequest.GotPixelHistory);
                    List<Resource> resources = new List<Resource>();
                    resources.Add(request.renderTarget);

                    // The render target IDs for playback are the render target's data
                    // dependencies. Only the final erg in ergIdsAffectingRenderTarget is passed,
                    // and the view list holds the render target's own ID.
                    List<ID> rts = request.renderTarget.MyLiaison.GetDataDependencies();
                    List<ID> ergs = new List<ID>();
                    ergs.Add(request.ergIdsAffectingRenderTarget[request.ergIdsAffectingRenderTarget.Count - 1]);
                    List<ID> viewIds = new List<ID>();
                    foreach (Resource r in resources)
                    {
                        viewIds.Add(r.Id); // Single-view
                    }

                    m_currentRequest.DoFrameBufferRequest(rts, viewIds, ergs);
                }
            }
        }

        /// <summary>
        /// Setting m_dying ends the worker thread's loop. Clearing the static instance makes later
        /// GetHistory calls do nothing.
        /// </summary>
        void IControl.DeleteContents()
        {
            m_dying.Set(); // Release thread.
            m_instance = null;
            m_mainLayout = null;
        }

        /// <summary>
        /// A click in the image viewer re-queries the clicked point with the current request's
        /// other settings. Before any request exists, the click is ignored.
        /// </summary>
        public void PixelSelectCallback(Point p)
        {
            RequestInfo request = m_currentRequest;
            if (request == null)
            {
                return;
            }

            RequestInfo newRequest = request.Clone();

            newRequest.x = (uint)p.X;
            newRequest.y = (uint)p.Y;
            InitiateHistoryRequest(newRequest);
        }

        /// <summary>
        /// Same as PixelSelectCallback for the RequestInfo2 path.
        /// </summary>
        public void PixelSelectCallback2(Point p)
        {
            RequestInfo2 request = m_currentRequest2;
            if (request == null)
            {
                return;
            }

            RequestInfo2 newRequest = request.Clone();

            newRequest.x = (uint)p.X;
            newRequest.y = (uint)p.Y;
            InitiateHistoryRequest(newRequest);
        }

        /// <summary>
        /// Must be called on the UI thread. It clears the list and image, resets the history-valid
        /// event and disables both buttons, then either finishes at once when the roustabout has no
        /// ergs, or shows the processing text, marks both trackers busy and queues the request for
        /// RequestThread2.
        /// </summary>
        void InitiateHistoryRequest(RequestInfo2 request)
        {
            if (this.InvokeRequired)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "InitiateHistoryRequest() is assumed to have an implied Invoke().");
            }
            listViewErgs.Items.Clear();
            m_imageViewer.SetImage(null);

            textRenderTarget.Text = LocalizationStrings.PixelHistory_Instructions;
            m_pixelHistoryValid.Reset();
            m_ergsAffectingPixel = new List<ID>();
            buttonSelectErgs.Enabled = false;
            buttonRefreshHistory.Enabled = false;

            if (request.roustabout.ErgIds.Count == 0)
            {
                m_pixelHistoryValid.Set();
                return;
            }

            textRenderTarget.Text = LocalizationStrings.PixelHistory_Processing;
            m_trackerHistory.Busy = true;
            m_trackerImage.Busy = true;
            m_imageViewer.SetBusyIndicator(false);
            // The busy indicator is switched off and then on each time a request is queued.
            m_imageViewer.SetBusyIndicator(true);
            lock (m_pendingRequests2)
            {
                m_pendingRequests2.Enqueue(request);
            }
            m_pendingRequestsResetEvent.Set();
        }

        /// <summary>
        /// UI-thread counterpart for RequestInfo. It first cancels any playback running on the
        /// request's loader. With an empty erg list it stops after clearing and never queues. It
        /// does not touch m_pixelHistoryValid.
        /// </summary>
        void InitiateHistoryRequest(RequestInfo request)
        {
            if (this.InvokeRequired)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "InitiateHistoryRequest() is assumed to have an implied Invoke().");
            }
            request.m_loaderObject.CancelPlayback(-1);
            listViewErgs.Items.Clear();
            m_imageViewer.SetImage(null);

            textRenderTarget.Text = LocalizationStrings.PixelHistory_Instructions;
            m_ergsAffectingPixel = new List<ID>();
            buttonSelectErgs.Enabled = false;
            buttonRefreshHistory.Enabled = false;

            if (request.ergIdsAffectingRenderTarget.Count == 0)
            {
                return;
            }

            textRenderTarget.Text = LocalizationStrings.PixelHistory_Processing;
            m_trackerHistory.Busy = true;
            m_trackerImage.Busy = true;
            m_imageViewer.SetBusyIndicator(false);
            m_imageViewer.SetBusyIndicator(true);
            lock (m_pendingRequests)
            {
                m_pendingRequests.Enqueue(request);
            }
            m_pendingRequestsResetEvent.Set();
        }

        /// <summary>
        /// Already on the UI thread when called. It shows the played-back render target only if the
        /// request is still current and a bitmap came back, and only then clears the image busy
        /// flag.
        /// </summary>
        void RenderTargetReady(RequestInfo request, SurfaceBitmap bmp)
        {
            // Check if something else happened between then and now.
            if (request != m_currentRequest)
            {
                return;
            }

            if (bmp == null)
            {
                return;
            }

            m_imageViewer.SetImage(bmp.Bitmap, bmp.GetNativeFormatName(), false);
            m_imageViewer.DrawCrosshairs((int)m_currentRequest.x, (int)m_currentRequest.y);
            m_trackerImage.Busy = false;
        }

        /// <summary>
        /// Builds the result list for a RequestInfo2 answer. ergs, counts and rejectMasks must be
        /// the same length; colors is converted to ergs.Count entries with the render-target view's
        /// pixel converter, so pixelColors[i] belongs to ergs[i].
        /// </summary>
        void PixelHistoryCallback2(RequestInfo2 request, List<ID> ergs, List<byte> colors, List<uint> counts, List<byte> rejectMasks)
        {
            if (ergs.Count != counts.Count || ergs.Count != rejectMasks.Count)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "Got back mismatched data for Pixel History.  No good can come of this.");
            }

            // Update target cross hair before check below.
            m_mainStage.SetCrosshair(new Point((int)request.x, (int)request.y), m_renderTargetState);

            // Switched off before the stale check, so even an outdated result clears the
            // indicator.
            m_imageViewer.SetBusyIndicator(false);

            // Check if something else happened between then and now.
            if (request != m_currentRequest2)
            {
                return;
            }

            m_ergsAffectingPixel = ergs;

            // Image 0 is always the NotDrawn placeholder used by rejected ergs. Each passing erg
            // appends its own swatch.
            listViewErgs.LargeImageList.Images.Clear();
            listViewErgs.LargeImageList.Images.Add(Resources.NotDrawn);


            PixelConverter.PixelColor[] pixelColors = m_currentRequest2.roustabout.RenderTargetViewResources[(int)m_currentRequest2.index].MyLiaison.CreatePixelConverter().Convert(colors, ergs.Count);
            uint totalFinalCount = 0;
            for (int i = 0; i < ergs.Count; ++i)
            {
                ID ergId = ergs[i];
                int ergIndex = m_ergIdToIndex[ergId];

                Erg erg = Database.FrameDB.MrsCutie.GetErgById(ergId);

                string additionalInfo = string.Format("{0}({1})", erg.MyLiaison.GetCall(), erg.MyLiaison.GetPrimitiveType());

                string reason;
                byte mask = rejectMasks[i];
                // A passing erg shows its converted colour description. Every other code maps to a
                // localised reject message.
                switch (mask)
                {
                    case (byte)RejectReason.PASS:
                        reason = pixelColors[i].description;
                        break;
                    case (byte)RejectReason.SCISSORTEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Scissor;
                        break;
                    case (byte)RejectReason.ZTEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Z;
                        break;
                    case (byte)RejectReason.STENCIL_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Stencil;
                        break;
                    case (byte)RejectReason.ALPHATEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_AlphaTest;
                        break;
                    case (byte)RejectReason.DISABLED:
                        reason = LocalizationStrings.PixelHistory_Reject_Disabled;
                        break;
                    default:
                        reason = LocalizationStrings.PixelHistory_Reject_Unknown;
                        break;
                }

                ListViewItem item = new ListViewItem(new string[]{
                    string.Format(LocalizationStrings.PixelHistory_ErgInfo_Identifier, ergIndex),
                    additionalInfo,
                    string.Format(LocalizationStrings.PixelHistory_ErgInfo_Touched, counts[i]),
                    reason,
                });

                item.Tag = ergId;

                // ImageIndex is read as the current image count before the swatch is added, so it
                // points at that swatch. Example: ergs [pass, z-fail, pass] give images [NotDrawn,
                // swatch0, swatch2] and indices 1, 0, 2.
                if (rejectMasks[i] == (byte)RejectReason.PASS)
                {
                    item.ImageIndex = listViewErgs.LargeImageList.Images.Count;
                    int width = 64;
                    int height = 64;
                    Bitmap newBmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    Graphics gDest = Graphics.FromImage(newBmp);
                    Brush brush = new SolidBrush(pixelColors[i].color);
                    gDest.FillRectangle(brush, 0, 0, width, height);
                    brush.Dispose();
                    gDest.Dispose();
                    listViewErgs.LargeImageList.Images.Add(newBmp);
                }
                else
                {
                    item.ImageIndex = 0;
                }

                listViewErgs.Items.Add(item);
                // The total adds the touched counts of all returned ergs, rejected ones included.
                totalFinalCount += counts[i];
            }

            // Check to see how many ergs we rendered from this request.
            int firstErg = m_ergIdToIndex[request.roustabout.ErgIds[0]];
            // The summary range comes from the first and last erg of the request, not of the
            // returned list. Select is enabled only when at least one erg came back.
            int lastErg = m_ergIdToIndex[request.roustabout.ErgIds[request.roustabout.ErgIds.Count - 1]];
            textRenderTarget.Text = string.Format(LocalizationStrings.PixelHistory_Summary, request.x, request.y, firstErg, lastErg, totalFinalCount);
            buttonSelectErgs.Enabled = (0 == ergs.Count ? false : true);
            m_trackerHistory.Busy = false;
            // Releases callers blocked in ErgsAffectingPixel, but only on the accepted, non-stale
            // path.
            m_pixelHistoryValid.Set();
        }

        /// <summary>
        /// Same list building as PixelHistoryCallback2, for a RequestInfo answer. The colours use
        /// the render target's own pixel converter. It neither moves the main stage crosshair nor
        /// sets m_pixelHistoryValid.
        /// </summary>
        void PixelHistoryCallback(RequestInfo request, List<ID> ergs, List<byte> colors, List<uint> counts, List<byte> rejectMasks)
        {
            if (ergs.Count != counts.Count || ergs.Count != rejectMasks.Count)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.SYSTEM, MANAGED_RETURN.INTERNALERROR, "Got back mismatched data for Pixel History.  No good can come of this.");
            }

            m_imageViewer.SetBusyIndicator(false);

            // Check if something else happened between then and now.
            if (request != m_currentRequest)
            {
                return;
            }

            m_ergsAffectingPixel = ergs;

            listViewErgs.LargeImageList.Images.Clear();
            listViewErgs.LargeImageList.Images.Add(Resources.NotDrawn);

            PixelConverter.PixelColor[] pixelColors = m_currentRequest.renderTarget.MyLiaison.CreatePixelConverter().Convert(colors, ergs.Count);
            uint totalFinalCount = 0;
            for (int i = 0; i < ergs.Count; ++i)
            {
                ID ergId = ergs[i];
                int ergIndex = m_ergIdToIndex[ergId];

                Erg erg = Database.FrameDB.MrsCutie.GetErgById(ergId);

                string additionalInfo = string.Format("{0}({1})", erg.MyLiaison.GetCall(), erg.MyLiaison.GetPrimitiveType());

                string reason;
                byte mask = rejectMasks[i];
                switch (mask)
                {
                    case (byte)RejectReason.PASS:
                        reason = pixelColors[i].description;
                        break;
                    case (byte)RejectReason.SCISSORTEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Scissor;
                        break;
                    case (byte)RejectReason.ZTEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Z;
                        break;
                    case (byte)RejectReason.STENCIL_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_Stencil;
                        break;
                    case (byte)RejectReason.ALPHATEST_FAIL:
                        reason = LocalizationStrings.PixelHistory_Reject_AlphaTest;
                        break;
                    case (byte)RejectReason.DISABLED:
                        reason = LocalizationStrings.PixelHistory_Reject_Disabled;
                        break;
                    default:
                        reason = LocalizationStrings.PixelHistory_Reject_Unknown;
                        break;
                }

                ListViewItem item = new ListViewItem(new string[]{
                    string.Format(LocalizationStrings.PixelHistory_ErgInfo_Identifier, ergIndex),
                    additionalInfo,
                    string.Format(LocalizationStrings.PixelHistory_ErgInfo_Touched, counts[i]),
                    reason,
                });

                item.Tag = ergId;

                if (rejectMasks[i] == (byte)RejectReason.PASS)
                {
                    item.ImageIndex = listViewErgs.LargeImageList.Images.Count;
                    int width = 64;
                    int height = 64;
                    Bitmap newBmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    Graphics gDest = Graphics.FromImage(newBmp);
                    Brush brush = new SolidBrush(pixelColors[i].color);
                    gDest.FillRectangle(brush, 0, 0, width, height);
                    brush.Dispose();
                    gDest.Dispose();
                    listViewErgs.LargeImageList.Images.Add(newBmp);
                }
                else
                {
                    item.ImageIndex = 0;
                }

                listViewErgs.Items.Add(item);
                totalFinalCount += counts[i];
            }

            // Check to see how many ergs we rendered from this request.
            int firstErg = m_ergIdToIndex[request.ergIdsAffectingRenderTarget[0]];
            int lastErg = m_ergIdToIndex[request.ergIdsAffectingRenderTarget[request.ergIdsAffectingRenderTarget.Count - 1]];
            textRenderTarget.Text = string.Format(LocalizationStrings.PixelHistory_Summary, request.x, request.y, firstErg, lastErg, totalFinalCount);
            buttonSelectErgs.Enabled = (0 == ergs.Count ? false : true);
            m_trackerHistory.Busy = false;
        }

        /// <summary>
        /// Records each erg's position in the list. A repeated ID keeps the later position.
        /// </summary>
        void ErgIdsCallback(List<ID> ids)
        {
            for (int i = 0; i < ids.Count; ++i)
            {
                ID id = ids[i];
                m_ergIdToIndex[id] = i;
            }
        }

        /// <summary>
        /// Part of the erg-manager control contract; selection changes do not affect this tab.
        /// </summary>
        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
        }

        /// <summary>
        /// Makes exactly the ergs from the last accepted history the active selection.
        /// </summary>
        void HandleSelectErgs()
        {
            Main.ErgManager.SetActive(m_ergsAffectingPixel);
        }

        void buttonSelectErgs_Click(object sender, EventArgs e)
        {
            HandleSelectErgs();
        }

        /// <summary>
        /// Entry point for callers outside the tab. It reports false and does nothing while Select
        /// is disabled, that is, before a history with at least one erg has been accepted.
        /// </summary>
        internal bool AttemptPixelHistorySelectErgs()
        {
            if (buttonSelectErgs.Enabled)
            {
                HandleSelectErgs();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-queues the existing current request objects unchanged, so the pixel and render target
        /// stay the same while the data is fetched again.
        /// </summary>
        void HandleRefresh()
        {
            if (m_currentRequest != null)
            {
                InitiateHistoryRequest(m_currentRequest);
            }
            if (m_currentRequest2 != null)
            {
                InitiateHistoryRequest(m_currentRequest2);
            }
        }

        void buttonRefreshHistory_Click(object sender, EventArgs e)
        {
            HandleRefresh();
        }

        /// <summary>
        /// Uses a synchronous Invoke because InitiateHistoryRequest throws off the UI thread. It
        /// returns false while Refresh is disabled.
        /// </summary>
        internal bool AttemptPixelHistoryRefresh()
        {
            if (buttonRefreshHistory.Enabled)
            {
                this.Invoke(new Action(HandleRefresh));
                return true;            
            }
            return false;
        }

        void contextMenuSelectErgOnly_Click(object sender, EventArgs e)
        {
            List<ID> ergsHighlighted = GetErgsHighlightedInList();
            Main.ErgManager.SetActive(ergsHighlighted);
        }

        void contextMenuSelectErgAdditionally_Click(object sender, EventArgs e)
        {
            List<ID> ergsHighlighted = GetErgsHighlightedInList();
            Main.ErgManager.AddActive(ergsHighlighted);
        }

        void contextMenu_Popup(object sender, EventArgs e)
        {
            bool enabled = (0 == listViewErgs.SelectedItems.Count ? false : true);
            for (int i = 0; i < m_contextMenu.MenuItems.Count; ++i)
            {
                m_contextMenu.MenuItems[i].Enabled = enabled;
            }
        }

        /// <summary>
        /// Re-posts to the UI thread, then enables Refresh if either kind of request has been made.
        /// It never disables the button; starting a new request does that.
        /// </summary>
        void SomethingIsDirty()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new GT.VoidCallback(SomethingIsDirty));
                return;
            }
            if (m_currentRequest != null)
            {
                buttonRefreshHistory.Enabled = true;
            }
            if (m_currentRequest2 != null)
            {
                buttonRefreshHistory.Enabled = true;
            }
        }

        /// <summary>
        /// Reads back the erg ID stored in each selected item's Tag by the history callbacks.
        /// </summary>
        List<ID> GetErgsHighlightedInList()
        {
            List<ID> highlightedErgs = new List<ID>();
            for (int i = 0; i < listViewErgs.SelectedItems.Count; ++i)
            {
                ID ergId = (ID)listViewErgs.SelectedItems[i].Tag;
                highlightedErgs.Add(ergId);
            }
            return highlightedErgs;
        }

        /// <summary>
        /// Counts the items currently in the list. This is zero while a request is in progress,
        /// because starting one clears the list.
        /// </summary>
        public int ErgsCountForPixel()
        {
            return listViewErgs.Items.Count;
        }

        /// <summary>
        /// Blocks until m_pixelHistoryValid is set, then translates the last accepted erg IDs into
        /// their positions from the erg ID list.
        /// </summary>
        internal List<int> ErgsAffectingPixel
        {
            get 
            {
                m_pixelHistoryValid.WaitOne();
                List<int> result = new List<int>();
                for (int i = 0; i < m_ergsAffectingPixel.Count; ++i)
                {
                    result.Add(m_ergIdToIndex[m_ergsAffectingPixel[i]]);
                }
                return result;
            }
        }

        /// <summary>
        /// Besides the designer components, releases the two wait handles owned by this control.
        /// The worker thread should already have been stopped through DeleteContents.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                if (m_pendingRequestsResetEvent != null)
                {
                    m_pendingRequestsResetEvent.Dispose();
                }
                if (m_dying != null)
                {
                    m_dying.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView listViewErgs;
        private System.Windows.Forms.TextBox textRenderTarget;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Button buttonSelectErgs;
        private System.Windows.Forms.Button buttonRefreshHistory;
        private System.Windows.Forms.Panel panelImage;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.HelpProvider helpProvider1;

        /// <summary>
        /// Designer-generated layout: a split container with the erg tile list on the left, and on
        /// the right the Select and Refresh buttons, the read-only status text box and the panel
        /// that hosts the image viewer.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listViewErgs = new System.Windows.Forms.ListView();
            this.textRenderTarget = new System.Windows.Forms.TextBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.panelImage = new System.Windows.Forms.Panel();
            this.buttonSelectErgs = new System.Windows.Forms.Button();
            this.buttonRefreshHistory = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listViewErgs
            // 
            this.listViewErgs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewErgs.Location = new System.Drawing.Point(0, 0);
            this.listViewErgs.Name = "listViewErgs";
            this.listViewErgs.Size = new System.Drawing.Size(161, 486);
            this.listViewErgs.TabIndex = 0;
            this.listViewErgs.UseCompatibleStateImageBehavior = false;
            this.listViewErgs.View = System.Windows.Forms.View.Tile;
            // 
            // textRenderTarget
            // 
            this.textRenderTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textRenderTarget.Location = new System.Drawing.Point(165, 5);
            this.textRenderTarget.Name = "textRenderTarget";
            this.textRenderTarget.ReadOnly = true;
            this.textRenderTarget.Size = new System.Drawing.Size(317, 20);
            this.textRenderTarget.TabIndex = 1;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.listViewErgs);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.panelImage);
            this.splitContainer1.Panel2.Controls.Add(this.textRenderTarget);
            this.splitContainer1.Panel2.Controls.Add(this.buttonSelectErgs);
            this.splitContainer1.Panel2.Controls.Add(this.buttonRefreshHistory);
            this.splitContainer1.Size = new System.Drawing.Size(654, 488);
            this.splitContainer1.SplitterDistance = 163;
            this.splitContainer1.TabIndex = 2;
            // 
            // panelImage
            // 
            this.panelImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelImage.Location = new System.Drawing.Point(4, 33);
            this.panelImage.Name = "panelImage";
            this.panelImage.Size = new System.Drawing.Size(478, 451);
            this.panelImage.TabIndex = 2;
            // 
            // buttonSelectErgs
            // 
            this.buttonSelectErgs.Location = new System.Drawing.Point(3, 3);
            this.buttonSelectErgs.Name = "buttonSelectErgs";
            this.buttonSelectErgs.Size = new System.Drawing.Size(75, 23);
            this.buttonSelectErgs.TabIndex = 0;
            this.buttonSelectErgs.Text = "Select...";
            this.toolTip1.SetToolTip(this.buttonSelectErgs, "Select the Ergs that affected this pixel");
            this.buttonSelectErgs.UseVisualStyleBackColor = true;
            // 
            // buttonRefreshHistory
            // 
            this.buttonRefreshHistory.Location = new System.Drawing.Point(84, 3);
            this.buttonRefreshHistory.Name = "buttonRefreshHistory";
            this.buttonRefreshHistory.Size = new System.Drawing.Size(75, 23);
            this.buttonRefreshHistory.TabIndex = 1;
            this.buttonRefreshHistory.Text = "Refresh...";
            this.toolTip1.SetToolTip(this.buttonRefreshHistory, "Refresh pixel history display to reflect changes");
            this.buttonRefreshHistory.UseVisualStyleBackColor = true;
            // 
            // PixelHistory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "PixelHistory";
            this.helpProvider1.SetShowHelp(this, true);
            this.Size = new System.Drawing.Size(654, 488);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
