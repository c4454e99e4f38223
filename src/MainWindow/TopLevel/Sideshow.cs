/*
 * Shows one thumbnail per render-target region in an owner-drawn list view, labels each with the
 * erg numbers it covers, and marks how many of its ergs are currently active.
 * IControl.InitializeContents builds the items with placeholder images and one RendertargetState
 * per region, then starts a task chain. InitializeLoading fetches the erg ID list and depth
 * support, one continuation per region fills its data loader and buffer counts, and
 * FinalizeLoading waits for those, hooks selection handling on the UI thread and renders real
 * thumbnails, swapping each into the image list through Invoke. m_attractions is shared by the UI
 * thread, the loader tasks and test callers and is locked for its flags, while
 * m_shutdownSynchronization is held during thumbnail generation so DeleteContents can cancel and
 * wait before disposing images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Database;
using Database.Elements;
using Database.Liaisons;
using DBCommon;
using Framealyzer.Internals;
using Framealyzer.Properties;
using Rectangle = System.Drawing.Rectangle;
using Region = Database.Elements.Region;

namespace Framealyzer.MainWindow.TopLevel
{

    /// <summary>
    /// Implements IControl for the main window's lifecycle and ISideshowTest, whose state query
    /// blocks until loading has finished and selection handling is live.
    /// </summary>
    public class Sideshow : UserControl, IControl, ISideshowTest
    {
        private System.ComponentModel.IContainer components;
        private ListView lvRendertargets;
        private ContextMenuStrip contextMenuStrip1;

        /// <summary>
        /// Fixed in InitializeContents from the region count; it sizes m_attractions,
        /// m_ergSelectionCount and the loader task array.
        /// </summary>
        private int m_renderTargetCount;
        /// <summary>
        /// Written by the InitializeLoading callback and read by the per-region loaders, which only
        /// run after InitializeLoading has returned.
        /// </summary>
        private List<ID> m_ergIDs;
        private bool m_playbackSupportsDepthBufferResults;
        /// <summary>
        /// One entry per list item, at the same index as the item and its image-list image.
        /// </summary>
        private List<RendertargetState> m_attractions;
        /// <summary>
        /// Active-erg count per region, same indexing as m_attractions; replaced as a whole array
        /// by RefreshErgSelectionIndicators and read while drawing.
        /// </summary>
        private int[] m_ergSelectionCount;
        private CancellationTokenSource m_cancellationSource;
        /// <summary>
        /// Stays null until InitializeContents runs, which DeleteContents uses to skip teardown;
        /// FinalizeLoading holds it while generating thumbnails.
        /// </summary>
        private Object m_shutdownSynchronization;
        /// <summary>
        /// Built once and re-added to the context menu on each selection, so the menu is empty
        /// while nothing is selected.
        /// </summary>
        private ToolStripMenuItem[] m_toolStripItems;
        /// <summary>
        /// Deferred query over the selected region's erg IDs; it is evaluated again each time a
        /// menu item is clicked.
        /// </summary>
        private IEnumerable<ID> m_selectedErgs;
        private HelpProvider m_helpProvider;
        /// <summary>
        /// Signalled once selection handling is hooked, which happens only after every region
        /// loader has finished.
        /// </summary>
        private ManualResetEvent m_bootstrapped = new ManualResetEvent(false);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// MultiSelect is off, so at most one region is selected, which RTSelectionChanged and the
        /// menu handlers rely on; HideSelection off keeps the highlight visible when focus moves
        /// elsewhere.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lvRendertargets = new ListView();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.SuspendLayout();
            // 
            // lvRendertargets
            // 
            this.lvRendertargets.AutoArrange = false;
            this.lvRendertargets.ContextMenuStrip = this.contextMenuStrip1;
            this.lvRendertargets.Dock = DockStyle.Fill;
            this.lvRendertargets.FullRowSelect = true;
            this.lvRendertargets.HideSelection = false;
            this.lvRendertargets.Location = new Point(0, 0);
            this.lvRendertargets.MultiSelect = false;
            this.lvRendertargets.Name = "lvRendertargets";
            this.lvRendertargets.Size = new Size(110, 580);
            this.lvRendertargets.TabIndex = 1;
            this.lvRendertargets.UseCompatibleStateImageBehavior = false;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(61, 4);
            // 
            // Sideshow
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.lvRendertargets);
            this.Name = "Sideshow";
            this.Size = new Size(110, 580);
            this.ResumeLayout(false);
        }

        public Sideshow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Item i, image i and m_attractions[i] are created together in region order, so one index
        /// addresses all three.
        /// </summary>
        void IControl.InitializeContents()
        {
            m_helpProvider = new HelpProvider();
            m_helpProvider.SetShowHelp(this, true);
            m_helpProvider.HelpNamespace = GT.OnlineHelp.GetURLRoot() + @"Pane_Render_Target_Viewer.htm";

            // Creating this object marks the contents as built for DeleteContents.
            m_shutdownSynchronization = new Object();

            List<Region> regions = Main.Cutie.GetRenderTargetRegions();
            m_renderTargetCount = regions.Count;
            m_attractions = new List<RendertargetState>(m_renderTargetCount);

            m_toolStripItems
                = new ToolStripMenuItem[] {
                    new ToolStripMenuItem(LocalizationStrings.Sideshow_SelectErgsMenuItem, null, SelectErgsMenuItem),
                    new ToolStripMenuItem(LocalizationStrings.Sideshow_SelectErgsOrMenuItem, null, SelectErgsOrMenuItem),
                    new ToolStripMenuItem(LocalizationStrings.Sideshow_SelectErgsAndMenuItem, null, SelectErgsAndMenuItem)
            };

            ImageList imageList = new ImageList();
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            // Each image is a 54-pixel square that includes the one-pixel border.
            imageList.ImageSize = new Size(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder);
            lvRendertargets.LargeImageList = imageList;
            // Running first erg number; labels assume regions cover consecutive erg numbers from
            // 0. With ErgCounts 3 and 1 the labels read "Ergs 0 to 2" and "Erg 3".
            int ergID = 0;
            for (int i = 0; i < regions.Count; i++)
            {
                Region region = regions[i];
                string text;
                if (region.ErgCount > 1)
                {
                    text = String.Format("RT {0}\n(Ergs {1} to {2})", i, ergID, ergID + region.ErgCount - 1);
                }
                else
                {
                    text = String.Format("RT {0}\n(Erg {1})", i, ergID);
                }
                ergID = ergID + region.ErgCount;
                ListViewItem lvi = new ListViewItem(text, i);

                // Placeholder image, replaced at the same index by GenerateThumbnailImages.
                imageList.Images.Add(CreateThumbnail(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder, Resources.Loading48x48));

                lvRendertargets.Items.Add(lvi);
                RendertargetState attraction
                    = new RendertargetState {
                        RegionRepresented = region
                    };

                m_attractions.Add(attraction);
            }

            // Allocates m_ergSelectionCount with all zeros before any paint, since
            // DrawRenderTarget indexes it.
            RefreshErgSelectionIndicators(new List<ID>());

            // Registered only after m_attractions and the counts are complete, so any later
            // ErgSelectionChanged call finds them filled.
            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.NewlyActive);

            // DrawRenderTarget paints the highlight, indicator, thumbnail and label itself.
            lvRendertargets.OwnerDraw = true;
            lvRendertargets.DrawItem += DrawRenderTarget;

            // ItemSelectionChanged is not hooked yet, so this selection raises nothing;
            // StartHandlingSelectionChanges replays it later. With no regions nothing is selected.
            if (regions.Count != 0)
            {
                ListViewItem last = lvRendertargets.Items[regions.Count - 1];
                last.Selected = true;
            }

            // Returns at once; all loading runs on background tasks.
            StartLoadingRenderTargets();
        }

        /// <summary>
        /// Replaces the active set with exactly the selected region's ergs.
        /// </summary>
        private void SelectErgsMenuItem(object sender, EventArgs e)
        {
            List<ID> ergList = new List<ID>(m_selectedErgs);
            Main.ErgManager.SetActive(ergList);
        }

        /// <summary>
        /// Adds the region's ergs to the active set; Union drops duplicates.
        /// </summary>
        private void SelectErgsOrMenuItem(object sender, EventArgs e)
        {
            List<ID> currentlyActive = Main.ErgManager.GetActive();
            var combined = m_selectedErgs.Union(currentlyActive);
            List<ID> newActive = new List<ID>(combined);
            Main.ErgManager.SetActive(newActive);
        }

        /// <summary>
        /// Keeps only active ergs inside the region, e.g. active {2, 5} with a region of ergs 3 to
        /// 6 leaves {5}.
        /// </summary>
        private void SelectErgsAndMenuItem(object sender, EventArgs e)
        {
            List<ID> currentlyActive = Main.ErgManager.GetActive();
            var combined = m_selectedErgs.Intersect(currentlyActive);
            List<ID> newActive = new List<ID>(combined);
            Main.ErgManager.SetActive(newActive);
        }

        /// <summary>
        /// Cancelling stops loader tasks that have not started and makes GenerateThumbnailImages
        /// throw at its next check.
        /// </summary>
        void IControl.DeleteContents()
        {
            if (m_shutdownSynchronization == null)
            {
                return;
            }

            m_cancellationSource.Cancel();

            // The loader may be waiting in Invoke for this thread; its message is run meanwhile.
            while (!Monitor.TryEnter(m_shutdownSynchronization, 10))
                Application.DoEvents();

            // With the lock held here, GenerateThumbnailImages is not running, so images can be
            // disposed without overlapping its image swaps.
            foreach (Image image in lvRendertargets.LargeImageList.Images)
            {
                ((Bitmap)image).Dispose();
            }

            // The items live in this array across menu clears, so they are disposed here.
            foreach (ToolStripMenuItem item in m_toolStripItems)
            {
                item.Dispose();
            }
        }

        /// <summary>
        /// Only the full active list is used; the counts are recomputed from scratch instead of
        /// applying the deltas.
        /// </summary>
        void IControl.ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            RefreshErgSelectionIndicators(currentlyActive);
        }

        /// <summary>
        /// Blocks until selection handling is live, then returns copies made under the lock so the
        /// caller gets a consistent snapshot; DataLoader is still the same shared object.
        /// </summary>
        IEnumerable<RendertargetState> ISideshowTest.GetRenderTargetState()
        {
            m_bootstrapped.WaitOne();

            List<RendertargetState> attractions;
            lock (m_attractions)
            {
                attractions = new List<RendertargetState>(m_attractions.Count);
                foreach (RendertargetState attraction in m_attractions)
                {
                    RendertargetState newAttraction = new RendertargetState
                                               {
                                                   RegionRepresented = attraction.RegionRepresented,
                                                   DataLoader = attraction.DataLoader,
                                                   DepthBufferCount = attraction.DepthBufferCount,
                                                   StencilBufferCount = attraction.StencilBufferCount,
                                                   UserSelected = attraction.UserSelected,
                                                   SelectedErgCount = attraction.SelectedErgCount,
                                               };
                    attractions.Add(newAttraction);
                }
            }

            return attractions;
        }

        /// <summary>
        /// Marshalled to the UI thread; once handling is hooked, this raises RTSelectionChanged
        /// like a user click.
        /// </summary>
        void ISideshowTest.SelectRenderTarget(int index)
        {
            lvRendertargets.Invoke(
                new Action(() => lvRendertargets.Items[index].Selected = true));
        }

        /// <summary>
        /// Raised without a null check in RTSelectionChanged, so a handler must be attached before
        /// selection handling starts.
        /// </summary>
        public event RendertargetSelectedHandler RendertargetSelected;

        /// <summary>
        /// Runs on the UI thread through BeginInvoke from FinalizeLoading, after every region's
        /// DataLoader and buffer counts are set.
        /// </summary>
        private void StartHandlingSelectionChanges()
        {
            ListViewItem previouslySelected = (0 == lvRendertargets.SelectedItems.Count) ? null
                : lvRendertargets.SelectedItems[0];

            lvRendertargets.ItemSelectionChanged += RTSelectionChanged;
            if (previouslySelected != null)
            {
                // Selecting an item that is already selected raises no event, so it is cleared first.
                previouslySelected.Selected = false;
                previouslySelected.Selected = true;
            }
            // Set only after the replay, so a test caller sees the initial selection already
            // applied.
            m_bootstrapped.Set();
        }

        /// <summary>
        /// Fires for deselection as well as selection; moving the selection raises a deselect for
        /// the old item and then a select for the new one. On a deselect the flags and menu are
        /// cleared and no event is raised.
        /// </summary>
        private void RTSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            RendertargetState newlySelected = null;
            RendertargetState previouslySelected = null;
            lock (m_attractions)
            {
                foreach (RendertargetState attraction in m_attractions)
                {
                    attraction.UserSelected = false;
                }

                if (e.IsSelected)
                {
                    e.Item.EnsureVisible();
                    previouslySelected = m_attractions[e.ItemIndex];
                    previouslySelected.UserSelected = true;
                    newlySelected = previouslySelected;
                }
            }

            contextMenuStrip1.Items.Clear();
            if (e.IsSelected && previouslySelected != null)
            {
                Region selectedRegion = previouslySelected.RegionRepresented;
                // Ergs are skipped until ErgStart and taken while at most ErgEnd, which assumes
                // GetErgs returns them in ascending ID order; for a region of ergs 3 to 5 out of 0
                // to 9 this yields 3, 4, 5.
                m_selectedErgs = from Erg erg in Main.Cutie.GetErgs()
                                               .SkipWhile(erg => erg.Id < selectedRegion.ErgStart)
                                               .TakeWhile(erg => erg.Id <= selectedRegion.ErgEnd)
                                 select erg.Id;

                contextMenuStrip1.Items.AddRange(m_toolStripItems);
            }

            if (newlySelected != null)
            {
                RendertargetSelected(this, newlySelected);
            }
        }

        /// <summary>
        /// Paints a vertical gradient from the highlight color to the background when selected,
        /// then a yellow bar starting 8 pixels from the right edge: 4 pixels wide when some of the
        /// region's ergs are active, 8 when all are.
        /// </summary>
        private void DrawRenderTarget(object sender, DrawListViewItemEventArgs e)
        {
            Rectangle bounds = e.Bounds;
            if (e.Item.Selected)
            {
                Rectangle fillRect = e.Bounds;
                fillRect.Width -= 4;
                using (var lgb = new System.Drawing.Drawing2D.LinearGradientBrush(fillRect,
                                                                                  SystemColors.Highlight,
                                                                                  lvRendertargets.BackColor,
                                                                                  System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(lgb, fillRect);
                }
            }

            int selectedErgCount = m_ergSelectionCount[e.ItemIndex];
            int totalErgCount = m_attractions[e.ItemIndex].RegionRepresented.ErgCount;

            if (selectedErgCount != 0)
            {
                int indicatorWidth = 4;
                if (selectedErgCount == totalErgCount)
                {
                    indicatorWidth = 8;
                }

                Rectangle indicatorRect = new Rectangle(bounds.Right - 8, bounds.Top, indicatorWidth, bounds.Height);
                using (var sb = new SolidBrush(s_selectedColor))
                {
                    e.Graphics.FillRectangle(sb, indicatorRect);
                }
            }

            // The thumbnail is centred horizontally 4 pixels below the top, and the label sits at
            // the bottom centre.
            Image thumbnail = lvRendertargets.LargeImageList.Images[e.Item.ImageIndex];
            Point drawLocation = e.Bounds.Location;
            drawLocation.X += (e.Bounds.Width - thumbnail.Width) / 2;
            drawLocation.Y += 4;
            e.Graphics.DrawImageUnscaled(thumbnail, drawLocation);
            e.DrawText(TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter);
        }

        /// <summary>
        /// Centres the source unscaled on a new canvas and adds a one-pixel border; a 48-pixel icon
        /// on the 54-pixel canvas lands at offset 3. A larger source is clipped. The caller owns
        /// the returned bitmap.
        /// </summary>
        private Image CreateThumbnail(int width, int height, Bitmap source)
        {
            Bitmap thumbnail = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(thumbnail);
            Point location = new Point((width - source.Width) / 2, (height - source.Height) / 2);
            g.DrawImageUnscaled(source, location);
            using (Pen blackPen = new Pen(s_thumbnailBorderColor, s_thumbnailBorderWidth))
            {
                g.DrawRectangle(blackPen, 0, 0, width - 1, height - 1);
            }
            g.Dispose();
            return thumbnail;
        }

        /// <summary>
        /// A single pass over the active list that assumes both the IDs and the regions are in
        /// ascending order. Each region takes active IDs up to its ErgEnd; with regions ending at 2
        /// and 5 and active {1, 2, 4}, the counts are 2 and 1. IDs past the last region's ErgEnd
        /// are not counted.
        /// </summary>
        private void RefreshErgSelectionIndicators(List<ID> currentlyActive)
        {
            m_ergSelectionCount = new int[m_renderTargetCount];

            int ergIndex = 0;
            for (int i = 0; i < m_renderTargetCount; i++)
            {
                Region parsedRegion = m_attractions[i].RegionRepresented;
                while (ergIndex < currentlyActive.Count)
                {
                    ID currentErg = currentlyActive[ergIndex];
                    if (currentErg > parsedRegion.ErgEnd)
                        break;

                    ++m_ergSelectionCount[i];
                    ++ergIndex;
                }
            }

            // Counts are built outside the lock in a fresh array and copied in under it, because
            // the test snapshot reads SelectedErgCount.
            lock (m_attractions)
            {
                for (int i = 0; i < m_renderTargetCount; i++)
                {
                    m_attractions[i].SelectedErgCount = m_ergSelectionCount[i];
                }
            }

            lvRendertargets.Invalidate();
        }

        /// <summary>
        /// The per-region loaders and FinalizeLoading are all continuations of bootstrap, so
        /// FinalizeLoading must wait on the loaders itself. The per-iteration local attraction
        /// gives each closure its own region.
        /// </summary>
        private void StartLoadingRenderTargets()
        {
            m_cancellationSource = new CancellationTokenSource();

            Task bootstrap = Task.Factory.StartNew(InitializeLoading, m_cancellationSource.Token);
            Task[] roustaboutSetup = new Task[m_renderTargetCount];

            for (int i = 0; i < m_renderTargetCount; i++)
            {
                RendertargetState attraction = m_attractions[i];
                roustaboutSetup[i]
                    = bootstrap.ContinueWith(task => LoadRenderTargetInfo(attraction),
                                             m_cancellationSource.Token);
            }

            bootstrap.ContinueWith(task => FinalizeLoading(roustaboutSetup),
                                   m_cancellationSource.Token);
        }

        /// <summary>
        /// Blocks a pool thread until the callback delivers the erg list.
        /// </summary>
        private void InitializeLoading()
        {
            using (AutoResetEvent gotIt = new AutoResetEvent(false))
            {
                Main.Cutie.GetErgIDList(ergs => { m_ergIDs = ergs; gotIt.Set(); });
                gotIt.WaitOne();
            }

            // see if we have to wait for Main to tell us that we have device-specific information.
            if (Main.Cutie.MetricInfoAll.Count != 0)
            {
                while (Main.DeviceSpecificInfoAvailable == false)
                {
                    Thread.Sleep(10);
                }
            }
            // Read only after device-specific info is available, when metric info exists.
            m_playbackSupportsDepthBufferResults = Main.DepthStencilSupported;
        }

        /// <summary>
        /// Loaders for different regions run at the same time, and each writes only its own state.
        /// Depth and stencil counts are set only when playback supports depth results, the region
        /// has color buffers or the ShowDepthOnlyPasses setting (default 1) is nonzero, and the
        /// loader reports a nonzero depth-stencil ID.
        /// </summary>
        private void LoadRenderTargetInfo(RendertargetState rts)
        {
            Region region = rts.RegionRepresented;
            IEnumerable<ID> toLoad = m_ergIDs.Where(id => id >= region.ErgStart
                                                        && id <= region.ErgEnd);
            rts.DataLoader = LiaisonsBase.MisterOfficer.SudoRoustMe(toLoad.ToList());
            if (m_playbackSupportsDepthBufferResults)
            {
                if (rts.ColorBufferCount != 0 || GT.Utility.ReadSettingIntW("ShowDepthOnlyPasses", 1) != 0)
                {
                    if (rts.DataLoader.DepthStencilBufferID != 0)
                    {
                        rts.DepthBufferCount = 1;
                        rts.StencilBufferCount = (rts.DataLoader.StencillingSupported) ? 1 : 0;
                    }
                }
            }
        }

        private void FinalizeLoading(Task[] roustabouts)
        {
            // Throws AggregateException if any region task was cancelled or faulted, which skips
            // the steps below.
            Task.WaitAll(roustabouts);

            // BeginInvoke does not wait, so hooking selection on the UI thread overlaps thumbnail
            // generation.
            BeginInvoke(new Action(StartHandlingSelectionChanges));

            lock (m_shutdownSynchronization)
            {
                GenerateThumbnailImages();
            }
        }

        private const int s_thumbnailSizeWithBorder = 54;
        private const int s_thumbnailBorderWidth = 1;
        /// <summary>
        /// Each extra color buffer shrinks the page by 3 pixels and shifts each back page by a
        /// further 3.
        /// </summary>
        private const int s_thumbDropPageAmount = 3;

        private static readonly Color s_selectedColor = Color.FromArgb(250, 220, 5);
        private static readonly Color s_thumbnailBorderColor = Color.Black;
        private static readonly Color s_backPageColor = Color.LightGray;

        /// <summary>
        /// For each region, draws its first color buffer as a stack of pages, or shows the depth
        /// icon, or the no-resource icon. Cancellation is checked before each region and again
        /// after buffers are fetched.
        /// </summary>
        private void GenerateThumbnailImages()
        {
            for (int index = 0; index < m_attractions.Count; ++index)
            {
                m_cancellationSource.Token.ThrowIfCancellationRequested();

                Image newImage;

                Roustabout dl = m_attractions[index].DataLoader;

                int count = (int) dl.NumColorBuffers;
                if (count != 0)
                {
                    int remaining = 0;
                    List<SurfaceBitmap> surfaces = dl.GetColorBuffers(VERSION.VERSION_OLD, null, ref remaining);
                    SurfaceBitmap surface = surfaces[0];

                    m_cancellationSource.Token.ThrowIfCancellationRequested();

                    Bitmap bitmap = surface.Bitmap;
                    // Copying to 24-bit RGB drops any alpha channel, so the drawn page is opaque.
                    Bitmap source = bitmap.Clone(
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    try
                    {
                        Bitmap thumbnail = new Bitmap(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder);
                        Graphics g = Graphics.FromImage(thumbnail);
                        try
                        {
                            for (int j = count - 1; j >= 0; --j)
                            {
                                // With 3 color buffers the page is 54 - 6 = 48; pages are drawn
                                // for j = 2, 1, 0 at offsets 6, 3, 0, so the front page, the only
                                // one showing the image, is drawn last and sits on top.
                                int pageSizeWithBorder
                                    = s_thumbnailSizeWithBorder - s_thumbDropPageAmount*(count - 1);
                                DrawThumbnailPage(g, source, pageSizeWithBorder, j*s_thumbDropPageAmount, (0 != j), null);
                            }

                            newImage = thumbnail;
                        }
                        finally
                        {
                            g.Dispose();
                        }
                    }
                    finally
                    {
                        source.Dispose();
                    }

                    bitmap.Dispose();
                }
                else if (dl.DepthStencilBufferID != 0)
                {
                    newImage = CreateThumbnail(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder, Resources.DepthTarget);
                }
                else
                {
                    newImage = CreateThumbnail(s_thumbnailSizeWithBorder, s_thumbnailSizeWithBorder, Resources.NoResource48x48);
                }

                // Invoke blocks this background thread until the UI thread repaints the item. Each
                // thumbnail then appears as soon as it is ready. The image list is changed there
                // too, as the paint reads it (Mono's image list is not safe across threads).
                lvRendertargets.Invoke(new Action(() =>
                                                        {
                                                            // Invoke is synchronous, so this lambda reads the
                                                            // shared loop variable index before the loop
                                                            // advances it.
                                                            Image oldImage = lvRendertargets.LargeImageList.Images[index];
                                                            // The setter stores its own copy, so both
                                                            // bitmaps are disposed here.
                                                            lvRendertargets.LargeImageList.Images[index] = newImage;
                                                            newImage.Dispose();
                                                            oldImage.Dispose();
                                                            Rectangle r = lvRendertargets.Items[index].GetBounds(ItemBoundsPortion.Entire);
                                                            lvRendertargets.Invalidate(r);
                                                        }));
            }
        }

        /// <summary>
        /// Fits the source into a square page of the given size, keeping its aspect ratio, centring
        /// it on the shorter axis and placing the page at pageOffset on both axes. A 64x32 source
        /// on a 54 page has inner size 52 and becomes 52x26 with yOffset 13. With colorFill a gray
        /// block replaces the image.
        /// </summary>
        public static void DrawThumbnailPage(Graphics g, Bitmap source,
            int pageSizeWithBorder, int pageOffset, bool colorFill,
            System.Drawing.Imaging.ImageAttributes colorMapping)
        {
            int innerSize = pageSizeWithBorder - s_thumbnailBorderWidth*2;
            int sourceWidth = source.Width;
            int sourceHeight = source.Height;
            int xOffset = 0;
            int yOffset = 0;
            bool didStretch;
            if (sourceWidth <= sourceHeight)
            {
                didStretch = ImageSizeHelper(ref sourceWidth, ref sourceHeight, innerSize);
                xOffset = (sourceHeight - sourceWidth)/2;
            }
            else
            {
                didStretch = ImageSizeHelper(ref sourceHeight, ref sourceWidth, innerSize);
                yOffset = (sourceWidth - sourceHeight)/2;
            }

            int x = pageOffset + xOffset;
            int y = pageOffset + yOffset;

            int imageAreaWidth = sourceWidth + s_thumbnailBorderWidth;
            int imageAreaHeight = sourceHeight + s_thumbnailBorderWidth;

            Rectangle imageRect = new Rectangle(x + s_thumbnailBorderWidth, y + s_thumbnailBorderWidth,
                sourceWidth, sourceHeight);

            if (colorFill)
            {
                using (SolidBrush sb = new SolidBrush(s_backPageColor))
                {
                    g.FillRectangle(sb, imageRect);
                }
            }
            else
            {
                System.Drawing.Drawing2D.PixelOffsetMode oldPixelMode = g.PixelOffsetMode;
                System.Drawing.Drawing2D.InterpolationMode oldInterpolationMode = g.InterpolationMode;
                // When the image is enlarged, nearest-neighbour sampling keeps its pixels sharp;
                // both modes are restored afterwards because later pages share the Graphics.
                if (didStretch)
                {
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                }

                if (colorMapping != null)
                {
                    g.DrawImage(source, imageRect, 0, 0, source.Width, source.Height,
                        GraphicsUnit.Pixel, colorMapping);
                }
                else
                {
                    g.DrawImage(source, imageRect);
                }

                g.PixelOffsetMode = oldPixelMode;
                g.InterpolationMode = oldInterpolationMode;
            }
            // The border is drawn last so it lies over the image edges.
            using (Pen blackPen = new Pen(s_thumbnailBorderColor, s_thumbnailBorderWidth))
            {
                g.DrawRectangle(blackPen, x, y, imageAreaWidth, imageAreaHeight);
            }
        }

        /// <summary>
        ///     Sets <paramref name="largerDimension" /> to <paramref name="targetDimension" />,
        ///     and sets <paramref name="smallerDimension" /> to the proportionally matching value.
        /// </summary>
        /// <param name="smallerDimension">The smaller of the two new image dimensions.</param>
        /// <param name="largerDimension">The larger of the two new image dimensions.</param>
        /// <param name="targetDimension">
        ///     The largest possible dimensions (the smaller one is proportionall
        ///     resized).
        /// </param>
        /// <returns>Whether the image will be stretched.</returns>
        private static bool ImageSizeHelper(ref int smallerDimension, ref int largerDimension,
            int targetDimension)
        {
            // True when the larger side is not above the target, meaning the image is enlarged or
            // kept the same size.
            bool willStretch = largerDimension <= targetDimension;
            float proportion = (float) smallerDimension/largerDimension;

            // Rounds to nearest, with a floor of 1 pixel: 1000x2 into 52 gives 0.002 * 52 + 0.5 =
            // 0.604, which truncates to 0 and becomes 1.
            int newSmallerSize = (int) (proportion*targetDimension + 0.5f);
            const int minSize = 1;
            smallerDimension = (newSmallerSize < minSize) ? minSize : newSmallerSize;
            largerDimension = targetDimension;

            return willStretch;
        }
    }
}
