/*
 * Shows a shader build error: the constructor picks the heading from the API flag, and
 * SetErrorMessage fills a read-only, unwrapped monospaced box. OK is both the accept and the
 * cancel button, so Enter and Esc close the dialog.
 */
using System;
using System.Windows.Forms;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    /// <summary>
    /// Shows the compiler's or assembler's message when an edited shader could not be built.
    /// The API decides which tool the heading names: HLSL for DirectX, GLSL otherwise.
    /// </summary>
    public class Errors : Form
    {
        private Label labelHeading;
        private TextBox textErrors;
        private Button buttonOK;

        public Errors(bool isDX)
        {
            InitializeComponent();
            labelHeading.Text = isDX ? "The HLSL compiler or assembler reported:" : "The GLSL compiler reported:";
        }

        /// <summary>
        /// Any line ending in the message shows as a new line.
        /// </summary>
        public void SetErrorMessage(string message)
        {
            // Brings every line ending to "\n" first, so "a\r\nb\rc" becomes "a\nb\nc" and no
            // "\r\n" is doubled on the next line.
            string text = (message ?? String.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            textErrors.Text = text.Replace("\n", Environment.NewLine);
            // Leaves the caret at the start with nothing selected.
            textErrors.Select(0, 0);
        }

        private void InitializeComponent()
        {
            this.labelHeading = new System.Windows.Forms.Label();
            this.textErrors = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelHeading
            // 
            this.labelHeading.AutoSize = true;
            this.labelHeading.Location = new System.Drawing.Point(12, 9);
            this.labelHeading.Name = "labelHeading";
            this.labelHeading.TabIndex = 0;
            // 
            // textErrors
            // 
            this.textErrors.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                            | System.Windows.Forms.AnchorStyles.Left)
                                                                            | System.Windows.Forms.AnchorStyles.Right)));
            this.textErrors.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.textErrors.Location = new System.Drawing.Point(12, 29);
            this.textErrors.Multiline = true;
            this.textErrors.Name = "textErrors";
            this.textErrors.ReadOnly = true;
            this.textErrors.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textErrors.Size = new System.Drawing.Size(520, 200);
            this.textErrors.TabIndex = 1;
            this.textErrors.WordWrap = false;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(457, 237);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // Errors
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonOK;
            this.ClientSize = new System.Drawing.Size(544, 272);
            this.Controls.Add(this.labelHeading);
            this.Controls.Add(this.textErrors);
            this.Controls.Add(this.buttonOK);
            this.MinimizeBox = false;
            this.Name = "Errors";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = LocalizationStrings.ErrorTitle_FrameAnalyzerError;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
