/*
 * Shows a small dialog that asks whether to open a local file or a remote monitor connection, and
 * can remember the answer in the application settings. The constructor checks the "Make this the
 * default" box unless the stored setting is the forget value. Unless forceSelection is true, it
 * also hooks Shown so that a stored local or remote choice closes the dialog at once. Both buttons
 * and the stored choice go through SelectionMade, which sets ConnectionMethodChosen, rewrites the
 * stored setting from the checkbox and closes with OK. Escape closes with Cancel.
 */
using System;

namespace Framealyzer.MainWindow.Controls
{
    public class OpenFileWizard : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonLocalFile;
        private System.Windows.Forms.Button buttonRemoteFile;
        private System.Windows.Forms.CheckBox cbRemember;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;

        public OpenFileWizard(bool forceSelection)
        {
            InitializeComponent();
            // None stays set when the dialog is cancelled with Escape, so a caller can tell a
            // cancel from a real choice.
            ConnectionMethodChosen = ConnectionMethod.None;
            // Any stored value other than the forget marker starts the box checked, including an
            // empty or unrecognized one.
            cbRemember.Checked = !s_settingNotSticky.Equals(Properties.Settings.Default.FileOpenMethod);

            if (!forceSelection)
            {
                // With forceSelection true, the stored choice is ignored and the user must click a
                // button.
                this.Shown += OpenFileWizard_Shown;
            }

            buttonLocalFile.Click += buttonLocalFile_Click;
            buttonRemoteFile.Click += buttonRemoteFile_Click;
        }

        public ConnectionMethod ConnectionMethodChosen { get; set; }

        void OpenFileWizard_Shown(object sender, EventArgs e)
        {
            var stickySetting = Properties.Settings.Default.FileOpenMethod;

            // Any other stored value, such as the forget marker, leaves the dialog open for the
            // user. The two checks compare against different strings, so at most one of them
            // fires.
            if (stickySetting.Equals(s_settingLocal) )
            {
                SelectionMade( ConnectionMethod.Local );
            }

            if (stickySetting.Equals(s_settingRemote))
            {
                SelectionMade(ConnectionMethod.Remote);
            }
        }


        void buttonLocalFile_Click(object sender, EventArgs e)
        {
            SelectionMade(ConnectionMethod.Local);
        }

        void buttonRemoteFile_Click(object sender, EventArgs e)
        {
            SelectionMade( ConnectionMethod.Remote );
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // The base handler still runs after the form closes, and its result is returned.
            if(System.Windows.Forms.Keys.Escape == keyData)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.Close();
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void SelectionMade(ConnectionMethod method)
        {
            this.ConnectionMethodChosen = method;

            // When the remembered choice fires from Shown, the box is already checked, so the same
            // value is written back.
            if(this.cbRemember.Checked)
            {
                if (this.ConnectionMethodChosen == ConnectionMethod.Local)
                {
                    Properties.Settings.Default.FileOpenMethod = s_settingLocal;
                }
                else
                {
                    Properties.Settings.Default.FileOpenMethod = s_settingRemote;
                }
            }         
            else
            {
                // Unchecking the box writes the forget marker, so the next dialog neither
                // auto-selects nor starts with the box checked.
                Properties.Settings.Default.FileOpenMethod = s_settingNotSticky;   
            }
                
            DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
        }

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
            this.buttonLocalFile = new System.Windows.Forms.Button();
            this.buttonRemoteFile = new System.Windows.Forms.Button();
            this.cbRemember = new System.Windows.Forms.CheckBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // buttonLocalFile
            // 
            this.buttonLocalFile.Location = new System.Drawing.Point(12, 12);
            this.buttonLocalFile.Name = "buttonLocalFile";
            this.buttonLocalFile.Size = new System.Drawing.Size(180, 23);
            this.buttonLocalFile.TabIndex = 0;
            this.buttonLocalFile.Text = "Local File";
            this.buttonLocalFile.UseVisualStyleBackColor = true;
            // 
            // buttonRemoteFile
            // 
            this.buttonRemoteFile.Location = new System.Drawing.Point(12, 108);
            this.buttonRemoteFile.Name = "buttonRemoteFile";
            this.buttonRemoteFile.Size = new System.Drawing.Size(180, 23);
            this.buttonRemoteFile.TabIndex = 1;
            this.buttonRemoteFile.Text = "Remote Monitor Connection";
            this.buttonRemoteFile.UseVisualStyleBackColor = true;
            // 
            // cbRemember
            // 
            this.cbRemember.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbRemember.AutoSize = true;
            this.cbRemember.Checked = true;
            this.cbRemember.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbRemember.Location = new System.Drawing.Point(12, 214);
            this.cbRemember.Name = "cbRemember";
            this.cbRemember.Size = new System.Drawing.Size(125, 17);
            this.cbRemember.TabIndex = 2;
            this.cbRemember.Text = "Make this the default";
            this.cbRemember.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(15, 138);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(177, 50);
            this.textBox1.TabIndex = 4;
            this.textBox1.Text = "Connect to a remote machine running GPA monitor to analyze DirectX frames";
            // 
            // textBox2
            // 
            this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox2.Location = new System.Drawing.Point(12, 42);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.Size = new System.Drawing.Size(180, 60);
            this.textBox2.TabIndex = 5;
            this.textBox2.Text = "Analyze Android frames with a connected device or DirectX frames on this machine";
            // 
            // OpenFileWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(207, 243);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.cbRemember);
            this.Controls.Add(this.buttonRemoteFile);
            this.Controls.Add(this.buttonLocalFile);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "OpenFileWizard";
            this.Text = "File Access Method";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// These are the exact strings stored in Properties.Settings.Default.FileOpenMethod and
        /// compared by the constructor and the Shown handler.
        /// </summary>
        private static string s_settingLocal = "local";
        private static string s_settingRemote = "remote";
        private static string s_settingNotSticky = "forget";

        public enum ConnectionMethod
        {
            None,
            Local,
            Remote,
        };
    }
}
