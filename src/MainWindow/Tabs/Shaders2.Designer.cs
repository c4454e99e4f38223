namespace Framealyzer.MainWindow.Tabs {
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;

    partial class Shaders2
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
			this.labelFile = new System.Windows.Forms.Label();
			this.fileButton = new System.Windows.Forms.Button();
			this.revertButton = new System.Windows.Forms.Button();
			this.undoButton = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.labelMesaage = new System.Windows.Forms.Label();
			this.settingsButton = new System.Windows.Forms.Button();
			this.profileButton = new System.Windows.Forms.Button();
			this.applyButton = new System.Windows.Forms.Button();
			this.m_sourceLevelComboBox = new System.Windows.Forms.ComboBox();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.panelShaderList = new System.Windows.Forms.Panel();
			this.codePanel = new System.Windows.Forms.Panel();
			this.panelShaderOptions = new System.Windows.Forms.Panel();
			this.warningLabel = new System.Windows.Forms.Label();
			this.totalTimelabel = new System.Windows.Forms.Label();
			this.labelTime = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.panelShaderOptions.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelFile
			// 
			this.labelFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.labelFile.AutoEllipsis = true;
			this.labelFile.ForeColor = System.Drawing.SystemColors.ControlText;
			this.labelFile.Location = new System.Drawing.Point( 192, 10 );
			this.labelFile.Name = "labelFile";
			this.labelFile.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.labelFile.Size = new System.Drawing.Size( 446, 16 );
			this.labelFile.TabIndex = 2;
			// 
			// fileButton
			// 
			this.fileButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left))); 
			this.fileButton.Enabled = false;
			this.fileButton.Location = new System.Drawing.Point( 96, 6 );
			this.fileButton.Name = "fileButton";
			this.fileButton.Size = new System.Drawing.Size( 90, 23 );
			this.fileButton.TabIndex = 4;
			this.fileButton.Text = "Replace File...";
			this.fileButton.UseVisualStyleBackColor = true;
			this.fileButton.Click += new System.EventHandler(this.ReplaceFile);
			// 
			// revertButton
			// 
			this.revertButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left))); 
			this.revertButton.Enabled = false;
			this.revertButton.Location = new System.Drawing.Point( 96, 35 );
			this.revertButton.Name = "revertButton";
			this.revertButton.Size = new System.Drawing.Size( 90, 23 );
			this.revertButton.TabIndex = 2;
			this.revertButton.Text = "Revert";
			this.revertButton.UseVisualStyleBackColor = true;
			this.revertButton.Click += new System.EventHandler(this.RevertShader);
			// 
			// undoButton
			// 
			this.undoButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.undoButton.Enabled = false;
			this.undoButton.Location = new System.Drawing.Point(0, 35);
			this.undoButton.Name = "undoButton";
			this.undoButton.Size = new System.Drawing.Size(90, 23);
			this.undoButton.TabIndex = 3;
			this.undoButton.Text = "Undo Edits";
			this.undoButton.UseVisualStyleBackColor = true;
			this.undoButton.Click += new System.EventHandler(this.UndoEdits);
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)))); 
            this.panel1.Controls.Add(this.labelMesaage);
            this.panel1.Controls.Add(this.settingsButton); 
            this.panel1.Controls.Add( this.labelFile );
			this.panel1.Controls.Add( this.fileButton );
			this.panel1.Controls.Add(this.profileButton);
            this.panel1.Controls.Add(this.undoButton);
            this.panel1.Controls.Add( this.revertButton );
			this.panel1.Controls.Add( this.applyButton );
			this.panel1.Location = new System.Drawing.Point(0, 454);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(639, 61);
			this.panel1.TabIndex = 20;
			// 
			// labelMesaage
			// 
			this.labelMesaage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labelMesaage.AutoSize = true;
			this.labelMesaage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelMesaage.ForeColor = System.Drawing.Color.Red;
			this.labelMesaage.Location = new System.Drawing.Point(195, 40);
			this.labelMesaage.Name = "labelMesaage";
			this.labelMesaage.Size = new System.Drawing.Size(0, 13);
			this.labelMesaage.TabIndex = 6;
			// 
			// settingsButton
			// 
			this.settingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.settingsButton.Enabled = false;
			this.settingsButton.Location = new System.Drawing.Point(451, 35);
			this.settingsButton.Name = "settingsButton";
			this.settingsButton.Size = new System.Drawing.Size(90, 23);
			this.settingsButton.TabIndex = 0;
			this.settingsButton.Text = "Settings...";
			this.settingsButton.UseVisualStyleBackColor = true;
			this.settingsButton.Click += new System.EventHandler(this.settingsButton_Click);
			// 
			// profileButton
			// 
			this.profileButton.Enabled = false;
			this.profileButton.Location = new System.Drawing.Point(0, 6);
			this.profileButton.Name = "profileButton";
			this.profileButton.Size = new System.Drawing.Size(90, 23);
			this.profileButton.TabIndex = 5;
			this.profileButton.Text = "Profile";
			this.profileButton.UseVisualStyleBackColor = true;
			this.profileButton.Visible = false;
			this.profileButton.Click += new System.EventHandler(this.ProfileButtonClick);
			// 
			// applyButton
			// 
			this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))); 
			this.applyButton.Enabled = false;
			this.applyButton.Location = new System.Drawing.Point( 547, 35 );
			this.applyButton.Name = "applyButton";
			this.applyButton.Size = new System.Drawing.Size( 90, 23 );
			this.applyButton.TabIndex = 1;
			this.applyButton.Text = "Apply";
			this.applyButton.UseVisualStyleBackColor = true;
			this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
			// 
			// m_sourceLevelComboBox
			// 
			this.m_sourceLevelComboBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.m_sourceLevelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.m_sourceLevelComboBox.Enabled = false;
			this.m_sourceLevelComboBox.FormattingEnabled = true;
			this.m_sourceLevelComboBox.Items.AddRange( new object[] {
            "HLSL",
            "IL Assembly"} );
			this.m_sourceLevelComboBox.Location = new System.Drawing.Point(513, 3);
			this.m_sourceLevelComboBox.Name = "m_sourceLevelComboBox";
			this.m_sourceLevelComboBox.Size = new System.Drawing.Size(121, 21);
			this.m_sourceLevelComboBox.TabIndex = 13;
			this.m_sourceLevelComboBox.SelectedIndexChanged += new System.EventHandler(this.SourceFormatChanged);
			// 
			// splitContainer1
			// 
			this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.panelShaderList);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.codePanel);
			this.splitContainer1.Panel2.Controls.Add(this.panelShaderOptions);
			this.splitContainer1.Panel2.Controls.Add(this.panel1);
			this.splitContainer1.Size = new System.Drawing.Size(901, 520);
			this.splitContainer1.SplitterDistance = 250;
			this.splitContainer1.TabIndex = 3;
			// 
			// panelShaderList
			// 
			this.panelShaderList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelShaderList.Location = new System.Drawing.Point(0, 0);
			this.panelShaderList.Name = "panelShaderList";
			this.panelShaderList.Size = new System.Drawing.Size(248, 518);
			this.panelShaderList.TabIndex = 12;
			// 
			// codePanel
			// 
			this.codePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.codePanel.Location = new System.Drawing.Point(3, 37);
			this.codePanel.Name = "codePanel";
			this.codePanel.Size = new System.Drawing.Size(635, 411);
			this.codePanel.TabIndex = 0;
			// 
			// panelShaderOptions
			// 
			this.panelShaderOptions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelShaderOptions.Controls.Add(this.warningLabel);
			this.panelShaderOptions.Controls.Add(this.totalTimelabel);
            this.panelShaderOptions.Controls.Add(this.labelTime);
			this.panelShaderOptions.Controls.Add(this.m_sourceLevelComboBox);
			this.panelShaderOptions.Location = new System.Drawing.Point(3, 3);
			this.panelShaderOptions.Name = "panelShaderOptions";
			this.panelShaderOptions.Size = new System.Drawing.Size(635, 28);
			this.panelShaderOptions.TabIndex = 19;
			// 
			// warningLabel
			// 
			this.warningLabel.AutoSize = true;
			this.warningLabel.ForeColor = System.Drawing.Color.Red;
			this.warningLabel.Location = new System.Drawing.Point(380, 8);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new System.Drawing.Size(103, 13);
			this.warningLabel.TabIndex = 19;
			this.warningLabel.Text = "UNAPPLIED EDITS";
			this.warningLabel.Visible = false;
			// 
			// totalTimelabel
			// 
			this.totalTimelabel.AutoSize = true;
			this.totalTimelabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.totalTimelabel.ForeColor = System.Drawing.Color.Blue;
			this.totalTimelabel.Location = new System.Drawing.Point(90, 8);
			this.totalTimelabel.Name = "totalTimelabel";
			this.totalTimelabel.Size = new System.Drawing.Size(0, 13);
			this.totalTimelabel.TabIndex = 18;
			this.totalTimelabel.Visible = false;
			// 
			// labelTime
			// 
			this.labelTime.AutoSize = true;
			this.labelTime.Location = new System.Drawing.Point(16, 8);
			this.labelTime.Name = "labelTime";
			this.labelTime.Size = new System.Drawing.Size(50, 13);
			this.labelTime.TabIndex = 17;
			this.labelTime.Text = "Time (μs)";
			this.labelTime.Visible = false;
			// 
			// Shaders2
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Name = "Shaders2";
			this.Size = new System.Drawing.Size(901, 520);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.panelShaderOptions.ResumeLayout(false);
			this.panelShaderOptions.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion

        private System.Windows.Forms.Label labelFile;
		private System.Windows.Forms.Button fileButton;
		private System.Windows.Forms.Button revertButton;
		private System.Windows.Forms.Button undoButton;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button applyButton;
		private System.Windows.Forms.ComboBox m_sourceLevelComboBox;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.Panel panelShaderList;
		private System.Windows.Forms.Panel codePanel;
		private System.Windows.Forms.Panel panelShaderOptions;
		private System.Windows.Forms.Button profileButton;
		private System.Windows.Forms.Label labelTime;
		private System.Windows.Forms.Button settingsButton;
		private System.Windows.Forms.Label totalTimelabel;
		private System.Windows.Forms.Label warningLabel;
        private Label labelMesaage;
        System.Windows.Forms.HelpProvider m_helpProvider = new System.Windows.Forms.HelpProvider();
    }
}
