namespace Framealyzer.MainWindow.Tabs.StateControls
{
    partial class NamedPropertyGrid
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

        private void InitializeComponent()
        {
            this.propertyGridData = new System.Windows.Forms.PropertyGrid();
            this.listNames = new System.Windows.Forms.ListView();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // propertyGridData
            // 
            this.propertyGridData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGridData.Location = new System.Drawing.Point(0, 0);
            this.propertyGridData.Name = "propertyGridData";
            this.propertyGridData.PropertySort = System.Windows.Forms.PropertySort.Alphabetical;
            this.propertyGridData.Size = new System.Drawing.Size(196, 328);
            this.propertyGridData.TabIndex = 0;
            // 
            // listNames
            // 
            this.listNames.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listNames.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listNames.HideSelection = false;
            this.listNames.Location = new System.Drawing.Point(0, 0);
            this.listNames.MultiSelect = false;
            this.listNames.Name = "listNames";
            this.listNames.Size = new System.Drawing.Size(70, 328);
            this.listNames.TabIndex = 0;
            this.listNames.UseCompatibleStateImageBehavior = false;
            this.listNames.SelectedIndexChanged += new System.EventHandler(this.listNames_SelectedIndexChanged);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.listNames);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.propertyGridData);
            this.splitContainer1.Size = new System.Drawing.Size(270, 328);
            this.splitContainer1.SplitterDistance = 70;
            this.splitContainer1.TabIndex = 1;
            // 
            // NamedPropertyGrid
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "NamedPropertyGrid";
            this.Size = new System.Drawing.Size(270, 328);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        protected System.Windows.Forms.PropertyGrid propertyGridData;
        protected System.Windows.Forms.ListView listNames;
        private System.Windows.Forms.SplitContainer splitContainer1;
    }
}
