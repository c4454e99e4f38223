/*
 * Displays one bitmap with zoom and pan, a histogram whose two draggable markers set a min/max
 * range, and a label reporting the colour under the mouse. SetImage moves the call onto the UI
 * thread, updates the size and format labels, and passes the bitmap to histogramBasePanel. That
 * panel reads or computes histogram data, redraws its chart and sets ColorMin/ColorMax. The range
 * is then copied into mainImagePanel, which turns the range and the selected channel into a GDI+
 * colour matrix and renders the visible part of the image into a cached bitmap. Marker drags come
 * back through setcolors, and mouse moves over the image come back through SetLabelInfo. The
 * min/max must reach the main panel before SetColorClampMapping runs, because the matrix is built
 * from the stored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Framealyzer.Properties;
using System.Linq;


namespace Framealyzer.MainWindow.Controls
{
    using ImageChannelView = BitmapExtensions.ImageChannelView;
    using HistogramData = BitmapExtensions.HistogramData;
    using Histogram = BitmapExtensions.Histogram;

    public partial class ImageViewer : UserControl
    {
        #region Constants

        /// <summary>
        /// Upper limit on screen pixels per image pixel that zoomImage will reach; one image pixel
        /// is drawn at most 16x16.
        /// </summary>
        const float s_maxPixelSize = 16;
        /// <summary>
        /// Zoom factor for one button press or one wheel notch: 2 zooms in, 1/2 zooms out.
        /// </summary>
        const float s_standardZoomTick = 2;
        /// <summary>
        /// Applied on top of the zoom factor while Shift alone is held, e.g. a zoom-in factor of 2
        /// becomes 0.4 and a zoom-out factor of 0.5 becomes 0.1.
        /// </summary>
        const float s_shiftMultiplier = 0.2f;

        #endregion

        #region Members

        /// <summary>
        /// Combo selection saved by SetGrayscale before it forces grayscale, so it can be restored
        /// when grayscale is turned off again.
        /// </summary>
        ImageChannelView m_lastColorChannel = ImageChannelView.RGB;
        /// <summary>
        /// Set by SetGrayscale; SetImage passes its negation to AutoClamp, so true clamps to the
        /// histogram's data range and false resets to the full 0..256 range.
        /// </summary>
        bool m_bSetImageAutoClamp = false;

        #endregion

        #region Delegates

        /// <summary>
        /// Signature of setcolors, which histogramBasePanel calls after a marker drag.
        /// </summary>
        internal delegate void SetColorsDelegate(ImageChannelView view, int min, int max);
        /// <summary>
        /// Used by SetImage to re-invoke itself on the control's thread through Control.Invoke.
        /// </summary>
        internal delegate void SetImageDelegate(Bitmap image, string format, bool resetZoom);
        /// <summary>
        /// Receives an image-space pixel coordinate, truncated to whole pixels, when the user picks
        /// a pixel or enters coordinates.
        /// </summary>
        public delegate void VoidPixelCallback(Point p);

        #endregion

        #region Enums

        /// <summary>
        /// Operations on mainImagePanel's busy counter; the "calculating" overlay is drawn while
        /// the counter is above zero.
        /// </summary>
        public enum BUSY
        {
            SetNotBusy,
            SetBusy,
            IncrementBusy,
            DecrementBusy
        }

        /// <summary>
        /// Point draws crosshair lines that stop short of the cursor; Square outlines the whole
        /// zoomed image pixel under it.
        /// </summary>
        public enum CROSSHAIR_MODE
        {
            Point,
            Square
        }

        /// <summary>
        /// Overdraw and Stencil make the main panel read the source pixel's red channel as a count
        /// instead of reporting a colour; Depth blanks the colour label.
        /// </summary>
        public enum VIEWMODE
        {
            Color,
            Overdraw,
            Depth,
            Stencil
        }
        #endregion


        /// <summary>
        /// PerformClick runs buttonZoomIn_Click, so the Shift modifier is honoured exactly as for a
        /// mouse click.
        /// </summary>
        public void PressZoomInButton()
        {
            this.buttonZoomIn.PerformClick();
        }
        public void PressZoomOutButton()
        {
            this.buttonZoomOut.PerformClick();
        }
        /// <summary>
        /// AutoClamp(false) picks the data-driven clamp for the current channel. The new min/max
        /// are then pushed to the main panel before SetColorClampMapping, because the matrix is
        /// built from the stored values.
        /// </summary>
        private void buttonAutoClamp_Click(object sender, EventArgs e)
        {
            this.panelHistogramBase.AutoClamp(false);
            this.panelMainImage.SetColorMinMax(this.panelHistogramBase.ColorMin, this.panelHistogramBase.ColorMax);
            this.panelMainImage.SetColorClampMapping(this.m_colorChannel);
            this.panelMainImage.Invalidate();
        }
        /// <summary>
        /// Changing SelectedIndex raises comboBoxColorMode_SelectedIndexChanged when the index
        /// actually differs, and that handler rebuilds the mapping and histogram. The auto-clamp
        /// flag set here only affects later SetImage calls.
        /// </summary>
        public void SetGrayscale(bool bGrayscale, bool bRememberHistogramColorChannel, VIEWMODE viewmode)
        {
            if (bRememberHistogramColorChannel)
                m_lastColorChannel = m_colorChannel;

            m_bSetImageAutoClamp = bGrayscale;

            this.panelMainImage.SetViewMode(viewmode); 

            // Index 2 is the GrayScale entry, the third item added in the constructor. The else
            // branch casts the saved channel straight to an index, relying on ImageChannelView
            // values matching the combo order.
            if (bGrayscale)
                comboBoxColorMode.SelectedIndex = 2;
            else
                comboBoxColorMode.SelectedIndex = (int)m_lastColorChannel;
        }
        /// <summary>
        /// Marker-drag callback from histogramBasePanel. The min/max are stored first so the matrix
        /// rebuilt by SetColorClampMapping uses them.
        /// </summary>
        internal void setcolors(ImageChannelView view, int min, int max)
        {
            this.panelMainImage.SetColorMinMax(min, max);
            this.panelMainImage.SetColorClampMapping(view);
            this.panelMainImage.Invalidate();
        }

        #region Event handlers

        /// <summary>
        /// Forwards subscriptions to the inner panel. When any handler is attached, the panel gives
        /// the event the chosen file and skips its own PNG/JPEG/BMP writer.
        /// </summary>
        public event EventHandler<TextureSaveCommandEventArguments> SaveTexture
        {
            add { this.panelMainImage.SaveTexture += value; }
            remove { this.panelMainImage.SaveTexture -= value; }
        }

        #endregion

        #region Members

        /// <summary>
        /// Current channel; its integer value equals the combo index, because the selection handler
        /// casts the index to ImageChannelView.
        /// </summary>
        ImageChannelView m_colorChannel;
        /// <summary>
        /// Original background of labelColor, restored when the mouse leaves the image or the view
        /// mode is Depth.
        /// </summary>
        Color m_defaultControlColor;
        /// <summary>
        /// When true, mouse moves stop overwriting textX/textY, so coordinates typed for a
        /// pixel-history lookup are kept.
        /// </summary>
        bool m_bUsePixelHistory;

        #endregion

        #region CONSTRUCT
        /// <summary>
        /// context is prefixed to each child's Name, e.g. "left" turns "labelColor" into
        /// "left_labelColor", so several viewers in one form get distinct control names.
        /// </summary>
        public ImageViewer(string context)
        {
            InitializeComponent();
            this.Name = context+"_" + this.Name;
            this.labelColor.Name = context + "_" + this.labelColor.Name;
            this.labelFormat.Name = context + "_" + this.labelFormat.Name;
            this.labelImageSize.Name = context + "_" + this.labelImageSize.Name;
            this.buttonAutoClamp.Name = context + "_" + this.buttonAutoClamp.Name;
            this.comboBoxColorMode.Name = context + "_" + this.comboBoxColorMode.Name;
            this.buttonZoomIn.Name = context + "_" + this.buttonZoomIn.Name;
            this.buttonZoomOut.Name = context + "_" + this.buttonZoomOut.Name;
            this.panelMainImage.Name = context + "_" + this.panelMainImage.Name;
            this.panelHistogramBase.Name = context + "_" + this.panelHistogramBase.Name;
            this.panelImageControls.Name = context + "_" + this.panelImageControls.Name;
            this.panelZoomButtons.Name = context + "_" + this.panelZoomButtons.Name;
            this.imageContainer.Name = context + "_" + this.imageContainer.Name;

            // The zoom buttons stay hidden until SetImage receives a non-null image.
            buttonZoomIn.Visible = buttonZoomOut.Visible = false;
            // Wires the two inner panels back to this control: pixel info flows to SetLabelInfo,
            // and marker drags flow to setcolors.
            this.panelMainImage.SetLabelCallback(this.SetLabelInfo);
            this.panelHistogramBase.SetColorCallback(this.setcolors);

            m_colorChannel = ImageChannelView.RGB;
            // The order of these items must match ImageChannelView, since index and enum value are
            // cast into each other.
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_RemoveAlpha);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_Normal);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_GrayScale);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_Red);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_Green);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_Blue);
            comboBoxColorMode.Items.Add(LocalizationStrings.ColorChannel_Alpha);
            comboBoxColorMode.SelectedIndex = 0;

            // With Panel2MinSize 0 and the designer width of 1091, the distance is 1091 - 16 - 0 =
            // 1075, which starts the histogram side fully collapsed.
            imageContainer.SplitterWidth = 16;
            imageContainer.SplitterDistance = imageContainer.Size.Width - imageContainer.SplitterWidth - imageContainer.Panel2MinSize;

            m_defaultControlColor = labelColor.BackColor;

            // Four digits allow coordinates up to 9999.
            textX.MaxLength = 4;
            textY.MaxLength = 4;
            this.textX.KeyPress += textboxCoordinates_KeyPress;
            this.textY.KeyPress += textboxCoordinates_KeyPress;

            // Starts with the coordinate boxes disabled and the Go button hidden.
            this.UsePixelHistory(false);

        }


        /// <summary>
        /// Same lookup that Enter triggers in either coordinate box.
        /// </summary>
        private void buttonGo_Click(object sender, EventArgs e)
        {
            GetPixelHistory();   
        }

        /// <summary>
        /// Empty boxes are treated as 0. Only the upper bounds are compared with the image size,
        /// and ImageSize is 0x0 with no image, so every coordinate is then rejected.
        /// </summary>
        private void GetPixelHistory()
        {
            // Pasted text that is not a number is ignored, because the key filter only sees
            // typed keys.
            if (textX.Text.Equals(""))   //y = Y axis value and X = X axis value
                textX.Text = "0";

            if (textY.Text.Equals(""))
                textY.Text = "0";


            int iXCoord, iYCoord;
            if (!int.TryParse(textX.Text, out iXCoord) || !int.TryParse(textY.Text, out iYCoord))
                return;

            // Coordinates must be strictly less than the size, e.g. a 256x256 image accepts 0..255
            // on each axis.
            if (iXCoord < ImageSize.Width)
            {
                if (iYCoord < ImageSize.Height)
                {
                    Point ptCoordinate = new Point(iXCoord, iYCoord);
                    // Calls the pixel callback directly, so EnablePixelSelection must have been
                    // given a non-null callback first.
                    panelMainImage.SetPixelHistoryCoordinates(ptCoordinate);
                }
            }
        }

        /// <summary>
        /// Key filter for textX/textY. Enter (13) runs the lookup, Backspace (8) passes through,
        /// and any other non-digit is swallowed by setting Handled.
        /// </summary>
        private void textboxCoordinates_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                GetPixelHistory();
            }
            else if (e.KeyChar == (char)8)
                e.Handled = false;
            else if ("0123456789".IndexOf(e.KeyChar) == -1)
                e.Handled = true;
        }

        public void SetPreviewKeyDownEventHandler(PreviewKeyDownEventHandler pkdeh)
        {
            // Also attached to the inner panel, because that panel takes focus when the mouse
            // enters it and would otherwise receive the keys itself.
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(pkdeh);
            this.panelMainImage.PreviewKeyDown += new PreviewKeyDownEventHandler(pkdeh);
        }

        #endregion

        #region Events
       
        public event EventHandler ImageSet;
        /// <summary>
        /// Raised at the end of SetImage, and only for non-null images.
        /// </summary>
        public void OnImageSet(EventArgs e)
        {
            if (ImageSet != null)
            {
                ImageSet(this, e);
            }
        }

        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Returns without doing anything once the application is exiting. Invoke blocks the
        /// calling thread until the UI thread has run this same method.
        /// </summary>
        public void SetImage(Bitmap image, string format, bool resetZoom)
        {
            if (Main.IsExiting)
                return;
            if (this.InvokeRequired)
            {
                this.Invoke(new SetImageDelegate(SetImage),  new object[] { image, format, resetZoom });
                return;
            }

            // A null image hides the zoom buttons and clears the size label but leaves the format
            // label as it was.
            if ( image != null )
            {
                // The buttons stay hidden under ZoomLock, matching the ZoomLock setter.
                if ( !this.ZoomLock )
                    buttonZoomIn.Visible = buttonZoomOut.Visible = true;
                string size = string.Format( "{0}x{1}", image.Size.Width, image.Size.Height );
                this.labelImageSize.Text = size;
                // See if the format will fit into the available space
                string formatClipped = (string)format.Clone();
                Size formatSize;
                // Drops one trailing character per pass until the text is narrower than the label,
                // e.g. a format name that is three characters too wide loses its last three
                // characters.
                while (true)
                {
                    formatSize = TextRenderer.MeasureText(formatClipped, this.labelFormat.Font);
                    if (formatSize.Width < labelFormat.ClientRectangle.Width)
                       break;
                    formatClipped = formatClipped.Remove( formatClipped.Length -1);
                }
                this.labelFormat.Text = formatClipped;
            }
            else
            {
                buttonZoomIn.Visible = buttonZoomOut.Visible = false;
                this.labelImageSize.Text = "";
            }

            // The histogram must be updated first: its ColorMin/ColorMax are read right after, and
            // mainImagePanel.SetImage builds the colour matrix from the values stored by
            // SetColorMinMax.
            this.panelHistogramBase.SetImage(image);
            // In grayscale mode the flag is true, so this passes false and clamps to the data
            // range. Otherwise it passes true and resets to 0..256.
            this.panelHistogramBase.AutoClamp(!m_bSetImageAutoClamp);

            this.panelMainImage.SetColorMinMax(this.panelHistogramBase.ColorMin, this.panelHistogramBase.ColorMax);
            this.panelMainImage.SetImage(image, resetZoom);

            if (image != null)
                this.OnImageSet(EventArgs.Empty);
        }

        /// <summary>
        /// Defaults to resetting the zoom, so the new image is fitted to the panel.
        /// </summary>
        public void SetImage(Bitmap image, string format)
        {
            this.SetImage(image, format, true);
        }

        /// <summary>
        /// Reuses the format label's current text, which may already have been shortened by the
        /// clipping loop.
        /// </summary>
        public void SetImage(Bitmap image)
        {
            this.SetImage(image, this.labelFormat.Text);
        }

        public System.Drawing.Size ImageSize
        {
            get { return panelMainImage.ImageSize; }
        }
        
        /// <summary>
        /// true increments and false decrements, so nested busy/done pairs balance; the overlay
        /// disappears only when the count returns to zero.
        /// </summary>
        public void SetBusyIndicator(Boolean busy)
        {
            panelMainImage.SetBusyIndicator(busy ? BUSY.IncrementBusy : BUSY.DecrementBusy);
        }

        public void SetBusyIndicator(BUSY busyoperation)
        {
            panelMainImage.SetBusyIndicator(busyoperation);
        }

        /// <summary>
        /// A null callback turns pixel picking off and disables the coordinate inputs. Refresh
        /// repaints immediately so the panel shows its new state without waiting for the message
        /// loop.
        /// </summary>
        public void EnablePixelSelection(VoidPixelCallback pixelCallback)
        {
            panelMainImage.EnablePixelSelection(pixelCallback);
            this.EnablePixelHistoryCoordinates(pixelCallback == null ? false : true);
            if (pixelCallback == null)
                panelMainImage.Refresh();
        }

        /// <summary>
        /// Recentres the view on the pixel and then records the crosshair there. SetCenterPoint
        /// does not clamp the centre to the image edges.
        /// </summary>
        public void DrawCrosshairs(int x, int y)
        {
            panelMainImage.SetCenterPoint(new Point(x, y));             // Sets the center point so the window is "centered" on the Crosshair.
            panelMainImage.DrawCrosshairs(x, y);
        }

        /// <summary>
        /// Moves the crosshair without recentring, then repaints.
        /// </summary>
        public void SetCrosshair(Point p)
        {
            panelMainImage.DrawCrosshairs(p.X, p.Y);
            panelMainImage.Invalidate();
        }

        #endregion

        #region Click and Selection Handlers

        /// <summary>
        /// The guard skips work when the index already matches, e.g. when SetGrayscale reselects
        /// the current entry. The matrix is rebuilt with the min/max the main panel already holds;
        /// CreateHistogramImage does not change ColorMin/ColorMax, so the values copied afterwards
        /// are the histogram's current range.
        /// </summary>
        private void comboBoxColorMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((int)m_colorChannel != this.comboBoxColorMode.SelectedIndex)
            {
                m_colorChannel = (ImageChannelView)this.comboBoxColorMode.SelectedIndex;
                this.panelMainImage.SetColorClampMapping(m_colorChannel);
                this.panelHistogramBase.CreateHistogramImage(m_colorChannel);
                this.panelMainImage.SetColorMinMax(this.panelHistogramBase.ColorMin, this.panelHistogramBase.ColorMax);
                this.panelHistogramBase.Invalidate();
                this.panelMainImage.Invalidate();
            }
        }

        #endregion

        /// <summary>
        /// Takes focus only when this control's form is the active form, so hovering over a
        /// background window does not pull focus into it.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            if (Form.ActiveForm == FindForm())
                this.Focus();

            base.OnMouseEnter(e);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);

            // Splitter distance at which the histogram side is fully collapsed, e.g. 1091 - 16 - 0
            // = 1075.
            int collapsedwidth = this.imageContainer.Size.Width - this.imageContainer.SplitterWidth - imageContainer.Panel2MinSize;

            // Toggles the histogram side: any distance below the collapsed value collapses it, and
            // a collapsed splitter opens to half, e.g. 1075 / 2 = 537.
            if (this.imageContainer.SplitterDistance < collapsedwidth)
                this.imageContainer.SplitterDistance = this.imageContainer.Size.Width - this.imageContainer.SplitterWidth - imageContainer.Panel2MinSize;
            else
                this.imageContainer.SplitterDistance = collapsedwidth / 2;
        }

        #region Mouse Event Handlers

        /// <summary>
        /// Callback from mainImagePanel. An X of -1 is the "mouse left" signal sent by mouseLeft
        /// and clears the label, as does Depth mode.
        /// </summary>
        private void SetLabelInfo(Point position, Color backColor, int overdraw, VIEWMODE viewmode)
        {
            if (-1 == position.X || viewmode == VIEWMODE.Depth)
            {
                this.labelColor.Text = "";
                this.labelColor.BackColor = m_defaultControlColor;
            }
            else
            {
                // Coordinates follow the mouse only while pixel history is off, so a typed lookup
                // is not overwritten.
                if (!this.m_bUsePixelHistory)
                {
                    this.textX.Text = position.X.ToString();
                    this.textY.Text = position.Y.ToString();
                }
                
                this.labelColor.BackColor = backColor;
                
                // A negative overdraw means a colour view, shown as hex RGB; e.g. (255,128,0)
                // reads "FF,80,00".
                if( overdraw < 0 )
                    this.labelColor.Text = String.Format("{0:X2},{1:X2},{2:X2}", backColor.R, backColor.G, backColor.B);
                else
                {
                    switch (viewmode)
                    {
                        // Counts of 255 or more are shown as saturated, since the value comes from
                        // one 8-bit red channel.
                        case VIEWMODE.Overdraw:
                            if (overdraw >= 255)
                                this.labelColor.Text = "writes>255";

                            else
                                this.labelColor.Text = String.Format("writes: {0}", overdraw);
                            break;

                        // Stencil shows the raw red-channel value.
                        case VIEWMODE.Stencil:
                            this.labelColor.Text = String.Format("{0}", overdraw);
                            break;
                    }
                }

                //Calculate if we need to use a white font on the current background color
                int colorsum = backColor.R + backColor.G + backColor.B;
                // A channel sum below 325 counts as dark and gets white text; e.g. (100,100,100)
                // sums to 300 and gets white, while (128,128,128) sums to 384 and gets black.
                if (colorsum < 325)
                    this.labelColor.ForeColor = Color.White;
                else
                    this.labelColor.ForeColor = Color.Black;
                
                
            }
        }
        
        /// <summary>
        /// An empty pivot tells zoomImage to keep the current drawing centre fixed instead of a
        /// point under the cursor.
        /// </summary>
        private void buttonZoomIn_Click(object sender, EventArgs e)
        {
            float multiplier = s_standardZoomTick;
            // Compared with == Keys.Shift, so Shift combined with Ctrl or Alt zooms at the normal
            // rate.
            if (Control.ModifierKeys == Keys.Shift)
                multiplier *= s_shiftMultiplier;
            this.panelMainImage.zoomImage(multiplier, PointF.Empty);
        }
        private void buttonZoomOut_Click(object sender, EventArgs e)
        {
            // 1 / 2 = 0.5 halves the on-screen pixel size.
            float multiplier = 1 / s_standardZoomTick;
            if (Control.ModifierKeys == Keys.Shift)
                multiplier *= s_shiftMultiplier;
            this.panelMainImage.zoomImage(multiplier, PointF.Empty);
        }

        #endregion

        #region Methods & Properties

        /// <summary>
        /// Enables the coordinate boxes and Go together, but leaves Go's visibility alone. That
        /// visibility is owned by UsePixelHistory.
        /// </summary>
        public void EnablePixelHistoryCoordinates(bool bEnable)
        {
            this.textX.Enabled = bEnable;
            this.textY.Enabled = bEnable;
            this.buttonGo.Enabled = bEnable;
        }

        /// <summary>
        /// Shows or hides Go and records the mode that SetLabelInfo checks before overwriting the
        /// coordinate boxes.
        /// </summary>
        public void UsePixelHistory(bool bUse)
        {
            this.textX.Enabled = bUse;
            this.textY.Enabled = bUse;
            this.buttonGo.Visible = bUse;

            m_bUsePixelHistory = bUse;
        }

        /// <summary>
        /// Switching this also switches the save dialog's filter list and default extension in the
        /// inner panel.
        /// </summary>
        public bool AllowDDSSave
        {
            get { return this.panelMainImage.AllowDDSSave; }
            set { this.panelMainImage.AllowDDSSave = value; }
        }

        public CROSSHAIR_MODE CrosshairMode
        {
            get { return this.panelMainImage.CrosshairMode; }
            set { this.panelMainImage.CrosshairMode = value; }
        }

        /// <summary>
        /// Locking also hides the zoom buttons; the inner panel fixes the magnification while
        /// locked.
        /// </summary>
        public bool ZoomLock
        {
            get { return this.panelMainImage.ZoomLock; }
            set 
            { 
                this.panelMainImage.ZoomLock = value;
                this.buttonZoomIn.Visible = !value;
                this.buttonZoomOut.Visible = !value;
            }
        }
        public bool PanLock
        {
            get { return this.panelMainImage.PanLock; }
            set { this.panelMainImage.PanLock = value; }
        }

        public bool DrawReferenceCrosshair
        {
            get { return this.panelMainImage.DrawReferenceCrosshair; }
            set { this.panelMainImage.DrawReferenceCrosshair = value; }
        }

        #endregion


        #region INNER_CLASSES

        /// <summary>
        /// SplitContainer that paints an outlined splitter bar with a vertical caption, and toggles
        /// the right-hand histogram panel open or shut on double-click.
        /// </summary>
        public class histogramSplitter : SplitContainer
        {
            protected override void OnPaint( PaintEventArgs e)
            {
 	            base.OnPaint(e);

                // The four lines are inset by one pixel on the sides and drawn one pixel inside at
                // the bottom, so the outline stays within the splitter bar.
                Rectangle rect = this.SplitterRectangle;
                Graphics g = e.Graphics;

                // pinch the rectangle so no clobbering square gets drawn
                g.DrawLine(Pens.DarkGray, rect.Left + 1, rect.Top, rect.Left + 1, rect.Bottom);
                g.DrawLine(Pens.DarkGray, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom);
                g.DrawLine(Pens.DarkGray, rect.Left + 1, rect.Top, rect.Right - 1, rect.Top);
                g.DrawLine(Pens.DarkGray, rect.Left + 1, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
                // Moves the rectangle 2 pixels right of the splitter's left edge and puts its Y at
                // half the splitter height, which becomes the vertical centre of the caption.
                rect.X += 2;
                rect.Y = rect.Height / 2;
                rect.Width -= 4;
                rect.Height = rect.Width + 1;

                // Draw "HISTOGRAM"
                string text = Program.ResourceManager.GetString("HistogramSplitterLabel", Program.CultureInfo);

                SizeF textsize = g.MeasureString(text, this.Font);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // After a 90° rotation a point (x, y) lands on the device at (-y, x). Drawing at
                // (Y - width/2, -X - height) therefore puts the text between X and X + height
                // horizontally, centred on Y vertically, and running downward.
                int vertical = (int)(-rect.X - textsize.Height);
                int horizontal = (int)(rect.Y - (textsize.Width / 2));
                g.RotateTransform(90.0f);
                g.DrawString(text, this.Font, System.Drawing.Brushes.Black,
                                    new Point(horizontal, vertical));

            }
            /// <summary>
            /// The histogram counts as collapsed when Panel2 is 5 pixels wide or less.
            /// </summary>
            protected override void OnDoubleClick(EventArgs e)
            {
                int width = Parent.Width;

                int panel2width = this.Panel2.Width;

                if (panel2width <= 5)
                {
                    // Opens so the right side keeps about 275 pixels, as long as the left side
                    // stays above 550; e.g. a parent 1091 wide gives 816. A parent 800 wide gives
                    // 525, so it opens at half, 400.
                    int maxcollapse = width - 275;

                    if (maxcollapse > 550)
                    {
                        this.SplitterDistance = maxcollapse;
                    }
                    else
                    {
                        this.SplitterDistance = width / 2;
                    }
                }
                else
                {
                    // Setting the distance to the full width pushes the histogram side shut.
                    this.SplitterDistance = width;
                }
            }
        }

        /// <summary>
        /// Draws the histogram of the current bitmap for one or more channels, with a gray bar and
        /// tick scale underneath. Two triangular markers are dragged along the bar to choose the
        /// min (black) and max (white) values. Marker positions are kept in pixels and converted to
        /// and from the 0..256 range through pixelMin/pixelMax.
        /// </summary>
        public class histogramBasePanel : Panel
        {
            /// <summary>
            /// Number of histogram bins and the upper end of the min/max range.
            /// </summary>
            const int triRange = 256;
            const int triWidth = 10;
            const int triHeight = 10;
            const int leftMargin = 10;
            const int rightMargin = 10;
            const int topMargin = 10;
            const int barHeight = 10;
            const int bottomMargin = 15;

            /// <summary>
            /// Set by SetColorCallback. OnMouseMove calls it without a null check whenever a drag
            /// changes a value.
            /// </summary>
            SetColorsDelegate m_publishColorChanges;

            /// <summary>
            /// 0 when nothing is being dragged, 1 while the white max marker is dragged, 2 while
            /// the black min marker is dragged.
            /// </summary>
            int m_mouseSelect = 0;
            /// <summary>
            /// Starts at 1 and never drops below 1 in setDimensions, so divisions by the data width
            /// never divide by zero.
            /// </summary>
            int m_dataWidth = 1;

            /// <summary>
            /// Counted from the left edge of the data area; triMarker and the hit test add m_axisY
            /// to convert to panel pixels.
            /// </summary>
            int whiteMaxTriangle;       // distance from left in pixels
            int blackMinTriangle;       // distance from left in pixels

            /// <summary>
            /// With a 435x540 panel: data width 415, data height 495, m_axisX 505, gray bar at 515,
            /// and a histogram bitmap 415x505.
            /// </summary>
            int m_chartTop;		// top of data display
            int m_axisX;
            int m_axisGrayBar;
            int m_axisY;
            int m_dataHeight;
            int m_colorMin = 0;
            int m_colorMax;
            /// <summary>
            /// Guards m_histogramImage: setDimensions can replace the bitmap while
            /// CreateHistogramImage or OnPaint is using it.
            /// </summary>
            object m_histogramLock = new object();

            ImageChannelView m_channel;
            Bitmap m_histogramImage;
            HistogramData m_histogramData = new HistogramData();

            /// <summary>
            /// whiteMaxTriangle starts at the placeholder width of 1. setDimensions then rebuilds
            /// both marker positions from the 0..256 colour range.
            /// </summary>
            public histogramBasePanel()
            {
                blackMinTriangle = 0;
                whiteMaxTriangle = m_dataWidth;
                m_colorMin = 0;
                m_colorMax = triRange;

                setDimensions();
                m_channel = ImageChannelView.RGB;
                this.Resize += histogramBasePanel_Resize;
            }

            /// <summary>
            /// Repaints the whole panel after a resize; the histogram bitmap itself is rebuilt in
            /// OnLayout.
            /// </summary>
            private void histogramBasePanel_Resize(object sender, EventArgs e)
            {
                this.Invalidate();
            }

            /// <summary>
            /// Computes the layout from the panel size, places the markers from the stored colour
            /// range, and keeps a histogram bitmap of size data width × (gray bar − chart top). The
            /// bitmap is reused when the size is unchanged and dropped when the panel is too short,
            /// which turns CreateHistogramImage and AutoClamp into no-ops.
            /// </summary>
            private void setDimensions()
            {
                m_axisY = triWidth;
                m_dataWidth = (Size.Width - m_axisY) - rightMargin;
                if (m_dataWidth <= 0)
                    m_dataWidth = 1;

                m_chartTop = topMargin;
                // Height minus chart top, gray bar, top margin and bottom margin, e.g. 540 - 10 -
                // 10 - 10 - 15 = 495.
                m_dataHeight = Size.Height - m_chartTop - barHeight - topMargin - bottomMargin;
                m_axisX = m_chartTop + m_dataHeight;
                m_axisGrayBar = m_axisX + topMargin; ;

                // Converts the stored 0..256 values back into marker pixels for the new width, so
                // the markers keep their values when the panel is resized.
                pixelMin = m_colorMin;
                pixelMax = m_colorMax;

                lock (m_histogramLock)
                {
                    if ((m_dataWidth > 0) && (m_axisGrayBar > m_chartTop))
                    {
                        if (m_histogramImage != null)
                        {
                            if (m_histogramImage.Width != m_dataWidth)
                                m_histogramImage = null;
                            else if (m_histogramImage.Height != (m_axisGrayBar - m_chartTop))
                                m_histogramImage = null;
                        }

                        if (m_histogramImage == null)
                        {
                            m_histogramImage = new Bitmap(m_dataWidth, m_axisGrayBar - m_chartTop);
                        }
                    }
                    else
                    {
                        m_histogramImage = null;
                    }
                }
            }

            /// <summary>
            /// Triangle with its tip on the gray bar's top edge, its base triHeight below, and
            /// triWidth to each side of the marker.
            /// </summary>
            private Point[] triMarker(int x)
            {
                x += m_axisY;
                return new Point[] { new Point(x, m_axisGrayBar), new Point(x + triWidth, triHeight + m_axisGrayBar), new Point(x - triWidth, triHeight + m_axisGrayBar) };
            }

            /// <summary>
            /// Hit test for the marker band, which runs from the gray bar's top to triHeight below
            /// it. White is checked first, so where the markers overlap, the max marker is the one
            /// grabbed.
            /// </summary>
            private int mouseOver(Point p)
            {
                int x = p.X - m_axisY;

                if (p.Y < m_axisGrayBar)
                    return 0;

                if (p.Y > triHeight + m_axisGrayBar)
                    return 0;

                if ((x > whiteMaxTriangle - triWidth) && (x < whiteMaxTriangle + triWidth))
                    return 1;

                if ((x > blackMinTriangle - triWidth) && (x < blackMinTriangle + triWidth))
                    return 2;

                return 0;
            }

            /// <summary>
            /// Redraws the histogram bitmap only when the layout's data size actually changed,
            /// which avoids redrawing on every layout pass.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs levent)
            {
                int previousWidth = m_dataWidth;
                int previousHeight = m_dataHeight;
                setDimensions();
                if ((previousWidth != m_dataWidth) || (previousHeight != m_dataHeight))
                    if (m_dataWidth > 0)
                        CreateHistogramImage(m_channel);

                base.OnLayout(levent);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                m_mouseSelect = mouseOver(e.Location);

                base.OnMouseDown(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                m_mouseSelect = 0;
                base.OnMouseUp(e);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                this.Cursor = Cursors.Arrow;
                if (Form.ActiveForm == this.FindForm())
                    this.Focus();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                this.Cursor = Cursors.Arrow;
            }

            /// <summary>
            /// The values are saved on entry so the colour callback fires only when this move
            /// actually changed something.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                ImageChannelView colorchannel = m_channel;
                int colorMin = m_colorMin;
                int colorMax = m_colorMax;

                Rectangle zone;
                int mouseX = e.X - m_axisY;

                // Clamps to 0..width-1, so a drag past the right end gives at most
                // 256*(width-1)/width, e.g. 256*414/415 = 255.
                if ( mouseX < 0 )
                    mouseX = 0;
                else if( mouseX >= m_dataWidth)
                    mouseX = m_dataWidth -1;


                if (m_mouseSelect == 2)
                {
                    // Integer scaling from pixels to the 0..256 range, e.g. x 207 of 415 gives
                    // 52992 / 415 = 127.
                    if (m_dataWidth > 0)
                        m_colorMin = triRange * mouseX / m_dataWidth;

                    // Invalidates the marker's old 21-pixel-wide strip before moving it and the
                    // new strip after, so only those areas repaint.
                    zone = new Rectangle(m_axisY + blackMinTriangle - triWidth, m_axisGrayBar, 2 * triWidth + 1, triHeight + 1);
                    this.Invalidate(zone);
                    blackMinTriangle = mouseX;
                    zone = new Rectangle(m_axisY + blackMinTriangle - triWidth, m_axisGrayBar, 2 * triWidth + 1, triHeight + 1);
                    this.Invalidate(zone);
                }
                else if (m_mouseSelect == 1)
                {
                    if (m_dataWidth > 0)
                        m_colorMax = triRange * mouseX / m_dataWidth;
                    zone = new Rectangle(m_axisY + whiteMaxTriangle - triWidth, m_axisGrayBar, 2 * triWidth + 1, triHeight + 1);
                    this.Invalidate(zone);
                    whiteMaxTriangle = mouseX;                  
                    zone = new Rectangle(m_axisY + whiteMaxTriangle - triWidth, m_axisGrayBar, 2 * triWidth + 1, triHeight + 1);
                    this.Invalidate(zone);
                }
                else
                {
                    // Without a drag, the cursor becomes a hand only while it is over a marker.
                    switch (mouseOver(e.Location))
                    {
                        case 1:
                        case 2:
                            this.Cursor = Cursors.Hand;
                            break;
                        default:
                            this.Cursor = Cursors.Arrow;
                            break;
                    }
                }

                base.OnMouseMove(e);

                if ((colorchannel != m_channel) ||
                    (colorMin != m_colorMin) ||
                    (colorMax != m_colorMax))
                {
                    m_publishColorChanges(m_channel, m_colorMin, m_colorMax);
                }
            }

            internal void SetColorCallback(SetColorsDelegate callback)
            {
                m_publishColorChanges = callback;
            }

            /// <summary>
            /// Left empty so the background is not erased before painting; OnPaint fills every
            /// region itself.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;

                // White fills for the left column, the strip above the chart, the area right of
                // the data, and everything from the gray bar down, i.e. all parts the histogram
                // bitmap does not cover.
                g.FillRectangle(Brushes.White,
                   new Rectangle(0, 0, m_axisY, this.Height));

                g.FillRectangle(Brushes.White,
                    new Rectangle(m_axisY, 0, m_dataWidth, m_chartTop));
                g.FillRectangle(Brushes.White,
                    new Rectangle(m_axisY + m_dataWidth, 0,
                    Width - m_axisY + m_dataWidth, Height));

                g.FillRectangle(Brushes.White,
                    new Rectangle(m_axisY, m_axisGrayBar, m_dataWidth,
                    Height - m_axisGrayBar));

                lock (m_histogramLock)
                {
                    if (m_histogramImage != null)
                    {
                        g.DrawImage(m_histogramImage, m_axisY, m_chartTop,
                            m_dataWidth, m_histogramImage.Height);
                    }
                }
                // Tick spacing widens as the panel narrows: 32 by default, 64 below 160 px, 128
                // below 80 px, and a single interval below 40 px.
                int hinterval = 32;
                if (m_dataWidth < 160)
                    hinterval = 64;
                if (m_dataWidth < 80)
                    hinterval = 128;
                if (m_dataWidth < 40)
                    hinterval = 256;
                for (int i = 0; i <= triRange; i += hinterval)
                {
                    int data;
                    // The last tick is drawn and labelled at 255, the top bin, instead of at 256.
                    if (i == triRange)
                        data = triRange - 1;
                    else
                        data = i;
                    // Maps a bin to x with rounding, e.g. bin 128 at width 415 gives 10 + 0.5 +
                    // 207.5 = 218.
                    int pos = (int)((m_axisY) + .5f + data * m_dataWidth / (float)256);

                    g.DrawLine(Pens.Black, pos, m_axisGrayBar, pos, m_axisGrayBar + topMargin);
                    SizeF txtsize = g.MeasureString(data.ToString(), Font);
                    // Half the label width, used to centre the number under its tick.
                    int txtpos = (int)(.5f + txtsize.Width / 2.0f);
                    g.DrawString(data.ToString(), Font, Brushes.Black, pos - txtpos, m_axisGrayBar + topMargin);
                }
                g.DrawLine(Pens.Black, m_axisY - 1, m_chartTop, m_axisY - 1, m_axisGrayBar);
                // The min marker is drawn filled black and the max marker filled white.
                g.DrawPolygon(Pens.Black, triMarker(blackMinTriangle));
                g.FillPolygon(Brushes.Black, triMarker(blackMinTriangle));
                g.DrawPolygon(Pens.Black, triMarker(whiteMaxTriangle));
                g.FillPolygon(Brushes.White, triMarker(whiteMaxTriangle));
            }

            /// <summary>
            /// A null bitmap resets the range to 0..256, empties the data and draws a blank chart.
            /// Otherwise the histogram is computed into the bitmap only when its Tag is empty.
            /// </summary>
            public void SetImage(Bitmap bmp)
            {
                if (bmp == null)
                {
                    m_colorMin = 0;
                    m_colorMax = triRange;
                    m_histogramData = new HistogramData();
                    setDimensions();
                    CreateHistogramImage(m_channel);
                    return;
                }

                if (null == bmp.Tag)
                {
                    Histogram.ComputeHistogram(bmp, triRange);
                }

                // GetType is called on the Tag, so it must be non-null after ComputeHistogram. A
                // Tag of any other type keeps the previous histogram data. The colour range is not
                // changed here; AutoClamp does that.
                if ( typeof(HistogramData) == bmp.Tag.GetType())
                    m_histogramData = (HistogramData)bmp.Tag;
                CreateHistogramImage(m_channel);
            }

            /// <summary>
            /// Draw bars of data for 3 channels with the 3rd in front
            /// </summary>
            private void drawChannels(Graphics g,
                                   int[] p1, int[] p2, int[] p3,
                                   int max1, int max2, int max3,
                                   Brush c1, Brush c2, Brush c3)
            {
                float barWidth;
                int bar;
                if (p1 != null)
                {
                    // First set the W x H area to gray
                    barWidth = (float)m_dataWidth / (triRange + 1);
                    // Each of the 256 bins is 1/257 of the width, e.g. 415 / 257 ≈ 1.61 px. Only
                    // bins with a nonzero count in the first channel are drawn.
                    for (bar = 0; bar < triRange; bar++)             // For each bar
                    {
                        if (p1[bar] != 0)
                        {
                            // The lock is re-entrant, so taking it while CreateHistogramImage
                            // already holds it does not block.
                            lock (m_histogramLock)
                            {
                                g.FillRectangle(  Brushes.DarkGray,
                                                        bar * barWidth,         // x
                                                        m_dataHeight + 1,       // y
                                                        barWidth,               // width
                                                        m_histogramImage.Height - m_dataHeight
                                                        ); // height
                            }

                            // Each channel is scaled against its own maximum, so every channel's
                            // tallest bin reaches the full data height.
                            float Channel1 = (float)p1[bar] * m_dataHeight / max1;
                            float Channel2 = (float)p2[bar] * m_dataHeight / max2;
                            float Channel3 = (float)p3[bar] * m_dataHeight / max3;

                            // Figure out which orders have to be drawn
                            float FirstHeight;
                            float SecondHeight;
                            float ThirdHeight;
                            Brush FirstColor;
                            Brush SecondColor;
                            Brush ThirdColor;
                            // Sorts the three heights from tallest to shortest. The tallest is
                            // drawn only above the second, the second only above the third, and
                            // the third from the baseline, so each colour stays visible. E.g. R
                            // 100, G 50, B 80 gives R from 100 to 80, B from 80 to 50, and G from
                            // 50 down.
                            if (Channel1 >= Channel2)
                            {
                                if (Channel1 >= Channel3)
                                {
                                    FirstHeight = Channel1;
                                    FirstColor = c1;
                                    SecondHeight = Channel3;
                                    SecondColor = c3;
                                }
                                else
                                {
                                    FirstHeight = Channel3;
                                    FirstColor = c3;
                                    SecondHeight = Channel1;
                                    SecondColor = c1;
                                }

                                if (Channel2 >= SecondHeight)
                                {
                                    ThirdHeight = SecondHeight;
                                    ThirdColor = SecondColor;
                                    SecondHeight = Channel2;
                                    SecondColor = c2;
                                }
                                else
                                {
                                    ThirdHeight = Channel2;
                                    ThirdColor = c2;
                                }

                            }
                            else
                            {
                                if (Channel2 >= Channel3)
                                {
                                    FirstHeight = Channel2;
                                    FirstColor = c2;
                                    SecondHeight = Channel3;
                                    SecondColor = c3;
                                }
                                else
                                {
                                    FirstHeight = Channel3;
                                    FirstColor = c3;
                                    SecondHeight = Channel2;
                                    SecondColor = c2;
                                }
                                if (Channel1 <= SecondHeight)
                                {
                                    ThirdHeight = Channel1;
                                    ThirdColor = c1;
                                }
                                else
                                {
                                    ThirdHeight = SecondHeight;
                                    ThirdColor = SecondColor;
                                    SecondHeight = Channel1;
                                    SecondColor = c1;
                                }
                            }

                            g.FillRectangle(FirstColor,
                                                 bar * barWidth,             // x
                                                 m_dataHeight - FirstHeight,        // y
                                                 barWidth,                 // width
                                                 FirstHeight - SecondHeight
                                                 );
                            g.FillRectangle(SecondColor,
                                                 bar * barWidth,             // x
                                                 m_dataHeight - SecondHeight,         // y
                                                 barWidth,                     // width
                                                 SecondHeight - ThirdHeight
                                                 );
                            g.FillRectangle(ThirdColor,
                                                 bar * barWidth,                 // x
                                                 m_dataHeight - ThirdHeight,             // y
                                                 barWidth,                     // width
                                                 ThirdHeight
                                                 );
                        }
                    }
                }
            }

            /// <summary>
            /// Draws one channel's bars from the baseline, scaled to its own maximum. In RGBA mode
            /// this runs after drawChannels, so alpha bars are painted over the colour bars.
            /// </summary>
            private void drawChannel(Graphics g, int[] p, int max, Brush barColor)
            {
                float barWidth;
                int bar;
                if (p != null)
                {
                    // First set the W x H area to gray
                    barWidth = (float)m_dataWidth / (triRange + 1);
                    for (bar = 0; bar < triRange; bar++)
                    {
                        if (p[bar] != 0)
                        {
                            float Channel1 = (float)p[bar] * m_dataHeight / max;
                            lock (m_histogramLock)
                            {
                                g.FillRectangle(  Brushes.DarkGray,
                                        bar * barWidth,         // x
                                        m_dataHeight + 1,       // y
                                        barWidth,               // width
                                        m_histogramImage.Height - m_dataHeight);
                            
                                g.FillRectangle(  barColor,
                                        bar * barWidth,         // x
                                        m_dataHeight - Channel1,// y
                                        barWidth,               // width
                                        Channel1
                                        ); 
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Redraws the histogram bitmap for a channel: white data area, black baseline at the
            /// data height, and a light gray strip below. The channel is stored only when a bitmap
            /// exists, so a call made while the panel is too small changes nothing.
            /// </summary>
            public void CreateHistogramImage(ImageChannelView channel)
            {
                lock (m_histogramLock)
                {
                    if (m_histogramImage != null)
                    {
                        m_channel = channel;
                        Graphics g = Graphics.FromImage(m_histogramImage);
                        g.FillRectangle(Brushes.White,
                            new Rectangle(0, 0, m_dataWidth, m_dataHeight));
                        g.DrawLine(Pens.Black, 0, m_dataHeight, m_dataWidth, m_dataHeight);
                        int height = m_histogramImage.Height;
                        g.FillRectangle(Brushes.LightGray,
                            new Rectangle(0, m_dataHeight + 1, m_dataWidth, height - m_dataHeight));

                        switch (m_channel)
                        {
                            case ImageChannelView.RGB:
                                drawChannels(g,
                                           m_histogramData.R.histogramValues,
                                           m_histogramData.G.histogramValues,
                                           m_histogramData.B.histogramValues,
                                           m_histogramData.R.maxValue,
                                           m_histogramData.G.maxValue,
                                           m_histogramData.B.maxValue,
                                           Brushes.Red, Brushes.Green, Brushes.Blue);
                                break;

                            case ImageChannelView.RGBA:
                                drawChannels(g,
                                           m_histogramData.R.histogramValues,
                                           m_histogramData.G.histogramValues,
                                           m_histogramData.B.histogramValues,
                                           m_histogramData.R.maxValue,
                                           m_histogramData.G.maxValue,
                                           m_histogramData.B.maxValue,
                                           Brushes.Red, Brushes.Green, Brushes.Blue);

                                drawChannel(g,
                                            m_histogramData.A.histogramValues,
                                            m_histogramData.A.maxValue,
                                            Brushes.Yellow);
                                break;

                            case ImageChannelView.GrayScale:
                                drawChannel(g,
                                            m_histogramData.RGB.histogramValues,
                                            m_histogramData.RGB.maxValue,
                                            Brushes.Gray);
                                break;

                            case ImageChannelView.ChannelRed:
                                drawChannel(g,
                                            m_histogramData.R.histogramValues,
                                            m_histogramData.R.maxValue,
                                            Brushes.Red);
                                break;

                            case ImageChannelView.ChannelGreen:
                                drawChannel(g,
                                            m_histogramData.G.histogramValues,
                                            m_histogramData.G.maxValue,
                                            Brushes.Green);
                                break;

                            case ImageChannelView.ChannelBlue:
                                drawChannel(g,
                                            m_histogramData.B.histogramValues,
                                            m_histogramData.B.maxValue,
                                            Brushes.Blue);
                                break;

                            case ImageChannelView.ChannelAlpha:
                                drawChannel(g,
                                            m_histogramData.A.histogramValues,
                                            m_histogramData.A.maxValue,
                                            Brushes.Yellow);
                                break;
                        }
                        g.Dispose();
                    }
                }
            }

            /// <summary>
            /// Does nothing without a bitmap. bReset restores the full 0..256 range; otherwise the
            /// range is taken from the histogram's clamp values for the current channel, with RGB,
            /// RGBA and GrayScale all using the combined RGB statistics.
            /// </summary>
            public void AutoClamp(bool bReset)
            {
                lock (m_histogramLock)
                {
                    if (m_histogramImage != null)
                    {
                        if (bReset)
                        {
                            m_colorMin = 0;
                            m_colorMax = triRange;
                        }
                        else
                        {
                            switch (m_channel)
                            {
                                case ImageChannelView.RGB:
                                case ImageChannelView.RGBA:
                                case ImageChannelView.GrayScale:
                                    m_colorMin = m_histogramData.RGB.minClamp;
                                    m_colorMax = m_histogramData.RGB.maxClamp;
                                    break;

                                case ImageChannelView.ChannelRed:
                                    m_colorMin = m_histogramData.R.minClamp;
                                    m_colorMax = m_histogramData.R.maxClamp;
                                    break;

                                case ImageChannelView.ChannelGreen:
                                    m_colorMin = m_histogramData.G.minClamp;
                                    m_colorMax = m_histogramData.G.maxClamp;
                                    break;
                                case ImageChannelView.ChannelBlue:
                                    m_colorMin = m_histogramData.B.minClamp;
                                    m_colorMax = m_histogramData.B.maxClamp;
                                    break;
                                case ImageChannelView.ChannelAlpha:
                                    m_colorMin = m_histogramData.A.minClamp;
                                    m_colorMax = m_histogramData.A.maxClamp;
                                    break;
                            }
                        }

                        // Moves the markers to the new values and repaints.
                        pixelMin = m_colorMin;
                        pixelMax = m_colorMax;
                        Invalidate();
                    }
                }
            }

            /// <summary>
            /// Converts between marker pixels and the 0..256 range with rounding, e.g. value 128 at
            /// width 415 sets the marker to (int)(0.5 + 207.5) = 208, which reads back as
            /// 208*256/415 ≈ 128.3.
            /// </summary>
            public float pixelMin
            {
                get { return ((float)(blackMinTriangle) * triRange / m_dataWidth); }
                set { blackMinTriangle = (int)(.5f + value * m_dataWidth / triRange); }
            }
            public float pixelMax
            {
                get { return ((float)(whiteMaxTriangle) * triRange / m_dataWidth); }
                set { whiteMaxTriangle = (int)(.5f + value * m_dataWidth / triRange); }
            }
            public int ColorMin
            {
                get { return m_colorMin; }
            }
            public int ColorMax
            {
                get { return m_colorMax; }
            }
        }

        /// <summary>
        /// Draws the current bitmap at any zoom with drag-to-pan, applying the colour matrix built
        /// from the channel and min/max, and caches the rendered view until zoom, pan, size, image
        /// or mapping change. It also reports the pixel under the mouse to a label callback, draws
        /// crosshairs for pixel picking, overlays a busy indicator, and offers a save command in
        /// its context menu.
        /// </summary>
        public class mainImagePanel : Panel
        {
            /// <summary>
            /// Min/max copied from the histogram by SetColorMinMax, read when SetColorClampMapping
            /// builds the matrix.
            /// </summary>
            int m_colorMin2 = 0;
            int m_colorMax2;

            #region Event handlers

            public event EventHandler<TextureSaveCommandEventArguments> SaveTexture;

            /// <summary>
            /// Copies the delegate to a local before testing it. The result tells
            /// OnCommandSaveTexture whether a subscriber handled the save, in which case its own
            /// file writing is skipped.
            /// </summary>
            public bool InvokeTextureSave(TextureSaveCommandEventArguments e)
            {
                EventHandler<TextureSaveCommandEventArguments> handler = SaveTexture;

                if (handler != null)
                    handler(this, e);
                return (handler != null);
            }

            #endregion

            /// <summary>
            /// Prebuilds the 100x25 "calculating" overlay once: gray border, light fill, and the
            /// localized text centred.
            /// </summary>
            public mainImagePanel()
            {
                // Make a bitmap to show the caculating image
                m_busyImage = new Bitmap(100, 25);
                Graphics g = Graphics.FromImage(m_busyImage);
                g.DrawRectangle(Pens.Gray,
                    new Rectangle(0, 0, m_busyImage.Width - 1, m_busyImage.Height - 1));
                g.FillRectangle(Brushes.WhiteSmoke,
                    new Rectangle(1, 1, m_busyImage.Width - 2, m_busyImage.Height - 2));
                string text = Program.ResourceManager.GetString( "CalculatingIndicatorText", Program.CultureInfo );
                SizeF textsize = g.MeasureString(text, this.Font);
                int h = (int)(Math.Round(m_busyImage.Width - textsize.Width)) / 2;
                int v = (int)(Math.Round(m_busyImage.Height - textsize.Height)) / 2;
                g.DrawString(text, this.Font, Brushes.Black, new Point(h, v));

                g.Dispose();

                // Also sets the default save extension and filter list for the dialog.
                AllowDDSSave = false;

                // Create the context menu
                this.ContextMenu = new ContextMenu();

                // The single menu item, index 0, which ContextMenu_Popup enables or disables.
                MenuItem menuItemSave = new MenuItem(LocalizationStrings.Texture_Save, OnCommandSaveTexture);
                this.ContextMenu.MenuItems.Add(menuItemSave);
                this.ContextMenu.Popup += ContextMenu_Popup;
            }

            public Bitmap GetCurrentImage { get { return this.m_currentImage; } }

            #region Set externally

            /// <summary>
            /// set the delegate to show the pixel and color information
            /// </summary>
            internal void SetLabelCallback(LabelCallback slc)
            {
                m_labelCallback = slc;
            }

            /// <summary>
            /// Locks on the overlay bitmap while changing the counter. DecrementBusy never goes
            /// below zero, so increment, increment, decrement still leaves the overlay shown.
            /// </summary>
            internal void SetBusyIndicator(ImageViewer.BUSY busyoperator)
            {
                lock (m_busyImage)
                {
                    switch (busyoperator)
                    {
                        case BUSY.SetNotBusy:
                            m_busyCount = 0;
                            break;
                        case BUSY.SetBusy:     
                            m_busyCount = 1;
                            break;

                        case BUSY.IncrementBusy:
                            m_busyCount++;
                            break;
                        case BUSY.DecrementBusy:
                            if (m_busyCount > 0)
                                m_busyCount--;
                            break;
                    }  
                }
                Invalidate();
            }

            /// <summary>
            /// The old cache is dropped and the background marked for clearing, since the new image
            /// may cover a different area. resetZoom fits the whole image; otherwise the current
            /// zoom and centre are kept and clamped to the new image.
            /// </summary>
            internal void SetImage(Bitmap image, bool resetZoom)
            {
                CachedImage = null;

                m_currentImage = image;
                m_ClearBackground = true;

                if (image != null)
                {
                    if (resetZoom)
                        ApplyBestFit();
                    UpdateImagePlacement(false);
                }

                // Rebuilds the matrix for the new image from the min/max already stored, so
                // callers set those first.
                this.SetColorClampMapping(m_colorChannel);

                // Removes any crosshair placed by DrawCrosshairs.
                m_drawCrosshairs = false;   //removes the crosshair
                this.Invalidate();
            }

            internal Size ImageSize
            {
                get 
                {
                    if (m_currentImage == null)
                        return new Size(0,0);
                    else
                    return m_currentImage.Size; 
                }
            }
            /// <summary>
            /// An image for the drawing area
            /// </summary>
            private Bitmap CachedImage
            {
                get { return m_cachedImage; }
                // The setter disposes the previous bitmap, so this panel owns every bitmap
                // assigned here.
                set
                {
                    // Get rid of the current cached image before replacing it
                    if (m_cachedImage != null)
                        m_cachedImage.Dispose();
                    m_cachedImage = value;
                }
            }

            /// <summary>
            /// Besides the crosshair position, it sets the reference point and the location shown
            /// in the tooltip to the same image pixel.
            /// </summary>
            internal void DrawCrosshairs(int x, int y)
            {
                m_drawCrosshairs = true;
                m_crosshairsX = x;
                m_crosshairsY = y;
                m_referencePoint = new PointF(x, y);
                m_imageLoc.X = x;
                m_imageLoc.Y = y;
            }

            /// <summary>
            /// Only stores the values and drops the cache. The matrix changes on the next
            /// SetColorClampMapping.
            /// </summary>
            internal void SetColorMinMax(int min, int max)
            {
                m_colorMin2 = min;
                m_colorMax2 = max;
                CachedImage = null;
            }

            /// <summary>
            /// The channel is stored even without an image, and the matrix is applied once an image
            /// exists.
            /// </summary>
            internal void SetColorClampMapping(ImageChannelView colorChannel)
            {
                CachedImage = null;
                m_colorChannel = colorChannel;

                if( m_currentImage == null)
                {    return;
                }

                // A matrix is needed unless the view is RGBA over the full range; e.g. RGBA with
                // 0..256 clears the matrix and draws the bitmap unchanged.
                bool bColorClamp = (m_colorMin2 > 0) || (m_colorMax2 < 255) || (m_colorChannel != ImageChannelView.RGBA);
                if (bColorClamp)
                {
                    ColorMatrix mtx = Histogram.getColorMatrix(m_colorChannel, m_colorMin2, m_colorMax2);
                    m_imageAttributes.SetColorMatrix(mtx, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                }
                else
                {
                    //This call removes the color matrix
                    m_imageAttributes.ClearColorMatrix(ColorAdjustType.Bitmap);
                }
            }

            /// <summary>
            /// Multiplies the on-screen size of one image pixel. There is no lower limit, but the
            /// result is capped at 16. An empty pivot keeps the centre; otherwise the pivot image
            /// point stays under the same screen spot.
            /// </summary>
            internal void zoomImage(float multiplier, PointF pivotLocationInImage)
            {
                if (m_zoomLock)
                    return;
                float oldSize = m_pixelSize;
                m_pixelSize *= multiplier;
                // At size 12 a factor of 2 would give 24. The size becomes 16 and the factor 16 /
                // 12 ≈ 1.33, so the pivot math below uses the change that really happened.
                if (m_pixelSize > s_maxPixelSize)
                {
                    m_pixelSize = s_maxPixelSize;
                    multiplier = s_maxPixelSize / oldSize;
                }

                if (pivotLocationInImage.IsEmpty == false)
                {
                    // new centre = pivot + (centre − pivot) / factor. E.g. centre x 100, pivot
                    // 120, factor 2 gives 110; the pivot's screen offset, 20 × old size before,
                    // equals 10 × double size after.
                    PointF img2pt = new PointF(m_drawingCenter.X - pivotLocationInImage.X,
                                               m_drawingCenter.Y - pivotLocationInImage.Y);
                    m_drawingCenter.X = pivotLocationInImage.X + img2pt.X / multiplier;
                    m_drawingCenter.Y = pivotLocationInImage.Y + img2pt.Y / multiplier;
                }

                // Clamps the new centre to the image edges, or refits when the image now fits on
                // both axes.
                UpdateImagePlacement(false);
                setCursor();

                CachedImage = null;
                Invalidate();
            }

            internal void SetViewMode(VIEWMODE viewmode)
            {
                CachedImage = null;
                m_viewMode = viewmode;
            }

            internal void EnablePixelSelection(VoidPixelCallback pixelCallback)
            {
                m_pixelCallback = pixelCallback;
            }

            #endregion

            /// <summary>
            /// The control's centre shows m_drawingCenter, and each image unit is m_pixelSize
            /// screen pixels. E.g. width 636, centre 50, size 4, x 60 gives 318 + 40 = 358. The
            /// result is truncated to whole pixels.
            /// </summary>
            private Point MapImageToControl(PointF imagePoint)
            {
                SizeF controlSize = GetControlSize();

                float hhalf = controlSize.Width * 0.5f;
                float vhalf = controlSize.Height * 0.5f;

                float X = imagePoint.X - m_drawingCenter.X;
                float Y = imagePoint.Y - m_drawingCenter.Y;
                float controlX = hhalf + X * m_pixelSize;
                float controlY = vhalf + Y * m_pixelSize;

                return new Point((int)controlX, (int)controlY);
            }

            /// <summary>
            /// Exact inverse of MapImageToControl, without rounding, so callers truncate when they
            /// need a pixel index.
            /// </summary>
            private PointF MapControlToImage(Point controlPoint)
            {
                SizeF controlSize = GetControlSize();

                float hhalf = controlSize.Width * 0.5f;
                float vhalf = controlSize.Height * 0.5f;

                float X = controlPoint.X - hhalf;
                float Y = controlPoint.Y - vhalf;

                float imageX = X / m_pixelSize;
                float imageY = Y / m_pixelSize;

                return new PointF(m_drawingCenter.X + imageX, m_drawingCenter.Y + imageY);
            }

            private SizeF GetControlSize()
            {
                Rectangle rect = this.ClientRectangle;
                SizeF controlSize = new SizeF(rect.Width, rect.Height);
                return controlSize;
            }

            /// <summary>
            /// Accepts only points mapping into [0, width) × [0, height) of the image.
            /// </summary>
            private bool IsControlLocationInsideImage(Point controlPoint)
            {
                if (m_currentImage == null)
                    return false;

                PointF imageLocation = MapControlToImage(controlPoint);

                if (imageLocation.X < 0)
                    return false;

                if (imageLocation.Y < 0)
                    return false;

                if (imageLocation.X >= m_currentImage.Width)
                    return false;

                if (imageLocation.Y >= m_currentImage.Height)
                    return false;

                return true;
            }

            /// <summary>
            /// Picks the scale of the limiting axis so the whole image fits. E.g. 800x600 (aspect
            /// 1.33) in 636x541 (1.18) is width-bound at 636 / 800 = 0.795 screen px per image px.
            /// Under ZoomLock nothing changes.
            /// </summary>
            private void ApplyBestFit()
            {
                if  (m_currentImage == null)
                    return;

                if (m_zoomLock)
                    return;

                float imageWidth = m_currentImage.Width;
                float imageHeight = m_currentImage.Height;

                SizeF controlSize = GetControlSize();

                float imageAspect = imageWidth / imageHeight;
                float controlAspect = controlSize.Width / controlSize.Height;

                if (imageAspect > controlAspect)
                {
                    m_pixelSize = controlSize.Width / imageWidth;
                }
                else
                {
                    m_pixelSize = controlSize.Height / imageHeight;
                }
                m_drawingCenter = new PointF(imageWidth * 0.5f, imageHeight * 0.5f);

                // Non-scrollable means OnLayout refits on resize and the cursor stays an arrow.
                m_scrollable = false;

                // Passes true so only the visible region is recomputed; the false path can call
                // back into ApplyBestFit.
                UpdateImagePlacement(true);
            }

            /// <summary>
            /// Sets the centre without clamping and does not drop the cache or repaint.
            /// </summary>
            public void SetCenterPoint(Point p)
            {
                m_drawingCenter.X = p.X;
                m_drawingCenter.Y = p.Y;
                UpdateImagePlacement(true);
            }

            /// <summary>
            /// Ensure that the image remains centered or placed to fill the view area by
            /// adjusting the center of the image.
            /// </summary>
            private void UpdateImagePlacement(bool dontMove)
            {
                // multiple conditions must be met if the image is to recenter to fill the control panel.

                if (m_currentImage == null)
                    return;

                SizeF controlSize = GetControlSize();

                // Screen positions of the image's two corners under the current centre and scale.
                Point topLeftPt = MapImageToControl(new PointF(0, 0));
                Point bottomRightPt = MapImageToControl(new PointF(m_currentImage.Width, m_currentImage.Height));

                if (!dontMove)
                {
                    float imageWidth = m_currentImage.Width * m_pixelSize;
                    float imageHeight = m_currentImage.Height * m_pixelSize;

                    int dim = 0;

                    // On an axis where the zoomed image is larger than the control, the centre is
                    // shifted just enough to close any gap at either end.
                    if (imageWidth > controlSize.Width)
                    {
                        // image wider than its control box
                        if (topLeftPt.X > 0)
                        {
                            // left edge of image is off screen to the right
                            // Move the left edge to the left side

                            float centerShift = (float)topLeftPt.X / m_pixelSize;
                            // E.g. left edge at x 40 with size 2 moves the centre 20 image units,
                            // which slides the image 40 px left so its edge meets the control's
                            // edge.
                            m_drawingCenter.X += centerShift;
                        }
                        else if (bottomRightPt.X < controlSize.Width)
                        {
                            // Same correction for a gap on the right: the image moves right until
                            // its right edge meets the control's right edge.
                            float centerShift = (float)(controlSize.Width - bottomRightPt.X) / m_pixelSize;
                            m_drawingCenter.X -= centerShift;
                        }
                    }
                    else
                    {
                        // this dimension of the image fits entirely in the control panel

                        m_drawingCenter.X = m_currentImage.Width * 0.5f;
                        dim++;
                    }

                    // Vertical counterpart of the horizontal correction above.
                    if (imageHeight > controlSize.Height)
                    {
                        if (topLeftPt.Y > 0)
                        {
                            float centerShift = (float)topLeftPt.Y / m_pixelSize;
                            m_drawingCenter.Y += centerShift;
                        }
                        else if (bottomRightPt.Y < controlSize.Height)
                        {
                            float centerShift = (float)(controlSize.Height - bottomRightPt.Y) / m_pixelSize;
                            m_drawingCenter.Y -= centerShift;
                        }
                    }
                    else
                    {
                        m_drawingCenter.Y = m_currentImage.Height * 0.5f;
                        dim++;
                    }

                    // Scrollable by default here; ApplyBestFit below resets it when both axes fit.
                    m_scrollable = true;

                    // When both axes fit, the image is refitted, so zooming out past the fit snaps
                    // back to the fitted view.
                    if (dim == 2)
                    {
                        ApplyBestFit();
                        return;
                    }
                }

                // what part of the image will be displayed in the control panel?
                PointF p0 = MapControlToImage(new Point(0, 0));
                PointF p1 = MapControlToImage(new Point((int)controlSize.Width, (int)controlSize.Height));
                SizeF off = new SizeF(p1.X - p0.X, p1.Y - p0.Y);
                // Image-space rectangle the control currently shows; OnPaint uses it as the source
                // rectangle when drawing the image into the cache.
                m_imageProjection = new RectangleF(p0, off);
            }

            private int ceil(double x)
            {
                return (int)Math.Ceiling(x);
            }

            /// <summary>
            /// Hand cursor while the view can be panned, arrow when the whole image is fitted.
            /// </summary>
            private void setCursor()
            {
                if (m_scrollable)
                    this.Cursor = Cursors.Hand;
                else
                    this.Cursor = Cursors.Arrow;
            }

            /// <summary>
            /// Undoes mouseEnter. Sends the X = -1 signal to the label callback, stops crosshair
            /// tracking, and restores the cursor.
            /// </summary>
            private void mouseLeft()
            {
                if (m_labelCallback != null)
                {
                    m_labelCallback(new Point(-1, 0), Color.Transparent, -1, VIEWMODE.Color);
                    m_imageLoc.X = -1;
                    m_imageLoc.Y = -1;
                }

                if (m_pixelCallback != null)
                {
                    this.Invalidate();
                    m_pixelCallbackEnabled = false;
                }

                this.Cursor = Cursors.Arrow;

                // m_hide counts Cursor.Hide calls. Cursor.Show is called once for each, only when
                // the active form belongs to this application.
                if (null != Form.ActiveForm)
                {
                    if (Application.OpenForms.Cast<Form>().Contains(Form.ActiveForm))
                        while (m_hide > 0)
                        {
                            Cursor.Show();
                            m_hide--;
                        }
                }
                m_mouseEnter = false;
                // Repaints so a crosshair set by DrawCrosshairs returns to its stored point after
                // the mouse-following one disappears.
                if (m_drawCrosshairs)
                    Invalidate();
            }

            /// <summary>
            /// Only with an image. While pixel picking is on, the system cursor is hidden once
            /// (m_hide goes from 0 to 1) because the drawn crosshair replaces it.
            /// </summary>
            private void mouseEnter()
            {
                if (m_currentImage != null)
                {
                    m_mouseEnter = true;

                    if (null != Form.ActiveForm)
                    {
                        if ((Application.OpenForms.Cast<Form>().Contains(Form.ActiveForm)) && (m_pixelCallback != null))
                        {
                            m_pixelCallbackEnabled = true;
                            Invalidate();

                            while (m_hide <= 0)
                            {
                                Cursor.Hide();
                                m_hide++;
                            }
                        }
                    }
                }
                setCursor();
            }

            /// <summary>
            /// draw a crosshair on the control around a point 'p'
            /// </summary>
            protected void DrawCrosshair(Graphics g, Rectangle dstRect, Point p, Color color, bool bCenterCrosshair, bool bDrawTooltip = false)
            {
                // Square mode ignores bCenterCrosshair and always outlines the pixel cell under p.
                if (CROSSHAIR_MODE.Point == CrosshairMode)
                {
                    DrawCrosshairPoint(g, dstRect, p, color, bCenterCrosshair, bDrawTooltip);
                }
                else // CROSSHAIR_MODE.Square == CrosshairMode
                {
                    DrawCrosshairRectangle(g, dstRect, p, color, bDrawTooltip);
                }
            }

            /// <summary>
            /// With centring, lines shift by half a zoomed pixel, e.g. 4 px at size 8, so they run
            /// through the pixel's middle. Each of the four arms stops 9 px short of the point and
            /// is drawn only when it fits inside dstRect. A one-pixel dot marks the point itself.
            /// </summary>
            protected void DrawCrosshairPoint(Graphics g, Rectangle dstRect, Point p, Color color, bool bCenterCrosshair, bool bDrawTooltip)
            {
                Point Origin = dstRect.Location;

                int offset = 0;
                if (bCenterCrosshair)
                {
                    offset = (int)(m_pixelSize / 2);
                }

                // the distance from the crosshair center to the start of each line
                const int cDeltaToCrosshair = 9;

                using (Pen BluePen = new Pen(color))
                {

                    // top portion of vertical line
                    if ((p.Y - cDeltaToCrosshair) >= Origin.Y)
                    {
                        g.DrawLine(BluePen, p.X + offset, Origin.Y, p.X + offset, p.Y - cDeltaToCrosshair + offset);
                    }
                    // bottom portion of vertical line
                    if ((p.Y + cDeltaToCrosshair) < (Origin.Y + dstRect.Height))
                    {
                        g.DrawLine(BluePen, p.X + offset, p.Y + cDeltaToCrosshair + offset, p.X + offset, Origin.Y + dstRect.Height);
                    }
                    // left portion of horizontal line
                    if ((p.X - cDeltaToCrosshair) >= Origin.X)
                    {
                        g.DrawLine(BluePen, Origin.X, p.Y + offset, p.X - cDeltaToCrosshair + offset, p.Y + offset);
                    }
                    // right portion of horizontal line
                    if ((p.X + cDeltaToCrosshair) < (Origin.X + dstRect.Width))
                    {
                        g.DrawLine(BluePen, p.X + cDeltaToCrosshair + offset, p.Y + offset, Origin.X + dstRect.Width, p.Y + offset);
                    }
                }

                using (SolidBrush Fill = new SolidBrush(color))
                {
                    g.FillRectangle(Fill, p.X + offset, p.Y + offset, 1, 1);
                }

                if (bDrawTooltip)
                {
                    DrawTooltip(g, dstRect, p);
                }
            }

            /// <summary>
            /// Draws the cell grid that runs through the control's centre.
            /// </summary>
            protected void DrawCrosshairRectangle(Graphics g, Rectangle dstRect, Point p, Color color, bool bDrawTooltip)
            {
                Point Origin = dstRect.Location;

                // Width / 2 is integer division and the remainder aligns the grid. E.g. width 636
                // at size 16 gives 318 % 16 = 14, 38 whole cells, and the last cell starting at
                // 622.
                float xOffset = Width / 2 % m_pixelSize;
                float yOffset = Height / 2 % m_pixelSize;

                int xCount = (int)((Width - xOffset) / m_pixelSize);
                int yCount = (int)((Height - yOffset) / m_pixelSize);

                float xStartOfLastSquare = (xCount * m_pixelSize) + xOffset;
                float yStartOfLastSquare = (yCount * m_pixelSize) + yOffset;

                // Points in the partial cells at either edge draw nothing.
                if ((p.X > xOffset) && (p.Y > yOffset) && p.X < xStartOfLastSquare && p.Y < yStartOfLastSquare)
                {
                    int floorPixelSize = (int)(m_pixelSize / 2);

                    // E.g. x 100 gives cell (100 − 14) / 16 = 5, which starts at 5 × 16 + 14 = 94.
                    int xIndex = (int)((p.X - xOffset) / m_pixelSize);
                    int yIndex = (int)((p.Y - yOffset) / m_pixelSize);

                    float xDrawStart = (xIndex * m_pixelSize) + xOffset;
                    float yDrawStart = (yIndex * m_pixelSize) + yOffset;

                    using (Pen BluePen = new Pen(color))
                    {
                        // top portion of vertical line
                        if (yDrawStart >= Origin.Y)
                        {
                            // The arms run from the control edges to the cell's sides, and the
                            // cell is outlined one zoomed pixel wide.
                            g.DrawLine(BluePen, xDrawStart + floorPixelSize, Origin.Y, xDrawStart + floorPixelSize, yDrawStart);
                        }
                        // bottom portion of vertical line
                        if ((yDrawStart + m_pixelSize) < (Origin.Y + dstRect.Height))
                        {
                            g.DrawLine(BluePen, xDrawStart + floorPixelSize, yDrawStart + m_pixelSize, xDrawStart + floorPixelSize, Origin.Y + dstRect.Height);
                        }
                        // left portion of horizontal line
                        if (xDrawStart >= Origin.X)
                        {
                            g.DrawLine(BluePen, Origin.X, yDrawStart + floorPixelSize, xDrawStart, yDrawStart + floorPixelSize);
                        }
                        // right portion of horizontal line
                        if (xDrawStart < (Origin.X + dstRect.Width))
                        {
                            g.DrawLine(BluePen, xDrawStart + m_pixelSize, yDrawStart + floorPixelSize, Origin.X + dstRect.Width, yDrawStart + floorPixelSize);
                        }

                        // The crosshair
                        g.DrawRectangle(BluePen, xDrawStart, yDrawStart, m_pixelSize, m_pixelSize);
                    }
                    if (bDrawTooltip)
                    {
                        DrawTooltip(g, dstRect, new Point((int)xDrawStart, (int)yDrawStart));
                    }
                }
            }

            /// <summary>
            /// Draws the stored image coordinate in a light-yellow box beside p, unless the
            /// location holds the -1 "none" value.
            /// </summary>
            private void DrawTooltip(Graphics g, Rectangle dstRect, Point p)
            {
                if (-1 != m_imageLoc.X)
                {
                    // Display the Location of the Crosshairs
                    int xBorder = 2;
                    // Box height is the font height plus 4. Text width is estimated as half the
                    // font height per character, e.g. "(12, 34)" with a 13 px font gives 8 × 6 =
                    // 48 px.
                    int yPixelBuffer = 3;
                    int height = Font.Height + 4;
                    int centerOffset = ZoomLock ? (int)m_pixelSize : 0;

                    // Can't assume ImageLoc.ToString() is Point's format, create a String with an
                    // established form.
                    string xyText = "(" + m_imageLoc.X + ", " + m_imageLoc.Y + ")";

                    // Assume every character is square, and make the length of the text
                    // the length of the number of characters times the width of the Font
                    int width = (xyText.Length * (Font.Height / 2));
                    int xPos;
                    int xText;

                    int yPos;
                    int yText;
                    // The box goes below the point near the top edge and above it otherwise.
                    if ((m_imageLoc.Y < height) || (p.Y + centerOffset < height))
                    {
                        yPos = p.Y + height + yPixelBuffer;
                        yText = p.Y + height;
                    }
                    else
                    {
                        yPos = p.Y - height - yPixelBuffer;
                        yText = p.Y - height;
                    }

                    // The box flips to the left of the point when it would pass the right edge.
                    // Under ZoomLock it is moved one zoomed pixel right so it clears the pixel
                    // cell.
                    if ((m_imageLoc.X > dstRect.Width) || (p.X + width + centerOffset > dstRect.Width))
                    {
                        xPos = p.X - width - yPixelBuffer;
                        xText = p.X - width - yPixelBuffer + xBorder;
                    }
                    else
                    {
                        xPos = p.X + yPixelBuffer + centerOffset;
                        xText = p.X + yPixelBuffer + xBorder + centerOffset;
                    }

                    using (SolidBrush LightYellow = new SolidBrush(Color.LightYellow))
                    {
                        g.FillRectangle(LightYellow, xPos, yPos, width, height);
                    }
                    g.DrawString(xyText, Font, System.Drawing.Brushes.Black,
                          xText, yText);
                }
            }

            #region Events

            // This function handles the context menu popup event.  Its only purpose is to enable or 
            // disable the Save Image menu item.
            private void ContextMenu_Popup(Object Sender, EventArgs EventArgs)
            {
                this.ContextMenu.MenuItems[0].Enabled = m_currentImage != null;
            }

            /// <summary>
            /// Save the currently displayed texture to a file
            /// </summary>
            private void OnCommandSaveTexture(Object Sender, EventArgs e)
            {
                // Subscribers to SaveTexture are tried first; the built-in writer runs only when
                // none is attached.
                if (m_currentImage != null)
                {
                    using (SaveFileDialog dlg = new SaveFileDialog())
                    {
                        dlg.AddExtension = true;
                        dlg.RestoreDirectory = true;
                        dlg.DefaultExt = m_defaultSaveExtension;
                        dlg.Filter = m_saveFilter;
                        // FilterIndex is one-based, so the value 2 set by AllowDDSSave = false
                        // selects JPEG in the three-entry list.
                        dlg.FilterIndex = m_saveFilterIndex;

                        if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                        {
                            try
                            {
                                // The last four characters of the name, so ".png", ".jpg", ".bmp"
                                // and ".dds" come through with their dot, while ".jpeg" yields
                                // "jpeg". Names shorter than four characters throw here and land
                                // in the catch below.
                                string extension = dlg.FileName.Substring(dlg.FileName.Length - 4);
                                TextureSaveCommandEventArguments ev = new TextureSaveCommandEventArguments(extension, dlg.FileName, m_currentImage);
                                if (InvokeTextureSave(ev) == false)
                                {
                                    using (System.IO.Stream fileStream = dlg.OpenFile())
                                    {
                                        ImageFormat format = null;
                                        // Any ending other than the three listed leaves the format
                                        // null.
                                        switch (extension)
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
                                        }
                                        m_currentImage.Save(fileStream, format);
                                    }
                                }
                            }
                            catch
                            {
                                System.Windows.Forms.MessageBox.Show(this,
                                                                LocalizationStrings.Texture_SaveErrText,
                                                                LocalizationStrings.Texture_SaveErrCaption,
                                                                System.Windows.Forms.MessageBoxButtons.OK,
                                                                System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        }
                    }
                }
            }

            #endregion

            #region Overrides

            protected override void OnLayout(LayoutEventArgs levent)
            {
                m_ClearBackground = true;   // We need to redraw the cachedimage below, so make sure the panel is blank behind it.
                CachedImage = null;         // The graphics function does not resize the image to the control, so the CachedImage must be erased
                // and OnPaint used to recreate it.

                if (levent.AffectedProperty.Contains("Bounds"))     // This is how the control detects that is is being resized, so
                {                                                   // only change the thigns below if the window is being resized.
                    if (m_scrollable)       // If the image is scrollable then recalcuate the picture size and position
                    {                       // while keeping the current center of the image as the center of the image.
                        UpdateImagePlacement(false);
                    }
                    else                    
                    {
                        ApplyBestFit();     //if the image is NOT scrolable then it is currently viewing the entire image, and 
                    }                       //so we must resize along with the control to keep the image entirely visable.
                }                                   


                base.OnLayout(levent);

                this.Invalidate();          // Actually invoke the code to actually redraw the entire image from scratch.  The previously
                                            // cached graphical elements are moved around on screen with the control version of "bitblt"
                                            // but don't actually resize.  (IE: they are not "stretched" or "squished" but "cropped" or "blank filled")
            }
            /// <summary>
            /// Focus is treated like the mouse entering, so cursor hiding and crosshair tracking
            /// follow keyboard focus too.
            /// </summary>
            protected override void OnGotFocus(EventArgs e)
            {
                base.OnGotFocus(e);
                mouseEnter();
            }

            protected override void OnLostFocus(EventArgs e)
            {
                mouseLeft();
                base.OnLostFocus(e);
            }

            /// <summary>
            /// Nothing happens, not even the base event, unless this panel's form is the active
            /// form.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e)
            {
                if (Form.ActiveForm == FindForm())
                {
                    this.Focus();
                    base.OnMouseEnter(e);
                    mouseEnter();
                }
            }

            /// <summary>
            /// Giving focus back to the parent makes this panel lose focus, which runs mouseLeft
            /// again; m_hide is already 0, so nothing is shown twice.
            /// </summary>
            protected override void OnMouseLeave(EventArgs e)
            {
                mouseLeft();
                base.OnMouseLeave(e);
                if (Form.ActiveForm == FindForm())
                    Parent.Focus();
            }

            /// <summary>
            /// Records the image point under the cursor at press time; dragging keeps that point
            /// under the cursor.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                m_bMouseDown = true;
                m_bMouseDragged = false;

                m_imageLocationWhereDragBegin = MapControlToImage(e.Location);
            }


            /// <summary>
            /// Ends panning. base.OnMouseUp is not called, so MouseUp handlers on this panel are
            /// not raised.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                m_bMouseDown = false;
            }

            /// <summary>
            /// Moving off the image runs mouseLeft and stops, so the label keeps no stale value.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                if (m_currentImage == null)
                    return;

                m_mouseLoc = e.Location;

                if (IsControlLocationInsideImage(m_mouseLoc))
                {
                    if (m_mouseEnter == false)
                        mouseEnter();
                }
                else
                {
                    if (m_mouseEnter)
                        mouseLeft();
                    return;
                }
                // -----------------------------------------
                PointF imageLoc = MapControlToImage(m_mouseLoc);
                // The inside-image check keeps both values non-negative, so the cast truncates
                // down to the pixel index.
                Point imageLocRounded = new Point((int)imageLoc.X, (int)imageLoc.Y);
                // -----------------------------------------

                if (m_bMouseDown)
                {
                    // The centre moves by the drag distance in image units. E.g. a drag that
                    // starts at x 50 and now maps to 45 gives −5, so the centre gains 5 and the
                    // cursor maps to 50 again.
                    if (PanLock == false)
                    {
                        m_bMouseDragged = true;

                        // Dropping the cache makes the colour read below draw the pixel through
                        // the matrix instead of sampling the stale view.
                        CachedImage = null;

                        PointF locationInImage = MapControlToImage(e.Location);
                        float moveX = locationInImage.X - m_imageLocationWhereDragBegin.X;
                        float moveY = locationInImage.Y - m_imageLocationWhereDragBegin.Y;

                        m_drawingCenter.X -= moveX;
                        m_drawingCenter.Y -= moveY;

                        UpdateImagePlacement(false);
                    }
                }

                // Collects a one-pixel row and column at the crosshair's previous position.
                if (m_pixelCallbackEnabled)
                {
                    m_CrossHair.MakeEmpty();
                    m_CrossHair.Union(new Rectangle(0, m_lastDrawnCrossHair.Y, Size.Width, 1));
                    m_CrossHair.Union(new Rectangle(m_lastDrawnCrossHair.X, 0, 1, Size.Height));
                }

                //-----------------------------------------
                Color RGBshow = Color.Transparent;
                int overdraw = -1;

                Color pixel;
                if (m_currentImage != null)                 
                {
                    pixel = Color.Empty;
                    // In these modes the count is in the source red channel, so it is read from
                    // the source bitmap and shown as a gray level.
                    if (m_viewMode == VIEWMODE.Overdraw || m_viewMode == VIEWMODE.Stencil)
                    {
                        // The overdraw map is stored in the RED channel so read that
                        pixel = m_currentImage.GetPixel(imageLocRounded.X, imageLocRounded.Y);
                        overdraw = pixel.R;
                        pixel = Color.FromArgb(255, pixel.R, pixel.R, pixel.R);
                    }
                    else
                    {
                        // The cache holds the rendered view, so sampling it at the screen position
                        // gives the colour after clamping and channel mapping.
                        if (CachedImage != null)
                            pixel = ((Bitmap)CachedImage).GetPixel(m_mouseLoc.X, m_mouseLoc.Y);
                        else
                        {
                            // Without a cache, the single source pixel is drawn through the same
                            // attributes into the 1x1 scratch bitmap, so the colour still reflects
                            // the matrix.
                            Graphics graphics = Graphics.FromImage(m_pointBitmap);
                            graphics.DrawImage(m_currentImage, m_pointRect, imageLocRounded.X, imageLocRounded.Y, 1, 1, GraphicsUnit.Pixel, m_imageAttributes);
                            pixel = m_pointBitmap.GetPixel(0,0);
                            graphics.Dispose();
                        }
                    }

                    // Alpha is forced to 255 so the label shows the colour opaque.
                    RGBshow = Color.FromArgb(255, pixel.R, pixel.G, pixel.B);
                    
                }

                if (m_labelCallback != null)
                {
                    m_labelCallback(imageLocRounded, RGBshow, overdraw, m_viewMode);
                }

                // Remembers the hovered pixel for the tooltip and the crosshair position, then
                // repaints.
                if (m_pixelCallbackEnabled && m_mouseEnter)
                {
                    m_imageLoc = imageLocRounded;
                    m_lastDrawnCrossHair = m_mouseLoc;

                    m_CrossHair.Union(new Rectangle(0, m_lastDrawnCrossHair.Y, Size.Width, 1));
                    m_CrossHair.Union(new Rectangle(m_lastDrawnCrossHair.X, 0, 1, Size.Height));

                    this.Invalidate();
                }

                if (m_bMouseDown)
                {
                    this.Invalidate();
                }
            }

            /// <summary>
            /// Ignored unless the cursor is over the image. The image point under the cursor is the
            /// zoom pivot.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);

                if (m_mouseEnter == false)
                    return;

                // One notch (120) gives 2. A notch back gives −2, which becomes 1/2, and two back
                // give −4, which becomes 0.25.
                float wheelAmount = s_standardZoomTick * e.Delta / SystemInformation.MouseWheelScrollDelta;

                // The wheel value may be < 1 when zooming out
                if (wheelAmount < 0)
                    wheelAmount = -1 / wheelAmount;

                if (Control.ModifierKeys == Keys.Shift)
                    wheelAmount *= s_shiftMultiplier;

                DoMouseZoom(wheelAmount, e.Location);
            }

            /// <summary>
            /// A click that ended a drag does not pick a pixel. Otherwise the callback gets the
            /// truncated pixel, and the gray reference crosshair is placed at the exact point.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);

                if (m_currentImage == null)
                    return;

                if (m_pixelCallbackEnabled)
                {
                    if (m_bMouseDragged)
                        return;

                    PointF imageLoc = MapControlToImage(e.Location);
                    Point imageLocRounded = new Point((int)imageLoc.X, (int)imageLoc.Y);

                    m_pixelCallback(imageLocRounded);
                    m_drawReferenceCrosshair = true;
                    m_referencePoint = imageLoc;
                }
               
                    this.Focus();
            }

            private void DoMouseZoom(float amount, Point mouseLoc)
            {
                PointF imageLoc = MapControlToImage(mouseLoc);
                zoomImage(amount, imageLoc);
            }

            /// <summary>
            /// Erases only when the flag is set: after a new image or a layout change, the cached
            /// view may not cover every area it did before.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                if (m_ClearBackground)                  // Since the image is redrawn from scratch everytime, it 
                {                                       // is possible that parts of it aren't sent to the control
                    base.OnPaintBackground(e);          // which means the image doesn't cover the entire control.
                    m_ClearBackground = false;
                }
            }

            /// <summary>
            /// Redraws the cache from m_imageProjection when needed, then draws the optional
            /// reference crosshair, the live or stored red crosshair with its tooltip, and the busy
            /// overlay.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                Graphics g = e.Graphics;

                if (m_currentImage == null)
                {
                    using (Brush JustBackground = new SolidBrush(this.BackColor))
                    {
                        g.FillRectangle(JustBackground, this.ClientRectangle);
                    }
                }
                else if ((this.Size.Width > 0) && (this.Size.Height > 0))
                {
                    Rectangle dst = new Rectangle(0, 0, Size.Width, Size.Height);

                    if (CachedImage == null)
                    {
                        // Full-size bitmap for the control, filled with the back colour first so
                        // areas beyond the image edges are not left transparent.
                        CachedImage = new Bitmap(Size.Width, Size.Height);

                        using (Graphics imageGraphics = Graphics.FromImage(CachedImage))
                        {

                            using (Brush b = new SolidBrush(this.BackColor))
                            {
                                imageGraphics.FillRectangle(b, dst);
                            }

                            RectangleF srcf = m_imageProjection;
                            // Nearest-neighbour keeps each zoomed pixel a solid block. Half pixel
                            // offset keeps the blocks aligned to the source pixel edges.
                            imageGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            imageGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                            imageGraphics.DrawImage(m_currentImage,
                                                 dst,                   // dest rect
                                                 srcf.X,                // source rect x
                                                 srcf.Y,                // source rect y
                                                 srcf.Width,            // source rect width
                                                 srcf.Height,           // source rect height
                                                 GraphicsUnit.Pixel,
                                                 m_imageAttributes);


                        }
                    }
                    // ---
                    if (m_drawReferenceCrosshair)
                    {
                        // Drawn on a copy so the cached view stays free of the reference
                        // crosshair.
                        using (Bitmap TempImage = new Bitmap(CachedImage))
                        {
                            using (Graphics HasCrosshair = Graphics.FromImage(TempImage))
                            {
                                Point p = MapImageToControl(m_referencePoint);
                                DrawCrosshair(HasCrosshair, dst, p, Color.Gray, true);
                            }
                            g.DrawImage(TempImage, new Point());
                        }
                    }
                    else
                    {
                        g.DrawImage(CachedImage, new Point());
                    }

                    // ---

                    if (m_pixelCallbackEnabled || m_drawCrosshairs)
                    {
                        // The crosshair is supposed to stay at the last location the user clicked,
                        // so this logic under the right conditions sets the location to the last
                        // position the user clicked.
                        Point p;
                        // The stored crosshair from DrawCrosshairs wins when the mouse is off the
                        // image or picking is off. Otherwise the crosshair follows the mouse.
                        if ((m_drawCrosshairs && !m_mouseEnter) || ( m_drawCrosshairs && !m_pixelCallbackEnabled ))
                        {
                            m_lastDrawnCrossHair = new Point(m_crosshairsX, m_crosshairsY);
                            p = MapImageToControl(new PointF(m_crosshairsX, m_crosshairsY));
                        }
                        else
                            p = m_mouseLoc;

                        DrawCrosshair(g, dst, p, Color.Red, false, true);
                    }
                }

                lock (m_busyImage)
                {
                    if (m_busyCount > 0)
                    {
                        // The overlay is centred over everything else while the busy count is
                        // above zero.
                        g.DrawImage(m_busyImage, new Point((Size.Width - m_busyImage.Width) / 2, (Size.Height - m_busyImage.Height) / 2));
                    }
                }
            }
            #endregion

            /// <summary>
            /// Signature of ImageViewer.SetLabelInfo: pixel position, displayed colour,
            /// overdraw/stencil value or -1, and view mode.
            /// </summary>
            internal delegate void LabelCallback(Point p, Color c, int overdraw, VIEWMODE viewmode);

            /// <summary>
            /// Sends a typed coordinate to the picking callback, which must be set first.
            /// </summary>
            public void SetPixelHistoryCoordinates(Point p)
            {
                m_pixelCallback(p);
            }

            public bool DrawReferenceCrosshair
            {
                get { return m_drawReferenceCrosshair; }
                set { m_drawReferenceCrosshair = value; }
            }

            /// <summary>
            /// With DDS the dialog lists four types and defaults to "dds"; without it, three types
            /// defaulting to JPEG.
            /// </summary>
            public bool AllowDDSSave
            {
                get { return m_allowDDSSave; }
                set
                {
                    m_allowDDSSave = value;
                    if (value)
                    {
                        m_defaultSaveExtension = "dds";
                        m_saveFilter = "DirectDraw Surface|*.dds|Portable Network Graphics|*.png|JPEG|*.jpg|Bitmap|*.bmp";
                        m_saveFilterIndex = 0;
                    }
                    else
                    {
                        m_defaultSaveExtension = "jpg";
                        m_saveFilter = "Portable Network Graphics|*.png|JPEG|*.jpg|Bitmap|*.bmp";
                        m_saveFilterIndex = 2;
                    }
                }
            }

            public CROSSHAIR_MODE CrosshairMode { get; set; }

            /// <summary>
            /// Setting the same value again does nothing. Locking fixes the magnification at 32
            /// screen px per image pixel and redraws, while unlocking refits the whole image.
            /// </summary>
            public bool ZoomLock
            {
                get { return m_zoomLock; }
                set
                {
                    if (m_zoomLock == value)
                        return;

                    m_zoomLock = value;
                    if (m_zoomLock)
                    {
                        m_pixelSize = 32;
                        CachedImage = null;
                        this.Invalidate();
                    }
                    else
                    {
                        ApplyBestFit();
                    }
                }
            }

            public bool PanLock
            {
                get { return m_panLock; }
                set { m_panLock = value; }
            }

            /// <summary>
            /// Set by image changes and layout passes; cleared after OnPaintBackground has erased
            /// once.
            /// </summary>
            bool m_ClearBackground = true;

            bool m_allowDDSSave;
            bool m_zoomLock;
            bool m_panLock;

            string m_defaultSaveExtension;      // Default dialogbox result.
            string m_saveFilter;                // This will contain the text showed in the dropbox ("Choose .PNG or .JPG or .BMP")
            int m_saveFilterIndex;              // Filter index selected when the dialog opens.

            /// <summary>
            /// The image that is being drawn in the client area
            /// </summary>
            private Bitmap m_currentImage;

            /// <summary>
            /// a cach of the currently displayed image before the blit applied to the control panel.
            /// </summary>
            private Bitmap m_cachedImage;

            private Bitmap m_busyImage = null;


            /// <summary>
            /// Scratch bitmap and rectangle for sampling one pixel through the colour matrix in
            /// OnMouseMove.
            /// </summary>
            private Bitmap m_pointBitmap = new Bitmap(1, 1);
            private Rectangle m_pointRect = new Rectangle(0, 0, 1, 1);
            /// <summary>
            /// Holds the colour matrix from SetColorClampMapping, applied to every draw of the
            /// current image.
            /// </summary>
            private ImageAttributes m_imageAttributes = new ImageAttributes();

            /// <summary>
            /// Nesting count for the busy overlay, guarded by a lock on m_busyImage.
            /// </summary>
            private int m_busyCount = 0;

            private ImageChannelView m_colorChannel;

            private Point m_lastDrawnCrossHair;
            private Region m_CrossHair = new Region();

            /// <summary>
            /// This is the actual center of the texture in the texture center-coordinate system.
            /// </summary>
            private PointF m_drawingCenter;
            /// <summary>
            /// Screen pixels per image pixel: set by ApplyBestFit and zoomImage, and fixed at 32
            /// under ZoomLock.
            /// </summary>
            private float m_pixelSize;

            /// <summary>
            /// True after placement with at least one axis larger than the control, which shows the
            /// hand cursor. OnLayout then keeps the centre instead of refitting.
            /// </summary>
            private bool m_scrollable;
            private RectangleF m_imageProjection;

            private bool m_bMouseDown;
            private bool m_bMouseDragged;

            private bool m_mouseEnter = false;

            private PointF m_imageLocationWhereDragBegin;

            private VIEWMODE m_viewMode;

            private bool m_pixelCallbackEnabled;
            private VoidPixelCallback m_pixelCallback;
            internal LabelCallback m_labelCallback;

            private bool m_drawCrosshairs = false;
            /// <summary>
            /// -1 in X means no pixel is tracked, and DrawTooltip draws nothing.
            /// </summary>
            private Point m_imageLoc = new Point(-1, -1);

            private int m_crosshairsX, m_crosshairsY;

            private Point m_mouseLoc;

            /// <summary>
            /// Number of Cursor.Hide calls not yet balanced by Cursor.Show.
            /// </summary>
            private int m_hide = 0;

            private bool m_drawReferenceCrosshair;

            /// <summary>
            /// Exact image-space point of the last click, where the gray reference crosshair is
            /// drawn.
            /// </summary>
            private PointF m_referencePoint;
        }
        #endregion
    }
}
