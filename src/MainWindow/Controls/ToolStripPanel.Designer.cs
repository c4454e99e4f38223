namespace Framealyzer.MainWindow.Controls
{
    partial class ToolStripPanel
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.ts_buttons = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonRevert = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabelX = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonXPlus = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonXMinus = new System.Windows.Forms.ToolStripButton();
            this.toolStripComboBoxX = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabelY = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonYPlus = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonYMinus = new System.Windows.Forms.ToolStripButton();
            this.toolStripComboBoxY = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonZoomOut = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripComboBoxView = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.ts_buttons.SuspendLayout();
            this.SuspendLayout();
            // 
            // ts_buttons
            // 
            this.ts_buttons.BackColor = System.Drawing.Color.Transparent;
            this.ts_buttons.Dock = System.Windows.Forms.DockStyle.None;
            this.ts_buttons.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.ts_buttons.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonRevert,
            this.toolStripSeparator5,
            this.toolStripComboBoxView,
            this.toolStripSeparator1,
            this.toolStripLabelX,
            this.toolStripButtonXPlus,
            this.toolStripButtonXMinus,
            this.toolStripComboBoxX,
            this.toolStripSeparator2,
            this.toolStripLabelY,
            this.toolStripButtonYPlus,
            this.toolStripButtonYMinus,
            this.toolStripComboBoxY,
            this.toolStripSeparator3,
            this.toolStripButtonZoomOut});
            this.ts_buttons.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.ts_buttons.Location = new System.Drawing.Point(0, 0);
            this.ts_buttons.Name = "ts_buttons";
            this.ts_buttons.Padding = new System.Windows.Forms.Padding(0);
            this.ts_buttons.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.ts_buttons.Size = new System.Drawing.Size(796, 25);
            this.ts_buttons.TabIndex = 10;
            this.ts_buttons.Text = "ts_buttons";
            // 
            // toolStripButtonRevert
            // 
            this.toolStripButtonRevert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRevert.Image = global::Framealyzer.Properties.Resources.undo16;
            this.toolStripButtonRevert.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonRevert.Name = "toolStripButtonRevert";
            this.toolStripButtonRevert.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonRevert.Text = "Revert All Changes";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripLabelX
            // 
            this.toolStripLabelX.Name = "toolStripLabelX";
            this.toolStripLabelX.Size = new System.Drawing.Size(17, 22);
            this.toolStripLabelX.Text = "X:";
            // 
            // toolStripButtonXPlus
            // 
            this.toolStripButtonXPlus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonXPlus.Image = global::Framealyzer.Properties.Resources.magnifyPlus16;
            this.toolStripButtonXPlus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonXPlus.Name = "toolStripButtonXPlus";
            this.toolStripButtonXPlus.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonXPlus.ToolTipText = "X-Axis: Zoom In";
            // 
            // toolStripButtonXMinus
            // 
            this.toolStripButtonXMinus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonXMinus.Image = global::Framealyzer.Properties.Resources.magnifyMinus16;
            this.toolStripButtonXMinus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonXMinus.Name = "toolStripButtonXMinus";
            this.toolStripButtonXMinus.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonXMinus.ToolTipText = "X-Axis: Zoom Out";
            // 
            // toolStripComboBoxX
            // 
            this.toolStripComboBoxX.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.toolStripComboBoxX.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.toolStripComboBoxX.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.toolStripComboBoxX.Name = "toolStripComboBoxX";
            this.toolStripComboBoxX.Size = new System.Drawing.Size(220, 25);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripLabelY
            // 
            this.toolStripLabelY.Name = "toolStripLabelY";
            this.toolStripLabelY.Size = new System.Drawing.Size(17, 22);
            this.toolStripLabelY.Text = "Y:";
            // 
            // toolStripButtonYPlus
            // 
            this.toolStripButtonYPlus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonYPlus.Image = global::Framealyzer.Properties.Resources.magnifyPlus16;
            this.toolStripButtonYPlus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonYPlus.Name = "toolStripButtonYPlus";
            this.toolStripButtonYPlus.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonYPlus.ToolTipText = "Y-Axis: Zoom In";
            // 
            // toolStripButtonYMinus
            // 
            this.toolStripButtonYMinus.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonYMinus.Image = global::Framealyzer.Properties.Resources.magnifyMinus16;
            this.toolStripButtonYMinus.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonYMinus.Name = "toolStripButtonYMinus";
            this.toolStripButtonYMinus.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonYMinus.ToolTipText = "Y-Axis: Zoom Out";
            // 
            // toolStripComboBoxY
            // 
            this.toolStripComboBoxY.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.toolStripComboBoxY.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.toolStripComboBoxY.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.toolStripComboBoxY.Name = "toolStripComboBoxY";
            this.toolStripComboBoxY.Size = new System.Drawing.Size(220, 25);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButtonZoomOut
            // 
            this.toolStripButtonZoomOut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonZoomOut.Image = global::Framealyzer.Properties.Resources.magnifyReset16;
            this.toolStripButtonZoomOut.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonZoomOut.Name = "toolStripButtonZoomOut";
            this.toolStripButtonZoomOut.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonZoomOut.Text = "Reset Zoom: Entire Frame";
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 24);
            // 
            // toolStripComboBoxView
            // 
            this.toolStripComboBoxView.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.toolStripComboBoxView.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.toolStripComboBoxView.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.toolStripComboBoxView.Name = "toolStripComboBoxView";
            this.toolStripComboBoxView.Size = new System.Drawing.Size(121, 25);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
            // 
            // ToolStripPanel
            // 
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.ts_buttons);
            this.ForeColor = System.Drawing.SystemColors.MenuText;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "ToolStripPanel";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.Size = new System.Drawing.Size(766, 24);
            this.ts_buttons.ResumeLayout(false);
            this.ts_buttons.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ToolStrip ts_buttons;
        private System.Windows.Forms.ToolStripComboBox toolStripComboBoxX;
        private System.Windows.Forms.ToolStripComboBox toolStripComboBoxY;
        private System.Windows.Forms.ToolStripButton toolStripButtonRevert;
        private System.Windows.Forms.ToolStripButton toolStripButtonXMinus;
        private System.Windows.Forms.ToolStripButton toolStripButtonXPlus;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton toolStripButtonYMinus;
        private System.Windows.Forms.ToolStripButton toolStripButtonYPlus;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripLabel toolStripLabelX;
        private System.Windows.Forms.ToolStripLabel toolStripLabelY;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton toolStripButtonZoomOut;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripComboBox toolStripComboBoxView;
    }
}
