using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

using Database;
using Database.Elements;
using Region = Database.Elements.Region;
using Database.Liaisons;
using static Database.FrameDB;
using DBCommon;

using Framealyzer.MainWindow.Controls;
using Framealyzer.MainWindow.Tabs;
using Framealyzer.Internals;

using GT.Controls.Docking.Support;

using GT;

namespace Framealyzer.MainWindow.TopLevel
{
    public partial class MainStage : UserControl, IMainStageTest, IControl
    {
        /// <summary>
        /// Stored in a ListViewItem's Tag once that buffer has loaded; a null Tag means the buffer
        /// is still loading, which SelectedItemChanged and GetPlaybackHashForBufferIfAvailable both
        /// depend on.
        /// </summary>
        private class ImageParameters
        {
            public Bitmap bitmap { get; set; }
            public string format { get; set; }
            public ImageViewer.VIEWMODE mode { get; set; }
            /// <summary>
            /// Playback hash reported by the loader, stored as -1 instead of 0 by UpdateImageEntry
            /// so that any loaded item has a non-zero hash.
            /// </summary>
            public int hash { get; set; }
        }

        /// <summary>
        /// Each kind occupies its own value in bits 12 to 15, leaving the low 12 bits for an index
        /// within that kind: 0x2001 would be the second depth buffer. Enum.GetValues yields Color,
        /// Depth, Stencil, Overdraw, Mask in ascending order, and the list view adds its items in
        /// that same order, which the index/representation conversions below rely on.
        /// </summary>
        protected enum BufferOrdering
        {
            Color       = 0x1 << 12,
            Depth       = 0x2 << 12,
            Stencil     = 0x3 << 12,
            Overdraw    = 0x4 << 12,
            /// <summary>
            /// Has no count in GetCountOfBufferType, so when the enum is walked it adds nothing to
            /// any offset or index.
            /// </summary>
            Mask        = 0xf << 12
        }

        /// <summary>
        /// Width and height in pixels of each square thumbnail in the list view's image list, and
        /// of the bitmap SetItemThumbnail draws into.
        /// </summary>
        private static int s_thumbnailSizeWithBorder = 50;

        /// <summary>
        /// Ids of the currently active ergs as last passed to ErgSelectionChanged;
        /// AreAnyOfTheseErgsInsideTheRegion treats this list as sorted ascending. The field is
        /// replaced, never modified in place, so a reference captured by a background load does not
        /// change under it.
        /// </summary>
        protected List<ID> m_currentlySelectedErgs = new List<ID>();

        private ImageViewer m_imageViewer;

        /// <summary>
        /// The two containers this control moves between on maximize/restore; SwapParentControls
        /// compares Parent against m_normalParent to decide which way to go.
        /// </summary>
        private Control m_normalParent, m_maximizeParent;

        /// <summary>
        /// The render target now shown, null until the first RendertargetSelected event.
        /// DisplayRenderTarget reads it as the previous target before RenderTargetSelected
        /// overwrites it.
        /// </summary>
        private RendertargetState m_currentRT;

        private StageHand m_stageHand;
        
        // A key-value mapping from renderstate to a two-way mapping between the indexes (of a Region's Erg) and the Ids
        private class ErgMappingForRenderTarget
        {
            /// <summary>
            /// OverridesAllowed starts all false and is sized to the region's erg count, matching
            /// the playback flag array that CalculatePlaybackFlags indexes with it.
            /// </summary>
            public ErgMappingForRenderTarget(int ergCount)
            {
                ErgIdToIndexWithinRT = new Dictionary<ID, int>();
                OverridesAllowed = new bool[ergCount];
            }
            public Dictionary<ID, int> ErgIdToIndexWithinRT;
            public bool[] OverridesAllowed;
        }
        /// <summary>
        /// Cache of erg mappings keyed by render target state, filled lazily by
        /// GetErgMappingForRenderTarget from background tasks, so every access goes through a lock
        /// on this dictionary.
        /// </summary>
        private Dictionary<RendertargetState, ErgMappingForRenderTarget> m_rendertargetStateToErgMapping =
            new Dictionary<RendertargetState, ErgMappingForRenderTarget>();
        /// <summary>
        /// Whether any selected erg falls inside the current target's region;
        /// UpdateForSettingsChange uses it to skip redraws when a change of the selected-erg option
        /// could not alter the image.
        /// </summary>
        private bool m_anyErgsSelectedInCurrentRegion = false;

        /// <summary>
        /// First task of the current load chain; non-null means a load was started and has not been
        /// cancelled, which is how CancelPendingImageLoadOperations knows there is something to
        /// cancel.
        /// </summary>
        private Task m_imageLoading;                       // The entire loading operation
        private CancellationTokenSource m_cancellationSource;  // Token for cancelling operations
        private readonly TaskScheduler m_uiThreadScheduler;    // Scheduler for returning to UI thread

        private HelpProvider m_helpProvider;

