/*
 * Lists the currently active StretchRect ergs in a grid and shows one of three surfaces for the
 * selected erg (source, destination before, destination after) in an image viewer, with saving of
 * the shown surface to a file. Selection notifications arrive in ErgSelectionChanged, which
 * rebuilds the grid; a grid selection change, or a dirty-liaison notification, runs UpdateDisplay,
 * which cancels any pending load and starts a new one tagged with a request number. NotADrawLoaded
 * drops results whose number is no longer current, keeps the loader, and RefreshSurface picks the
 * bitmap matching m_currentSurface. The radio buttons and SetSurface only change m_currentSurface
 * and redraw from the kept loader, without reloading. IControl.InitializeContents must run before
 * any of this, because it creates the grid column, the image viewer and the context menu, and it
 * requests the log entries the loads need.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Drawing.Imaging;
using System.IO;
using Database;
using Database.Elements;
using Database.Liaisons;
using DBCommon;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// This tab shows the result of calling StretchRect.
    /// </summary>
    public class NotADraw : UserControl, IControl
    {
        /// <summary>
        /// Which surface is being viewed in the tab.
        /// </summary>
        public enum CurrentSurface
        {
            /// <summary>
            /// Each value picks one bitmap of the loaded result in GetCurrentSurfaceBitmap: Source
            /// gives SourceBitmap, DestBefore gives DestinationBitmap, DestAfter gives
            /// ResultBitmap.
            /// </summary>
            Source,
            DestBefore,
            DestAfter
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton rbDestinationAfter;
        private System.Windows.Forms.RadioButton rbDestinationBefore;
        private System.Windows.Forms.RadioButton rbSource;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.SplitContainer splitContainer1;
        /// <summary>
        /// Each row shows an erg index as its cell value and carries the erg ID in the same cell's
        /// Tag, which every lookup reads back from Cells[0].
        /// </summary>
        private System.Windows.Forms.DataGridView m_dgvErgs;
        private System.Windows.Forms.HelpProvider helpProvider1;
        /// <summary>
        /// Created in IControl.InitializeContents rather than in InitializeComponent, so it is null
        /// until that has run.
        /// </summary>
        private ImageViewer m_imageViewer;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All three radio buttons start disabled; EnableButtons turns them on only once the grid
        /// has rows or a load has started.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.rbDestinationAfter = new System.Windows.Forms.RadioButton();
            this.rbDestinationBefore = new System.Windows.Forms.RadioButton();
            this.rbSource = new System.Windows.Forms.RadioButton();
            this.panel2 = new System.Windows.Forms.Panel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_dgvErgs = new System.Windows.Forms.DataGridView();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvErgs)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.AutoSize = true;
            this.panel1.Controls.Add(this.rbDestinationAfter);
            this.panel1.Controls.Add(this.rbDestinationBefore);
            this.panel1.Controls.Add(this.rbSource);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 563);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(644, 26);
            this.panel1.TabIndex = 0;
            // 
            // rbDestinationAfter
            // 
            this.rbDestinationAfter.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.rbDestinationAfter.AutoSize = true;
            this.rbDestinationAfter.Enabled = false;
            this.rbDestinationAfter.Location = new System.Drawing.Point(369, 6);
            this.rbDestinationAfter.Name = "rbDestinationAfter";
            this.rbDestinationAfter.Size = new System.Drawing.Size(109, 17);
            this.rbDestinationAfter.TabIndex = 6;
            this.rbDestinationAfter.TabStop = true;
            this.rbDestinationAfter.Text = "Destination (After)";
            this.rbDestinationAfter.UseVisualStyleBackColor = true;
            this.rbDestinationAfter.Click += new System.EventHandler(this.destinationAfter_Click);
            // 
            // rbDestinationBefore
            // 
            this.rbDestinationBefore.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.rbDestinationBefore.AutoSize = true;
            this.rbDestinationBefore.Enabled = false;
            this.rbDestinationBefore.Location = new System.Drawing.Point(245, 6);
            this.rbDestinationBefore.Name = "rbDestinationBefore";
            this.rbDestinationBefore.Size = new System.Drawing.Size(118, 17);
            this.rbDestinationBefore.TabIndex = 5;
            this.rbDestinationBefore.TabStop = true;
            this.rbDestinationBefore.Text = "Destination (Before)";
            this.rbDestinationBefore.UseVisualStyleBackColor = true;
            this.rbDestinationBefore.Click += new System.EventHandler(this.destinationBefore_Click);
            // 
            // rbSource
            // 
            this.rbSource.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.rbSource.AutoSize = true;
            this.rbSource.Enabled = false;
            this.rbSource.Location = new System.Drawing.Point(167, 6);
            this.rbSource.Name = "rbSource";
            this.rbSource.Size = new System.Drawing.Size(59, 17);
            this.rbSource.TabIndex = 3;
            this.rbSource.TabStop = true;
            this.rbSource.Text = "Source";
            this.rbSource.UseVisualStyleBackColor = true;
            this.rbSource.Click += new System.EventHandler(this.source_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.splitContainer1);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(644, 563);
            this.panel2.TabIndex = 1;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.m_dgvErgs);
            this.splitContainer1.Size = new System.Drawing.Size(644, 563);
            this.splitContainer1.SplitterDistance = 70;
            this.splitContainer1.TabIndex = 5;
            // 
            // m_dgvErgs
            // 
            this.m_dgvErgs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_dgvErgs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_dgvErgs.Location = new System.Drawing.Point(0, 0);
            this.m_dgvErgs.Name = "m_dgvErgs";
            this.m_dgvErgs.Size = new System.Drawing.Size(70, 563);
            this.m_dgvErgs.TabIndex = 0;
            // 
            // NotADraw
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "NotADraw";
            this.Size = new System.Drawing.Size(644, 589);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_dgvErgs)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Constructor.  Setup our final members.  Perform help and input registration.
        /// </summary>
        public NotADraw()
        {
            InitializeComponent();

            helpProvider1.SetShowHelp(this, true);
            // The help page is built from the online help root plus a fixed page name and is shown
            // for this whole control.
            helpProvider1.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Tab_StretchRect.htm";

            // Registers this control with the erg manager; ErgSelectionChanged services the
            // resulting selection notifications.
            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
        }

        /// <summary>
        /// Implementation of abstract function to AutoStartController.
        /// </summary>
        void IControl.InitializeContents()
        {
            // A read-only grid with single, full-row selection guarantees SelectedRows[0] is the
            // one erg whose surfaces are shown.
            m_dgvErgs.RowHeadersVisible = false;
            m_dgvErgs.AllowUserToAddRows = false;
            m_dgvErgs.AllowUserToDeleteRows = false;
            m_dgvErgs.AllowUserToResizeRows = false;
            m_dgvErgs.MultiSelect = false;
            m_dgvErgs.ReadOnly = true;
            m_dgvErgs.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // The grid has exactly one column, which is why all code below uses Cells[0].
            m_dgvErgs.Columns.Add(LocalizationStrings.NotADraw_ColumnNameErg, LocalizationStrings.NotADraw_ColumnNameErg);

            foreach (DataGridViewColumn column in m_dgvErgs.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }

            // The viewer fills the right-hand panel of the splitter, beside the grid in the left
            // panel.
            m_imageViewer = new ImageViewer("StretchRect");
            m_imageViewer.Dock = DockStyle.Fill;
            m_imageViewer.Parent = splitContainer1.Panel2;
            m_imageViewer.AllowDDSSave = true;
            m_imageViewer.SaveTexture += ImageViewerSaveTexture;

            // Matches the initial m_currentSurface value of Source.
            rbSource.Select();

            m_contextMenu = new ContextMenuStrip();
            ToolStripMenuItem selectThis = new ToolStripMenuItem(LocalizationStrings.NotADraw_SelectThisErg);
            selectThis.Click += ContextMenuSelectErg;
            m_contextMenu.Items.Add(selectThis);

            // Records the row under the mouse so the context menu item knows which erg it was
            // opened on.
            m_dgvErgs.CellMouseEnter += DataGridViewCellMouseEnter;

            // The log entries arrive asynchronously through GotLogEntries.
            Database.FrameDB.MrsCutie.GetLogEntries(GotLogEntries);
        }

        private void GotLogEntries(List<LogEntry> logs)
        {
            m_logEntries = logs;

            // Dirty notifications are subscribed only after the log entries are stored, so reloads
            // triggered this way have m_logEntries available.
            Main.Cutie.DirtyLiaisonsNotifications += SomethingIsDirty;
        }

        /// <summary>
        /// Implementation of abstract function of DancingKingController.
        /// </summary>
        void IControl.DeleteContents()
        {

        }

        /// <summary>
        /// Service ErgMgr current selection notification.
        /// </summary>
        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            // An ID of 0 serves as the "no row selected" marker.
            ID selectedErgId = m_dgvErgs.SelectedRows.Count > 0 ? (ID)m_dgvErgs.SelectedRows[0].Cells[0].Tag : (ID)0u;

            // Three cases: no previous selection gives false; a null active list gives true,
            // keeping the selection; otherwise the previous erg must still be in the active list.
            bool selectedErgStillSelected = false;
            //keep the selected erg selected.
            if (selectedErgId == 0u)
            {
                selectedErgStillSelected = false;
            }
            else if (currentlyActive != null)
            {
                selectedErgStillSelected = currentlyActive.Contains(selectedErgId);
            }
            else
            {
                selectedErgStillSelected = true;
            }

            // The handler is detached while rows are cleared and rebuilt so these intermediate
            // selection changes do not each start a surface load.
            m_dgvErgs.SelectionChanged -= m_dgvErgs_SelectionChanged;
            DataGridViewRowCollection rows = m_dgvErgs.Rows;
            foreach (DataGridViewRow row in rows)
            {
                row.Dispose();
            }
            m_dgvErgs.Rows.Clear();

            // A null active list is treated as empty, leaving the grid with no rows.
            foreach (ID ergId in currentlyActive ?? new List<ID>())
            {
                // Only ergs whose liaison call subtype is StretchRect get a row; for example,
                // three active draws and one StretchRect yield a one-row grid.
                bool isStretchRect = ((LogEntry)Main.Cutie.GetErgById(ergId)).MyLiaison.GetCallSubType() == DBCommon.CALL_SUB_TYPE.ERG_StretchRect;

                if (isStretchRect)
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(m_dgvErgs);
                    row.Cells[0].Value = Main.Cutie.GetErgIndexById(ergId);
                    row.Cells[0].Tag = ergId;

                    int rowIndex = m_dgvErgs.Rows.Add(row);
                    // Re-selects the row of the erg that was selected before the rebuild, if it is
                    // still present.
                    if (ergId == selectedErgId)
                    {
                        m_dgvErgs.Rows[rowIndex].Selected = true;
                    }
                }
            }

            // Row 0 is deselected while the handler is still detached, so that selecting it again
            // below, with the handler attached, raises SelectionChanged and starts a load.
            if (!selectedErgStillSelected && m_dgvErgs.Rows.Count > 0)
            {
                //tell selection to go away.
                m_dgvErgs.Rows[0].Selected = false;
            }

            m_dgvErgs.SelectionChanged += m_dgvErgs_SelectionChanged;

            if (m_dgvErgs.Rows.Count > 0)
            {
                //select the first row only if we didn't have anything selected before, and had any records to select.
                if (!selectedErgStillSelected && m_dgvErgs.Rows.Count > 0)
                {
                    // With the handler attached, this selection runs UpdateDisplay for the first
                    // row.
                    m_dgvErgs.Rows[0].Selected = true;
                }

                // The context menu is attached only when there are at least two rows.
                if (m_dgvErgs.Rows.Count > 1)
                {
                    for (int i = 0; i < m_dgvErgs.RowCount; i++)
                    {
                        m_dgvErgs.Rows[i].ContextMenuStrip = m_contextMenu;
                    }
                }

                EnableButtons(true);
            }
            else
            {
                // With no StretchRect rows, the buttons are disabled and the image is cleared.
                ResetControlStates();
            }
        }

        private void SomethingIsDirty()
        {
            // Reloads the selected erg's surfaces, because its data may have changed.
            UpdateDisplay();
        }

        private void m_dgvErgs_SelectionChanged(object sender, EventArgs e)
        {
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // The old image is cleared and buttons disabled first; buttons are re-enabled once a
            // load has been started, and the image stays blank until the load reports back.
            ResetControlStates();
            if (m_dgvErgs.SelectedRows.Count > 0)
            {
                m_imageViewer.SetBusyIndicator(true);
                ID selectedErgId = (ID)m_dgvErgs.SelectedRows[0].Cells[0].Tag;

                // Regardless of whether we get cancelled or not, this is the last request that we know about.
                ++m_currentRequestId;

                NotADrawLoader tempLoader = null;
                // Atomically takes the pending loader, leaving null in the field, so that an
                // unfinished load is cancelled exactly here.
                NotADrawLoader oldLoader = System.Threading.Interlocked.Exchange(ref m_currentLoadOperation, tempLoader);

                if (oldLoader != null)
                {
                    oldLoader.Cancel();
                    m_imageViewer.SetBusyIndicator(false);
                }
                // The request number is passed along and comes back as the loader's UserData,
                // which NotADrawLoaded compares.
                m_currentLoadOperation = LiaisonsBase.MisterOfficer.SudoLoadMeNotADraw(selectedErgId, m_logEntries, m_currentRequestId, NotADrawLoaded);

                EnableButtons(true);
            }
        }

        private void NotADrawLoaded(NotADrawLoader loaderObject)
        {
            // Drops stale results: after selecting erg A (request 1) and then erg B (request 2),
            // A's loader returning with UserData 1 is ignored.
            if (m_currentRequestId != (uint)loaderObject.UserData)
            {
                // We don't care about this request.
                return;
            }
            m_currentLoadOperation = null;
            m_imageViewer.SetBusyIndicator(false);

            // Kept so that switching between the three surfaces redraws without another load.
            m_loader = loaderObject;
            RefreshSurface();
        }

        private void ImageViewerSaveTexture(object sender, TextureSaveCommandEventArguments e)
        {
            // Saving requires a loaded surface for the current selection; otherwise a logic
            // exception is thrown.
            SurfaceBitmap bitmapToSave = GetCurrentSurfaceBitmap();
            if (bitmapToSave == null)
            {
                throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.LOGIC, GT.MANAGED_RETURN.ROOT, "No bitmap to save.");
            }

            if (e.Extension == ".dds")
            {
                // Special case for DDS.  We can save the original dds data.
                bitmapToSave.SaveAsNativeFormat(e.FilePath);
            }
            else
            {
                // FileMode.Create overwrites any existing file at the chosen path.
                using (System.IO.FileStream fileStream = new System.IO.FileStream(e.FilePath, System.IO.FileMode.Create))
                {
                    ImageFormat format = null;
                    // Only .png, .jpg and .bmp map to an encoder; any other extension throws.
                    switch (e.Extension)
                    {
                        case ".png":
                            format = ImageFormat.Png;
                            break;
                        case ".jpg":
                            format = ImageFormat.Jpeg;
                            break;
                        case ".bmp":
                            format = ImageFormat.Bmp;
                            break;
                        default:
                            throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.LOGIC, GT.MANAGED_RETURN.ROOT, "Unexpected image format.");
                    }

                    bitmapToSave.Bitmap.Save(fileStream, format);
                }
            }
        }

        private void ResetControlStates()
        {
            EnableButtons(false);
            // Passing nulls clears the viewer's image.
            m_imageViewer.SetImage(null, null);
        }

        private void source_Click(object sender, EventArgs e)
        {
            // The radio buttons only switch which of the already loaded bitmaps is shown.
            m_currentSurface = CurrentSurface.Source;
            RefreshSurface();
        }

        private void destinationBefore_Click(object sender, EventArgs e)
        {
            m_currentSurface = CurrentSurface.DestBefore;
            RefreshSurface();
        }

        private void destinationAfter_Click(object sender, EventArgs e)
        {
            m_currentSurface = CurrentSurface.DestAfter;
            RefreshSurface();
        }

        private void RefreshSurface()
        {
            SurfaceBitmap bitmapToShow = GetCurrentSurfaceBitmap();
            // When there is no bitmap, the viewer keeps whatever it was showing.
            if (bitmapToShow != null)
            {
                m_imageViewer.SetImage(bitmapToShow.Bitmap, bitmapToShow.GetNativeFormatName());
            }
        }

        private SurfaceBitmap GetCurrentSurfaceBitmap()
        {
            // Returns the currently selected surface, so long as it exists.
            SurfaceBitmap selectedSurface = null;
            // Returns null until a load has finished.
            if (m_loader != null)
            {
                if (m_currentSurface == CurrentSurface.Source)
                {
                    selectedSurface = m_loader.SourceBitmap;
                }
                else if (m_currentSurface == CurrentSurface.DestBefore)
                {
                    selectedSurface = m_loader.DestinationBitmap;
                }
                else if (m_currentSurface == CurrentSurface.DestAfter)
                {
                    selectedSurface = m_loader.ResultBitmap;
                }
            }
            return selectedSurface;
        }

        /// <summary>
        /// The three radio buttons are always enabled or disabled together.
        /// </summary>
        private void EnableButtons(bool enable)
        {
            rbSource.Enabled = enable;
            rbDestinationBefore.Enabled = enable;
            rbDestinationAfter.Enabled = enable;
        }

        private void ContextMenuSelectErg(object sender, EventArgs e)
        {
            // RowIndex is -1 when the mouse entered a column header cell, so no erg is picked
            // then.
            if (m_currentMouseRow > -1)
            {
                ID id = (ID)m_dgvErgs.Rows[m_currentMouseRow].Cells[0].Tag;

                List<DBCommon.ID> ergs_to_invert = new List<
              DBCommon.ID>();
                ergs_to_invert.Add(id);
                // Passes a one-element list holding the right-clicked row's erg ID to the erg
                // manager.
                Main.ErgManager.SetActive(ergs_to_invert);
            }
        }

        private void DataGridViewCellMouseEnter(object sender, DataGridViewCellEventArgs location)
        {
            // Updated on every cell the mouse enters, so it holds the last row hovered before the
            // menu opened.
            m_currentMouseRow = location.RowIndex;
        }

        /// <summary>
        /// Set the current surface and update the tabs state.
        /// </summary>
        /// <param name="surface"> New surface to display.</param>
        public void SetSurface(CurrentSurface surface)
        {
            m_currentSurface = surface;
            RefreshSurface();
        }

        /// <summary>
        /// The loader whose result matched the latest request; its bitmaps back every redraw and
        /// save.
        /// </summary>
        private NotADrawLoader m_loader = null;
        // Member to keep track of the log entries.
        private List<LogEntry> m_logEntries = null;
        /// <summary>
        /// Persists across erg changes, so a newly loaded erg opens on the last chosen surface.
        /// </summary>
        private CurrentSurface m_currentSurface = CurrentSurface.Source;

        /// <summary>
        /// The loader of a load still in progress, cancelled when a newer request replaces it.
        /// </summary>
        private NotADrawLoader m_currentLoadOperation = null;
        /// <summary>
        /// Incremented for every load request; only a callback carrying the latest value is used.
        /// </summary>
        private volatile uint m_currentRequestId = 0u;

        private ContextMenuStrip m_contextMenu;
        /// <summary>
        /// Starts at 0 and is set by DataGridViewCellMouseEnter.
        /// </summary>
        private int m_currentMouseRow;
    }
}
