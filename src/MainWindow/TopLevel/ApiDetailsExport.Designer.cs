namespace Framealyzer.MainWindow.TopLevel
{
    partial class ApiDetailsExport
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.scopeGroupBox = new System.Windows.Forms.GroupBox();
            this.scopeSelectedRadioButton = new System.Windows.Forms.RadioButton();
            this.scopeFilteredRadioButton = new System.Windows.Forms.RadioButton();
            this.scopeAllRadioButton = new System.Windows.Forms.RadioButton();
            this.formatGroupBox = new System.Windows.Forms.GroupBox();
            this.formatXmlRadioButton = new System.Windows.Forms.RadioButton();
            this.formatCsvRadioButton = new System.Windows.Forms.RadioButton();
            this.exportButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.scopeGroupBox.SuspendLayout();
            this.formatGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // scopeGroupBox
            // 
            this.scopeGroupBox.Controls.Add(this.scopeSelectedRadioButton);
            this.scopeGroupBox.Controls.Add(this.scopeFilteredRadioButton);
            this.scopeGroupBox.Controls.Add(this.scopeAllRadioButton);
            this.scopeGroupBox.Location = new System.Drawing.Point(12, 12);
            this.scopeGroupBox.Name = "scopeGroupBox";
            this.scopeGroupBox.Size = new System.Drawing.Size(136, 93);
            this.scopeGroupBox.TabIndex = 0;
            this.scopeGroupBox.TabStop = false;
            this.scopeGroupBox.Text = "Scope";
            // 
            // scopeSelectedRadioButton
            // 
            this.scopeSelectedRadioButton.AutoSize = true;
            this.scopeSelectedRadioButton.Location = new System.Drawing.Point(10, 65);
            this.scopeSelectedRadioButton.Name = "scopeSelectedRadioButton";
            this.scopeSelectedRadioButton.Size = new System.Drawing.Size(67, 17);
            this.scopeSelectedRadioButton.TabIndex = 2;
            this.scopeSelectedRadioButton.TabStop = true;
            this.scopeSelectedRadioButton.Text = "&Selected";
            this.scopeSelectedRadioButton.UseVisualStyleBackColor = true;
            this.scopeSelectedRadioButton.CheckedChanged += new System.EventHandler(this.scopeSelectedRadioButton_CheckedChanged);
            // 
            // scopeFilteredRadioButton
            // 
            this.scopeFilteredRadioButton.AutoSize = true;
            this.scopeFilteredRadioButton.Location = new System.Drawing.Point(10, 42);
            this.scopeFilteredRadioButton.Name = "scopeFilteredRadioButton";
            this.scopeFilteredRadioButton.Size = new System.Drawing.Size(59, 17);
            this.scopeFilteredRadioButton.TabIndex = 1;
            this.scopeFilteredRadioButton.TabStop = true;
            this.scopeFilteredRadioButton.Text = "&Filtered";
            this.scopeFilteredRadioButton.UseVisualStyleBackColor = true;
            this.scopeFilteredRadioButton.CheckedChanged += new System.EventHandler(this.scopeFilterRadioButton_CheckedChanged);
            // 
            // scopeAllRadioButton
            // 
            this.scopeAllRadioButton.AutoSize = true;
            this.scopeAllRadioButton.Location = new System.Drawing.Point(10, 19);
            this.scopeAllRadioButton.Name = "scopeAllRadioButton";
            this.scopeAllRadioButton.Size = new System.Drawing.Size(36, 17);
            this.scopeAllRadioButton.TabIndex = 0;
            this.scopeAllRadioButton.TabStop = true;
            this.scopeAllRadioButton.Text = "&All";
            this.scopeAllRadioButton.UseVisualStyleBackColor = true;
            this.scopeAllRadioButton.CheckedChanged += new System.EventHandler(this.scopeAllRadioButton_CheckedChanged);
            // 
            // formatGroupBox
            // 
            this.formatGroupBox.Controls.Add(this.formatXmlRadioButton);
            this.formatGroupBox.Controls.Add(this.formatCsvRadioButton);
            this.formatGroupBox.Location = new System.Drawing.Point(154, 12);
            this.formatGroupBox.Name = "formatGroupBox";
            this.formatGroupBox.Size = new System.Drawing.Size(110, 93);
            this.formatGroupBox.TabIndex = 1;
            this.formatGroupBox.TabStop = false;
            this.formatGroupBox.Text = "File Format";
            // 
            // formatXmlRadioButton
            // 
            this.formatXmlRadioButton.AutoSize = true;
            this.formatXmlRadioButton.Location = new System.Drawing.Point(10, 42);
            this.formatXmlRadioButton.Name = "formatXmlRadioButton";
            this.formatXmlRadioButton.Size = new System.Drawing.Size(47, 17);
            this.formatXmlRadioButton.TabIndex = 1;
            this.formatXmlRadioButton.TabStop = true;
            this.formatXmlRadioButton.Text = "&XML";
            this.formatXmlRadioButton.UseVisualStyleBackColor = true;
            this.formatXmlRadioButton.CheckedChanged += new System.EventHandler(this.formatXmlRadioButton_CheckedChanged);
            // 
            // formatCsvRadioButton
            // 
            this.formatCsvRadioButton.AutoSize = true;
            this.formatCsvRadioButton.Location = new System.Drawing.Point(10, 19);
            this.formatCsvRadioButton.Name = "formatCsvRadioButton";
            this.formatCsvRadioButton.Size = new System.Drawing.Size(46, 17);
            this.formatCsvRadioButton.TabIndex = 0;
            this.formatCsvRadioButton.TabStop = true;
            this.formatCsvRadioButton.Text = "&CSV";
            this.formatCsvRadioButton.UseVisualStyleBackColor = true;
            this.formatCsvRadioButton.CheckedChanged += new System.EventHandler(this.formatCsvRadioButton_CheckedChanged);
            // 
            // exportButton
            // 
            this.exportButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.exportButton.Location = new System.Drawing.Point(108, 111);
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(75, 23);
            this.exportButton.TabIndex = 2;
            this.exportButton.Text = "Export...";
            this.exportButton.UseVisualStyleBackColor = true;
            this.exportButton.Click += new System.EventHandler(this.exportButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(189, 111);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // ApiDetailsExport
            // 
            this.AcceptButton = this.exportButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(275, 143);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.exportButton);
            this.Controls.Add(this.formatGroupBox);
            this.Controls.Add(this.scopeGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ApiDetailsExport";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export API Details";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ApiDetailsExport_FormClosing);
            this.scopeGroupBox.ResumeLayout(false);
            this.scopeGroupBox.PerformLayout();
            this.formatGroupBox.ResumeLayout(false);
            this.formatGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox scopeGroupBox;
        private System.Windows.Forms.RadioButton scopeAllRadioButton;
        private System.Windows.Forms.RadioButton scopeSelectedRadioButton;
        private System.Windows.Forms.RadioButton scopeFilteredRadioButton;
        private System.Windows.Forms.GroupBox formatGroupBox;
        private System.Windows.Forms.RadioButton formatXmlRadioButton;
        private System.Windows.Forms.RadioButton formatCsvRadioButton;
        private System.Windows.Forms.Button exportButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
