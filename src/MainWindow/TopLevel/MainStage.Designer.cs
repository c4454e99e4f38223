namespace Framealyzer.MainWindow.TopLevel
{
    partial class MainStage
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
            this.splitViewsAndSurface = new System.Windows.Forms.SplitContainer();
            this.lvViews = new System.Windows.Forms.ListView();
            this.bMaximize = new System.Windows.Forms.Button();
            this.splitOptionsAndDisplay = new System.Windows.Forms.SplitContainer();
            this.panel1 = new System.Windows.Forms.Panel();
            this.checkScrubMode = new System.Windows.Forms.CheckBox();
            this.checkClearRT = new System.Windows.Forms.CheckBox();
            this.comboSelected = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.comboOther = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitViewsAndSurface)).BeginInit();
            this.splitViewsAndSurface.Panel1.SuspendLayout();
            this.splitViewsAndSurface.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitOptionsAndDisplay)).BeginInit();
            this.splitOptionsAndDisplay.Panel1.SuspendLayout();
            this.splitOptionsAndDisplay.Panel2.SuspendLayout();
            this.splitOptionsAndDisplay.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitViewsAndSurface
            // 
            this.splitViewsAndSurface.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitViewsAndSurface.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitViewsAndSurface.Location = new System.Drawing.Point(0, 0);
            this.splitViewsAndSurface.Name = "splitViewsAndSurface";
            // 
            // splitViewsAndSurface.Panel1
            // 
            this.splitViewsAndSurface.Panel1.Controls.Add(this.lvViews);
            this.splitViewsAndSurface.Size = new System.Drawing.Size(547, 376);
            this.splitViewsAndSurface.SplitterDistance = 109;
            this.splitViewsAndSurface.TabIndex = 0;
            // 
            // lvViews
            // 
            this.lvViews.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvViews.FullRowSelect = true;
            this.lvViews.HideSelection = false;
            this.lvViews.Location = new System.Drawing.Point(0, 0);
            this.lvViews.MultiSelect = false;
            this.lvViews.Name = "lvViews";
            this.lvViews.Size = new System.Drawing.Size(109, 376);
            this.lvViews.TabIndex = 0;
            this.lvViews.UseCompatibleStateImageBehavior = false;
            // 
            // bMaximize
            // 
            this.bMaximize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bMaximize.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.bMaximize.Image = Properties.Resources.maximize;
            this.bMaximize.Location = new System.Drawing.Point(521, 8);
            this.bMaximize.Name = "bMaximize";
            this.bMaximize.Size = new System.Drawing.Size(21, 22);
            this.bMaximize.TabIndex = 9;
            this.bMaximize.UseVisualStyleBackColor = true;
            // 
            // splitOptionsAndDisplay
            // 
            this.splitOptionsAndDisplay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitOptionsAndDisplay.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitOptionsAndDisplay.IsSplitterFixed = true;
            this.splitOptionsAndDisplay.Location = new System.Drawing.Point(0, 0);
            this.splitOptionsAndDisplay.Name = "splitOptionsAndDisplay";
            this.splitOptionsAndDisplay.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitOptionsAndDisplay.Panel1
            // 
            this.splitOptionsAndDisplay.Panel1.Controls.Add(this.panel1);
            // 
            // splitOptionsAndDisplay.Panel2
            // 
            this.splitOptionsAndDisplay.Panel2.Controls.Add(this.splitViewsAndSurface);
            this.splitOptionsAndDisplay.Size = new System.Drawing.Size(547, 420);
            this.splitOptionsAndDisplay.SplitterDistance = 40;
            this.splitOptionsAndDisplay.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.checkScrubMode);
            this.panel1.Controls.Add(this.checkClearRT);
            this.panel1.Controls.Add(this.comboSelected);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.bMaximize);
            this.panel1.Controls.Add(this.comboOther);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(547, 40);
            this.panel1.TabIndex = 7;
            // 
            // checkScrubMode
            // 
            this.checkScrubMode.AutoSize = true;
            this.checkScrubMode.Location = new System.Drawing.Point(327, 20);
            this.checkScrubMode.Name = "checkScrubMode";
            this.checkScrubMode.Size = new System.Drawing.Size(147, 17);
            this.checkScrubMode.TabIndex = 4;
            this.checkScrubMode.Text = "Draw only to last selected";
            this.checkScrubMode.UseVisualStyleBackColor = true;
            // 
            // checkClearRT
            // 
            this.checkClearRT.AutoSize = true;
            this.checkClearRT.Location = new System.Drawing.Point(327, 2);
            this.checkClearRT.Name = "checkClearRT";
            this.checkClearRT.Size = new System.Drawing.Size(123, 17);
            this.checkClearRT.TabIndex = 3;
            this.checkClearRT.Text = "Clear before drawing";
            this.checkClearRT.UseVisualStyleBackColor = true;
            // 
            // comboSelected
            // 
            this.comboSelected.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboSelected.FormattingEnabled = true;
            this.comboSelected.Location = new System.Drawing.Point(58, 10);
            this.comboSelected.Name = "comboSelected";
            this.comboSelected.Size = new System.Drawing.Size(132, 21);
            this.comboSelected.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(196, 13);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(33, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Other";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(49, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Selected";
            // 
            // comboOther
            // 
            this.comboOther.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboOther.FormattingEnabled = true;
            this.comboOther.Location = new System.Drawing.Point(235, 10);
            this.comboOther.Name = "comboOther";
            this.comboOther.Size = new System.Drawing.Size(86, 21);
            this.comboOther.TabIndex = 2;
            // 
            // MainStage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitOptionsAndDisplay);
            this.Name = "MainStage";
            this.Size = new System.Drawing.Size(547, 420);
            this.splitViewsAndSurface.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitViewsAndSurface)).EndInit();
            this.splitViewsAndSurface.ResumeLayout(false);
            this.splitOptionsAndDisplay.Panel1.ResumeLayout(false);
            this.splitOptionsAndDisplay.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitOptionsAndDisplay)).EndInit();
            this.splitOptionsAndDisplay.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.SplitContainer splitViewsAndSurface;
        private System.Windows.Forms.ListView lvViews;
        private System.Windows.Forms.Button bMaximize;
        private System.Windows.Forms.SplitContainer splitOptionsAndDisplay;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboOther;
        private System.Windows.Forms.ComboBox comboSelected;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox checkScrubMode;
        private System.Windows.Forms.CheckBox checkClearRT;
    }
}