        /// <summary>
        /// Must run on the UI thread, since the scheduler captured below is the one that all load
        /// continuations use to return to the UI.
        /// </summary>
        public MainStage(ISideshowTest sideshow, Control normalParent, Control maximizedParent)
        {
            InitializeComponent();

            m_uiThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            m_normalParent = normalParent;
            m_maximizeParent = maximizedParent;
            // Starts in the normal, non-maximized container, matching the maximize icon set in the
            // designer.
            this.Parent = normalParent;
            var imageList = new ImageList();
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            // The image list's image size is what makes every thumbnail 50 by 50, the same size as
            // the bitmaps SetItemThumbnail draws.
            imageList.ImageSize = new Size(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder);
            lvViews.LargeImageList = imageList;
            // Mono's image list copies added images only once its handle exists, and
            // SetItemThumbnail disposes its thumbnail right after adding it.
            IntPtr imageListHandle = imageList.Handle;

            sideshow.RendertargetSelected  += RenderTargetSelected;
            bMaximize.Click += MaximizeButtonClicked;
            lvViews.SelectedIndexChanged += SelectedItemChanged;

            // Owner drawing lets lvViews_DrawItem paint the gradient selection and centre each
            // thumbnail above its caption.
            lvViews.OwnerDraw = true;
            lvViews.DrawItem += lvViews_DrawItem;

            m_stageHand = new StageHand();
            // Falls back to default settings when none were saved; UpdateForSettingsChange writes
            // them back after every change.
            m_stageHand.Settings = Properties.Settings.Default.StageSettings ?? new StageSettings();
        }

        void IControl.InitializeContents()
        {
            m_helpProvider = new HelpProvider();
            m_helpProvider.SetShowHelp(this, true);
            m_helpProvider.HelpNamespace = OnlineHelp.GetURLRoot() + "Pane_Render_Target_Viewer.htm";

            // The viewer is created here, not in the constructor, so every redraw path depends on
            // this method having run first.
            m_imageViewer = new ImageViewer("Main Stage");
            m_imageViewer.Parent = splitViewsAndSurface.Panel2;
            m_imageViewer.Dock = DockStyle.Fill;
            m_imageViewer.SetImage(Properties.Resources.FA);

            // Color entries for each Erg
            var colors = new uint[] { (uint)Color.Magenta.ToArgb() };
            MrsCutie.SetSimplePixelShaderColorPalette(colors);

            // Items are added in the order of the enum values, because the combo's SelectedIndex
            // is cast straight to SelectedErgOption and UnselectedErgOption in both directions.
            comboSelected.Items.Add(StageHand.SelectedErgOptionText(SelectedErgOption.Normal));
            comboSelected.Items.Add(StageHand.SelectedErgOptionText(SelectedErgOption.Highlighted));

            comboOther.Items.Add(StageHand.UnselectedErgOptionText(UnselectedErgOption.Normal));
            comboOther.Items.Add(StageHand.UnselectedErgOptionText(UnselectedErgOption.Hidden));

            // Without a valid graphics API only the first two choices of each combo exist, so the
            // wireframe options and the clear checkbox are left out.
            if (MrsCutie.GraphicsApi != GRAPHICS_API.INVALID)
            {
                comboSelected.Items.Add(StageHand.SelectedErgOptionText(SelectedErgOption.Wireframe));
                comboSelected.Items.Add(StageHand.SelectedErgOptionText(SelectedErgOption.HighlightedWireframe));
                comboOther.Items.Add(StageHand.UnselectedErgOptionText(UnselectedErgOption.Wireframe));
            }
            else
            {
                checkClearRT.Visible = false;
                // A saved option beyond the reduced item list would give an invalid SelectedIndex;
                // for example a stored HighlightedWireframe is reset to Highlighted when the
                // Selected combo holds only two items.
                if (m_stageHand.SelectedOption >= (SelectedErgOption)comboSelected.Items.Count) m_stageHand.SelectedOption = SelectedErgOption.Highlighted;
                if (m_stageHand.UnselectedOption >= (UnselectedErgOption)comboOther.Items.Count) m_stageHand.UnselectedOption = UnselectedErgOption.Normal;
            }

            comboSelected.SelectedIndex = (int)m_stageHand.SelectedOption;
            comboOther.SelectedIndex = (int)m_stageHand.UnselectedOption;
            checkClearRT.Checked = m_stageHand.ClearFirst;
            checkScrubMode.Checked = m_stageHand.ScrubMode;

            // Handlers are attached only after the initial values are set, so loading the saved
            // settings into the controls does not write them back into m_stageHand.
            comboSelected.SelectedIndexChanged += comboSelected_SelectedIndexChanged;
            comboOther.SelectedIndexChanged += comboOther_SelectedIndexChanged;
            checkClearRT.CheckedChanged += checkClearRT_CheckedChanged;
            checkScrubMode.CheckedChanged += checkScrubMode_CheckedChanged;

            m_stageHand.OnOptionsChange += UpdateForSettingsChange;
            
            MrsCutie.DirtyLiaisonsNotifications += SomethingIsDirty;
            // Registered to get newly active and inactive groups with invoking requested, which is
            // what ErgSelectionChanged uses to decide on a redraw.
            Main.ErgManager.RegisterControl(this, this,
                NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.NewlyActiveAndInactive);
        }

        void IControl.DeleteContents()
        {
            // Stops any load in progress before the viewer is disposed, so pending UI
            // continuations see a cancelled token and only dispose their bitmaps.
            CancelPendingImageLoadOperations();
            MrsCutie.DirtyLiaisonsNotifications -= SomethingIsDirty;

            if (m_imageViewer != null)
            {
                m_imageViewer.Dispose();
                m_imageViewer = null;
            }

            m_normalParent = null;
            m_maximizeParent = null;
        }

        void IControl.ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            // The selection is stored even with no render target shown yet:
            // RenderTargetSelected reads m_currentlySelectedErgs later.
            m_currentlySelectedErgs = currentlyActive;
            if (m_currentRT == null)
            {
                return;
            }

            // Recomputed on every selection change so UpdateForSettingsChange can later decide
            // whether a change of options needs a redraw.
            m_anyErgsSelectedInCurrentRegion = AreAnyOfTheseErgsInsideTheRegion(m_currentRT.RegionRepresented, currentlyActive);

