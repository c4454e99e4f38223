using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DBCommon;
using Database;
using Database.Elements;
using Database.IO;
using Database.Liaisons;
using GT;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;
using Framealyzer.Properties;

namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// WorkingView
    /// </summary>
    public class WorkingView : UserControl, IControl
    {
        #region Details

        /// <summary>
        /// Chose working window display mode for selected ergs.
        /// </summary>
        public enum DisplayForeground
        {
            /// <summary>
            /// Display selected ergs with original texture.
            /// </summary>
            Normal,
            /// <summary>
            /// Highlight selected ergs. Hide nonselected.
            /// </summary>
            Highlighted,
            /// <summary>
            /// Render selected ergs in wireframe.
            /// </summary>
            Wireframe,
            /// <summary>
            /// Highlight selected ergs, Wireframe nonselected
            /// </summary>
            HighWire
        }

        /// <summary>
        /// Chose working window display mode for nonselected ergs.
        /// </summary>
        public enum DisplayBackground
        {
            /// <summary>
            /// Display nonselected ergs with original texture.
            /// </summary>
            Normal,
            /// <summary>
            /// Render nonselected ergs in wireframe.
            /// </summary>
            Wireframe,
            /// <summary>
            /// Hide nonselected ergs. 
            /// </summary>
            Hidden,
        }

        /// <summary>
        /// Pairs an erg ID with a render-target ID as unsigned values. The struct's default
        /// field-wise equality lets it key renderTargetIdToResourceIndex, and m_ergRts keeps one
        /// pair per thumbnail slot so that returned images can be matched back to their tile.
        /// </summary>
        public struct ErgRTPair
        {
            private uint m_erg;
            private uint m_rt;

            /// <summary>
            /// Callers cast ID values to uint before construction, and the erg and rt properties
            /// are cast back to ID wherever they are compared.
            /// </summary>
            public ErgRTPair(uint e, uint r)
            {
                m_erg = e;
                m_rt = r;
            }

            public uint rt
            {
                get
                {
                    return m_rt;
                }
            }

            public uint erg
            {
                get
                {
                    return m_erg;
                }
            }
        }

        /// <summary>
        /// Lookup tables built once by the embedded view's loading chain (WorkingViewErgIdsCallback
        /// through ResourcesCallback) and handed by reference to external views, so both read the
        /// same data. After ResourcesCallback, renderTargetResources, renderTargetErgs, RTDataIds,
        /// RTViewIds and DepthStencilIds line up by index, and the int lists in
        /// ergIdToRenderTargetIndexes are indexes into them.
        /// </summary>
        public class SharedData
        {
            /// <summary>
            /// Zero until LogEntriesCallback finds an output render target or present call whose
            /// resource exists. WorkingViewProcessStateBlocks uses a non-zero value for depth-only
            /// ergs and to patch the last stateful erg's target.
            /// </summary>
            public ID finalFrameBufferResourceId = 0;
            /// <summary>
            /// Overwritten three times during loading: by LogEntriesCallback, then with the last
            /// erg ID in WorkingViewErgIdsCallback, and finally with the last erg that keeps state.
            /// RequestRenderTargetBuffers makes sure this erg's targets are rendered.
            /// </summary>
            public ID finalFrameBufferErgId = 0;
            /// <summary>
            /// Last entry of renderTargetResources once ResourcesCallback runs; RenderingThread
            /// does not begin serving requests while it is null.
            /// </summary>
            public Resource finalFrameBuffer = null;
            /// <summary>
            /// Null until the erg ID list arrives, so workingViewPreviewKeyDownHandler ignores keys
            /// until then. The list is also the lock object used while ergIdsWithState is filled.
            /// </summary>
            public List<ID> ergIds = null;

            public List<ID> RTDataIds = new List<ID>();
            public List<ID> RTViewIds = new List<ID>();
            public List<ID> DepthStencilIds = new List<ID>();
            /// <summary>
            /// Stateful ergs in frame order. WorkingViewProcessStateBlocks and ResourcesCallback
            /// remove entries left with no usable target, so after loading this list matches the
            /// keys of ergIdToState.
            /// </summary>
            public List<ID> ergIdsWithState = new List<ID>();
            /// <summary>
            /// Shared placeholder bitmaps, created only by an embedded view. loadingBmp also marks
            /// a slot in m_RTFullsizeImageList whose full-size image is on its way, so it is never
            /// disposed along with the real images.
            /// </summary>
            public Bitmap loadingBmp;
            public Bitmap noDepthStencilBmp;
            public Bitmap noDepthStencilBmpLarge;
            /// <summary>
            /// Position of each erg in ergIds, used for the erg number in thumbnail titles, for
            /// arrow-key stepping and for the pixel-history walk. Adding to it throws if ergIds
            /// contains a duplicate.
            /// </summary>
            public Dictionary<ID, int> ergIdToIndexLookup = new Dictionary<ID, int>();
            /// <summary>
            /// Only ergs kept after filtering have an entry. RequestRenderTargetBuffers customizes
            /// only these state blocks, and GetSelectionInverse takes its unselected set from these
            /// keys.
            /// </summary>
            public Dictionary<ID, StateBlock> ergIdToState = new Dictionary<ID, StateBlock>();
            /// <summary>
            /// Render-target resource IDs per stateful erg, with 0 standing for a depth-only erg.
            /// For the final erg, the first entry may be swapped for finalFrameBufferResourceId.
            /// GetRenderTargetResourceID reads this table by ordinal.
            /// </summary>
            public Dictionary<ID, List<ID>> ResIDofErg = new Dictionary<ID, List<ID>>();
            /// <summary>
            /// 0 means no depth-stencil buffer. Depth-only ergs are reset to 0 after being given a
            /// substitute colour target.
            /// </summary>
            public Dictionary<ID, ID> ergIdToDepthStencilBufferId = new Dictionary<ID, ID>();
            /// <summary>
            /// Maps an (erg, render-target data ID) pair to that target's ordinal among the erg's
            /// targets. For example, an erg whose targets sit at resource indexes 3 and 4 maps its
            /// two pairs to 0 and 1.
            /// </summary>
            public Dictionary<ErgRTPair, int> renderTargetIdToResourceIndex = new Dictionary<ErgRTPair, int>();
            public List<Resource> renderTargetResources = new List<Resource>();
            /// <summary>
            /// IDs of log entries whose call sub-type is CLEAR; these decide where the
            /// CUSTOM_DEPTH_CLEAR mode is applied.
            /// </summary>
            public HashSet<ID> clearErgs = new HashSet<ID>();
            /// <summary>
            /// One erg ID per resource queued for GetResources, in the same order, so that
            /// ResourcesCallback can pair resource i with renderTargetErgs[i].
            /// </summary>
            public List<ID> renderTargetErgs = new List<ID>();
            /// <summary>
            /// True when the erg names a real render target, false when it was given a substitute.
            /// A key that is absent reads as false.
            /// </summary>
            public Dictionary<ID, bool> ergHasColorBuffer = new Dictionary<ID, bool>();
            /// <summary>
            /// Indexes into renderTargetResources for each erg, in the order the resources came
            /// back.
            /// </summary>
            public Dictionary<ID, List<int>> ergIdToRenderTargetIndexes = new Dictionary<ID, List<int>>();
            /// <summary>
            /// Both flags are read and written only under largeViewLock. An open request made
            /// before ResourcesCallback sets largeViewIsSafeToOpen is remembered in
            /// largeViewOpenRequested and carried out there.
            /// </summary>
            public bool largeViewOpenRequested;
            public bool largeViewIsSafeToOpen;
            public object largeViewLock = new object();
        }

        /// <summary>
        /// Same signature as InitializeThumbnails, so the render thread can marshal that call to
        /// the UI thread with Invoke.
        /// </summary>
        public delegate void VoidErgRTCallback(List<ID> ergIDs, List<ID> RTResourceIds, List<bool> hasColorTarget, List<bool> hasDepthStencil, RENDER_TARGET_TYPE renderTargetType, bool clamp);

        /// <summary>
        /// Tile list with a single selection that can't be emptied by clicking blank space, and
        /// that raises SelectedIndexChanged only when a different item becomes selected. Pause and
        /// Play bracket a rebuild: while paused no selection events are raised, and Play sets the
        /// remembered index without raising one.
        /// </summary>
        public class SquareSelectionListView : ListView
        {
            /// <summary>
            /// Index of the last selected tile, or -1 while paused.
            /// </summary>
            private int m_lastSelectedThumbnail;

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);

                // A mouse-up that leaves nothing selected selects the last tile again. This is
                // skipped while paused, or when the list has shrunk below the remembered index.
                if (SelectedItems.Count == 0 && m_lastSelectedThumbnail >= 0 && m_lastSelectedThumbnail < Items.Count)
                {
                    SelectedIndices.Add(m_lastSelectedThumbnail);
                }
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                // Takes focus only when this control's form is the active one, so hovering over an
                // inactive window doesn't pull focus. With focus, the list receives the arrow keys
                // handled by workingViewPreviewKeyDownHandler.
                if (Form.ActiveForm == FindForm())
                {
                    Focus();
                    base.OnMouseEnter(e);
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (Form.ActiveForm == FindForm())
                {
                    // Hands focus back to the parent on leave, again only for the active form.
                    Parent.Focus();
                }
            }

            /// <summary>
            /// Called by InitializeThumbnails before repopulating, so the many selection changes
            /// made during the rebuild raise no events.
            /// </summary>
            public void Pause()
            {
                m_lastSelectedThumbnail = -1;
            }

            /// <summary>
            /// Sets the remembered index without raising an event, so the tile chosen by
            /// InitializeThumbnails doesn't start another request.
            /// </summary>
            public void Play(int ls)
            {
                m_lastSelectedThumbnail = ls;
            }

            protected override void OnSelectedIndexChanged(EventArgs e)
            {
                // Ignored while paused (-1) or with no selection. Selecting the current tile again
                // raises nothing, so a repeated click doesn't reload the viewer.
                if (SelectedIndices.Count > 0 && m_lastSelectedThumbnail >= 0)
                {
                    if (m_lastSelectedThumbnail != SelectedIndices[0])
                    {
                        base.OnSelectedIndexChanged(e);
                    }
                    m_lastSelectedThumbnail = SelectedIndices[0];
                }
            }

            protected override void OnDrawItem(DrawListViewItemEventArgs e)
            {
                // Draws a tile by hand, since OwnerDraw is set in InitializeControls. It paints
                // the background (light cyan when selected), the thumbnail inset by 2 and 1
                // pixels, three text lines to its right, and a grey frame around the selected
                // tile.
                var rect = e.Bounds;
                var g = e.Graphics;
                var item = e.Item;
                // The list is in tile view, which draws from the large image list (Mono's
                // item.ImageList gives the small one there).
                var imageList = LargeImageList;
                var size = imageList.ImageSize;

                // The image taken from the list is disposed once drawing is done.
                using (var image = imageList.Images[item.ImageIndex])
                {
                    if (item.Selected)
                        g.FillRectangle(Brushes.LightCyan, rect);
                    else
                        e.DrawBackground();

                    using (var attribs = new ImageAttributes())
                    {
                        // Tag is either a bool clamp flag set by InitializeThumbnails or
                        // HistogramData set by LoadImageResult. Only HistogramData with autoClamp
                        // set draws through a grayscale matrix built from its RGB min and max
                        // clamps, which stretches the thumbnail's contrast.
                        if (item.Tag != null && typeof(BitmapExtensions.HistogramData) == item.Tag.GetType())
                        {
                            BitmapExtensions.HistogramData histogramData = (BitmapExtensions.HistogramData)item.Tag;
                            if (histogramData.autoClamp)
                            {
                                ColorMatrix cm;
                                cm = BitmapExtensions.Histogram.getColorMatrix(BitmapExtensions.ImageChannelView.GrayScale,
                                    histogramData.RGB.minClamp, histogramData.RGB.maxClamp);
                                attribs.SetColorMatrix(cm);
                            }
                        }

                        // Draws the whole image at the image list's size, which
                        // InitializeComponent sets to 48 by 48.
                        g.DrawImage(image, new Rectangle(2 + rect.X, 1 + rect.Y, size.Width, size.Height),
                        0, 0, size.Width, size.Height, GraphicsUnit.Pixel, attribs);
                    }

                }

                // Text lines start 2 pixels below the tile top and are 15 pixels apart, so the
                // three lines sit at offsets 2, 17 and 32, left-aligned 4 pixels past the
                // thumbnail.
                var line = 2;
                int lineSep = 15;

                // The sub-items are the title, the size or status text and the format, in the
                // order LoadImageResult and InitializeThumbnails create them.
                g.DrawString(item.SubItems[0].Text,
                    item.Font, Brushes.Black,
                    4 + rect.X + size.Width, line + rect.Y);

                g.DrawString(item.SubItems[1].Text,
                   item.Font, Brushes.DimGray,
                   4 + rect.X + size.Width, (line + lineSep) + rect.Y);

                g.DrawString(item.SubItems[2].Text,
                   item.Font, Brushes.DimGray,
                   4 + rect.X + size.Width, (line + (lineSep * 2)) + rect.Y);

                if (item.Selected)
                {
                    // DrawRectangle covers width+1 by height+1 pixels, so the height is reduced by
                    // one to keep the bottom edge inside the tile.
                    rect.Height -= 1;
                    g.DrawRectangle(Pens.Gray, rect);
                }
            }
        }

        /// <summary>
        /// One flag per thumbnail slot, true until LoadImageResult stores that slot's image.
        /// workingViewEventHandler shows an empty viewer for a selected slot that is still loading.
        /// </summary>
        private List<bool> m_bLoadingThumbnail = new List<bool>();
        /// <summary>
        /// The erg and render-target resource ID behind each thumbnail slot, by position.
        /// InitializeThumbnails rebuilds it; LoadImageResult, GetCurrentRenderTargetInfo and the
        /// thumbnail click handler search it.
        /// </summary>
        private List<ErgRTPair> m_ergRts = new List<ErgRTPair>();
        /// <summary>
        /// Shared by every instance. It is created signalled in WorkingViewPlaybackIsReady and set
        /// whenever a request is queued or a view is shutting down.
        /// </summary>
        private static AutoResetEvent s_RenderThreadEvent = null;
        /// <summary>
        /// Views waiting to be served, in arrival order, shared by every instance. It is also the
        /// lock for the queue itself, m_pendingResults and m_pendingRequestInfo.
        /// </summary>
        private static List<WorkingView> s_requests = new List<WorkingView>();
        /// <summary>
        /// While above zero, GenerateFrameRequests returns at once. InitializeControls and
        /// configureComboBoxes raise it while setting control values, each of which would otherwise
        /// queue a request.
        /// </summary>
        private static int s_IgnoredRequestsNesting = 0;
        /// <summary>
        /// Erg IDs whose full-size images were asked for by clicking a thumbnail; the render thread
        /// turns each one into its own single-erg request.
        /// </summary>
        private HashSet<ID> m_pendingRequestInfo = new HashSet<ID>();
        /// <summary>
        /// Helpers of requests already issued, kept so that a newer request can call
        /// CancelExperiment on them.
        /// </summary>
        private Queue<ExperimentHelper> m_pendingResults = new Queue<ExperimentHelper>();
        /// <summary>
        /// Lets GetLogEntries wait until LogEntriesCallback has processed the current chunk before
        /// it asks for the next one.
        /// </summary>
        private AutoResetEvent m_loadingLogEntriesWaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Render-target ID of the last full-size image shown, used to tell the viewer whether a
        /// new image belongs to a different target.
        /// </summary>
        private ID m_lastRTId = 0;
        /// <summary>
        /// Per-slot flags that InitializeThumbnails replaces wholesale; SetPixelHistoryState and
        /// the thumbnail click handler read them.
        /// </summary>
        public List<bool> m_hasColorTarget = new List<bool>();
        public List<bool> m_hasDepthStencil = new List<bool>();

        /// <summary>
        /// Queues a full refresh of this view. Under the s_requests lock it raises m_requestID so
        /// that work tagged with older IDs can be told apart, resets the sub-ID, drops every queued
        /// entry and pending helper of this view, and clears queued full-size requests. It then
        /// queues the view once and wakes the render thread. It does nothing while
        /// s_IgnoredRequestsNesting is non-zero.
        /// </summary>
        private void GenerateFrameRequests()
        {
            lock (s_requests)
            {
                if (s_IgnoredRequestsNesting != 0)
                {
                    return;
                }

                //invalidate requests that haven't started processing
                m_requestID = m_requestID + 1;
                // Sub-IDs count the single-erg requests made under the current request ID. The
                // Remove loop that follows keeps going while Remove finds an entry, because a
                // thumbnail click can queue the same view more than once.
                m_requestSubID = 0;

                while (s_requests.Remove(this)); //remove all existing requests

                while (m_pendingResults.Count > 0)
                {
                    ExperimentHelper eh = m_pendingResults.Dequeue();
                    // Each cancelled helper receives the new request ID.
                    eh.CancelExperiment(m_requestID);
                }
                m_pendingRequestInfo.Clear();

                s_requests.Add(this);

                // The event is null until the first view reaches WorkingViewPlaybackIsReady. A
                // request queued before that stays in the list, and because the event is created
                // signalled, the new thread picks it up.
                if (s_RenderThreadEvent != null)
                {
                    s_RenderThreadEvent.Set();
                }
            }
        }

        /// <summary>
        /// Body of the background thread started in WorkingViewPlaybackIsReady. It first polls
        /// every 100 ms until this instance has render-target resources, the final frame buffer and
        /// the loader. It then repeatedly takes the oldest queued view (which may be any instance),
        /// cancels that view's pending helpers, and issues either one full thumbnail request or one
        /// request per queued full-size erg. On exit it clears the whole queue and cancels this
        /// instance's pending helpers.
        /// </summary>
        private void RenderingThread()
        {
            // One-element list reused for single-erg requests and cleared after each use.
            List<ID> ergIDs = new List<ID>();

            //wait for UI to be ready
            while (m_sharedData.renderTargetResources == null ||
                m_sharedData.finalFrameBuffer == null ||
                m_IRTLoader == null)
            {
                Thread.Sleep(100);
                // m_dying is checked while waiting, so a view shut down before loading completes
                // also ends the thread.
                if (m_dying)
                {
                    return;
                }
            }

            while (!m_dying)
            {
                // The 100 ms timeout means m_dying is rechecked even when nothing signals the
                // event.
                s_RenderThreadEvent.WaitOne(100);
                
                if (!m_dying)
                {
                    List<ID> type = null;
                    WorkingView view;

                    lock (s_requests)
                    {
                        if (s_requests.Count == 0)
                        {
                            continue;
                        }

                        view = s_requests[0];
                        s_requests.RemoveAt(0);

                        // Busy indicators are turned on here; LoadImageResult clears them when
                        // results arrive.
                        view.m_selectedRTViewer.SetBusyIndicator(true);
                        view.m_tracker.Busy = true;

                        // Removing previous requests due to delays caused by busy work being done in UI Thread
                        while (view.m_pendingResults.Count > 0)
                        {
                            ExperimentHelper eh = view.m_pendingResults.Dequeue();
                            eh.CancelExperiment(view.m_requestID);
                        }

                        if (view.m_pendingRequestInfo.Count != 0)
                        {
                            // A copy is taken under the lock because the UI thread adds to this
                            // set under the same lock. The requests themselves run outside the
                            // lock.
                            type = new List<ID>(view.m_pendingRequestInfo);
                            view.m_pendingRequestInfo.Clear();
                        }
                    }

                    if (type == null)
                    {
                        // With no queued full-size ergs, type is null here, which makes
                        // RequestRenderTargetBuffers rebuild every thumbnail rather than render a
                        // single erg.
                        MakeRenderTargetRequest(view, type);
                    }
                    else
                    {
                        // Each queued erg becomes a separate request with its own sub-ID.
                        foreach (ID pendingPair in type)
                        {
                            ergIDs.Add(pendingPair);
                            MakeRenderTargetRequest(view, ergIDs);
                            ergIDs.Clear();
                        }
                    }
                }
            }

            lock (s_requests)
            {
                s_requests.Clear();
                // Only this instance's helpers are cancelled, with -1; the field is then set to
                // null.
                foreach (ExperimentHelper m in m_pendingResults)
                {
                    m.CancelExperiment(-1);
                }
                m_pendingResults.Clear();
                m_pendingResults = null;
            }
        }

        /// <summary>
        /// Skips the request once the view has been closed. Otherwise it issues the request on the
        /// render thread and records the helper under the lock, so the next GenerateFrameRequests
        /// can cancel it.
        /// </summary>
        private void MakeRenderTargetRequest(WorkingView view, List<ID> ergIdList)
        {
            //if shutting down, don't finish the experiment
            if (view.m_closing)
            {
                return;
            }

            ExperimentHelper eh = RequestRenderTargetBuffers(view, ergIdList);

            lock (s_requests)
            {
                view.m_pendingResults.Enqueue(eh);
            }
        }

        /// <summary>
        /// Issues one render-target request for view. With overrideErgsIdsToRender null, it decides
        /// which ergs' targets to show, rebuilds the thumbnail tiles and asks for scaled images;
        /// otherwise it asks for every target of the given ergs at full size. In both cases it
        /// first sets custom rendering modes on state blocks according to the display options,
        /// issues the request between BeginExperiments and EndExperiments, and reverts the modes
        /// before ending.
        /// </summary>
        private ExperimentHelper RequestRenderTargetBuffers(WorkingView view, List<ID> overrideErgsIdsToRender)
        {
            // Options are read once, so a change made on the UI thread in the middle of a request
            // doesn't mix two settings. Such a change queues a fresh request anyway.
            DisplayForeground foreground = view.Foreground;
            DisplayBackground background = view.Background;
            RENDER_TARGET_TYPE renderTargetType = view.RenderTargetType;
            // bType is true only for overdraw; depth and stencil are handled as a separate case
            // below.
            bool bType = RENDER_TARGET_TYPE.OVERDRAW == renderTargetType;
            bool bGrayscale = false;

           

            // Overdraw, depth and stencil are grayscale views. They always hide non-selected ergs
            // (set below), whatever the saved background option.
            if (RENDER_TARGET_TYPE.OVERDRAW == renderTargetType ||
                RENDER_TARGET_TYPE.DEPTH == renderTargetType ||
                RENDER_TARGET_TYPE.STENCIL == renderTargetType)
            {
                bGrayscale = true;
            }

            // Waits in 50 ms steps until ReceiveRenderTargetLoader has marked the view ready.
            while (!view.m_ready)
            {
                Thread.Sleep(50);
            }

            if (bGrayscale)
            {
                background = DisplayBackground.Hidden;
            }

            // From here on, the selection, shared tables and thumbnail image list are fields of
            // the instance running the thread, while the display options come from view.
            int selectionCount = 0;
            if (m_selectedErgs != null)
            {
                selectionCount = m_selectedErgs.Count;
            }

            // For highlighting modes, the colour is passed once, through the liaison of the first
            // state block in the dictionary; the loop only serves to fetch one element.
            if (0 != selectionCount)
            {
                if (foreground == DisplayForeground.Highlighted ||
                    foreground == DisplayForeground.HighWire)
                {
                    var stateBlocks = m_sharedData.ergIdToState.Values;

                    foreach (StateBlock sb in stateBlocks)
                    {
                        var col = view.Color;
                        sb.MyLiaison.SetCustomHighlightingColor(col);
                        break;
                    }
                }
            }

            // Selected ergs without state are dropped, keeping the selection's order, which
            // CalculateErgsToRender depends on.
            List<ID> subsetOfErgsToRender = new List<ID>(selectionCount);
            if (selectionCount > 0)
            {
                foreach (ID id in m_selectedErgs)
                {
                    if (m_sharedData.ergIdToState.ContainsKey(id))
                    {
                        subsetOfErgsToRender.Add(id);
                    }
                }
            }

            int totalRTs = 0;
            foreach (ID id in subsetOfErgsToRender)
            {
                totalRTs += m_sharedData.ergIdToRenderTargetIndexes[id].Count;
            }

            List<ID> ergsToUpdateThumbnails = new List<ID>();
            HashSet<ID> firstErgIdsOfRTRegion = new HashSet<ID>();
            List<ID> ergsToRender = new List<ID>(subsetOfErgsToRender.Count);
            List<ID> ergsForAllRenderTargets = new List<ID>();
            // Fills three collections: ergsToRender with one erg per render-target region the
            // selection touches, ergsForAllRenderTargets with the last erg before each region
            // change, and firstErgIdsOfRTRegion with each region's first erg.
            CalculateErgsToRender(view, subsetOfErgsToRender, ref ergsToRender, ref ergsForAllRenderTargets, ref firstErgIdsOfRTRegion);
            if (view.ShowAllRTs)
            {
                ergsToRender = ergsForAllRenderTargets;
            }

            // The final frame buffer's erg is appended unless it is already last, so its targets
            // are always included. For example, [5, 9] with final erg 12 becomes [5, 9, 12], and
            // an empty list becomes [12].
            if (ergsToRender.Count == 0 ||
                ergsToRender[ergsToRender.Count - 1] != m_sharedData.finalFrameBufferErgId)
            {
                //add the last frame buffer if not in the list to render 
                ergsToRender.Add(m_sharedData.finalFrameBufferErgId);
            }

            // Collects the resource ID of every target of every erg to show, in the same order as
            // the erg_IDs list built below. These IDs key the thumbnail slots and the downscale
            // flags.
            foreach (ID ergID in ergsToRender)
            {
                var indices = m_sharedData.ergIdToRenderTargetIndexes[ergID];
                foreach (int index in indices)
                {
                    ergsToUpdateThumbnails.Add(m_sharedData.renderTargetResources[index].Id);
                }
            }

            // State-block changes made through IAmFiddlingWith below belong to this helper and are
            // undone by RevertCustomizations before EndExperiments.
            ExperimentHelper eh = new ExperimentHelper(view, m_sharedData.ergIdToState, m_sharedData.renderTargetIdToResourceIndex, bGrayscale);
            Main.Cutie.BeginExperiments();

            // Overdraw view: the first erg of each target region also gets SOLID_COLOR, a clear
            // erg that doesn't start a region gets CUSTOM_DEPTH_CLEAR, and every other selected
            // erg gets DEPTH_BUFFER. Starting a region takes precedence over being a clear.
            if (bType)
            {
                foreach (ID id in subsetOfErgsToRender)
                {
                    StateBlock sb = eh.IAmFiddlingWith(id);

                    bool bNotClear = true;

                    if (firstErgIdsOfRTRegion.Contains(id))
                    {
                        sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.SOLID_COLOR);
                    }
                    else if (m_sharedData.clearErgs.Contains(id))
                    {
                        bNotClear = false;
                    }

                    sb.MyLiaison.SetCustomRenderingMode(bNotClear ? CUSTOM_RENDERING_MODES.DEPTH_BUFFER : CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR);
                }
            }
            else if (RENDER_TARGET_TYPE.DEPTH == renderTargetType ||
                     RENDER_TARGET_TYPE.STENCIL == renderTargetType)
            {
                // Depth and stencil views: a clear erg that doesn't start a region gets
                // CUSTOM_DEPTH_CLEAR, and all other selected ergs get OVERDRAW mode.
                foreach (ID id in subsetOfErgsToRender)
                {
                    StateBlock sb = eh.IAmFiddlingWith(id);

                    bool bNotClear = true;
                    if (!firstErgIdsOfRTRegion.Contains(id))
                    {
                        if (m_sharedData.clearErgs.Contains(id))
                        {
                            bNotClear = false;
                        }
                    }

                    sb.MyLiaison.SetCustomRenderingMode(bNotClear ? CUSTOM_RENDERING_MODES.OVERDRAW : CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR);
                }
            }
            else
            {
                // Colour view: the foreground option alone decides, and Normal leaves the selected
                // state blocks untouched.
                switch (foreground)
                {
                    case DisplayForeground.Normal:
                        // Do Nothing
                        break;

                    case DisplayForeground.Highlighted:
                        foreach (ID id in subsetOfErgsToRender)
                        {
                            StateBlock sb = eh.IAmFiddlingWith(id);
                            sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.HIGHLIGHTED);
                        }
                        break;

                    case DisplayForeground.Wireframe:
                        foreach (ID id in subsetOfErgsToRender)
                        {
                            StateBlock sb = eh.IAmFiddlingWith(id);
                            sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.WIREFRAME);
                        }
                        break;

                    // HighWire applies both modes to the same state block, highlight first.
                    case DisplayForeground.HighWire:
                        foreach (ID id in subsetOfErgsToRender)
                        {
                            StateBlock sb = eh.IAmFiddlingWith(id);
                            sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.HIGHLIGHTED);
                            sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.WIREFRAME);
                        }
                        break;
                }
            }

            // Background modes go to every stateful erg that is not in the selected subset.
            // Grayscale views always reach the Hidden case, because background was forced to
            // Hidden above.
            switch (background)
            {
                case DisplayBackground.Wireframe:
                    {
                        foreach (ID id in GetSelectionInverse(subsetOfErgsToRender))
                        {
                            StateBlock sb = eh.IAmFiddlingWith(id);
                            sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.WIREFRAME);
                        }
                    }
                    break;

                // Hidden: in overdraw and depth/stencil views, unselected ergs follow the same
                // region and clear rules as selected ones, so targets still reset per region. In
                // the colour view, every unselected erg that is not a clear gets
                // CUSTOM_DEPTH_CLEAR, and clears keep their normal state.
                case DisplayBackground.Hidden:
                    {
                        List<ID> cull = GetSelectionInverse(subsetOfErgsToRender);
                        foreach (ID id in cull)
                        {
                            StateBlock sb = eh.IAmFiddlingWith(id);

                            if (bType)
                            {
                                if (firstErgIdsOfRTRegion.Contains(id))
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.SOLID_COLOR);
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.DEPTH_BUFFER);
                                }
                                else if (m_sharedData.clearErgs.Contains(id))
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR);
                                }
                                else
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.DEPTH_BUFFER);
                                }
                            }
                            else if (RENDER_TARGET_TYPE.DEPTH == renderTargetType ||
                                     RENDER_TARGET_TYPE.STENCIL == renderTargetType)
                            {
                                if (firstErgIdsOfRTRegion.Contains(id))
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.OVERDRAW);
                                }
                                else if (m_sharedData.clearErgs.Contains(id))
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR);
                                }
                                else
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.OVERDRAW);
                                }
                            }
                            else
                            {
                                if (!m_sharedData.clearErgs.Contains(id))
                                {
                                    sb.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR);
                                }
                            }
                        }
                    }
                    break;
            }

            // A full-size single-erg request replaces the erg list only here, after the modes
            // above were chosen from the whole selection.
            if (overrideErgsIdsToRender != null)
            {
                ergsToRender = overrideErgsIdsToRender;
            }

            List<ID> erg_IDs = new List<ID>();
            List<ID> RT_IDs = new List<ID>(ergsToRender.Count);
            List<ID> RT_View_IDs = new List<ID>(ergsToRender.Count);
            List<ID> depthStencil_IDs = new List<ID>();
            List<bool> hasColorTarget = new List<bool>();
            List<bool> hasDepthStencil = new List<bool>();
            List<Erg> allErgs = FrameDB.MrsCutie.GetErgs();
            List<Erg> ergsWithState = FrameDB.MrsCutie.GetErgsWithState();
            List<StateBlock> allStateBlocks = FrameDB.MrsCutie.GetStateBlocks();

            // Builds parallel lists with one entry per target of each erg: erg, data ID, view ID,
            // depth-stencil ID and the two flags.
            foreach (ID ergID in ergsToRender)
            {
                bool bHasClear = false;
                bool hasColor = false;

                // An erg absent from ergHasColorBuffer reads as having no colour target.
                m_sharedData.ergHasColorBuffer.TryGetValue(ergID, out hasColor);

                var indices = m_sharedData.ergIdToRenderTargetIndexes[ergID];
                foreach (int res_index in indices)
                {
                    erg_IDs.Add(ergID);
                    RT_IDs.Add(m_sharedData.RTDataIds[res_index]);
                    RT_View_IDs.Add(m_sharedData.RTViewIds[res_index]);

                    var dsid = m_sharedData.DepthStencilIds[res_index];
                    depthStencil_IDs.Add(dsid);

                    // Depth and stencil views count a target as having a depth-stencil buffer only
                    // when it has both a buffer ID and a real colour target, and always mark
                    // colour as present. Colour and overdraw views mark depth-stencil as present
                    // and take colour from ergHasColorBuffer.
                    if (RENDER_TARGET_TYPE.DEPTH == renderTargetType ||
                        RENDER_TARGET_TYPE.STENCIL == renderTargetType)
                    {
                        hasDepthStencil.Add(dsid != 0 && hasColor);
                        hasColorTarget.Add(true);
                    }
                    else
                    {
                        hasDepthStencil.Add(true);
                        hasColorTarget.Add(hasColor);
                    }

                    // Walks the ergs whose ID is not below ergID, in list order. It stops at the
                    // first one that has state and a sub-type other than END_TRANSMISION, setting
                    // bHasClear, or at ergID itself, whichever comes first. For example, if
                    // ergID's own call is END_TRANSMISION and no erg before it in the walk
                    // qualifies, bHasClear stays false.
                    foreach (var erg in allErgs)
                    {
                        if (erg.Id.value >= ergID.value)
                        {
                            if (ergsWithState.Contains(erg))
                            {
                                if (erg.MyLiaison.GetCallSubType() != CALL_SUB_TYPE.END_TRANSMISION)
                                {
                                    bHasClear = true;
                                    break;
                                }
                            }

                            if (erg.Id == ergID)
                            {
                                break;
                            }
                        }
                    }

                    // Without such an erg, the entry just added is reported as having no colour
                    // target.
                    if (!bHasClear)
                    {
                        hasColorTarget[hasColorTarget.Count - 1] = false;
                    }
                }
            }

            RenderTargetRequest rrq = new RenderTargetRequest();

            rrq.Erg_IDs = erg_IDs;
            rrq.RT_IDs = RT_IDs;
            rrq.RT_View_IDs = RT_View_IDs;
            rrq.DepthStencil_IDs = depthStencil_IDs;
            rrq.Grayscale = bGrayscale;
            rrq.renderTargetType = renderTargetType;

            // Single-erg path: no downscale flags and a fresh sub-ID under the current request ID;
            // the tiles are left as they are.
            if (overrideErgsIdsToRender != null)
            {
                rrq.ErgRT_Flags = null;
                rrq.requestID = view.m_requestID;
                rrq.requestSubID = ++view.m_requestSubID;
                eh.RequestRenderTargets(rrq);
            }
            else
            {
                // Thumbnail path: scaled images are requested at the image list size.
                rrq.ScaledSizeX = (uint)imageListRTThumbnails.ImageSize.Width;
                rrq.ScaledSizeY = (uint)imageListRTThumbnails.ImageSize.Height;

                List<bool> downScaled = null;
                // Only the remembered target, or failing that the last one, is requested at full
                // size.
                view.DetermineDownscaledRendertargets(ergsToUpdateThumbnails, out downScaled);
                rrq.ErgRT_Flags = downScaled;

                // New ID objects with the same values are handed to the UI thread instead of the
                // lists the request uses.
                List<ID> ergs = new List<ID>(erg_IDs.Count);
                foreach (ID i in erg_IDs)
                {
                    ID nwID = new ID();
                    nwID.value = i.value;
                    ergs.Add(nwID);
                }
                List<ID> rts = new List<ID>(ergsToUpdateThumbnails.Count);
                foreach (ID i in ergsToUpdateThumbnails)
                {
                    ID nwID = new ID();
                    nwID.value = i.value;
                    rts.Add(nwID);
                }

                // Runs synchronously on the UI thread, because InitializeThumbnails uses Invoke.
                // The tiles and m_ergRts therefore exist before any result reaches
                // LoadImageResult, which drops results that have no matching tile.
                view.InitializeThumbnails(ergs, rts, hasColorTarget, hasDepthStencil, renderTargetType, bGrayscale);

                rrq.requestID = view.m_requestID;
                rrq.requestSubID = view.m_requestSubID;

                // hasCT is a separate copy. hasColorTarget was just stored in m_hasColorTarget by
                // InitializeThumbnails and must keep one entry per tile while entries are removed
                // from the request here.
                bool[] temp = new bool[hasColorTarget.Count];
                hasColorTarget.CopyTo(temp);
                List<bool> hasCT = new List<bool>(temp);
                // Entries that can't produce an image get a 512 by 512 placeholder with a status
                // text and are removed from every parallel list, with i stepped back to revisit
                // the same position. noColor holds hasCT[i], which is true when a colour target
                // exists. Example: in the depth view, an entry with no depth-stencil ID but a
                // colour target gets the no-depth text, and any entry without a colour target gets
                // the no-colour text.
                for (int i = 0; i < rrq.DepthStencil_IDs.Count; i++)
                {
                    bool noColor = hasCT[i];
                    string bmpDimensions = null;
                    if(RENDER_TARGET_TYPE.DEPTH == renderTargetType ||
                        RENDER_TARGET_TYPE.STENCIL == renderTargetType)
                    {
                        if (0 == rrq.DepthStencil_IDs[i])
                        {
                            if (noColor)
                                bmpDimensions = (RENDER_TARGET_TYPE.DEPTH == renderTargetType ? LocalizationStrings.WorkingView_NoDepthBuffer : LocalizationStrings.WorkingView_NoStencilBuffer);
                            else
                                bmpDimensions = LocalizationStrings.WorkingView_NotAvailable;
                        }

                        if (!noColor)
                        {
                            bmpDimensions = LocalizationStrings.WorkingView_NoColorBuffer;
                        }
                    }
                    else
                    {
                        if (!noColor)
                        {
                            bmpDimensions = LocalizationStrings.WorkingView_NoColorBuffer;
                        }
                    }

                    if (bmpDimensions != null)
                    {
                        Bitmap bmp = new Bitmap(Resources.NoResourceLarge, 512, 512);
                        LoadImageResult(bmp, rrq.Erg_IDs[i], rrq.RT_IDs[i], rrq.RT_View_IDs[i], "", bmpDimensions, false);
                        
                        rrq.Erg_IDs.RemoveAt(i);
                        rrq.RT_IDs.RemoveAt(i);
                        rrq.RT_View_IDs.RemoveAt(i);
                        rrq.DepthStencil_IDs.RemoveAt(i);
                        rrq.ErgRT_Flags.RemoveAt(i);
                        hasCT.RemoveAt(i);
                        i--;
                    }
                }

                // Nothing is requested when every entry received a placeholder.
                if (rrq.Erg_IDs.Count > 0)
                {
                    eh.RequestRenderTargets(rrq);
                }
            }

            // Customizations are reverted before the experiment bracket is closed.
            eh.RevertCustomizations();
            Main.Cutie.EndExperiments();

            // Pixel-history availability is re-evaluated on the UI thread now that the tile flags
            // are in place.
            view.BeginInvoke(new GT.VoidCallback(view.SetPixelHistoryState));

            return eh;
        }

        /// <summary>
        /// Walks ergIds once, with one cursor into ergIdsWithState and another into
        /// ergsToHighlight, so both lists must follow ergIds order; a highlighted erg out of order
        /// stalls its cursor. A region is a run of consecutive stateful ergs whose first render
        /// target is the same resource. For each region holding a selected erg it adds one erg:
        /// normally the region's last erg, or in scrub mode the last selected erg in it. The last
        /// stateful erg is always added.
        /// </summary>
        private void CalculateErgsToRender(WorkingView view, List<ID> ergsToHighlight, ref List<ID> ergsForRenderTargets, ref List<ID> ergsForAllRenderTargets, ref HashSet<ID> firstErgIdsOfRTRegion)
        {
            int ergIdIndex = 0;
            int ergsWithStateIndex = 0;
            int currentErg = 0;
            ID pendingClearErg = 0;
            bool clearPending = false;
            Resource pendingResource = new Resource(0);
            while (ergIdIndex < m_sharedData.ergIds.Count)
            {
                ID ergId = m_sharedData.ergIds[ergIdIndex++];

                // Ergs without state produce nothing, but a selected one still advances the
                // highlight cursor.
                if (!m_sharedData.ergIdToState.ContainsKey(ergId))
                {
                    if (currentErg < ergsToHighlight.Count &&
                        ergId == ergsToHighlight[currentErg])
                    {
                        currentErg++;
                    }
                    continue;
                }

                // From here on ergWithStateId is used rather than ergId, so the keys of
                // ergIdToState and the entries of ergIdsWithState must follow the same order.
                ID ergWithStateId = m_sharedData.ergIdsWithState[ergsWithStateIndex];
                
                if(! m_sharedData.ergIdToRenderTargetIndexes.ContainsKey(ergWithStateId))
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_CONSTRAINT, "Could not find resource mapping for erg ID");
                }

                List<int> indicesList = m_sharedData.ergIdToRenderTargetIndexes[ergWithStateId];
                // Only the erg's first render target decides which region it belongs to.
                int myIndex = indicesList[0];

                if (m_sharedData.renderTargetResources.Count <= myIndex)
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_CONSTRAINT, "Resource mapping index out of range.");
                }
                
                Resource myResource = m_sharedData.renderTargetResources[myIndex];

                // A change of resource starts a region. With ShowAllRTs, the nearest earlier erg
                // that has a target mapping is added once. The search starts two back because
                // ergIdIndex has already been advanced past the current erg.
                if (myResource != pendingResource)
                {
                    firstErgIdsOfRTRegion.Add(ergWithStateId);

                    if (view.ShowAllRTs)
                    {
                        ID lastId = 0;
                        for (int i = ergIdIndex - 2; i >= 0; --i )
                        {
                            ID tryId = m_sharedData.ergIds[i];
                            if (m_sharedData.ergIdToRenderTargetIndexes.ContainsKey(tryId))
                            {
                            lastId = tryId;
                            break;
                            }
                        }

                        // Zero means no earlier erg was found, as happens for the first region.
                        if (0 < lastId)
                        {
                            if (!ergsForAllRenderTargets.Contains(lastId))
                            {
                                ergsForAllRenderTargets.Add(lastId);
                            }
                        }
                    }
                }

                // Last stateful erg: in scrub mode, a pending selected erg from this last region
                // is added first unless it is this erg. This erg is then always added.
                if (m_sharedData.ergIdsWithState.Count - 1 == ergsWithStateIndex)
                {
                    if (view.ScrubMode && clearPending)
                    {
                        bool bFound = false;
                        if (currentErg < ergsToHighlight.Count &&
                            ergWithStateId == ergsToHighlight[currentErg])
                        {
                            bFound = true;
                        }
                        if (!bFound)
                        {
                            ergsForRenderTargets.Add(pendingClearErg);
                        }
                    }

                    ergsForRenderTargets.Add(ergWithStateId);
                }
                else
                {
                    // A selected erg opens or updates a pending region. When the next stateful erg
                    // uses a different first target, the region closes: scrub mode adds the latest
                    // selected erg, normal mode the current, region-ending erg. Example: A, B and
                    // C on one target, D on another and last, with A selected, gives [C, D]
                    // normally and [A, D] in scrub mode.
                    if (currentErg < ergsToHighlight.Count &&
                        ergWithStateId == ergsToHighlight[currentErg])
                    {
                        clearPending = true;
                        pendingClearErg = ergWithStateId;
                        ++currentErg;
                    }

                    if (clearPending)
                    {
                        ID nextErg = m_sharedData.ergIdsWithState[ergsWithStateIndex + 1];
                        List<int> nextIndicesList = m_sharedData.ergIdToRenderTargetIndexes[nextErg];

                        int nextIndex = nextIndicesList[0];

                        if (m_sharedData.renderTargetResources.Count <= nextIndex)
                        {
                            throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_CONSTRAINT, "Resource mapping index out of range.");
                        }
                        Resource nextResource = m_sharedData.renderTargetResources[nextIndex];
                        if (m_sharedData.renderTargetResources[myIndex] != nextResource)
                        {
                            if (view.ScrubMode)
                            {
                                ergsForRenderTargets.Add(pendingClearErg);
                            }
                            else
                            {
                                ergsForRenderTargets.Add(ergWithStateId);
                            }
                            clearPending = false;
                        }
                    }
                }

                // The stateful cursor advances only for ergs with state, which keeps it in step
                // with ergIdsWithState.
                pendingResource = myResource;
                ++ergsWithStateIndex;
            }
        }

        /// <summary>
        /// Returns the stateful ergs not in selected, in the dictionary's enumeration order.
        /// selected must not contain duplicates, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private List<ID> GetSelectionInverse(List<ID> selected)
        {
            List<ID> inverse = new List<ID>(m_sharedData.ergIds.Count - selected.Count);

            Dictionary<ID, int> lookup = new Dictionary<ID, int>(selected.Count);

            foreach (ID id in selected)
            {
                lookup.Add(id, 0);
            }

            foreach (ID id in m_sharedData.ergIdToState.Keys)
            {
                if (!lookup.ContainsKey(id))
                {
                    inverse.Add(id);
                }
            }

            return inverse;
        }
        #endregion

        #region Designer
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The context menu strip created in InitializeControls is not part of components, so
            // it is detached from the list and disposed here.
            if (disposing && (components != null))
            {
                components.Dispose();

                if (m_listViewRTThumbnails != null &&
                    m_listViewRTThumbnails.ContextMenuStrip != null)
                {
                    var c = m_listViewRTThumbnails.ContextMenuStrip;
                    m_listViewRTThumbnails.ContextMenuStrip = null;
                    c.Dispose();
                }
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
            this.components = new System.ComponentModel.Container();
            this.m_listViewRTThumbnails = new WorkingView.SquareSelectionListView();
            this.WorkingViewToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.comboBoxSelected = new System.Windows.Forms.ComboBox();
            this.comboBoxUnselected = new System.Windows.Forms.ComboBox();
            this.buttonSelectedColor = new System.Windows.Forms.Button();
            this.checkBoxPixelHistory = new System.Windows.Forms.CheckBox();
            this.checkBoxScrubMode = new System.Windows.Forms.CheckBox();
            this.checkBoxShowAllRTs = new System.Windows.Forms.CheckBox();
            this.colorDialog = new System.Windows.Forms.ColorDialog();
            this.imageListRTThumbnails = new System.Windows.Forms.ImageList(this.components);
            this.gbGeneral = new System.Windows.Forms.GroupBox();
            this.comboBoxRenderTargetType = new System.Windows.Forms.ComboBox();
            this.gbSelectedDrawCalls = new System.Windows.Forms.GroupBox();
            this.gbNonSelectedDrawCalls = new System.Windows.Forms.GroupBox();
            this.scThumbs_SelectedRTImage = new System.Windows.Forms.SplitContainer();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.gbGeneral.SuspendLayout();
            this.gbSelectedDrawCalls.SuspendLayout();
            this.gbNonSelectedDrawCalls.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scThumbs_SelectedRTImage)).BeginInit();
            this.scThumbs_SelectedRTImage.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_listViewRTThumbnails
            // 
            this.m_listViewRTThumbnails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_listViewRTThumbnails.FullRowSelect = true;
            this.m_listViewRTThumbnails.HideSelection = false;
            this.m_listViewRTThumbnails.LabelWrap = false;
            this.m_listViewRTThumbnails.Location = new System.Drawing.Point(0, 0);
            this.m_listViewRTThumbnails.MultiSelect = false;
            this.m_listViewRTThumbnails.Name = "m_listViewRTThumbnails";
            this.m_listViewRTThumbnails.Size = new System.Drawing.Size(174, 484);
            this.m_listViewRTThumbnails.TabIndex = 1;
            this.m_listViewRTThumbnails.TileSize = new System.Drawing.Size(200, 52);
            this.WorkingViewToolTip.SetToolTip(this.m_listViewRTThumbnails, "Unique render targets (RT) within current selection set");
            this.m_listViewRTThumbnails.UseCompatibleStateImageBehavior = false;
            this.m_listViewRTThumbnails.View = System.Windows.Forms.View.Tile;
            this.WorkingViewToolTip.ToolTipTitle = "Render Target Viewer";
            // 
            // comboBoxSelected
            // 
            this.comboBoxSelected.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSelected.FormattingEnabled = true;
            this.comboBoxSelected.Location = new System.Drawing.Point(6, 19);
            this.comboBoxSelected.Name = "comboBoxSelected";
            this.comboBoxSelected.Size = new System.Drawing.Size(100, 21);
            this.comboBoxSelected.TabIndex = 5;
            this.WorkingViewToolTip.SetToolTip(this.comboBoxSelected, "Display mode of Selected Ergs");
            // 
            // comboBoxUnselected
            // 
            this.comboBoxUnselected.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxUnselected.FormattingEnabled = true;
            this.comboBoxUnselected.Location = new System.Drawing.Point(6, 19);
            this.comboBoxUnselected.Name = "comboBoxUnselected";
            this.comboBoxUnselected.Size = new System.Drawing.Size(93, 21);
            this.comboBoxUnselected.TabIndex = 6;
            this.WorkingViewToolTip.SetToolTip(this.comboBoxUnselected, "Display mode of Unselected Ergs");
            // 
            // buttonSelectedColor
            // 
            this.buttonSelectedColor.BackColor = System.Drawing.Color.Magenta;
            this.buttonSelectedColor.Location = new System.Drawing.Point(112, 17);
            this.buttonSelectedColor.Name = "buttonSelectedColor";
            this.buttonSelectedColor.Size = new System.Drawing.Size(62, 23);
            this.buttonSelectedColor.TabIndex = 8;
            this.buttonSelectedColor.Text = "selection";
            this.WorkingViewToolTip.SetToolTip(this.buttonSelectedColor, "Highlighting color of selected Ergs");
            this.buttonSelectedColor.UseVisualStyleBackColor = false;
            // 
            // checkBoxPixelHistory
            // 
            this.checkBoxPixelHistory.AutoSize = true;
            this.checkBoxPixelHistory.Location = new System.Drawing.Point(85, 19);
            this.checkBoxPixelHistory.Name = "checkBoxPixelHistory";
            this.checkBoxPixelHistory.Size = new System.Drawing.Size(83, 17);
            this.checkBoxPixelHistory.TabIndex = 10;
            this.checkBoxPixelHistory.Text = "Pixel History";
            this.WorkingViewToolTip.SetToolTip(this.checkBoxPixelHistory, "Select a pixel and then activate Pixel History tab");
            this.checkBoxPixelHistory.UseVisualStyleBackColor = true;
            // 
            // checkBoxScrubMode
            // 
            this.checkBoxScrubMode.AutoSize = true;
            this.checkBoxScrubMode.Location = new System.Drawing.Point(105, 13);
            this.checkBoxScrubMode.Name = "checkBoxScrubMode";
            this.checkBoxScrubMode.Size = new System.Drawing.Size(84, 17);
            this.checkBoxScrubMode.TabIndex = 7;
            this.checkBoxScrubMode.Text = "Scrub Mode";
            this.WorkingViewToolTip.SetToolTip(this.checkBoxScrubMode, "Click on the bar chart to step through each erg with the arrow keys");
            this.checkBoxScrubMode.UseVisualStyleBackColor = true;
            // 
            // checkBoxShowAllRTs
            // 
            this.checkBoxShowAllRTs.AutoSize = true;
            this.checkBoxShowAllRTs.Location = new System.Drawing.Point(105, 28);
            this.checkBoxShowAllRTs.Name = "checkBoxShowAllRTs";
            this.checkBoxShowAllRTs.Size = new System.Drawing.Size(144, 17);
            this.checkBoxShowAllRTs.TabIndex = 8;
            this.checkBoxShowAllRTs.Text = "Show All Render Targets";
            this.WorkingViewToolTip.SetToolTip(this.checkBoxShowAllRTs, "Show all render targets, regardless of the erg selection");
            this.checkBoxShowAllRTs.UseVisualStyleBackColor = true;
            // 
            // imageListRTThumbnails
            // 
            this.imageListRTThumbnails.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.imageListRTThumbnails.ImageSize = new System.Drawing.Size(48, 48);
            this.imageListRTThumbnails.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // gbGeneral
            // 
            this.gbGeneral.Controls.Add(this.comboBoxRenderTargetType);
            this.gbGeneral.Controls.Add(this.checkBoxPixelHistory);
            this.gbGeneral.Location = new System.Drawing.Point(3, 3);
            this.gbGeneral.Name = "gbGeneral";
            this.gbGeneral.Size = new System.Drawing.Size(174, 48);
            this.gbGeneral.TabIndex = 11;
            this.gbGeneral.TabStop = false;
            this.gbGeneral.Text = "View";
            // 
            // comboBoxRenderTargetType
            // 
            this.comboBoxRenderTargetType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRenderTargetType.FormattingEnabled = true;
            this.comboBoxRenderTargetType.Location = new System.Drawing.Point(6, 17);
            this.comboBoxRenderTargetType.Name = "comboBoxRenderTargetType";
            this.comboBoxRenderTargetType.Size = new System.Drawing.Size(73, 21);
            this.comboBoxRenderTargetType.TabIndex = 12;
            // 
            // gbSelectedDrawCalls
            // 
            this.gbSelectedDrawCalls.Controls.Add(this.comboBoxSelected);
            this.gbSelectedDrawCalls.Controls.Add(this.buttonSelectedColor);
            this.gbSelectedDrawCalls.Location = new System.Drawing.Point(183, 3);
            this.gbSelectedDrawCalls.Name = "gbSelectedDrawCalls";
            this.gbSelectedDrawCalls.Size = new System.Drawing.Size(180, 48);
            this.gbSelectedDrawCalls.TabIndex = 12;
            this.gbSelectedDrawCalls.TabStop = false;
            this.gbSelectedDrawCalls.Text = "Selected Ergs";
            // 
            // gbNonSelectedDrawCalls
            // 
            this.gbNonSelectedDrawCalls.Controls.Add(this.checkBoxShowAllRTs);
            this.gbNonSelectedDrawCalls.Controls.Add(this.checkBoxScrubMode);
            this.gbNonSelectedDrawCalls.Controls.Add(this.comboBoxUnselected);
            this.gbNonSelectedDrawCalls.Location = new System.Drawing.Point(369, 3);
            this.gbNonSelectedDrawCalls.Name = "gbNonSelectedDrawCalls";
            this.gbNonSelectedDrawCalls.Size = new System.Drawing.Size(250, 48);
            this.gbNonSelectedDrawCalls.TabIndex = 13;
            this.gbNonSelectedDrawCalls.TabStop = false;
            this.gbNonSelectedDrawCalls.Text = "Non-Selected Ergs";
            // 
            // scThumbs_SelectedRTImage
            // 
            this.scThumbs_SelectedRTImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.scThumbs_SelectedRTImage.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.scThumbs_SelectedRTImage.Location = new System.Drawing.Point(4, 60);
            this.scThumbs_SelectedRTImage.Name = "scThumbs_SelectedRTImage";
            this.scThumbs_SelectedRTImage.Panel1MinSize = 80;
            this.scThumbs_SelectedRTImage.Panel2MinSize = 80;
            this.scThumbs_SelectedRTImage.Size = new System.Drawing.Size(677, 484);
            this.scThumbs_SelectedRTImage.SplitterDistance = 174;
            this.scThumbs_SelectedRTImage.TabIndex = 2;
            // 
            // WorkingView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.gbNonSelectedDrawCalls);
            this.Controls.Add(this.gbSelectedDrawCalls);
            this.Controls.Add(this.gbGeneral);
            this.Controls.Add(this.scThumbs_SelectedRTImage);
            this.Name = "WorkingView";
            this.helpProvider1.SetShowHelp(this, true);
            this.Size = new System.Drawing.Size(684, 545);
            this.gbGeneral.ResumeLayout(false);
            this.gbGeneral.PerformLayout();
            this.gbSelectedDrawCalls.ResumeLayout(false);
            this.gbNonSelectedDrawCalls.ResumeLayout(false);
            this.gbNonSelectedDrawCalls.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.scThumbs_SelectedRTImage)).EndInit();
            this.scThumbs_SelectedRTImage.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
        #endregion

        /// <summary>
        /// Automation entry point that picks the first item of the Selected or Unselected combo
        /// whose text starts with viewMode. The items are localized strings, so the prefix must
        /// match the displayed text. Setting SelectedIndex raises the same handler as a user
        /// choice. Any other ergType, or a viewMode that matches nothing, throws.
        /// </summary>
        public void SetViewMode(string ergType, string viewMode)
        {
            ComboBox comboBox = null;
            if ("Selected" == ergType)
            {
                comboBox = comboBoxSelected;
            }
            else if ("Unselected" == ergType)
            {
                comboBox = comboBoxUnselected;
            }
            else
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_AUTOMATION, MANAGED_RETURN.INVALID_PARAMETER, "Incorrect ergType name in SetViewMode(...)");
            }

            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (comboBox.Items[i].ToString().StartsWith(viewMode))
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }

            throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_AUTOMATION, MANAGED_RETURN.INVALID_PARAMETER, "Incorrect viewMode name in SetViewMode(...)");
        }

        /// <summary>
        /// Selecting a tile other than the current one raises the list's SelectedIndexChanged,
        /// which loads the viewer just as a click would.
        /// </summary>
        public void SelectRenderTarget(int indexInList)
        {
            int lastIndex = m_listViewRTThumbnails.Items.Count - 1;
            if (indexInList > lastIndex || indexInList < 0)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_AUTOMATION, MANAGED_RETURN.INVALID_PARAMETER, "Incorrect indexInList name in SelectRenderTarget(...)");
            }
            m_listViewRTThumbnails.Items[indexInList].Selected = true;
        }

        /// <summary>
        /// Changing CheckState raises CheckedChanged when the checked value changes; that event
        /// ends in workingViewEventHandler, as do the two setters below.
        /// </summary>
        public void SetScrubModeState(CheckState state)
        {
            if (checkBoxScrubMode.CheckState != state)
            {
                checkBoxScrubMode.CheckState = state;
            }
        }

        public void SetShowAllRTState(CheckState state)
        {
            if (checkBoxShowAllRTs.CheckState != state)
            {
                checkBoxShowAllRTs.CheckState = state;
            }
        }

        public void SetPixelHistoryCheckBoxState(CheckState state)
        {
            if (checkBoxPixelHistory.CheckState != state)
            {
                checkBoxPixelHistory.CheckState = state;
            }
        }

        /// <summary>
        /// Chooses the render-target type by the first combo item whose text starts with view_mode.
        /// The handler maps the resulting position 0 to 3 onto colour, overdraw, depth and stencil.
        /// </summary>
        public void SelectRTType(string view_mode)
        {
            for (int i = 0; i < comboBoxRenderTargetType.Items.Count; i++)
            {
                if (comboBoxRenderTargetType.Items[i].ToString().StartsWith(view_mode))
                {
                    comboBoxRenderTargetType.SelectedIndex = i;
                    return;
                }
            }

            throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_AUTOMATION, MANAGED_RETURN.INVALID_PARAMETER, "Incorrect RT type in(...)");
        }

        /// <summary>
        /// Takes the same path as the large-view menu item: it brings an open external view forward
        /// or creates one.
        /// </summary>
        public void ClickLargeViewButton()
        {
            buttonFullSize_Click(null, null);
        }

        /// <summary>
        /// Automation counterpart of the colour button: stores the colour in the options, shows it
        /// on the button and queues a refresh.
        /// </summary>
        public void SetColor(int A, int R, int G, int B)
        {
            m_optionsCurrent.color = Color.FromArgb(A, R, G, B);
            buttonSelectedColor.BackColor = m_optionsCurrent.color;
            GenerateFrameRequests();
        }

        public void ZoomInClick()
        {
            m_selectedRTViewer.PressZoomInButton();
        }

        public void ZoomOutClick()
        {
            m_selectedRTViewer.PressZoomOutButton();
        }

        private IContainer components;
        private ToolTip WorkingViewToolTip;

        private ComboBox comboBoxSelected;
        private ComboBox comboBoxUnselected;
        private Button buttonSelectedColor;
        private ColorDialog colorDialog;
        private CheckBox checkBoxPixelHistory;
        private SquareSelectionListView m_listViewRTThumbnails;
        private ImageList imageListRTThumbnails;
        private GroupBox gbGeneral;
        private GroupBox gbSelectedDrawCalls;
        private GroupBox gbNonSelectedDrawCalls;
        private CheckBox checkBoxScrubMode;
        private SplitContainer scThumbs_SelectedRTImage;
        private CheckBox checkBoxShowAllRTs;
        private ComboBox comboBoxRenderTargetType;

        /// <summary>
        /// Timestamps and memory readings passed through the Program.mem_perf snapshots during
        /// loading.
        /// </summary>
        private long t0;
        private long m0;
        /// <summary>
        /// Map from render-target resource ID to the texture sharing its dependency. It is built
        /// lazily on the first use of the texture context-menu item and kept afterwards.
        /// </summary>
        private Dictionary<ID, ID> m_rtIDtoTexID;

        private HelpProvider helpProvider1;

        /// <summary>
        /// Set by ReceiveRenderTargetLoader; RequestRenderTargetBuffers waits for it.
        /// </summary>
        private bool m_ready;

        private ImageViewer m_selectedRTViewer;

        /// <summary>
        /// The options object held in Settings (embedded or external variant), so changes made here
        /// are persisted when DeleteContents saves the settings.
        /// </summary>
        private WorkingViewOptionsSet m_optionsCurrent;

        /// <summary>
        /// Full-size image per thumbnail slot: null when not yet requested, loadingBmp while a
        /// full-size image is expected, and otherwise a bitmap this view disposes on the next
        /// rebuild.
        /// </summary>
        private List<Bitmap> m_RTFullsizeImageList;

        /// <summary>
        /// Active ergs as last reported to ErgSelectionChanged. It is null until the first report,
        /// which RequestRenderTargetBuffers treats as no selection.
        /// </summary>
        private List<ID> m_selectedErgs = null;

        /// <summary>
        /// Set by Closing; it stops new requests and drops images as they arrive.
        /// </summary>
        private bool m_closing = false;

        private ExternalWorkingView m_externalView;

        private FormWindowState m_externalviewRestoreState = FormWindowState.Normal;

        /// <summary>
        /// VERSION_2 loader used for rendering; its arrival queues the first request.
        /// </summary>
        private IntermediateRenderTargetLoader m_IRTLoader;

        /// <summary>
        /// VERSION_1 loader passed to the pixel-history query.
        /// </summary>
        private IntermediateRenderTargetLoader m_PixelHistoryRTLoader;

        /// <summary>
        /// Set by DeleteContents; it ends the render thread and makes late loading callbacks return
        /// early.
        /// </summary>
        public bool m_dying = false;

        /// <summary>
        /// Raised by GenerateFrameRequests and copied into each request.
        /// </summary>
        private long m_requestID = 0;
        private long m_requestSubID = 0;

        private SharedData m_sharedData;

        /// <summary>
        /// One progress client shared by all external views; each embedded view creates its own.
        /// </summary>
        private static ComponentProgressTracker s_trackerExternalView;
        private ComponentProgressTracker m_tracker;

        /// <summary>
        /// Filled by the support-check thread; unsupported types are removed from the render-target
        /// type combo.
        /// </summary>
        private bool m_bDepthBuffersSupported = false;
        private bool m_bStencilBuffersSupported = false;

        /// <summary>
        /// Set when a selected tile has no colour target in a colour or overdraw view. After that,
        /// InitializeThumbnails shows the no-resource image in the viewer.
        /// </summary>
        private bool noColorBuffer;

        /// <summary>
        /// Builds the designer layout and then the runtime set-up. Passing null for sharedData
        /// gives this view fresh tables; an external view passes the embedded view's instance so
        /// both read the same data. The view then registers itself with ErgManager.
        /// </summary>
        public WorkingView(bool embedded, MenuBar menuBar, SharedData sharedData)
        {
            Program.mem_perf.Start(out t0, out m0);

            if (sharedData != null)
            {
                m_sharedData = sharedData;
            }
            else
            {
                m_sharedData = new SharedData();
            }

            InitializeComponent();

            InitializeControls(embedded, menuBar);

            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);

            helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot()+"Pane_Render_Target_Viewer.htm";
        }

        private void InitializeControls(bool embedded, MenuBar menuBar)
        {
            this.Dock = DockStyle.Fill;

            // Raised for the whole set-up so the combo and check-box values set here queue no
            // render requests; it is lowered again after the pixel-history box is set.
            s_IgnoredRequestsNesting++;
            m_selectedRTViewer = new ImageViewer("workingView");
            m_selectedRTViewer.UsePixelHistory(true);
            m_selectedRTViewer.Dock = DockStyle.Fill;
            m_listViewRTThumbnails.Parent = scThumbs_SelectedRTImage.Panel1;
            m_selectedRTViewer.Parent = scThumbs_SelectedRTImage.Panel2;

            // Three columns match the three sub-items each tile carries: title, status and format.
            string temp = "";
            m_listViewRTThumbnails.Columns.Add(temp);
            m_listViewRTThumbnails.Columns.Add(temp);
            m_listViewRTThumbnails.Columns.Add(temp);
            m_listViewRTThumbnails.TileSize = new Size(225, m_listViewRTThumbnails.TileSize.Height);

            m_RTFullsizeImageList = new List<Bitmap>();

            m_listViewRTThumbnails.LargeImageList = imageListRTThumbnails;
            m_listViewRTThumbnails.PreviewKeyDown += new PreviewKeyDownEventHandler(workingViewPreviewKeyDownHandler);

            // Only the embedded view creates the shared placeholder bitmaps; external views find
            // them in the SharedData they were given.
            if (embedded)
            {
                m_sharedData.loadingBmp = new Bitmap(Resources.LoadingThumbnail, imageListRTThumbnails.ImageSize);
                m_sharedData.noDepthStencilBmp = new Bitmap(Resources.NoResource48x48, imageListRTThumbnails.ImageSize);
                m_sharedData.noDepthStencilBmpLarge = new Bitmap(Resources.NoResourceLarge, 512, 512);
            }

            m_listViewRTThumbnails.SelectedIndexChanged += new EventHandler(workingViewEventHandler);
            comboBoxSelected.SelectedIndexChanged += new EventHandler(workingViewEventHandler);
            comboBoxUnselected.SelectedIndexChanged += new EventHandler(workingViewEventHandler);
            buttonSelectedColor.Click += new EventHandler(workingViewEventHandler);
            checkBoxScrubMode.CheckedChanged += new EventHandler(workingViewEventHandler);
            checkBoxShowAllRTs.CheckedChanged += new EventHandler(workingViewEventHandler);
            checkBoxPixelHistory.CheckedChanged += new EventHandler(workingViewEventHandler);
            comboBoxRenderTargetType.SelectedIndexChanged += new EventHandler(workingViewEventHandler);

            if (embedded)
            {
                m_tracker = Main.MasterProgress.CreateClient();
            }
            else
            {
                if (s_trackerExternalView == null)
                {
                    s_trackerExternalView = Main.MasterProgress.CreateClient();
                }

                m_tracker = s_trackerExternalView;
            }

            // Item order must match the DisplayForeground and DisplayBackground values, because
            // the handler casts SelectedIndex to those enums.
            comboBoxSelected.Items.Add(Program.ResourceManager.GetString("Visualization_Normal", Program.CultureInfo));
            comboBoxSelected.Items.Add(Program.ResourceManager.GetString("Visualization_Highlighted", Program.CultureInfo));
            comboBoxSelected.Items.Add(Program.ResourceManager.GetString("Visualization_Wireframe", Program.CultureInfo));
            comboBoxSelected.Items.Add(Program.ResourceManager.GetString("Visualization_HighlightedWireframe", Program.CultureInfo));

            comboBoxUnselected.Items.Add(Program.ResourceManager.GetString("Visualization_Normal", Program.CultureInfo));
            comboBoxUnselected.Items.Add(Program.ResourceManager.GetString("Visualization_Wireframe", Program.CultureInfo));
            comboBoxUnselected.Items.Add(Program.ResourceManager.GetString("Visualization_Hidden", Program.CultureInfo));

            // Order matches the indexes HandleRenderTargetType maps: colour 0, overdraw 1, depth
            // 2, stencil 3.
            comboBoxRenderTargetType.Items.Add(Program.ResourceManager.GetString("RenderTargetType_Color", Program.CultureInfo));
            comboBoxRenderTargetType.Items.Add(Program.ResourceManager.GetString("RenderTargetType_Overdraw", Program.CultureInfo));
            comboBoxRenderTargetType.Items.Add(Program.ResourceManager.GetString("RenderTargetType_Depth", Program.CultureInfo));
            comboBoxRenderTargetType.Items.Add(Program.ResourceManager.GetString("RenderTargetType_Stencil", Program.CultureInfo));

            if (embedded)
            {
                // The ?? creates and stores an options object on first run, so m_optionsCurrent
                // and the setting refer to the same object.
                Settings.Default.WorkingViewOptions = Settings.Default.WorkingViewOptions ?? new WorkingViewOptionsSet();
                m_optionsCurrent = Settings.Default.WorkingViewOptions;

                // Reset settings not saved from closing
                m_optionsCurrent.pixelHistory = false;
                m_optionsCurrent.lastSelectedRT = 0;
                m_optionsCurrent.lastSelectedErg = 0;
            }
            else
            {
                Settings.Default.WorkingViewOptionsExternal = Settings.Default.WorkingViewOptionsExternal ?? new WorkingViewOptionsSet();
                m_optionsCurrent = Settings.Default.WorkingViewOptionsExternal;

                // Try to load support information for depth and stencil buffers at this point
                // so the information will be available when the user needs it.
                CreateDepthStencilSupportThread();
            }

            checkBoxScrubMode.Checked = m_optionsCurrent.scrubMode;
            checkBoxShowAllRTs.Checked = m_optionsCurrent.showAllRTs;

            colorDialog.Color = m_optionsCurrent.color;
            buttonSelectedColor.BackColor = m_optionsCurrent.color;

            // Applies the saved grayscale state to the mode combos before the type combo is set
            // below.
            configureComboBoxes(m_optionsCurrent.overdrawMode);

            // Maps the saved type to its combo position; setting SelectedIndex raises the type
            // handler.
            int RenderTargetComboBoxIndex = 0;
            switch (m_optionsCurrent.renderTargetType)
            {
                case RENDER_TARGET_TYPE.COLOR: RenderTargetComboBoxIndex = 0; break;
                case RENDER_TARGET_TYPE.OVERDRAW: RenderTargetComboBoxIndex = 1; break;
                case RENDER_TARGET_TYPE.DEPTH: RenderTargetComboBoxIndex = 2; break;
                case RENDER_TARGET_TYPE.STENCIL: RenderTargetComboBoxIndex = 3; break;
            }
            comboBoxRenderTargetType.SelectedIndex = RenderTargetComboBoxIndex;

            checkBoxPixelHistory.Checked = m_optionsCurrent.pixelHistory;

            s_IgnoredRequestsNesting--;

            // Only the embedded view takes the large-view menu and listens for its first image, so
            // it can reopen the large view remembered from the last session.
            if (embedded)
            {
                menuBar.RegisterLargeViewMenuHandler(buttonFullSize_Click);
                m_selectedRTViewer.ImageSet += MSelectedRtViewerOnImageSet;
            }

            this.PreviewKeyDown += new PreviewKeyDownEventHandler(workingViewPreviewKeyDownHandler);
            m_selectedRTViewer.SetPreviewKeyDownEventHandler(new PreviewKeyDownEventHandler(workingViewPreviewKeyDownHandler));

            m_listViewRTThumbnails.OwnerDraw = true;

            // Context menu items: select every erg that renders to the tile's target, or every erg
            // that samples the matching texture.
            if (embedded)
            {
                m_listViewRTThumbnails.ContextMenuStrip = new ContextMenuStrip();
                m_listViewRTThumbnails.ContextMenuStrip.Opening += RTThumbnailsContextMenu_Opening;
                m_listViewRTThumbnails.ContextMenuStrip.Items.Add(LocalizationStrings.WorkingView_RT_SelectAllErgRT, null, RTThumbnailsContextMenuErgSelRT);
                m_listViewRTThumbnails.ContextMenuStrip.Items.Add(LocalizationStrings.WorkingView_RT_SelectAllErgAsTexture, null, RTThumbnailsContextMenuErgSelTexture);
            }
        }

        /// <summary>
        /// Opens the large view once, after the first image appears, when the settings record it as
        /// open at the last shutdown and none exists yet; it then unsubscribes.
        /// </summary>
        private void MSelectedRtViewerOnImageSet(object sender, EventArgs eventArgs)
        {
            if (Settings.Default.LargeOpen &&
                null == m_externalView)
            {
                ShowExternalViewWhenYouCan();
                m_selectedRTViewer.ImageSet -= MSelectedRtViewerOnImageSet;
            }
        }

        /// <summary>
        /// Starts the loading chain, the render thread and the depth-stencil check, and subscribes
        /// to dirty notifications, each of which queues a refresh. The direct call queues one right
        /// away.
        /// </summary>
        void IControl.InitializeContents()
        {
            GetLogEntryIds();
            WorkingViewPlaybackIsReady();

            Main.Cutie.DirtyLiaisonsNotifications += new Database.VoidCallback(
                this.DirtyNotification);
            this.DirtyNotification();

            CreateDepthStencilSupportThread();
        }

        /// <summary>
        /// External views reuse the shared tables and only request their own two loaders; the
        /// render-target loader's arrival queues their first request.
        /// </summary>
        public void InitializeContentsForExternalView()
        {
            this.IAmLargeView = true;

            Database.Liaisons.LiaisonsBase.MisterOfficer.SudoLoadMeIntermediateRenderTargets(
                m_sharedData.RTDataIds,
                m_sharedData.renderTargetResources,
                VERSION.VERSION_1,
                ReceivePixelHistoryLoader);

            Database.Liaisons.LiaisonsBase.MisterOfficer.SudoLoadMeIntermediateRenderTargets(
                m_sharedData.RTDataIds,
                m_sharedData.renderTargetResources,
                VERSION.VERSION_2,
                ReceiveRenderTargetLoader);

            Main.Cutie.DirtyLiaisonsNotifications += new Database.VoidCallback(
                this.DirtyNotification);
        }

        public bool IAmLargeView { get; set; }

        private void CreateDepthStencilSupportThread()
        {
            Thread depthStencilInformationThread = new Thread(CheckDepthStencilSupport);
            depthStencilInformationThread.Name = "DepthStencilSupportThread";
            depthStencilInformationThread.IsBackground = true;
            depthStencilInformationThread.Start();
        }

        /// <summary>
        /// D3D9 without a DX version polls every 100 ms for device information and then takes
        /// Main.DepthStencilSupported; D3D9 with a version supports both buffers; other APIs
        /// support neither. The result is then applied to the type combo.
        /// </summary>
        private void CheckDepthStencilSupport()
        {
            if (FrameDB.MrsCutie.GraphicsApi == GRAPHICS_API.D3D9)
            {
                if (FrameDB.MrsCutie.GraphicsDXVersion == GRAPHICS_DX_VERSION.NONE)
                {
                    while (false == Main.DeviceSpecificInfoAvailable)
                    {
                        Thread.Sleep(100);
                    }

                    if (Main.DepthStencilSupported)
                    {
                        m_bDepthBuffersSupported = true;
                        m_bStencilBuffersSupported = true;
                    }
                }
                else
                {
                    // Always support dx9.0 if we don't have device-level queries for a given environment
                    m_bDepthBuffersSupported = true;
                    m_bStencilBuffersSupported = true;
                }
            }
            else
            {
                m_bDepthBuffersSupported = false;
                m_bStencilBuffersSupported = false;
            }

            HideDepthStencilMenuItemsAsAppropriate();
        }

        /// <summary>
        /// Runs on the UI thread through a blocking Invoke. Stencil at index 3 is removed before
        /// depth at index 2, so removing one doesn't shift the index of the other.
        /// </summary>
        private void HideDepthStencilMenuItemsAsAppropriate()
        {
            if (InvokeRequired) // If call didn't come from Main thread
            {
                Invoke(new GT.VoidCallback(HideDepthStencilMenuItemsAsAppropriate));
                return;
            }

            if (!m_bStencilBuffersSupported)
            {
                comboBoxRenderTargetType.Items.RemoveAt(3);
            }

            if (!m_bDepthBuffersSupported)
            {
                comboBoxRenderTargetType.Items.RemoveAt(2);
            }
        }

        /// <summary>
        /// Records in settings whether the large view was open so the next session can reopen it,
        /// and saves the settings. It then marks the view dying and wakes the render thread so it
        /// sees the flag.
        /// </summary>
        void IControl.DeleteContents()
        {
            if (null != m_externalView)
            {
                m_externalView.Close();
                m_externalView = null;
                Settings.Default.LargeOpen = true;
            }
            else
            {
                Settings.Default.LargeOpen = false;
            }
            Settings.Default.WorkingViewOptions = Settings.Default.WorkingViewOptions;
            Settings.Default.WorkingViewOptionsExternal = Settings.Default.WorkingViewOptionsExternal;
            Settings.Default.Save();

            m_dying = true;
            if (null != s_RenderThreadEvent)
            {
                s_RenderThreadEvent.Set();
            }
        }

        /// <summary>
        /// Marshals itself to the UI thread, then creates the shared event in the signalled state,
        /// starts the render thread as a background thread and queues the first request. Returns at
        /// once when the view is already dying.
        /// </summary>
        private void WorkingViewPlaybackIsReady()
        {
            if (m_dying)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new GT.VoidCallback(this.WorkingViewPlaybackIsReady));
                return;
            }
            s_RenderThreadEvent = new AutoResetEvent(true);
            Thread renderThread = new Thread(RenderingThread);
            renderThread.Name = "Working View Render Requests";
            renderThread.IsBackground = true;
            renderThread.Start();

            GenerateFrameRequests();
        }

        private void DirtyNotification()
        {
            GenerateFrameRequests();
        }

        /// <summary>
        /// Resetting to 0 lets LogEntriesCallback search for the final frame buffer again.
        /// </summary>
        private void GetLogEntryIds()
        {
            m_sharedData.finalFrameBufferResourceId = 0;

            // Get information from the entire log entry set to get the last frame buffer resource id.
            Main.Cutie.GetLogEntriesIDList(IDsCallback);
        }

        /// <summary>
        /// Chunk loading waits on an event for each chunk, so it runs on a thread-pool thread
        /// rather than inside the callback.
        /// </summary>
        private void IDsCallback(List<ID> ids)
        {
            ThreadPool.QueueUserWorkItem((arg) =>
                                             {
                                                 this.DoChunkedLogLoading(ids);
                                             });
        }

        /// <summary>
        /// Loads the log entries from the end backwards: the partial last chunk first, then whole
        /// chunks in descending order. Example with 2500 IDs: 2048 to 2499, then 1024 to 2047, then
        /// 0 to 1023. LogEntriesCallback stops searching once it finds a frame buffer and scans
        /// each chunk from its end, so this order makes the first hit the latest one in the log.
        /// </summary>
        void DoChunkedLogLoading(List<ID> ids)
        {
            int chunkSize = 1024;
            int remainder = ids.Count % chunkSize;
            if (remainder != 0)
            {
                int startingPoint = (ids.Count / chunkSize) * chunkSize;

                // Load chunk#1, last but not full chunk
                GetLogEntries(ids.GetRange(startingPoint, remainder));
            }

            // Full chunks are loaded in reverse order, one at a time.
            chunkSize = 1024; // chunks of 1024 log entries
            int num_chunks = ids.Count / chunkSize;
            for (int currentChunk = num_chunks; currentChunk > 0; --currentChunk)
            {
                int startingPoint = (currentChunk - 1) * chunkSize;

                // Load chunk #[1,num_chunks the one before the last partial]
                GetLogEntries(ids.GetRange(startingPoint, chunkSize));
            }

            Program.mem_perf.SnapShot("Working View GetErgIDList", ref t0, ref m0);

            // The erg ID list is requested only after every chunk has been processed, so clearErgs
            // and the frame buffer are known by then.
            Main.Cutie.GetErgIDList(WorkingViewErgIdsCallback);
        }

        /// <summary>
        /// Blocks until LogEntriesCallback signals, so only one chunk is in flight at a time.
        /// </summary>
        private void GetLogEntries(List<ID> ids)
        {
            Main.Cutie.GetLogEntries(ids, LogEntriesCallback);

            //wait until this set of log entries has been processed
            m_loadingLogEntriesWaitEvent.WaitOne();
        }

        /// <summary>
        /// Searches the chunk from its end for the last OUTPUT_RENDER_TARGET entry whose resource
        /// exists; failing that, for a PRESENT entry whose ID is below the last erg's ID. It then
        /// records clear calls, releases the entries with AllDone and signals the loading thread,
        /// which otherwise stays blocked.
        /// </summary>
        private void LogEntriesCallback(List<LogEntry> logEntries)
        {
            if (0 == m_sharedData.finalFrameBufferResourceId)
            {
                for (int i = logEntries.Count - 1; i >= 0; i--)
                {
                    LogEntry logEntry = logEntries[i];
                    if (logEntry.MyLiaison.GetCallSubType() == CALL_SUB_TYPE.OUTPUT_RENDER_TARGET)
                    {
                        ID id = logEntry.MyLiaison.GetResourceReference(false);
                        if (0 != id && Main.Cutie.IsThisIdIsReallyInTheSystem(id))
                        {
                            m_sharedData.finalFrameBufferResourceId = id;
                            m_sharedData.finalFrameBufferErgId = logEntry.Id;
                            break;
                        }
                    }
                }
            }

            if (0 == m_sharedData.finalFrameBufferResourceId)
            {
                List<Erg> ergs = Main.Cutie.GetErgs();
                if (ergs != null)
                {
                    // The fallback checks only entries whose ID is below the last erg's ID.
                    ID firstMeshIdToCheck = ergs[ergs.Count - 1].Id;

                    for (int i = logEntries.Count - 1; i >= 0; i--)
                    {
                        LogEntry logEntry = logEntries[i];

                        if (firstMeshIdToCheck > logEntry.Id)
                        {
                            if (logEntry.MyLiaison.GetCallSubType() == CALL_SUB_TYPE.PRESENT)
                            {
                                ID id = logEntry.MyLiaison.GetResourceReference(false);
                                if (0 != id && Main.Cutie.IsThisIdIsReallyInTheSystem(id))
                                {
                                    m_sharedData.finalFrameBufferResourceId = id;
                                    m_sharedData.finalFrameBufferErgId = logEntry.Id;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            var erg_ids = new List<ID>(logEntries.Count);

            foreach (var logEntry in logEntries)
            {
                erg_ids.Add(logEntry.Id);
                if (CALL_SUB_TYPE.CLEAR == logEntry.MyLiaison.GetCallSubType())
                {
                    m_sharedData.clearErgs.Add(logEntry.Id);
                }
            }

            Main.Cutie.AllDone(erg_ids);
            m_loadingLogEntriesWaitEvent.Set();
        }

        /// <summary>
        /// Stores the erg IDs, builds the index lookup, takes the last erg as the provisional
        /// frame-buffer erg, collects the stateful erg IDs and moves on to the state blocks.
        /// Ignored once the view is dying.
        /// </summary>
        public void WorkingViewErgIdsCallback(List<ID> ids)
        {
            if (m_dying)
            {
                return;
            }
            m_sharedData.ergIds = ids;
            int index = 0;
            foreach (ID id in ids)
            {
                m_sharedData.ergIdToIndexLookup.Add(id, index++);
            }

            if (ids.Count > 0)
            {
                m_sharedData.finalFrameBufferErgId = m_sharedData.ergIds[m_sharedData.ergIds.Count - 1];
            }

            Main.Cutie.GetErgs();

            Program.mem_perf.SnapShot("Working View GetErgs", ref t0, ref m0);

            // ergIdsWithState is filled while holding the ergIds lock.
            lock (m_sharedData.ergIds)
            {
                List<Erg> ergsWithState = Main.Cutie.GetErgsWithState();
                foreach (Erg erg in ergsWithState)
                {
                    m_sharedData.ergIdsWithState.Add(erg.Id);
                }
            }

            List<StateBlock> stateBlocks = Main.Cutie.GetStateBlocks();

            Program.mem_perf.SnapShot("Working View GetStateBlocks", ref t0, ref m0);

            PreprocessStateBlocks(stateBlocks);
        }

        /// <summary>
        /// Requires one state block per stateful erg, in the same order. Collects the distinct
        /// render-target IDs and loads those resources, with processing continuing in
        /// GotTheResourcesForPreprocessing. When there are no render-target IDs, no load is made
        /// and loading goes no further, leaving finalFrameBuffer null.
        /// </summary>
        private void PreprocessStateBlocks(List<StateBlock> stateBlocks)
        {
            if (stateBlocks.Count != m_sharedData.ergIdsWithState.Count)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_NOEFFECT, "Stateblocks & ergIdsWithState lists mismatch");
            }

            HashSet<ID> loadMeRenderTargets = new HashSet<ID>();

            foreach (StateBlock stateBlock in stateBlocks)
            {
                List<ID> renderTargetIds = stateBlock.MyLiaison.GetRenderTargetIds();
                foreach (ID rtId in renderTargetIds)
                {
                    loadMeRenderTargets.Add(rtId);
                }
            }

            if (loadMeRenderTargets.Count > 0)
            {
                List<ID> loadMeRtList = loadMeRenderTargets.ToList();
                Main.Cutie.GetResources(loadMeRtList, GotTheResourcesForPreprocessing);
            }
        }

        /// <summary>
        /// The delivered list is not used; the state blocks are read again and processed once the
        /// load has completed.
        /// </summary>
        private void GotTheResourcesForPreprocessing(List<Resource> resources)
        {
            List<StateBlock> stateBlocks = Main.Cutie.GetStateBlocks();
            WorkingViewProcessStateBlocks(stateBlocks);
        }

        /// <summary>
        /// Pairs stateBlocks[stateBlockIndex] with ergIdsWithState[index]. Removing an erg leaves
        /// index unchanged because the next erg shifts into that position, while stateBlockIndex
        /// always advances. It drops targets that have no data and ergs left with neither a target
        /// nor a depth buffer. For the rest it records state and target IDs, and queues one
        /// resource per target with its erg in renderTargetErgs.
        /// </summary>
        private void WorkingViewProcessStateBlocks(List<StateBlock> stateBlocks)
        {
            List<ID> loadMeRenderTargets = new List<ID>(m_sharedData.ergIdsWithState.Count);
            List<ID> loadMeDepthStencils = new List<ID>(m_sharedData.ergIdsWithState.Count);

            int index = 0;
            int stateBlockIndex = 0;
            while (index < m_sharedData.ergIdsWithState.Count)
            {
                StateBlock stateBlock = stateBlocks[stateBlockIndex];
                ID ergId = m_sharedData.ergIdsWithState[index];
                // 0 means the state block has no depth-stencil buffer.
                ID depthStencilId = stateBlock.MyLiaison.GetDepthStencilBufferId();

                {
                    m_sharedData.ergIdToDepthStencilBufferId[ergId] = depthStencilId;

                    if (0 != depthStencilId)
                    {
                        loadMeDepthStencils.Add(depthStencilId);
                    }

                    List<ID> renderIds = stateBlock.MyLiaison.GetRenderTargetIds();
                    for (int i = 0; i < renderIds.Count; ++i)
                    {
                        var rtId = renderIds[i];
                        var resReference = Main.Cutie.GetResourceElementByIdButNotNecessarilyTheContents(rtId);

                        if (resReference == null)
                        {
                            throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_NOEFFECT, "GetResourceById returned null.");
                        }

                        List<ID> dataDependency = ((LiaisonsBase)resReference.MyLiaison).GetDataDependencies();

                        // The first data dependency identifies the target's contents. 0 marks a
                        // target with no data, which is removed here with i stepped back.
                        ID rtDataId = dataDependency[0];

                        // Try to optimize RT States by removing RT's are not begin used for display, only having depth buffers
                        // Mitigate -- Remove RT's that are not used for display
                        if (0 == rtDataId)
                        {
                            renderIds.RemoveAt(i);
                            i--;
                        }
                    }

                    if (0 == renderIds.Count && 0 == depthStencilId)
                    {
                        m_sharedData.ergIdsWithState.RemoveAt(index);
                    }
                    else
                    {
                        m_sharedData.ergIdToState[ergId] = stateBlock;

                        List<ID> resIDs = new List<ID>();
                        m_sharedData.ResIDofErg[ergId] = resIDs;

                        foreach (ID rtId in renderIds)
                        {
                            loadMeRenderTargets.Add(rtId);
                            m_sharedData.renderTargetErgs.Add(ergId);
                            m_sharedData.ergHasColorBuffer[ergId] = true;

                            resIDs.Add(rtId);
                        }

                        // A depth-only erg is paired with the final frame buffer resource, or,
                        // when that is unknown, with the last target queued so far. It is marked
                        // as having no colour buffer, gets 0 in ResIDofErg, and its depth ID is
                        // reset to 0. It throws when no earlier target exists.
                        if (0 == renderIds.Count)
                        {
                            ID res = m_sharedData.finalFrameBufferResourceId;
                            if (0 == res)
                            {
                                if (0 != loadMeRenderTargets.Count)
                                {
                                    res = loadMeRenderTargets[loadMeRenderTargets.Count - 1];
                                }
                                else
                                {
                                    throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_CONSTRAINT, "Unable to locate a render target prior to a depth-only reference.");
                                }
                            }

                            loadMeRenderTargets.Add(res);
                            m_sharedData.renderTargetErgs.Add(ergId);
                            m_sharedData.ergHasColorBuffer[ergId] = false;

                            resIDs.Add(0);

                            m_sharedData.ergIdToDepthStencilBufferId[ergId] = 0;
                        }

                        ++index;
                    }
                }
                ++stateBlockIndex;
            }

            // The final frame-buffer erg becomes the last stateful erg. When a frame-buffer
            // resource is known and differs from that erg's first target, both the last queued
            // resource and the erg's first ResIDofErg entry are replaced by it.
            if (m_sharedData.ergIdsWithState.Count > 0)
            {
                m_sharedData.finalFrameBufferErgId = m_sharedData.ergIdsWithState[m_sharedData.ergIdsWithState.Count - 1];

                if (0 != m_sharedData.finalFrameBufferResourceId)
                {
                    List<ID> referencedResIDs;
                    if (m_sharedData.ResIDofErg.TryGetValue(m_sharedData.finalFrameBufferErgId, out referencedResIDs))
                    {
                        ID lastResId = referencedResIDs[0];

                        if (lastResId != m_sharedData.finalFrameBufferResourceId)
                        {
                            loadMeRenderTargets[loadMeRenderTargets.Count - 1] = m_sharedData.finalFrameBufferResourceId;
                            referencedResIDs[0] = m_sharedData.finalFrameBufferResourceId;
                        }
                    }
                    else
                    {
                        throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.BAD_QUERY, "Frame Analyzer did not detect any draw calls to the standard render target.");
                    }
                }
            }

            if (loadMeRenderTargets.Count > 0)
            {
                Program.mem_perf.SnapShot("Working View GetResources", ref t0, ref m0);
                Main.Cutie.GetResources(loadMeRenderTargets, ResourcesCallback);
            }
        }

        /// <summary>
        /// Resource i is paired with renderTargetErgs[i], so the list is expected in request order.
        /// A resource whose first data dependency is positive has its index recorded for its erg
        /// and its IDs appended to the parallel lists. Otherwise its erg is dropped from the state
        /// tables and the resource and erg entries are removed, with i stepped back. The final
        /// frame buffer, both loaders and any deferred large-view open follow.
        /// </summary>
        private void ResourcesCallback(List<Resource> resources)
        {
            if (m_dying)
            {
                return;
            }
            m_sharedData.renderTargetResources = resources;

            m_sharedData.RTDataIds = new List<ID>(m_sharedData.renderTargetResources.Count);
            m_sharedData.RTViewIds = new List<ID>(m_sharedData.renderTargetResources.Count);
            m_sharedData.DepthStencilIds = new List<ID>(m_sharedData.renderTargetResources.Count);

            for (int i = 0; i < m_sharedData.renderTargetResources.Count; i++)
            {
                List<ID> associatedData = ((LiaisonsBase)m_sharedData.renderTargetResources[i].MyLiaison).GetDataDependencies();

                if (associatedData.Count > 0)
                {
                    ID ergId = m_sharedData.renderTargetErgs[i];
                    ID rtId = associatedData[0];
    
                    if (0 < rtId)
                    {
                        List<int> renderTargetIndexes;
                        if (!m_sharedData.ergIdToRenderTargetIndexes.TryGetValue(ergId, out renderTargetIndexes))
                        {
                            renderTargetIndexes = new List<int>();
                            m_sharedData.ergIdToRenderTargetIndexes.Add(ergId, renderTargetIndexes);
                        }

                        // Ordinal example: an erg with resources at indexes 3 and 4 gets the list
                        // [3, 4], and its two pairs map to 0 and 1.
                        ErgRTPair pair = new ErgRTPair((uint)ergId, (uint)rtId);
                        m_sharedData.renderTargetIdToResourceIndex[pair] = renderTargetIndexes.Count;
                        renderTargetIndexes.Add(i);

                        m_sharedData.RTDataIds.Add(rtId);
                        m_sharedData.RTViewIds.Add(m_sharedData.renderTargetResources[i].Id);
                        m_sharedData.DepthStencilIds.Add(m_sharedData.ergIdToDepthStencilBufferId[ergId]);
                    }
                    else
                    {
                        m_sharedData.ergIdToState.Remove(ergId);
                        m_sharedData.ergIdsWithState.Remove(ergId);
                        m_sharedData.ergIdToDepthStencilBufferId.Remove(ergId);
                        m_sharedData.renderTargetErgs.RemoveAt(i);
                        m_sharedData.renderTargetResources.RemoveAt(i);
                        --i;
                    }
                }
                else
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_NOEFFECT, "Resource with no render target.");
                }
            }

            // Resources may outnumber render-target ergs by at most one; any other difference
            // throws.
            if (m_sharedData.renderTargetResources.Count != m_sharedData.renderTargetErgs.Count &&
                m_sharedData.renderTargetResources.Count != m_sharedData.renderTargetErgs.Count + 1)
            {
                throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_NOEFFECT, "Mismatched Rendertarget resources & ErgIdsWithState Lists.");
            }

            m_sharedData.finalFrameBuffer = m_sharedData.renderTargetResources[m_sharedData.renderTargetResources.Count - 1];

            // VERSION_1 serves pixel history and VERSION_2 thumbnail rendering. The loaders arrive
            // through ReceivePixelHistoryLoader and ReceiveRenderTargetLoader.
            Database.Liaisons.LiaisonsBase.MisterOfficer.SudoLoadMeIntermediateRenderTargets(
                m_sharedData.RTDataIds,
                m_sharedData.renderTargetResources,
                VERSION.VERSION_1,
                ReceivePixelHistoryLoader);

            Database.Liaisons.LiaisonsBase.MisterOfficer.SudoLoadMeIntermediateRenderTargets(
                m_sharedData.RTDataIds,
                m_sharedData.renderTargetResources,
                VERSION.VERSION_2,
                ReceiveRenderTargetLoader);

            // Opens, on the UI thread, a large view that was requested before the data was ready.
            lock (m_sharedData.largeViewLock)
            {
                m_sharedData.largeViewIsSafeToOpen = true;
                if (m_sharedData.largeViewOpenRequested)
                {
                    BeginInvoke(new Database.VoidCallback(ShowExternalViewWhenYouCan));
                }
            }
        }

        private void ReceivePixelHistoryLoader(IntermediateRenderTargetLoader loaderObject)
        {
            m_PixelHistoryRTLoader = loaderObject;
        }

        /// <summary>
        /// Marks the view ready for RequestRenderTargetBuffers and queues the first request when
        /// there is anything to show.
        /// </summary>
        private void ReceiveRenderTargetLoader(IntermediateRenderTargetLoader loaderObject)
        {
            m_IRTLoader = loaderObject;
            m_ready = true;
            if (0 < m_sharedData.renderTargetResources.Count)
            {
                GenerateFrameRequests();
            }
        }

        public void SetBusyIndicator(bool busy)
        {
            m_selectedRTViewer.SetBusyIndicator(busy);
        }

        private delegate void BitmapVoidReturn(Bitmap bitmap, ID ErgId, ID RTId, ID RtViewId, string bmpFmt, string bmpDimensions, bool bIsScaled);

        /// <summary>
        /// Receives one image for a thumbnail slot, either from rendering or as a placeholder. It
        /// computes a 256-bin histogram on the caller's thread if the bitmap has none, switches to
        /// the UI thread, finds the slot by erg and target, and drops the image if no slot matches.
        /// It then rebuilds the tile item, draws a scaled thumbnail, keeps the bitmap as the slot's
        /// full-size image unless bIsScaled, and shows it when the slot is selected. Returns at
        /// once after Closing.
        /// </summary>
        public void LoadImageResult(Bitmap bmp, ID ErgId, ID RTId, ID RtViewId, string bmpFmt, string bmpDimensions, bool bIsScaled)
        {
            if (m_closing)
            {
                return;
            }
            lock (m_ergRts)
            {
                if (bmp.Tag == null)
                {
                    BitmapExtensions.Histogram.ComputeHistogram(bmp, 256);
                }

                if (InvokeRequired)
                {
                    BeginInvoke(new BitmapVoidReturn(LoadImageResult), bmp, ErgId, RTId, RtViewId, bmpFmt, bmpDimensions, bIsScaled);
                    return;
                }

                int index = -1;  // Index of the thread within the RT Thumbnails ListView
                for (int i = 0; i < m_ergRts.Count; i++)
                {
                    ID modifiedRTId;
                    // D3D9 with no DX version matches on RTId; every other case matches on the
                    // view ID, which is the ID m_ergRts holds.
                    if ((FrameDB.MrsCutie.GraphicsApi != GRAPHICS_API.D3D9 || FrameDB.MrsCutie.GraphicsDXVersion != GRAPHICS_DX_VERSION.NONE))
                    {
                        modifiedRTId = RtViewId;
                    }
                    else
                    {
                        modifiedRTId = RTId;
                    }

                    if ((ID)m_ergRts[i].erg == ErgId && (ID)m_ergRts[i].rt == modifiedRTId)
                    {
                        index = i;
                        break;
                    }
                }

                // If this requests isn't current with the RT Thumbnails icons, then don't do anything with it.
                if (-1 == index)
            {
                    return;
                }

                // If you change the render target type, then all current request will set the info to the same that is there.
                if (typeof(BitmapExtensions.HistogramData) == m_listViewRTThumbnails.Items[index].Tag.GetType())
            {
                    m_listViewRTThumbnails.Items[index].Tag = OverdrawMode;
                }

                // A bool tag is the slot's clamp flag. It is copied into the image's histogram
                // data, which is then assigned back to Tag so the change is stored. Without a bool
                // tag, the grayscale flag is used instead.
                bool autoClampheckState = false;
                if (typeof(bool) == m_listViewRTThumbnails.Items[index].Tag.GetType())
                {
                    autoClampheckState = (bool)m_listViewRTThumbnails.Items[index].Tag;

                    if ((null != bmp.Tag) && (bmp.Tag.GetType() == typeof(BitmapExtensions.HistogramData)))
                    {
                        BitmapExtensions.HistogramData histogramData = (BitmapExtensions.HistogramData)bmp.Tag;
                        histogramData.autoClamp = autoClampheckState;
                        bmp.Tag = histogramData;
                    }
                }
                else
                {
                    autoClampheckState = OverdrawMode;
                }

                // Frame-buffer tile: the data ID must equal the final frame buffer's ID, and the
                // erg must be its erg.
                bool isFramebuffer = RTId == m_sharedData.finalFrameBuffer.Id && ErgId == m_sharedData.finalFrameBufferErgId;

                string thumbnailTitle;
                if (isFramebuffer)
                {
                    thumbnailTitle = LocalizationStrings.WorkingView_Framebuffer_thumbnail;
                }
                else
                {
                    // The title shows the view ID and the erg's position in ergIds.
                    thumbnailTitle = String.Format(LocalizationStrings.WorkingView_RT_Erg_thumbnail_Format, RtViewId.value, m_sharedData.ergIdToIndexLookup[ErgId]);
                }

                // The image index equals the slot index, matching the image list entry replaced
                // below.
                ListViewItem lvi = new ListViewItem(new[] { thumbnailTitle, bmpDimensions, bmpFmt }, index);

                if (bmp.Tag == null)
                {
                    lvi.Tag = autoClampheckState;
                }
                else
                {
                    lvi.Tag = bmp.Tag;
                }

                // The old item's selection is carried over only when something is selected, so
                // replacing the item doesn't clear the user's choice.
                if (m_listViewRTThumbnails.SelectedIndices.Count > 0)
                {
                    lvi.Selected = m_listViewRTThumbnails.Items[index].Selected;
                }

                if (isFramebuffer)
                {
                    // The frame-buffer tile is drawn bold, and its arrival clears the viewer's
                    // busy indicator.
                    lvi.Font = new Font(m_listViewRTThumbnails.Font, FontStyle.Bold);
                    SetBusyIndicator(false);
                }

                m_listViewRTThumbnails.BeginUpdate();

                // Create thumbnail image
                ImageAttributes attribs = new ImageAttributes();
                ColorMatrix cm;
                cm = BitmapExtensions.Histogram.getColorMatrix(BitmapExtensions.ImageChannelView.RGB, 0, 255);
                attribs.SetColorMatrix(cm);
                Size size = imageListRTThumbnails.ImageSize;
                // Draws the whole bitmap into a thumbnail of the image list size using
                // nearest-neighbour sampling with a half-pixel offset, so texels stay sharp and
                // aligned.
                using (Bitmap scaled = new Bitmap(size.Width, imageListRTThumbnails.ImageSize.Height))
                {
                    using (Graphics gr = Graphics.FromImage(scaled))
                    {
                        gr.InterpolationMode = InterpolationMode.NearestNeighbor;
                        gr.PixelOffsetMode = PixelOffsetMode.Half;
                        gr.DrawImage(bmp,
                                     new Rectangle(0, 0, scaled.Width, scaled.Height),
                                     0,
                                     0,
                                     bmp.Width,
                                     bmp.Height,
                                     GraphicsUnit.Pixel,
                                     attribs);

                    }
                    // With clamping on, the histogram is taken from the thumbnail itself and
                    // stored as the item tag, which OnDrawItem uses to stretch contrast.
                    if (true == autoClampheckState)
                    {
                        BitmapExtensions.Histogram.ComputeHistogram(scaled, 256);
                        if ((null != scaled.Tag) && (scaled.Tag.GetType() == typeof(BitmapExtensions.HistogramData)))
                        {
                            BitmapExtensions.HistogramData histogramData = (BitmapExtensions.HistogramData)scaled.Tag;
                            histogramData.autoClamp = true;
                            lvi.Tag = histogramData;
                        }
                    }
                    imageListRTThumbnails.Images[index] = scaled;
                }

                // The slot no longer counts as loading.
                m_bLoadingThumbnail[index] = false;
                m_listViewRTThumbnails.Items[index] = lvi;

                // Scaled images only update the thumbnail, and the full-size slot keeps its
                // current entry. A slot beyond the full-size list throws.
                if (index < m_RTFullsizeImageList.Count)
                {
                    if (false == bIsScaled)
                    {
                        m_RTFullsizeImageList[index] = bmp;
                    }
                }
                else
                {
                    throw new ManagedException(MANAGED_ERROR_CLASS.ERROR_WORKINGVIEW, MANAGED_RETURN.FAIL_NOEFFECT, "loaded image out of thumbnail images range");
                }
                // For the selected slot: while the full-size entry is still the loading marker, a
                // copy of the thumbnail is shown. Otherwise the full-size image is shown, flagged
                // as a new pixel-history image only when its target differs from the last one
                // shown.
                if (lvi.Selected)
                {
                    if (m_sharedData.loadingBmp == m_RTFullsizeImageList[index])
                    {
                        m_selectedRTViewer.SetImage(ThumbBmp(index), bmpFmt);
                    }
                    else
                    {
                        bool isPixelHistoryImage = true;

                        if (RTId == m_lastRTId)
                        {
                            isPixelHistoryImage = false;
                        }
                        else
                        {
                            m_lastRTId = RTId;
                        }

                        m_selectedRTViewer.SetImage(m_RTFullsizeImageList[index], bmpFmt, isPixelHistoryImage);
                    }
                    m_listViewRTThumbnails.EnsureVisible(index);
                    // Only a full-size image ends the busy state.
                    if (false == bIsScaled)
                    {
                        SetBusyIndicator(false);
                    }
                }
                m_listViewRTThumbnails.EndUpdate();

                m_tracker.Busy = false;
            }
        }

        /// <summary>
        /// Flags every target as true (downscale) except the one last selected. When none matches,
        /// the last entry, which belongs to the final frame-buffer erg appended last, stays full
        /// size. Example: [11, 22, 33] with 22 remembered gives [true, false, true]; with 0
        /// remembered it gives [true, true, false].
        /// </summary>
        private void DetermineDownscaledRendertargets(List<ID> rtIDs, out List<bool> downScaled)
        {
            downScaled = new List<bool>(rtIDs.Count);
            int downscaledCount = 0;
            for (int i = 0; i < rtIDs.Count; i++)
            {
                bool flag = rtIDs[i] != m_optionsCurrent.lastSelectedRT;
                downScaled.Add(flag);
                if (flag)
                {
                    ++downscaledCount;
                }
            }
            if (downscaledCount == rtIDs.Count)
            {
                downScaled[downScaled.Count - 1] = false;
            }
        }

        /// <summary>
        /// Rebuilds the thumbnail tiles for a new request on the UI thread, using a blocking Invoke
        /// when called from elsewhere. It takes its locks in the order m_ergRts, list, colour
        /// flags, depth flags, and pauses the list's selection events. It clears the viewer and
        /// disposes the old full-size bitmaps except the shared loading bitmap. It then lays out
        /// one tile per entry, reusing items and images and trimming any extras.
        /// </summary>
        private void InitializeThumbnails(List<ID> ergIDs, List<ID> RTResourceIds, List<bool> hasColorTarget, List<bool> hasDepthStencil, RENDER_TARGET_TYPE renderTargetType, bool clamp)
        {
            if (Parent.InvokeRequired)
            {
                Invoke(new VoidErgRTCallback(InitializeThumbnails),
                                         ergIDs,
                                         RTResourceIds,
                                         hasColorTarget,
                                         hasDepthStencil,
                                         renderTargetType,
                             clamp);
                return;
            }
            lock (m_ergRts)
            {
                lock (m_listViewRTThumbnails)
                {
                    lock (m_hasColorTarget)
                    {
                        lock (m_hasDepthStencil)
                        {
                            m_hasColorTarget = hasColorTarget;
                            m_hasDepthStencil = hasDepthStencil;

                            int firstThumb = 0;

                            m_listViewRTThumbnails.BeginUpdate();
                            m_listViewRTThumbnails.Pause();

                            // The viewer is cleared first; the no-resource image follows when the
                            // last selected tile had no colour target.
                            m_selectedRTViewer.SetImage((Bitmap)null, "", false);

                            if (noColorBuffer)
                            {
                                m_selectedRTViewer.SetImage(m_sharedData.noDepthStencilBmpLarge, "");
                            }

                            for (int i = 0; i < m_RTFullsizeImageList.Count; ++i)
                            {
                                if (m_RTFullsizeImageList[i] != null &&
                                    m_sharedData.loadingBmp != m_RTFullsizeImageList[i])
                                {
                                    m_RTFullsizeImageList[i].Dispose();
                                }
                            }

                            m_RTFullsizeImageList.Clear();
                            m_ergRts.Clear();
                            m_bLoadingThumbnail = new List<bool>(ergIDs.Count);

                            bool keepLastRT = false;

                            for (int i = 0; i < ergIDs.Count; i++)
                            {
                                ID ergId = ergIDs[i];
                                m_ergRts.Add(new ErgRTPair((uint)ergId, (uint)RTResourceIds[i]));
                                ID rtId = RTResourceIds[i];
                                // Frame-buffer tile: the resource ID equals the final frame
                                // buffer's, and the erg is its erg.
                                bool isFramebuffer = m_sharedData.finalFrameBuffer.Id == rtId && m_sharedData.finalFrameBufferErgId == ergId;

                                string thumbnailTitle;
                                if (isFramebuffer)
                                {
                                    thumbnailTitle = LocalizationStrings.WorkingView_Framebuffer_thumbnail;
                                }
                                else
                                {
                                    thumbnailTitle = String.Format(LocalizationStrings.WorkingView_RT_Erg_thumbnail_Format, rtId.value, m_sharedData.ergIdToIndexLookup[ergId]);
                                }

                                // Status text is loading by default. In depth or stencil views, a
                                // missing buffer reads as no depth or no stencil when a colour
                                // target exists, and as not available otherwise. In other views, a
                                // missing colour target reads as no colour buffer.
                                bool bHasColor = hasColorTarget[i];
                                string bmpDimensions = "(loading)";
                                if (RENDER_TARGET_TYPE.DEPTH == renderTargetType)
                                {
                                    if (false == hasDepthStencil[i])
                                    {
                                        if (bHasColor)
                                            bmpDimensions = LocalizationStrings.WorkingView_NoDepthBuffer;
                                        else
                                            bmpDimensions = LocalizationStrings.WorkingView_NotAvailable;
                                    }
                                }
                                else if (RENDER_TARGET_TYPE.STENCIL == renderTargetType)
                                {
                                    if (false == hasDepthStencil[i])
                                    {
                                        if (bHasColor)
                                            bmpDimensions = LocalizationStrings.WorkingView_NoStencilBuffer;
                                        else
                                            bmpDimensions = LocalizationStrings.WorkingView_NotAvailable;
                                    }
                                }
                                else
                                {
                                    if (false == bHasColor)
                                    {
                                        bmpDimensions = LocalizationStrings.WorkingView_NoColorBuffer;
                                    }
                                }

                                ListViewItem lvi = new ListViewItem(new[] { thumbnailTitle, bmpDimensions, "" }, i);

                                if (isFramebuffer)
                                {
                                    lvi.Font = new Font(m_listViewRTThumbnails.Font, FontStyle.Bold);
                                }

                                // Selection goes to the first tile matching the remembered target
                                // and erg. If none matches by the last tile, the last tile is
                                // selected and the remembered pair is reset to 0. firstThumb
                                // records the chosen slot.
                                if (false == keepLastRT)
                                {
                                    if (rtId == m_optionsCurrent.lastSelectedRT &&
                                        ergId == m_optionsCurrent.lastSelectedErg)
                                    {
                                        lvi.Selected = true;
                                        keepLastRT = true;
                                        firstThumb = i;
                                    }
                                    else if (i == ergIDs.Count - 1)
                                    {
                            lvi.Selected = true;
                                        m_optionsCurrent.lastSelectedRT = 0;
                                        m_optionsCurrent.lastSelectedErg = 0;
                                        firstThumb = i;
                                    }
                                }

                                m_RTFullsizeImageList.Add(null);

                                // The grayscale flag becomes the tile's clamp tag, which
                                // LoadImageResult reads back.
                                lvi.Tag = clamp;
                                if (i < m_listViewRTThumbnails.Items.Count)
                                {
                                    m_listViewRTThumbnails.Items[i] = lvi;
                                }
                                else
                                {
                                    m_listViewRTThumbnails.Items.Add(lvi);
                                }

                                // The loading icon appears only where an image is expected: a
                                // colour target in colour and overdraw views, or a colour target
                                // plus a depth-stencil buffer in depth and stencil views. All
                                // other tiles get the no-resource icon.
                                Bitmap bmp = null;

                                if (RENDER_TARGET_TYPE.DEPTH == renderTargetType || RENDER_TARGET_TYPE.STENCIL == renderTargetType)
                                {
                                    if (hasDepthStencil[i])
                                    {
                                        if (bHasColor)
                                        {
                                            bmp = new Bitmap(Resources.Loading48x48);
                                        }
                                    }
                                }
                                else if (bHasColor)
                                {
                                    bmp = new Bitmap(Resources.Loading48x48);
                                }

                                if (null == bmp)
                                {
                                    bmp = new Bitmap(Resources.NoResource48x48);
                                }
                                if (i < imageListRTThumbnails.Images.Count)
                                {
                                    imageListRTThumbnails.Images[i] = bmp;
                                }
                                else
                                {
                                    imageListRTThumbnails.Images.Add((Image)bmp);
                                }

                                m_bLoadingThumbnail.Add(true);
                            }

                            // The selected slot's target was requested at full size, so its
                            // full-size entry is set to the loading marker. A click on that slot
                            // then waits for the image instead of queuing another request.
                            m_RTFullsizeImageList[firstThumb] = m_sharedData.loadingBmp;

                            while (ergIDs.Count < m_listViewRTThumbnails.Items.Count)
                            {
                                m_listViewRTThumbnails.Items.RemoveAt(ergIDs.Count);
                            }
                            while (ergIDs.Count < imageListRTThumbnails.Images.Count)
                            {
                                imageListRTThumbnails.Images.RemoveAt(ergIDs.Count);
                            }
                            // Resumes selection events with the chosen slot remembered, so the
                            // programmatic selection raises no event.
                            m_listViewRTThumbnails.Play(firstThumb);

                            m_listViewRTThumbnails.EndUpdate();
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Each selection notification replaces the selection list and queues a refresh.
        /// </summary>
        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            m_selectedErgs = currentlyActive;
            GenerateFrameRequests();
        }

        /// <summary>
        /// Returns a new Bitmap built from the thumbnail so the viewer gets its own image; the one
        /// taken from the list is disposed.
        /// </summary>
        private Bitmap ThumbBmp(int index)
        {
            using (Image loadingImage = imageListRTThumbnails.Images[index])
            {
                return new Bitmap(loadingImage); // returns a copy of the original bmp (non-scaled)
            }
        }

        /// <summary>
        /// Enables the pixel-history box and installs the pixel-selection callback only when
        /// enabled is true and the box is checked; otherwise the callback is removed.
        /// </summary>
        private void SetPixelHistoryState(bool enabled)
        {
            checkBoxPixelHistory.Enabled = enabled;
            if (enabled && checkBoxPixelHistory.Checked)
            {
                m_selectedRTViewer.EnablePixelSelection(pixelSelectCallback);
            }
            else
            {
                m_selectedRTViewer.EnablePixelSelection(null);
            }
        }

        /// <summary>
        /// Enables pixel history when a selected tile has the buffer the current type needs: colour
        /// for colour and overdraw, depth-stencil for depth and stencil. Takes the list and flag
        /// locks in the same order as InitializeThumbnails.
        /// </summary>
        private void SetPixelHistoryState()
        {
            bool enabled = false;

            lock (m_listViewRTThumbnails)
            {
                lock (m_hasColorTarget)
                {
                    lock (m_hasDepthStencil)
            {
                for (int i = 0; i < m_listViewRTThumbnails.Items.Count; ++i)
                {
                    if (m_listViewRTThumbnails.Items[i].Selected)
                    {
                        switch (m_optionsCurrent.renderTargetType)
                        {
                            case RENDER_TARGET_TYPE.COLOR:
                            case RENDER_TARGET_TYPE.OVERDRAW:
                                if (false == m_hasColorTarget[i])
                                {
                                    // continue moves on to the next tile; break only leaves the
                                    // switch.
                                    continue;
                                }
                                enabled = true;
                                break;

                            case RENDER_TARGET_TYPE.DEPTH:
                            case RENDER_TARGET_TYPE.STENCIL:
                                if (!m_hasDepthStencil[i])
                                {
                                    continue;
                                }
                                enabled = true;
                                break;
                        }
                    }
                            if (enabled)
                            {
                                break;
            }
        }
            }
                }
            }

            SetPixelHistoryState(enabled);
        }

        /// <summary>
        /// Single handler for every control event, ignored while the control isn't visible. Tile
        /// clicks remember the choice and load the viewer. The colour, mode and check-box controls
        /// update the options and queue a refresh, and the type combo goes through
        /// HandleRenderTargetType.
        /// </summary>
        private void workingViewEventHandler(object sender, EventArgs e)
        {
            if (!Visible)
            {
                return;
            }
            if (sender == m_listViewRTThumbnails)
            {
                var listView = (SquareSelectionListView)sender;
                if (1 == listView.SelectedIndices.Count)
                {
                    int index = listView.SelectedIndices[0];
                    if (index < m_ergRts.Count)
                    {
                        // The remembered pair decides the full-size target and the selected tile
                        // of later rebuilds.
                        m_optionsCurrent.lastSelectedRT = m_ergRts[index].rt;
                        m_optionsCurrent.lastSelectedErg = m_ergRts[index].erg;
                    }

                    SetPixelHistoryState(true);

                    switch (m_optionsCurrent.renderTargetType)
                    {
                        // A tile that lacks the needed buffer shows the large no-resource image,
                        // clears the busy state, disables pixel history and stops.
                        case RENDER_TARGET_TYPE.DEPTH:
                        case RENDER_TARGET_TYPE.STENCIL:
                            bool bHasDepthStencil = m_hasDepthStencil[index];
                                if (!bHasDepthStencil)
                                {
                                    m_selectedRTViewer.SetImage(m_sharedData.noDepthStencilBmpLarge, "");
                                    SetBusyIndicator(false);
                                    SetPixelHistoryState(false);
                                    return;
                                }
                            break;
                        case RENDER_TARGET_TYPE.COLOR:
                        case RENDER_TARGET_TYPE.OVERDRAW:
                            bool bHasColor = m_hasColorTarget[index];
                            if( !bHasColor )
                            {
                                noColorBuffer = true;
                                m_selectedRTViewer.SetImage(m_sharedData.noDepthStencilBmpLarge, "");
                                SetBusyIndicator(false);
                                SetPixelHistoryState(false);
                                return;
                            }
                            break;
                    }

                    if (index < listView.Items.Count && index < m_RTFullsizeImageList.Count)
                    {
                        bool unscaled = false;
                        // If the full-size image has not been requested yet, the slot is marked
                        // loading and this view is queued with the erg ID. Unlike
                        // GenerateFrameRequests, this neither raises the request ID nor removes
                        // other queued entries.
                        if (m_RTFullsizeImageList[index] == null)
                        {
                            m_RTFullsizeImageList[index] = m_sharedData.loadingBmp;
                            lock (s_requests)
                            {
                                m_pendingRequestInfo.Add(m_ergRts[index].erg);

                            s_requests.Add(this);  //do this request now

                                if (s_RenderThreadEvent != null)
                                {
                            s_RenderThreadEvent.Set();
                        }
                            }
                        }
                        else if (m_sharedData.loadingBmp != m_RTFullsizeImageList[index])
                        {
                            unscaled = true;
                        }
                        // Shows the full-size image once it has arrived, nothing while the
                        // thumbnail is still loading, and otherwise a copy of the thumbnail until
                        // the full-size image comes.
                        string bmpFmt = listView.Items[index].SubItems[2].Text;
                        if (unscaled)
                        {
                            m_selectedRTViewer.SetImage(m_RTFullsizeImageList[index], bmpFmt);
                        }
                        else if (m_bLoadingThumbnail[index])
                        {
                            m_selectedRTViewer.SetImage((Bitmap)null, bmpFmt);
                        }
                        else
                        {
                            m_selectedRTViewer.SetImage(ThumbBmp(index), bmpFmt);
                        }
                    }
                }
            }
            else if (sender == buttonSelectedColor)
            {
                DialogResult result = colorDialog.ShowDialog();
                // Both OK and Yes accept the colour.
                if (result == DialogResult.OK || result == DialogResult.Yes)
                {
                    m_optionsCurrent.color = colorDialog.Color;
                    buttonSelectedColor.BackColor = colorDialog.Color;
                    GenerateFrameRequests();
                }
            }
            else if (sender == comboBoxSelected)
            {
                // Only a real change updates the option. The colour button is enabled only for the
                // two highlighting modes.
                if (m_optionsCurrent.foreground != (DisplayForeground)comboBoxSelected.SelectedIndex)
                {
                    m_optionsCurrent.foreground = (DisplayForeground)comboBoxSelected.SelectedIndex;
                    buttonSelectedColor.Enabled = (m_optionsCurrent.foreground == DisplayForeground.Highlighted || m_optionsCurrent.foreground == DisplayForeground.HighWire);
                    GenerateFrameRequests();
                }
            }
            else if (sender == comboBoxUnselected)
            {
                if (m_optionsCurrent.background != (DisplayBackground)comboBoxUnselected.SelectedIndex)
                {
                    m_optionsCurrent.background = (DisplayBackground)comboBoxUnselected.SelectedIndex;
                    GenerateFrameRequests();
                }
            }
            else if (sender == checkBoxScrubMode)
            {
                // Scrub mode and show-all change which tiles exist, so the remembered target is
                // reset and the rebuild selects the last tile.
                m_optionsCurrent.scrubMode = checkBoxScrubMode.Checked;
                m_optionsCurrent.lastSelectedRT = 0;
                m_optionsCurrent.lastSelectedErg = 0;
                GenerateFrameRequests();
            }
            else if (sender == checkBoxShowAllRTs)
            {
                m_optionsCurrent.showAllRTs = checkBoxShowAllRTs.Checked;
                m_optionsCurrent.lastSelectedRT = 0;
                m_optionsCurrent.lastSelectedErg = 0;
                GenerateFrameRequests();
            }
            else if (sender == checkBoxPixelHistory)
            {
                // Re-evaluates the callback from the box's new state.
                SetPixelHistoryState(true);
            }
            else if (sender == comboBoxRenderTargetType)
            {
                HandleRenderTargetType(comboBoxRenderTargetType.SelectedIndex);
            }
        }

        /// <summary>
        /// previousState is true when the view is leaving the colour type. Each case sets the
        /// combos' grayscale state and stores the type before queuing the refresh, so the render
        /// thread reads the new value. It then switches the viewer's grayscale mode and
        /// re-evaluates pixel history.
        /// </summary>
        private void HandleRenderTargetType(int index)
        {
            bool previousState = RENDER_TARGET_TYPE.COLOR == m_optionsCurrent.renderTargetType ? true : false;

            switch (index)
            {
                case 0: // color
                    configureComboBoxes(false);
                    m_optionsCurrent.renderTargetType = RENDER_TARGET_TYPE.COLOR;
                    GenerateFrameRequests();
                    m_selectedRTViewer.SetGrayscale(false, previousState, ImageViewer.VIEWMODE.Color);
                    SetPixelHistoryState();
                    break;

                case 1: // Overdraw
                    configureComboBoxes(true);
                    m_optionsCurrent.renderTargetType = RENDER_TARGET_TYPE.OVERDRAW;
                    GenerateFrameRequests();
                    m_selectedRTViewer.SetGrayscale(true, previousState, ImageViewer.VIEWMODE.Overdraw);
                    SetPixelHistoryState();
                    break;

                case 2: // Depth
                    configureComboBoxes(true);
                    m_optionsCurrent.renderTargetType = RENDER_TARGET_TYPE.DEPTH;
                    GenerateFrameRequests();
                    m_selectedRTViewer.SetGrayscale(true, previousState, ImageViewer.VIEWMODE.Depth);
                    SetPixelHistoryState();
                    break;

                case 3: // Stencil
                    configureComboBoxes(true);
                    m_optionsCurrent.renderTargetType = RENDER_TARGET_TYPE.STENCIL;
                    GenerateFrameRequests();
                    m_selectedRTViewer.SetGrayscale(true, previousState, ImageViewer.VIEWMODE.Stencil);
                    SetPixelHistoryState();
                    break;
            }
        }

        /// <summary>
        /// Enables the display-mode combos only in the colour view, and saves or restores the
        /// foreground and background around grayscale mode: entering it copies them to lastSelected
        /// and lastUnselected, and leaving it copies them back. overdrawMode is updated last so the
        /// comparison sees the previous mode. Raising the nesting counter stops the combo changes
        /// from queuing requests.
        /// </summary>
        private void configureComboBoxes(bool bGrayscale)
        {
            s_IgnoredRequestsNesting++;
            comboBoxSelected.Enabled = !bGrayscale;
            comboBoxUnselected.Enabled = !bGrayscale;
            if (bGrayscale)
            {
                buttonSelectedColor.Enabled = false;
            }
            if (bGrayscale != m_optionsCurrent.overdrawMode)
            {
                if (bGrayscale)
                {
                    m_optionsCurrent.lastSelected = m_optionsCurrent.foreground;
                    m_optionsCurrent.lastUnselected = m_optionsCurrent.background;
                }
                else
                {
                    m_optionsCurrent.foreground = m_optionsCurrent.lastSelected;
                    m_optionsCurrent.background = m_optionsCurrent.lastUnselected;
                }
            }
            if (false == bGrayscale)
            {
                buttonSelectedColor.Enabled = (m_optionsCurrent.foreground == DisplayForeground.Highlighted || m_optionsCurrent.foreground == DisplayForeground.HighWire);
            }
            comboBoxSelected.SelectedIndex = (int)m_optionsCurrent.foreground;
            comboBoxUnselected.SelectedIndex = (int)m_optionsCurrent.background;
            m_optionsCurrent.overdrawMode = bGrayscale;
            s_IgnoredRequestsNesting--;
        }

        /// <summary>
        /// Left and Right move the active selection one erg along ergIds, starting from the first
        /// active erg and stopping at either end. At an end, the same erg is set active again.
        /// </summary>
        private void workingViewPreviewKeyDownHandler(object sender, PreviewKeyDownEventArgs e)
        {
            if (null == m_sharedData.ergIds)
            {
                return;
            }
            if (Keys.Left == e.KeyCode || Keys.Right == e.KeyCode)
            {
                List<ID> actives = Main.ErgManager.GetActive();
                if (1 <= actives.Count)
                {
                    int index = m_sharedData.ergIdToIndexLookup[actives[0]];
                    int lastIndex = m_sharedData.ergIds.Count - 1;
                    if (Keys.Left == e.KeyCode)
                    {
                        if (0 != index)
                        {
                            index--;
                        }
                    }
                    else if (Keys.Right == e.KeyCode)
                    {
                        if (index != lastIndex)
                        {
                            index++;
                        }
                    }
                    List<ID> list = new List<ID>(1) { m_sharedData.ergIds[index] };
                    Main.ErgManager.SetActive(list);
                }
            }
        }

        /// <summary>
        /// An open large view is restored to its last non-minimized state if it is minimized, then
        /// brought forward. Otherwise one is created once the data allows it.
        /// </summary>
        private void buttonFullSize_Click(object sender, EventArgs e)
        {
            if (m_externalView != null)
            {
                if (m_externalView.WindowState == FormWindowState.Minimized)
                {
                    m_externalView.WindowState = m_externalviewRestoreState;
                }
                m_externalView.BringToFront();
                return;
            }
            ShowExternalViewWhenYouCan();
        }

        /// <summary>
        /// Runs under largeViewLock. Before ResourcesCallback has made the data available, only the
        /// request is recorded. Otherwise it creates the external view with the current options and
        /// shared data, sized to the viewer's image plus 220 by 140 and clamped to the primary
        /// monitor's maximized size. For example, a 640 by 480 image gives 860 by 620. A zero-size
        /// image leaves the default size.
        /// </summary>
        private void ShowExternalViewWhenYouCan()
        {
            lock (m_sharedData.largeViewLock)
            {
                if (false == m_sharedData.largeViewIsSafeToOpen)
                {
                    m_sharedData.largeViewOpenRequested = true;
                    return;
                }
                m_optionsCurrent.pixelHistory = checkBoxPixelHistory.Checked;
                m_externalView = new ExternalWorkingView(m_optionsCurrent, m_sharedData);
                m_externalView.InitializeContents();
                Size sizeMessy = m_selectedRTViewer.ImageSize;
                if (0 != sizeMessy.Width && 0 != sizeMessy.Height)
                {
                    sizeMessy.Width += 220;
                    sizeMessy.Height += 140;
                    if (sizeMessy.Width > SystemInformation.PrimaryMonitorMaximizedWindowSize.Width)
                    {
                        sizeMessy.Width = SystemInformation.PrimaryMonitorMaximizedWindowSize.Width;
                    }
                    if (sizeMessy.Height > SystemInformation.PrimaryMonitorMaximizedWindowSize.Height)
                    {
                        sizeMessy.Height = SystemInformation.PrimaryMonitorMaximizedWindowSize.Height;
                    }
                    m_externalView.Size = sizeMessy;
                }

                m_externalView.FormClosing += externalView_FormClosing;
                m_externalView.Resize += externalView_Resize;

                m_externalView.BringToFront();
            }
        }

        /// <summary>
        /// Cancels the menu unless the cursor is over a tile, and enables the texture item only
        /// when the selected tile is not the last one.
        /// </summary>
        private void RTThumbnailsContextMenu_Opening(object sender, CancelEventArgs e)
        {
            Point clientPos = m_listViewRTThumbnails.PointToClient(Cursor.Position);
            ListViewItem onItem = m_listViewRTThumbnails.GetItemAt(clientPos.X, clientPos.Y);
            e.Cancel = null == onItem;

            lock (s_requests)
            {
                if (0 < m_listViewRTThumbnails.SelectedIndices.Count)
                {
                    m_listViewRTThumbnails.ContextMenuStrip.Items[1].Enabled = (
                        (m_listViewRTThumbnails.SelectedIndices[0] + 1) <
                        m_listViewRTThumbnails.Items.Count);
                }
            }
        }

        /// <summary>
        /// Selects every stateful erg whose state block lists the selected tile's target among its
        /// render targets, matching ergs to state blocks through GetStateBlockAssociation.
        /// </summary>
        private void RTThumbnailsContextMenuErgSelRT(object sender, EventArgs e)
        {
            ErgRTPair p = new ErgRTPair();
            if (GetCurrentRenderTargetInfo(ref p))
            {
                var rt = p.rt;
                var sbIdsWRT = Main.Cutie.GetStateBlocks()
                    .Where(sb => sb.MyLiaison.GetRenderTargetIds().Contains(rt))
                    .Select(sb => sb.Id);

                var ergsToSelect = Main.Cutie.GetErgsWithState()
                    .Select(erg => new { erg, ergSbID = erg.MyLiaison.GetStateBlockAssociation() })
                        .Where(c => sbIdsWRT.Any(sbID => sbID == c.ergSbID))
                        .Select(c => c.erg.Id);

                Main.ErgManager.SetActive(ergsToSelect.ToList());
            }
        }

        /// <summary>
        /// Selects every stateful erg whose state block samples the texture paired with the
        /// selected tile's target. The pairing is built once: render targets are mapped to their
        /// dependency IDs, then each texture's dependency, or its own ID when it has none, is
        /// matched against them. Example: a target depending on 700 pairs with a texture depending
        /// on 700, and equally with a texture 700 that has no dependency.
        /// </summary>
        private void RTThumbnailsContextMenuErgSelTexture(object sender, EventArgs e)
        {
            ErgRTPair p = new ErgRTPair();
            if (GetCurrentRenderTargetInfo(ref p))
            {
                if (m_rtIDtoTexID == null)
                {
                    HashSet<ID> rtIds = new HashSet<ID>();
                    HashSet<ID> texIds = new HashSet<ID>();
                    foreach (var sb in Main.Cutie.GetStateBlocks())
                    {
                        foreach (ID rtId in sb.MyLiaison.GetRenderTargetIds())
                        {
                            rtIds.Add(rtId);
                        }

                        foreach (ID texId in sb.MyLiaison.GetTextureIds())
                        {
                            texIds.Add(texId);
                        }
                    }

                    List<ID> texList;
                    // Each GetResources call is awaited on this event, which both loads reuse, so
                    // the whole build runs synchronously on the UI thread.
                    using (AutoResetEvent sync = new AutoResetEvent(false))
                    {
                        Dictionary<ID, ID> rtIDtoDepID = new Dictionary<ID, ID>();

                        Database.ResourcesCallback pqrRes = delegate(List<Resource> resources)
                        {
                            foreach (Resource r in resources)
                            {
                                ID depId = (ID)r.MyLiaison.GetResourceDependencyID();
                                if (depId != 0)
                                    rtIDtoDepID[r.Id] = depId;
                            }

                            sync.Set();
                        };

                        List<ID> rtList = rtIds.ToList();
                        Main.Cutie.GetResources(rtList, pqrRes);
                        sync.WaitOne();
                        Main.Cutie.AllDone(rtList);
                        m_rtIDtoTexID = new Dictionary<ID, ID>();

                        Database.ResourcesCallback pqrTex = delegate(List<Resource> resources)
                        {
                            foreach (Resource r in resources)
                            {
                                ID depId = (ID)r.MyLiaison.GetResourceDependencyID();
                                if (depId == 0) depId = r.Id; // if no dependency, use self ID

                                foreach (var kvp in rtIDtoDepID.Where(kvp => kvp.Value == depId))
                                {
                                    m_rtIDtoTexID[kvp.Key] = r.Id;
                                }
                            }

                            sync.Set();
                        };

                        texList = texIds.ToList();
                        Main.Cutie.GetResources(texList, pqrTex);
                        sync.WaitOne();
                    }

                    Main.Cutie.AllDone(texList);
                }

                ID texID;
                if (m_rtIDtoTexID.TryGetValue(p.rt, out texID))
                {
                    var sbIdsWTex = Main.Cutie.GetStateBlocks()
                        .Where(sb => sb.MyLiaison.GetTextureIds().Contains(texID))
                        .Select(sb => sb.Id);

                    var ergsToSelect = Main.Cutie.GetErgsWithState()
                        .Select(erg => new { erg, ergSbID = erg.MyLiaison.GetStateBlockAssociation() })
                        .Where(c => sbIdsWTex.Any(sbID => sbID == c.ergSbID))
                        .Select(c => c.erg.Id);

                    Main.ErgManager.SetActive(ergsToSelect.ToList());
                }
            }
        }

        /// <summary>
        /// A closed large view is forgotten, so the next click creates a new one.
        /// </summary>
        private void externalView_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_externalView = null;
        }

        /// <summary>
        /// Remembers the last non-minimized state so it can be restored.
        /// </summary>
        private void externalView_Resize(object sender, EventArgs e)
        {
            if (m_externalView.WindowState != FormWindowState.Minimized)
            {
                m_externalviewRestoreState = m_externalView.WindowState;
            }
        }

        /// <summary>
        /// Unsubscribes from dirty notifications; a new delegate with the same target and method
        /// removes the earlier one. It then stops further requests and image loads.
        /// </summary>
        public void Closing()
        {
            Main.Cutie.DirtyLiaisonsNotifications -= new Database.VoidCallback(
                this.DirtyNotification);
            m_closing = true;
        }

        /// <summary>
        /// Returns the pair behind the first selected tile, or false when no tile is selected.
        /// </summary>
        private bool GetCurrentRenderTargetInfo(ref ErgRTPair pair)
        {
            lock (s_requests)
            {
                if (0 != m_listViewRTThumbnails.SelectedIndices.Count)
                {
                    int index = m_listViewRTThumbnails.SelectedIndices[0];
                    pair = m_ergRts[index];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when the erg has no entry or fewer than resourceIndex+1 targets; depth-only
        /// ergs also return 0 from their stored entry.
        /// </summary>
        public ID GetRenderTargetResourceID(ID ergID, int resourceIndex)
        {
            ID result = 0;
            List<ID> resIDs;
            if (m_sharedData.ResIDofErg.TryGetValue(ergID, out resIDs))
            {
                if (resIDs.Count > resourceIndex)
                    result = resIDs[resourceIndex];
            }

            return result;
        }

        /// <summary>
        /// Collects the ergs around the selected erg that write the selected target's resource, and
        /// asks for that resource's pixel history. It finds the resource among the erg's targets,
        /// whose position gives resourceIndex. It walks back while earlier ergs report 0 or the
        /// same resource at that position, and walks forward to the first erg reporting a different
        /// one. It then lists the ergs from the back limit through that erg, or to the end.
        /// </summary>
        public void pixelSelectCallback(Point p)
        {
            ErgRTPair ergRTPair = new ErgRTPair();
            if (false == GetCurrentRenderTargetInfo(ref ergRTPair))
            {
                return;
            }
            ID ergID = (ID)ergRTPair.erg;
            ID rtID = (ID)ergRTPair.rt;

            List<int> indices = m_sharedData.ergIdToRenderTargetIndexes[ergID];

            Resource resource = null;

            int resourceIndex = 0;
            foreach (int index in indices)
            {
                if (m_sharedData.renderTargetResources[index].Id == rtID)
                {
                    resource = m_sharedData.renderTargetResources[index];
                    break;
                }
                resourceIndex++;
            }

            int ergIndex = m_sharedData.ergIdToIndexLookup[ergID];

            List<ID> erg_IDs = new List<ID>();

            int i = ergIndex;
            // Example: ergs e0 to e5, where e1 to e3 write R, e4 writes S and e0 writes another
            // resource, with e2 selected. The back walk stops at 1, the forward walk at e4, and e1
            // to e4 are sent.
            while (i > 0)
            {
                ID queryID = m_sharedData.ergIds[i - 1];
                ID id = GetRenderTargetResourceID(queryID, resourceIndex);
                if (0 != id &&
                    id != resource.Id)
                {
                    break;
                }
                i--;
            }

            int j = ergIndex;
            ID lastDisplayedErgId = 0;
            while (j < m_sharedData.ergIds.Count)
            {
                ID queryID = m_sharedData.ergIds[j];
                ID id = GetRenderTargetResourceID(queryID, resourceIndex);
                if (0 != id &&
                    id != resource.Id)
                {
                    lastDisplayedErgId = m_sharedData.ergIds[j];
                    break;
                }
                j++;
            }



            while (i < m_sharedData.ergIds.Count)
            {
                ID id = m_sharedData.ergIds[i];
                erg_IDs.Add(id);
                if (id == lastDisplayedErgId)
                {
                    break;
                }
                i++;
            }

            Tabs.PixelHistory.GetHistory(erg_IDs,resource, (uint)p.X, (uint)p.Y, m_PixelHistoryRTLoader);
        }

        /// <summary>
        /// The VERSION_2 loader received by ReceiveRenderTargetLoader; null until then.
        /// </summary>
        public IntermediateRenderTargetLoader RenderTargetLoader
        {
            get { return m_IRTLoader; }
        }

        // Working View Options
        DisplayForeground Foreground
        {
            // The render thread reads these option getters while the UI thread may change the same
            // options; RequestRenderTargetBuffers reads them once per request.
            get
            {
                return m_optionsCurrent.foreground;
            }
        }

        DisplayBackground Background
        {
            get
            {
                return m_optionsCurrent.background;
            }
        }

        bool ScrubMode
        {
            get
            {
                return m_optionsCurrent.scrubMode;
            }
        }

        bool ShowAllRTs
        {
            get
            {
                return m_optionsCurrent.showAllRTs;
            }
        }

        Color Color
        {
            get
            {
                return m_optionsCurrent.color;
            }
        }

        bool OverdrawMode
        {
            get
            {
                return m_optionsCurrent.overdrawMode;
            }
        }

        RENDER_TARGET_TYPE RenderTargetType
        {
            get
            {
                return m_optionsCurrent.renderTargetType;
            }
        }
    }
}
