namespace Framealyzer.MainWindow.Controls
{
    partial class ImageViewer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelFormat = new System.Windows.Forms.Label();
            this.labelColor = new System.Windows.Forms.Label();
            this.labelImageSize = new System.Windows.Forms.Label();
            this.imageContainer = new ImageViewer.histogramSplitter();
            this.panelImageControls = new System.Windows.Forms.Panel();
            this.buttonGo = new System.Windows.Forms.Button();
            this.textY = new System.Windows.Forms.TextBox();
            this.textX = new System.Windows.Forms.TextBox();
            this.panelZoomButtons = new System.Windows.Forms.Panel();
            this.buttonZoomOut = new System.Windows.Forms.Button();
            this.buttonZoomIn = new System.Windows.Forms.Button();
            this.panelMainImage = new ImageViewer.mainImagePanel();
            this.panelHistogramControls = new System.Windows.Forms.Panel();
            this.buttonAutoClamp = new System.Windows.Forms.Button();
            this.panelHistogramBase = new ImageViewer.histogramBasePanel();
            this.comboBoxColorMode = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.imageContainer)).BeginInit();
            this.imageContainer.Panel1.SuspendLayout();
            this.imageContainer.Panel2.SuspendLayout();
            this.imageContainer.SuspendLayout();
            this.panelImageControls.SuspendLayout();
            this.panelZoomButtons.SuspendLayout();
            this.panelHistogramControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelFormat
            // 
            this.labelFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelFormat.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelFormat.Location = new System.Drawing.Point(277, 548);
            this.labelFormat.Margin = new System.Windows.Forms.Padding(3);
            this.labelFormat.Name = "labelFormat";
            this.labelFormat.Size = new System.Drawing.Size(100, 21);
            this.labelFormat.TabIndex = 2;
            this.labelFormat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelColor
            // 
            this.labelColor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelColor.Location = new System.Drawing.Point(459, 548);
            this.labelColor.Margin = new System.Windows.Forms.Padding(3);
            this.labelColor.Name = "labelColor";
            this.labelColor.Size = new System.Drawing.Size(60, 21);
            this.labelColor.TabIndex = 4;
            this.labelColor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelImageSize
            // 
            this.labelImageSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.labelImageSize.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelImageSize.Location = new System.Drawing.Point(383, 548);
            this.labelImageSize.Margin = new System.Windows.Forms.Padding(3);
            this.labelImageSize.Name = "labelImageSize";
            this.labelImageSize.Size = new System.Drawing.Size(70, 21);
            this.labelImageSize.TabIndex = 3;
            this.labelImageSize.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // imageContainer
            // 
            this.imageContainer.BackColor = System.Drawing.SystemColors.Control;
            this.imageContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imageContainer.Location = new System.Drawing.Point(0, 0);
            this.imageContainer.Name = "imageContainer";
            // 
            // imageContainer.Panel1
            // 
            this.imageContainer.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.imageContainer.Panel1.Controls.Add(this.panelImageControls);
            // 
            // imageContainer.Panel2
            // 
            this.imageContainer.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.imageContainer.Panel2.Controls.Add(this.panelHistogramControls);
            this.imageContainer.Panel2MinSize = 0;
            this.imageContainer.Size = new System.Drawing.Size(1091, 573);
            this.imageContainer.SplitterDistance = 642;
            this.imageContainer.TabIndex = 6;
            // 
            // panelImageControls
            // 
            this.panelImageControls.Controls.Add(this.buttonGo);
            this.panelImageControls.Controls.Add(this.textY);
            this.panelImageControls.Controls.Add(this.textX);
            this.panelImageControls.Controls.Add(this.panelZoomButtons);
            this.panelImageControls.Controls.Add(this.panelMainImage);
            this.panelImageControls.Controls.Add(this.labelColor);
            this.panelImageControls.Controls.Add(this.labelImageSize);
            this.panelImageControls.Controls.Add(this.labelFormat);
            this.panelImageControls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelImageControls.Location = new System.Drawing.Point(0, 0);
            this.panelImageControls.Name = "panelImageControls";
            this.panelImageControls.Size = new System.Drawing.Size(642, 573);
            this.panelImageControls.TabIndex = 0;
            // 
            // buttonGo
            // 
            this.buttonGo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonGo.Location = new System.Drawing.Point(605, 548);
            this.buttonGo.Name = "buttonGo";
            this.buttonGo.Size = new System.Drawing.Size(36, 21);
            this.buttonGo.TabIndex = 7;
            this.buttonGo.Text = "Go";
            this.buttonGo.UseVisualStyleBackColor = true;
            this.buttonGo.Click += new System.EventHandler(this.buttonGo_Click);
            // 
            // textY
            // 
            this.textY.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.textY.Location = new System.Drawing.Point(566, 548);
            this.textY.Name = "textY";
            this.textY.Size = new System.Drawing.Size(33, 20);
            this.textY.TabIndex = 6;
            // 
            // textX
            // 
            this.textX.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.textX.Location = new System.Drawing.Point(525, 548);
            this.textX.Name = "textX";
            this.textX.Size = new System.Drawing.Size(35, 20);
            this.textX.TabIndex = 5;
            // 
            // panelZoomButtons
            // 
            this.panelZoomButtons.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.panelZoomButtons.Controls.Add(this.buttonZoomOut);
            this.panelZoomButtons.Controls.Add(this.buttonZoomIn);
            this.panelZoomButtons.Location = new System.Drawing.Point(0, 548);
            this.panelZoomButtons.Name = "panelZoomButtons";
            this.panelZoomButtons.Size = new System.Drawing.Size(54, 22);
            this.panelZoomButtons.TabIndex = 1;
            // 
            // buttonZoomOut
            // 
            this.buttonZoomOut.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonZoomOut.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonZoomOut.Image = global::Framealyzer.Properties.Resources.magnifyMinus16;
            this.buttonZoomOut.Location = new System.Drawing.Point(28, 1);
            this.buttonZoomOut.Name = "buttonZoomOut";
            this.buttonZoomOut.Size = new System.Drawing.Size(23, 21);
            this.buttonZoomOut.TabIndex = 0;
            this.buttonZoomOut.UseVisualStyleBackColor = false;
            this.buttonZoomOut.Click += new System.EventHandler(this.buttonZoomOut_Click);
            // 
            // buttonZoomIn
            // 
            this.buttonZoomIn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonZoomIn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonZoomIn.Image = global::Framealyzer.Properties.Resources.magnifyPlus16;
            this.buttonZoomIn.Location = new System.Drawing.Point(3, 1);
            this.buttonZoomIn.Name = "buttonZoomIn";
            this.buttonZoomIn.Size = new System.Drawing.Size(22, 21);
            this.buttonZoomIn.TabIndex = 1;
            this.buttonZoomIn.UseVisualStyleBackColor = true;
            this.buttonZoomIn.Click += new System.EventHandler(this.buttonZoomIn_Click);
            // 
            // panelMainImage
            // 
            this.panelMainImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelMainImage.BackColor = System.Drawing.SystemColors.Control;
            this.panelMainImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.panelMainImage.Location = new System.Drawing.Point(3, 3);
            this.panelMainImage.Name = "panelMainImage";
            this.panelMainImage.Size = new System.Drawing.Size(636, 541);
            this.panelMainImage.TabIndex = 0;
            // 
            // panelHistogramControls
            // 
            this.panelHistogramControls.Controls.Add(this.buttonAutoClamp);
            this.panelHistogramControls.Controls.Add(this.panelHistogramBase);
            this.panelHistogramControls.Controls.Add(this.comboBoxColorMode);
            this.panelHistogramControls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelHistogramControls.Location = new System.Drawing.Point(0, 0);
            this.panelHistogramControls.Name = "panelHistogramControls";
            this.panelHistogramControls.Size = new System.Drawing.Size(445, 573);
            this.panelHistogramControls.TabIndex = 0;
            // 
            // buttonAutoClamp
            // 
            this.buttonAutoClamp.ForeColor = System.Drawing.SystemColors.WindowText;
            this.buttonAutoClamp.Location = new System.Drawing.Point(162, 4);
            this.buttonAutoClamp.Name = "buttonAutoClamp";
            this.buttonAutoClamp.Size = new System.Drawing.Size(79, 21);
            this.buttonAutoClamp.TabIndex = 1;
            this.buttonAutoClamp.Text = "Auto Clamp";
            this.buttonAutoClamp.UseVisualStyleBackColor = true;
            this.buttonAutoClamp.Click += new System.EventHandler(this.buttonAutoClamp_Click);
            // 
            // panelHistogramBase
            // 
            this.panelHistogramBase.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelHistogramBase.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.panelHistogramBase.Location = new System.Drawing.Point(7, 30);
            this.panelHistogramBase.Name = "panelHistogramBase";
            this.panelHistogramBase.Size = new System.Drawing.Size(435, 540);
            this.panelHistogramBase.TabIndex = 2;
            // 
            // comboBoxColorMode
            // 
            this.comboBoxColorMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxColorMode.FormattingEnabled = true;
            this.comboBoxColorMode.Location = new System.Drawing.Point(7, 4);
            this.comboBoxColorMode.Name = "comboBoxColorMode";
            this.comboBoxColorMode.Size = new System.Drawing.Size(149, 21);
            this.comboBoxColorMode.TabIndex = 0;
            this.comboBoxColorMode.SelectedIndexChanged += new System.EventHandler(this.comboBoxColorMode_SelectedIndexChanged);
            // 
            // ImageViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.imageContainer);
            this.Name = "ImageViewer";
            this.Size = new System.Drawing.Size(1091, 573);
            this.imageContainer.Panel1.ResumeLayout(false);
            this.imageContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imageContainer)).EndInit();
            this.imageContainer.ResumeLayout(false);
            this.panelImageControls.ResumeLayout(false);
            this.panelImageControls.PerformLayout();
            this.panelZoomButtons.ResumeLayout(false);
            this.panelHistogramControls.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label labelFormat;
        private System.Windows.Forms.Label labelColor;
        private System.Windows.Forms.Label labelImageSize;
        private ImageViewer.histogramSplitter imageContainer;
        private System.Windows.Forms.ComboBox comboBoxColorMode;
        private ImageViewer.mainImagePanel panelMainImage;
        private System.Windows.Forms.Panel panelImageControls;
        private System.Windows.Forms.Panel panelHistogramControls;
        private ImageViewer.histogramBasePanel panelHistogramBase;
        private System.Windows.Forms.Button buttonAutoClamp;
        private System.Windows.Forms.Button buttonZoomOut;
        private System.Windows.Forms.Button buttonZoomIn;
        private System.Windows.Forms.Panel panelZoomButtons;
        private System.Windows.Forms.TextBox textY;
        private System.Windows.Forms.TextBox textX;
        private System.Windows.Forms.Button buttonGo;
    }
}