            // With both options at Normal and scrub mode off, selected and unselected ergs draw
            // the same, so a selection change leaves the image as it was.
            bool renderingModified = m_stageHand.SelectedOption != SelectedErgOption.Normal ||
                                     m_stageHand.UnselectedOption != UnselectedErgOption.Normal;

            // Scrub mode always redraws because the cut-off depends on the last selected erg;
            // otherwise a redraw is needed only when an erg entering or leaving the selection lies
            // in this region.
            if (m_stageHand.ScrubMode || 
                (renderingModified &&
                 (AreAnyOfTheseErgsInsideTheRegion(m_currentRT.RegionRepresented, newlyActive) ||
                  AreAnyOfTheseErgsInsideTheRegion(m_currentRT.RegionRepresented, newlyInactive))))
            {
                SomethingIsDirty();
            }
        }

        /// <summary>
        /// Something about the currently displayed rendertarget is now invalid.
        /// Thanks to the MrsCutie entry points, all it takes is us synching back up to redraw stuff
        /// </summary>
        private void SomethingIsDirty()
        {
            // The redraw is posted to the UI thread, and it reads m_currentRT when it runs, so it
            // redraws whatever target is current at that point.
            BeginInvoke((Action)(() => 
            {
                if (m_currentRT != null)
                {
                    DisplayRenderTarget(m_currentRT);
                }
            }));
        }

        int IMainStageTest.BufferCount
        {
            get
            {
                if (m_currentRT == null)
                {
                    return 0;
                }
                // Counts the same buffers PopulateWithNewRenderTarget adds list items for: every
                // color, depth and stencil buffer plus one overdraw item when available.
                return (int)(m_currentRT.ColorBufferCount + m_currentRT.DepthBufferCount + m_currentRT.StencilBufferCount + (m_currentRT.OverdrawVisualizationAvailable ? 1 : 0));
            }
        }

        void IMainStageTest.SelectBuffer(int index)
        {
            if (index < lvViews.Items.Count)
            {
                // The count check happens on the calling thread, while the selection itself is set
                // on the UI thread, which raises SelectedItemChanged there.
                Invoke((Action)(() => lvViews.Items[index].Selected = true));
            }
        }

        StageHand IMainStageTest.Settings { get { return m_stageHand; } }

        private delegate int IntInIntOut(int input);

        int IMainStageTest.GetBufferPlaybackRequestHashForBuffer(int index)
        {
            // Block until the loading has completed
            int hash = 0;
            // Polls the UI thread about every millisecond until the buffer at index has loaded;
            // UpdateImageEntry never stores 0, so a loaded buffer always ends the loop.
            while (hash == 0)
            {
                var res = Invoke(new IntInIntOut(GetPlaybackHashForBufferIfAvailable), index);
                hash = (int)res;

                if (hash == 0)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }

            return hash;
        }

        private int GetPlaybackHashForBufferIfAvailable(int index)
        {
            // Returns 0 both for an index past the end and for an item still waiting for its load,
            // since its Tag is null until UpdateImageEntry runs.
            if (lvViews.Items != null && lvViews.Items.Count > index)
            {
                // Check to see if it's loaded
                var para = lvViews.Items[index].Tag as ImageParameters;
                if (para != null)
                {
                    return para.hash;
                }
            }
            return 0;
        }

        void IMainStageTest.GetPixelHistory(int x, int y)
        {
            if (InvokeRequired)
            {
                // Re-enters this same method on the UI thread, where InvokeRequired is false and
                // the pixel history is requested directly.
                Invoke(new Action<int, int>(((IMainStageTest)this).GetPixelHistory), x, y);
                return;
            }

            GetPixelHistory(new Point(x, y));
        }

        /// <summary>
        /// New renderstate active, update the UI
        /// </summary>
        private void RenderTargetSelected(object sender, RendertargetState rts)
        {
            // Uses the stored selection, which ErgSelectionChanged keeps current even while no
            // target was shown.
            m_anyErgsSelectedInCurrentRegion = AreAnyOfTheseErgsInsideTheRegion(rts.RegionRepresented, m_currentlySelectedErgs);

            DisplayRenderTarget(rts);

            // Assigned only after the redraw, because DisplayRenderTarget reads m_currentRT as the
            // previous target to remap the selection and to decide whether to hide the reference
            // crosshair.
            m_currentRT = rts;
        }

        /// <summary>
        /// Load the new surfaces for the given renderstate and fill them into the gallery
        /// </summary>
        private void DisplayRenderTarget(RendertargetState rts)
        {
            int selectionIndex = 0;
            // Carries the selected kind of buffer over to the new target: with the old target
            // having two color buffers and a depth buffer, selected index 2 becomes representation
            // 0x2000, which maps to index 1 on a target with one color buffer and a depth buffer,
            // or to 0 if it has no depth buffer.
            if (lvViews.SelectedIndices.Count != 0 && m_currentRT != null) // If we have a selection from before, get the representation we need to remap
            {
                int selectedIndex = lvViews.SelectedIndices[0];
                uint buffRepresentation = CalculateBufferRepresentationFromIndex(m_currentRT, selectedIndex);
                selectionIndex = CalculateIndexFromBufferType(rts, buffRepresentation);
            }

            // Clean up
            foreach (ListViewItem item in lvViews.Items)
            {
                ImageParameters para = item.Tag as ImageParameters;
                if (para != null)
                {
                    // Each loaded bitmap belongs to its item's tag and is disposed here before the
                    // items are removed.
                    para.bitmap.Dispose();
                }
            }
            lvViews.Clear();
            m_imageViewer.SetImage(null);
            // Busy is set up front; it is cleared later by SelectedItemChanged when the selected
            // item's bitmap arrives, or directly in PopulateWithNewRenderTarget when there are no
            // items.
            m_imageViewer.SetBusyIndicator(ImageViewer.BUSY.SetBusy);  // Since nothing is loaded, we are automatically busy

            // Pixel History
            if (rts.ColorBufferCount == 0 || MrsCutie.GraphicsApi == GRAPHICS_API.INVALID)
            {
                m_imageViewer.UsePixelHistory(false);
                m_imageViewer.EnablePixelSelection(null);
            }
            else
            {
                m_imageViewer.UsePixelHistory(true);
                m_imageViewer.EnablePixelSelection(GetPixelHistory);
            }

            if (rts != m_currentRT)
            {
                // A redraw of the same target keeps the reference crosshair; only a different
                // target hides it.
                m_imageViewer.DrawReferenceCrosshair = false;
            }

            // Dispose of all thumbnails
            foreach (Image img in lvViews.LargeImageList.Images)
            {
                img.Dispose();
            }
            lvViews.LargeImageList.Images.Clear();
            
            // As an invariant, we want the thumbnail collection to be non-zero in size containing at least the Loading image, so that 
            // the ImageIndex property stays valid
            lvViews.LargeImageList.Images.Add(Properties.Resources.Loading48x48);

            // Cancelling after the list is cleared means any continuation of the old load that
            // still runs sees the cancelled token and disposes its bitmaps rather than touching
            // the new items.
            CancelPendingImageLoadOperations(); // Stop whatever's loading and start anew!

            PopulateWithNewRenderTarget(rts, selectionIndex);
        }

        private void MaximizeButtonClicked(object sender, EventArgs e)
        {
            SwapParentControls();
        }

        private void SwapParentControls()
        {
            // Toggles between the two containers and switches the button icon to match;
            // BringToFront keeps the control above its siblings in the new parent.
            if (this.Parent == m_normalParent)
            {
                this.Parent = m_maximizeParent;
                
                bMaximize.Image = Properties.Resources.minimize;
            }
            else
            {
                this.Parent = m_normalParent;
                bMaximize.Image = Properties.Resources.maximize;
            }
            this.BringToFront();
        }

        private void SelectedItemChanged(object sender, EventArgs e )
        {
            if (lvViews.SelectedItems.Count > 0)
            {
                var item = lvViews.SelectedItems[0];

                // We know how to display either bitmaps (color, stencil, depth) or textures (overdraw), so there's asymmetry here
                var para = item.Tag as ImageParameters;
                // Depth, stencil and overdraw are shown in grayscale, color is not; the view mode
                // passed along tells the viewer which kind of data it is showing.
                if (para != null)
                {
                    switch (para.mode)
                    {
                        case ImageViewer.VIEWMODE.Color:
                            m_imageViewer.SetGrayscale(false, false, ImageViewer.VIEWMODE.Color);
                            break;
                        case ImageViewer.VIEWMODE.Depth:
                            m_imageViewer.SetGrayscale(true, false, ImageViewer.VIEWMODE.Depth);
                            break;
                        case ImageViewer.VIEWMODE.Stencil:
                            m_imageViewer.SetGrayscale(true, false, ImageViewer.VIEWMODE.Stencil);
                            break;
                        case ImageViewer.VIEWMODE.Overdraw:
                            m_imageViewer.SetGrayscale(true, false, ImageViewer.VIEWMODE.Overdraw);
                            break;
                    }
                    m_imageViewer.SetBusyIndicator(ImageViewer.BUSY.SetNotBusy);
                    m_imageViewer.SetImage(para.bitmap, para.format);
                }
                else
                {
                    m_imageViewer.SetBusyIndicator(ImageViewer.BUSY.IncrementBusy);
                    m_imageViewer.SetImage(null);
                }
            }
        }

        private void UpdateForSettingsChange(object sender, OptionsChangedEventArgs e)
        {
            // A change to the unselected option affects every erg, even with nothing selected in
            // the region, so it always redraws; other changes redraw only when a selected erg is
            // in the region or a refresh is forced.
            if (m_anyErgsSelectedInCurrentRegion || e.ForceRefresh || e.UnselectedChanged)
            {
                SomethingIsDirty();
            }

            // Every change is persisted immediately, so the next session's constructor reloads it.
            Properties.Settings.Default.StageSettings = m_stageHand.Settings;
            Properties.Settings.Default.Save();
        }

        private void lvViews_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // The selected item gets a vertical gradient from the highlight color down to the list
            // background instead of a solid fill.
            if (e.Item.Selected)
            {
                var r = e.Bounds;
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r, SystemColors.Highlight, lvViews.BackColor, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(b, r);
                }
            }

            // ImageIndex is 0 (the Loading image) until SetItemThumbnail points it at the buffer's
            // thumbnail, so this lookup is always in range.
            var img = lvViews.LargeImageList.Images[e.Item.ImageIndex];
            var pt = e.Bounds.Location;
            // Centres the image horizontally and places it 4 pixels below the item's top, leaving
            // the caption to be drawn at the bottom.
            pt.X += (e.Bounds.Width - img.Width) / 2;
            pt.Y += 4;
            e.Graphics.DrawImageUnscaled(img, pt);
            e.DrawText(TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
        }

        private void comboSelected_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index is cast straight to the enum, relying on the item order set in
            // InitializeContents.
            m_stageHand.SelectedOption = (SelectedErgOption)comboSelected.SelectedIndex;
        }

        private void comboOther_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_stageHand.UnselectedOption = (UnselectedErgOption)comboOther.SelectedIndex;
        }

        private void checkClearRT_CheckedChanged(object sender, EventArgs e)
        {
            m_stageHand.ClearFirst = checkClearRT.Checked;
        }

        private void checkScrubMode_CheckedChanged(object sender, System.EventArgs e)
        {
            m_stageHand.ScrubMode = checkScrubMode.Checked;
        }
        
        #region PopulateRT
            
        /// <summary>
        /// Attempt to stop the entire loading operation and dispose of the schedules
        /// </summary>
        private void CancelPendingImageLoadOperations()
        {
            // The token source and task are dropped, so a second call does nothing until a new
            // load starts; background work already running is not stopped, only its UI
            // continuation skips the update.
            if (m_imageLoading != null)
            {
                m_cancellationSource.Cancel();
                m_cancellationSource = null;
                m_imageLoading = null;
            }
        }

        /// <summary>
        /// Tasks to load a render target in the background of the UI
        /// </summary>
        private void PopulateWithNewRenderTarget(RendertargetState rts, int selectionIndex)
        {
            // Copy these as they'll loaded on background threads: don't trust the UI
            var selectedErgs = m_currentlySelectedErgs;
            // A copy, so option changes made on the UI thread during the load do not alter flags
            // partway through.
            var settings = new StageHand(m_stageHand);

            // This make take O(erg count) time, so don't do it on the UI thread
            uint[] playbackFlags = new uint[rts.RegionRepresented.ErgCount];

            m_cancellationSource = new System.Threading.CancellationTokenSource();
            var cancelToken = m_cancellationSource.Token;

            // Created with the token but not started; all continuations are attached first and the
            // chain starts with m_imageLoading.Start() below.
            m_imageLoading = new Task(() =>
                {
                    var ergMapping = GetErgMappingForRenderTarget(rts);
                    CalculatePlaybackFlags(ref playbackFlags, selectedErgs, settings, ergMapping);
                }, cancelToken);

            Task parentTask = m_imageLoading;

            var bufferCount = rts.ColorBufferCount;
            // Items are added on the UI thread immediately, so the list holds the final layout
            // while buffers load; color items come first, at indices 0 to bufferCount - 1.
            for (int i = 0; i < bufferCount; i++)
            {
                string name;
                if (rts.ColorBufferCount == 1)
                {
                    name = "Color";
                }
                else
                {
                    name = string.Format("Color {0}", i);
                }
                var item = new ListViewItem(name, 0);
                lvViews.Items.Add(item);
            }

            if (bufferCount > 0)
            {
                // Loads every color buffer in one call, in the background once the flags are
                // computed; hash is filled in through the ref parameter.
                parentTask = m_imageLoading.ContinueWith(t =>
                {
                    int hash = 0;
                    var surfaces = rts.DataLoader.GetColorBuffers(VERSION.CURRENT, playbackFlags, ref hash);

                    // Construct a list of the bitmaps to be used to generate this render target
                    var array = new Bitmap[bufferCount];
                    for (int i = 0; i < bufferCount; i++)
                    {
                        array[i] = surfaces[i].Bitmap;
                    }
                    return Tuple.Create(surfaces, array, hash);

                }, cancelToken)
                // Then go back to the UI thread and update the UI
                .ContinueWith(t =>
                {
                    var surfaces = t.Result.Item1;
                    var bmpList = t.Result.Item2;
                    int hash = t.Result.Item3;
                    // The load may finish after a newer redraw cancelled it; the bitmaps are then
                    // disposed because the list items they belong to are gone.
                    if (cancelToken.IsCancellationRequested)
                    {
                        for (int i = 0; i < bufferCount; i++)
                        {
                            bmpList[i].Dispose();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < bufferCount; i++)
                        {
                            // Color items were added first, so buffer i is list item i.
                            var item = lvViews.Items[i];
                            var bmp = bmpList[i];
                            UpdateImageEntry(item, bmp, surfaces[i].GetNativeFormatName(), ImageViewer.VIEWMODE.Color, hash);
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, m_uiThreadScheduler);
            }

            // Adds depth, stencil and overdraw items in BufferOrdering order after the color
            // items; Color is handled above and Mask has no case. Each call chains onto the
            // previous one, so the buffers load one after another.
            foreach (BufferOrdering type in Enum.GetValues(typeof(BufferOrdering)))
            {
                switch (type)
                {
                    case BufferOrdering.Depth:
                        if (rts.DepthBufferCount > 0)
                        {
                            parentTask = AddViewItemAndKickOffTheLoad(parentTask, cancelToken, rts.DataLoader, playbackFlags, "Depth",
                                ImageViewer.VIEWMODE.Depth);
                        }
                        break;

                    case BufferOrdering.Stencil:
                        if (rts.StencilBufferCount > 0)
                        {
                            parentTask = AddViewItemAndKickOffTheLoad(parentTask, cancelToken, rts.DataLoader, playbackFlags, "Stencil",
                                ImageViewer.VIEWMODE.Stencil);
                        }
                        break;

                    case BufferOrdering.Overdraw:
                        if (rts.OverdrawVisualizationAvailable)
                        {
                            parentTask = AddViewItemAndKickOffTheLoad(parentTask, cancelToken, rts.DataLoader, playbackFlags, "Overdraw",
                                ImageViewer.VIEWMODE.Overdraw);
                        }
                        break;
                }
            }

            // Restores the remapped selection; because the item has no Tag yet,
            // SelectedItemChanged leaves the viewer busy until the load completes.
            if (lvViews.Items.Count > selectionIndex)
            {
                lvViews.Items[selectionIndex].Selected = true;
            }

            // All continuations have been hooked up, so time to go!
            m_imageLoading.Start();

            // If there are no items, there will never be a SelectionChanged event, so we take responsibility for this here
            if (lvViews.Items.Count == 0)
            {
                // With no items nothing is ever selected, so nothing else would clear the busy
                // state set in DisplayRenderTarget.
                m_imageViewer.SetBusyIndicator(ImageViewer.BUSY.SetNotBusy);
            }
        }
      
        /// <summary>
        /// Given a parent task to rely on, return a child task and put in a queue for the parent task to do
        /// the calculation, then return to the UI thread to update the list view
        /// </summary>
        private Task AddViewItemAndKickOffTheLoad(Task parentTask, CancellationToken cancelToken, Roustabout loader, uint[] playbackFlags, string name, ImageViewer.VIEWMODE mode)
        {
            // Created with image 0 so it shows the Loading placeholder until SetItemThumbnail
            // replaces its ImageIndex.
            var item = new ListViewItem(name, 0);
            lvViews.Items.Add(item);
            // The background step runs after parentTask completes in any state, but is skipped if
            // the token is cancelled before it starts; the UI step runs only if the background
            // step ran to completion.
            var task = parentTask.ContinueWith(t =>
            {
                int hash = 0;
                SurfaceBitmap surface;
                switch (mode)
                {
                    case ImageViewer.VIEWMODE.Depth:
                        surface = loader.GetDepthBuffer(VERSION.CURRENT, playbackFlags, ref hash);
                        break;
                    case ImageViewer.VIEWMODE.Stencil:
                        surface = loader.GetStencilBuffer(VERSION.CURRENT, playbackFlags, ref hash);
                        break;
                    case ImageViewer.VIEWMODE.Overdraw:
                        surface = loader.GetOverdrawBuffer(VERSION.CURRENT, playbackFlags, ref hash);
                        break;
                    default:
                        throw new ManagedException(MANAGED_ERROR_CLASS.FRAMEALYZER, MANAGED_RETURN.INVALID_ARGUMENTS, "Invalid view mode");
                }

                Bitmap bmp = surface.Bitmap;
                // Only these kinds get a histogram before thumbnailing; SetItemThumbnail
                // contrast-stretches the thumbnail only when the bitmap's Tag is set.
                BitmapExtensions.Histogram.ComputeHistogram(bmp, 256);
                // Overdraw shows no native format name, so an empty string is passed to the viewer
                // for it.
                string format = mode == ImageViewer.VIEWMODE.Overdraw ? "" : surface.GetNativeFormatName();
                
                return Tuple.Create(bmp, format, hash);
            }, cancelToken)
            .ContinueWith(t =>
            {
                var bmp = t.Result.Item1;
                if (cancelToken.IsCancellationRequested)
                {
                    bmp.Dispose();
                    return;
                }
                UpdateImageEntry(item, bmp, t.Result.Item2, mode, t.Result.Item3);
                // The task returned to the caller is this UI step, so the next buffer's load
                // starts only after this item has been updated or skipped.
                item = null;
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, m_uiThreadScheduler);
            
            return task;
        }
        #region Thumbnail generation
        private void UpdateImageEntry(ListViewItem item, Bitmap bmp, string format, ImageViewer.VIEWMODE viewmode, int hash)
        {
            // Attach tag and image
            SetItemThumbnail(item, bmp);

            var para = new ImageParameters
            {
                bitmap = bmp, format = format, mode = viewmode, hash = hash == 0 ? -1 : hash
            };
            item.Tag = para;

            // Notify that the selection has changed
            if (item.Selected)
            {
                item.Selected = false;
                item.Selected = true;
            }
        }

        private void SetItemThumbnail(ListViewItem item, Bitmap bmp)
        {
            // Set to the current count before adding, so it points at the thumbnail added at the
            // end of the try block.
            item.ImageIndex = lvViews.LargeImageList.Images.Count;
            Bitmap thumbnail = null;
            Graphics g = null;
            Bitmap src = null;
            try
            {
                thumbnail = new Bitmap(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder);
                g = Graphics.FromImage(thumbnail);
                // Drawing uses a 24-bit RGB copy of the source; the caller's bitmap is kept
                // unchanged for the viewer.
                src = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                if (bmp.Tag != null)
                {
                    var histData = (BitmapExtensions.HistogramData)bmp.Tag;

                    // Stretches the clamped red-channel range to full scale with 20% gain:
                    // minClamp 10 and maxClamp 111 give a length of 100, scale 2.55 and gain 3.06;
                    // a zero or negative length gives a scale of 0.
                    float inMin = (float)histData.R.minClamp;
                    float inMax = (float)(histData.R.maxClamp - 1);
                    float len = inMax - inMin;
                    float scale = len > 0 ? 255.0f / len : 0.0f;
                    float scaleGain = 1.2f * scale;
                    float offset = -inMin * 1.2f / 255;
                    // ColorMatrix only takes floats, this is sketchy but should be close enough
                    var cm = new System.Drawing.Imaging.ColorMatrix
                    {
                        Matrix11 = 0,
                        Matrix22 = 0,
                        Matrix00 = scaleGain,
                        Matrix01 = scaleGain,
                        Matrix02 = scaleGain,
                        Matrix40 = offset,
                        Matrix41 = offset,
                        Matrix42 = offset
                    };
                    using (var ia = new System.Drawing.Imaging.ImageAttributes())
                    {
                        ia.SetColorMatrix(cm);
                        Sideshow.DrawThumbnailPage(g, src, s_thumbnailSizeWithBorder, 0, false, ia);
                    }
                }
                else
                {
                    Sideshow.DrawThumbnailPage(g, src, s_thumbnailSizeWithBorder, 0, false, null);
                }
                // The thumbnail is disposed in the finally block right after being added, which is
                // why the constructor creates the image list's handle early.
                lvViews.LargeImageList.Images.Add(thumbnail);
            }
            finally
            {
                // This stuff (System.Drawing) may throw, so make sure they are somewhat safely disposed of
                if (src != null) src.Dispose();
                if (g != null) g.Dispose();
                if (thumbnail != null) thumbnail.Dispose();
            }
        }
        #endregion

        #region Render target SideShow buffer calculations

        /// <summary>
        /// Get the erg->index mapping of this render target state. The mapping will be cached unless it doesn't exist, 
        /// where it'll be generated, cached then returned.
        /// This deterministically marches through the logs slowly finding all Ergs in the range, building a dictionary
        /// mapping Erg ids to index within this region, then place the mapping and corresponding array in storage for later use.  
        /// </summary>
        private ErgMappingForRenderTarget GetErgMappingForRenderTarget(RendertargetState rts)
        {
            ErgMappingForRenderTarget ergMapping;
            // Loads of earlier redraws may still be running on other threads.
            lock (m_rendertargetStateToErgMapping)
            {
                // Built once per render target state; later redraws of the same target reuse it.
                if (!m_rendertargetStateToErgMapping.TryGetValue(rts, out ergMapping))
                {
                    int count = rts.RegionRepresented.ErgCount;
                    ergMapping = new ErgMappingForRenderTarget(count);

                    List<Erg> ergs = Main.Cutie.GetErgs();
                    ID start = rts.RegionRepresented.ErgStart;
                    // The region's ergs are found as ErgCount consecutive entries of the global
                    // erg list starting at the one whose id is ErgStart.
                    int index = ergs.FindIndex(e => e.Id == start);
                    int finalErg = index + count;
                    for (int i = index; i < finalErg; i++)
                    {
                        var erg = ergs[i];
                        ID id = erg.Id;
                        int indexWithinRT = i - index;
                        ergMapping.ErgIdToIndexWithinRT[id] = indexWithinRT;

                        // As we walk forward, fill in the erg's useroverride property
                        CALL_SUB_TYPE sub = erg.MyLiaison.GetCallSubType();
                        // Only draw and clear calls may take rendering overrides;
                        // CalculatePlaybackFlags zeroes the flags of every other erg.
                        bool allowed = sub == CALL_SUB_TYPE.DRAW || sub == CALL_SUB_TYPE.CLEAR;
                        ergMapping.OverridesAllowed[indexWithinRT] = allowed;
                    }
                    m_rendertargetStateToErgMapping.Add(rts, ergMapping);
                }
            }
            return ergMapping;
        }

        /// <summary>
        /// Given a buffer representation (type and an internal index), find the index within a rendertarget's listview property
        /// </summary>
        private static int CalculateIndexFromBufferType(RendertargetState rts, uint buffRepresentation)
        {
            // Splits the representation into its kind bits and its index within the kind: 0x2000
            // gives kind Depth and index 0.
            uint buffType = buffRepresentation & (uint)BufferOrdering.Mask;
            int buffIndex = (int)(buffRepresentation - buffType);
            int offset = 0;
            foreach (BufferOrdering type in Enum.GetValues(typeof(BufferOrdering)))
            {
                int count = GetCountOfBufferType(rts, type);
                if ((uint)type == buffType) // Found it
                {
                    // A kind missing on this target selects item 0.
                    if (count == 0)
                    {
                        break;
                    }
                    if (buffIndex < count)
                    {
                        return offset + buffIndex;
                    }
                    // An index past this target's count of that kind selects the first buffer of
                    // the kind: color buffer 3 on a target with two color buffers selects item 0.
                    return offset;
                }
                offset += count;
            }
            return 0;
        }

        /// <summary>
        /// Given a list view index within a rendertarget's listview property, calculate the buffer's type (color, depth, overdraw, etc)
        /// and an index for itself
        /// </summary>
        private static uint CalculateBufferRepresentationFromIndex(RendertargetState rts, int index)
        {
            // A negative index returns 0, which has no kind bits and so maps back to item 0 in
            // CalculateIndexFromBufferType.
            if (index < 0)
            {
                return 0;
            }

            int workingIndex = index;
            foreach (BufferOrdering type in Enum.GetValues(typeof(BufferOrdering)))
            {
                int count = GetCountOfBufferType(rts, type);
                // Subtracts each kind's count until the index falls within a kind: with two color
                // buffers and one depth, index 2 becomes 0 within Depth and returns 0x2000.
                if (workingIndex < count)
                {
                    // Found it!!
                    return (uint)workingIndex | (uint)type;
                }
                workingIndex -= count;
            }
            return 0;
        }

        /// <summary>
        /// Get the count of the given buffer type on the current rendertarget
        /// </summary>
        private static int GetCountOfBufferType(RendertargetState rts, BufferOrdering bufferType)
        {
            switch (bufferType)
            {
                case BufferOrdering.Color:      return (int)rts.ColorBufferCount;
                case BufferOrdering.Depth:      return (int)rts.DepthBufferCount;
                case BufferOrdering.Stencil:    return (int)rts.StencilBufferCount;
                case BufferOrdering.Overdraw:   return rts.OverdrawVisualizationAvailable ? 1 : 0;
                default:                        return 0;
            }
        }
        #endregion

        #region Playback flags
        /// <summary>
        /// Per-erg bits written into the playback flag array; NORMAL and NONE are both zero,
        /// meaning no override for that erg.
        /// </summary>
        [Flags]
        private enum RenderingBitFlags : uint
        {
            NONE                        = 0x0,
            NORMAL                      = 0x0,
            HIGHLIGHTED                 = 0x1 << 4,
            WIREFRAME                   = 0x1 << 13,
            DONTDRAW                    = 0x1 << 8,
            CLEARBUFFERBEFORERENDERING  = 0x1 << 7
        }

        /// <summary>
        /// Check to see if the sorted list of erg ids are within the region
        /// </summary>
        /// <param name="region">Region of ergs</param>
        /// <param name="sortedErgList">ASCENDING sorted list of erg ids</param>
        private static bool AreAnyOfTheseErgsInsideTheRegion(Region region, List<ID> sortedErgList)
        {
            int count = sortedErgList.Count;

            if (count == 0)
            {
                return false;
            }
            // Quick rejects: with the list sorted ascending, a largest id before the region start
            // or a smallest id after its end means no overlap.
            if (sortedErgList[count - 1] < region.ErgStart)
            {
                return false;
            }

            if (sortedErgList[0] > region.ErgEnd)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                // The first id at or after the region start decides: for a region 10 to 20 and the
                // list [3, 25], 25 is the first id at or after 10 and exceeds 20, so the result is
                // false.
                if (sortedErgList[i] >= region.ErgStart)
                {
                    return sortedErgList[i] <= region.ErgEnd;
                }
            }

            return false;
        }

        /// <summary>
        /// Calculate a rendering state for a rendertarget according to
        /// the current list of selected ergs and the current rendering mode
        /// </summary>
        private static void CalculatePlaybackFlags(ref uint[] flags, List<ID> selectedErgs, StageHand settings, 
            ErgMappingForRenderTarget ergMapping)
        {
            RenderingBitFlags selected = RenderingBitFlags.NONE;
            RenderingBitFlags other = RenderingBitFlags.NONE;
            // Marks the region indices of the selected ergs; selected ergs outside the region are
            // skipped.
            bool[] mapped = MapErgs(selectedErgs, ergMapping.ErgIdToIndexWithinRT, flags.Length);
            switch (settings.SelectedOption)
            {
                case SelectedErgOption.Highlighted:
                    selected = RenderingBitFlags.HIGHLIGHTED;
                    break;
                case SelectedErgOption.HighlightedWireframe:
                    selected = RenderingBitFlags.HIGHLIGHTED | RenderingBitFlags.WIREFRAME;
                    break;
                case SelectedErgOption.Normal:
                    selected = RenderingBitFlags.NONE;
                    break;
                case SelectedErgOption.Wireframe:
                    selected = RenderingBitFlags.WIREFRAME;
                    break;
            }
            switch (settings.UnselectedOption)
            {
                case UnselectedErgOption.Hidden:
                    other = RenderingBitFlags.DONTDRAW;
                    break;
                case UnselectedErgOption.Normal:
                    other = RenderingBitFlags.NONE;
                    break;
                case UnselectedErgOption.Wireframe:
                    other = RenderingBitFlags.WIREFRAME;
                    break;
            }

            // Fill in the mapped flags
            // Keep track of the last selected
            int lastSelectedIndex = -1;
            for (int i = 0; i < flags.Length; i++)
            {
                if (mapped[i])
                {
                    // Found it!
                    flags[i] = (uint)selected;
                    lastSelectedIndex = i;
                }
                else
                {
                    flags[i] = (uint)other;
                }
            }
            
            // In scrub mode, draw only up to the last selected erg
            if (settings.ScrubMode)
            {
                // With no selected erg in the region lastSelectedIndex stays -1, so scrub mode
                // hides every erg.
                for (int i = lastSelectedIndex + 1; i < flags.Length; i++)
                {
                    flags[i] = (uint)RenderingBitFlags.DONTDRAW;
                }
            }

            // Don't allow the rendering states to change the render target!!
            for (int i = 0; i < flags.Length; i++)
            {
                if (!ergMapping.OverridesAllowed[i])
                {
                    flags[i] = 0;
                }
            }

            // One non-erg flag here
            if (settings.ClearFirst)
            {
                // Applied after the override mask, so the clear bit is set on the first erg even
                // when that erg may not take overrides.
                flags[0] |= (uint)RenderingBitFlags.CLEARBUFFERBEFORERENDERING;
            }
        }
        
        private static bool[] MapErgs(List<ID> selectedErgs, Dictionary<ID, int> ergToIndexMapping, int length)
        {
            bool[] mapped = new bool[length];
            for (int i = 0; i < selectedErgs.Count; i++)
            {
                int erg;
                if (ergToIndexMapping.TryGetValue(selectedErgs[i], out erg))
                {
                    // Each id maps to one index, so a repeated id just sets the same entry again.
                    mapped[erg] = true;
                }
            }
            return mapped;
        }
        #endregion
        #endregion
        #region PixelHistory stuff
        internal void GetPixelHistory(Point p)
        {
            if (m_currentRT != null && m_currentRT.ColorBufferCount > 0)
            {
                // Returns a maximized stage to its normal container before the pixel history is
                // requested.
                if (this.Parent == m_maximizeParent) SwapParentControls();
                // Pixel history applies only to color buffers. When depth, stencil or overdraw is
                // selected, or a click on the list's blank area left nothing selected, color
                // buffer 0 is used.
                uint index = lvViews.SelectedIndices.Count != 0 && m_currentRT.ColorBufferCount > lvViews.SelectedIndices[0] ? (uint)lvViews.SelectedIndices[0] : 0;
                PixelHistory.GetHistory((uint)p.X, (uint)p.Y, m_currentRT.DataLoader, index, m_currentRT, this);
            }
        }

        public void SetCrosshair(Point p, RendertargetState rts)
        {
            // Only the target currently shown gets the crosshair; a request for any other target
            // is ignored.
            if (m_currentRT == rts)
            {
                m_imageViewer.SetCrosshair(p);
            }
        }
        #endregion
    }
}
