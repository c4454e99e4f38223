/*
 * Shows a modal dialog for editing a shader's include path, entry point and preprocessor defines,
 * which the caller reads back through the three properties after the dialog closes. The entry
 * point box is filled and editable only for source-level shaders. The current defines are shown as
 * name=value pairs, each followed by a semicolon.
 */
namespace Framealyzer.MainWindow.Controls
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;

    public class ShaderSettings: Form
    {
      public ShaderSettings(Database.Liaisons.ShaderLoader shader, bool sourceLevel)
      {
        InitializeComponent();

        if (sourceLevel)
        {
          labelEntry.Enabled = true;
          textEntry.Enabled = true;
          textEntry.Text = shader.ShaderData.EntryPoint;
        }
        else
        {
          labelEntry.Enabled = false;
          textEntry.Enabled = false;
        }

        textDefines.Text = "";
        // Example: defines A=1 and B=2 give "A=1;B=2;" with a trailing semicolon, and no defines
        // leave the box empty.
        foreach (var define in shader.ShaderDefines) { textDefines.Text += string.Format("{0}={1};", define.DefineName, define.DefineValue); }
      }

      private void buttonInclude_Click(object sender, EventArgs e)
      {
        using (var folderDialog = new FolderBrowserDialog())
        {
          // The starting folder falls back from the last include path, to the last shader open
          // path, to Main.LocalPath, skipping settings that are null or empty.
          if (Properties.Settings.Default.PreviousShaderIncludePath != null && Properties.Settings.Default.PreviousShaderIncludePath != "") { folderDialog.SelectedPath = Properties.Settings.Default.PreviousShaderIncludePath; }
          else if (Properties.Settings.Default.PreviousShaderFileOpenPath != null && Properties.Settings.Default.PreviousShaderFileOpenPath != "") { folderDialog.SelectedPath = Properties.Settings.Default.PreviousShaderFileOpenPath; }
          else folderDialog.SelectedPath = Main.LocalPath;
          folderDialog.ShowNewFolderButton = false;
          // The text box changes only on OK, so cancelling the folder dialog keeps the current
          // path.
          if (DialogResult.OK == folderDialog.ShowDialog(this)) { textIncludePath.Text = folderDialog.SelectedPath; }
        }
      }

      /// <summary>
      /// buttonCancel also carries DialogResult.Cancel, so the form reports Cancel when closed this
      /// way.
      /// </summary>
      private void buttonCancel_Click(object sender, EventArgs e) { Close(); }

      #region ShaderSettings Properties

      public string IncludePath { get { return textIncludePath.Text; } set { textIncludePath.Text = value; } }
      public string EntryPoint { get { return textEntry.Text; } set { textEntry.Text = value; } }
      public string Defines { get { return textDefines.Text; } set { textDefines.Text = value; } }

      #endregion

      #region Windows Form Designer generated code

      private IContainer components;
      private TextBox textIncludePath;
      private Label labelIncludePath;
      private Button buttonInclude;
      private Label labelDefines;
      private TextBox textDefines;
      /// <summary>
      /// buttonSet has no click handler: its DialogResult of OK closes the form, and as
      /// AcceptButton it also answers the Enter key.
      /// </summary>
      private Button buttonSet;
      private Label labelEntry;
      private TextBox textEntry;
      private Button buttonCancel;

      protected override void Dispose(bool disposing)
      {
        if (disposing && components != null) { components.Dispose(); }
        base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof (ShaderSettings));
        this.textIncludePath = new System.Windows.Forms.TextBox();
        this.labelIncludePath = new System.Windows.Forms.Label();
        this.buttonInclude = new System.Windows.Forms.Button();
        this.labelDefines = new System.Windows.Forms.Label();
        this.textDefines = new System.Windows.Forms.TextBox();
        this.buttonSet = new System.Windows.Forms.Button();
        this.labelEntry = new System.Windows.Forms.Label();
        this.textEntry = new System.Windows.Forms.TextBox();
        this.buttonCancel = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // textIncludePath
        // 
        this.textIncludePath.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                              | System.Windows.Forms.AnchorStyles.Right)));
        this.textIncludePath.Location = new System.Drawing.Point(73, 20);
        this.textIncludePath.Name = "textIncludePath";
        this.textIncludePath.Size = new System.Drawing.Size(522, 20);
        this.textIncludePath.TabIndex = 11;
        // 
        // labelIncludePath
        // 
        this.labelIncludePath.AutoSize = true;
        this.labelIncludePath.Location = new System.Drawing.Point(3, 20);
        this.labelIncludePath.Name = "labelIncludePath";
        this.labelIncludePath.Size = new System.Drawing.Size(70, 13);
        this.labelIncludePath.TabIndex = 10;
        this.labelIncludePath.Text = "Include Path:";
        // 
        // buttonInclude
        // 
        this.buttonInclude.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonInclude.Location = new System.Drawing.Point(600, 20);
        this.buttonInclude.Name = "buttonInclude";
        this.buttonInclude.Size = new System.Drawing.Size(31, 23);
        this.buttonInclude.TabIndex = 12;
        this.buttonInclude.Text = "...";
        this.buttonInclude.UseVisualStyleBackColor = true;
        this.buttonInclude.Click += new System.EventHandler(this.buttonInclude_Click);
        // 
        // labelDefines
        // 
        this.labelDefines.Location = new System.Drawing.Point(3, 92);
        this.labelDefines.Name = "labelDefines";
        this.labelDefines.Size = new System.Drawing.Size(60, 23);
        this.labelDefines.TabIndex = 15;
        this.labelDefines.Text = "Defines:";
        // 
        // textDefines
        // 
        this.textDefines.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                          | System.Windows.Forms.AnchorStyles.Right)));
        this.textDefines.Location = new System.Drawing.Point(73, 92);
        this.textDefines.Name = "textDefines";
        this.textDefines.Size = new System.Drawing.Size(559, 20);
        this.textDefines.TabIndex = 16;
        // 
        // buttonSet
        // 
        this.buttonSet.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonSet.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.buttonSet.Location = new System.Drawing.Point(409, 162);
        this.buttonSet.Name = "buttonSet";
        this.buttonSet.Size = new System.Drawing.Size(100, 23);
        this.buttonSet.TabIndex = 18;
        this.buttonSet.Text = "OK";
        this.buttonSet.UseVisualStyleBackColor = true;
        // 
        // labelEntry
        // 
        this.labelEntry.Location = new System.Drawing.Point(3, 56);
        this.labelEntry.Name = "labelEntry";
        this.labelEntry.Size = new System.Drawing.Size(64, 23);
        this.labelEntry.TabIndex = 13;
        this.labelEntry.Text = "Entry point:";
        // 
        // textEntry
        // 
        this.textEntry.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                        | System.Windows.Forms.AnchorStyles.Right)));
        this.textEntry.Location = new System.Drawing.Point(73, 54);
        this.textEntry.Name = "textEntry";
        this.textEntry.Size = new System.Drawing.Size(559, 20);
        this.textEntry.TabIndex = 14;
        // 
        // buttonCancel
        // 
        this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.buttonCancel.Location = new System.Drawing.Point(531, 162);
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new System.Drawing.Size(100, 23);
        this.buttonCancel.TabIndex = 19;
        this.buttonCancel.Text = "Cancel";
        this.buttonCancel.UseVisualStyleBackColor = true;
        this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
        // 
        // ShaderSettings
        // 
        this.AcceptButton = this.buttonSet;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.buttonCancel;
        this.ClientSize = new System.Drawing.Size(640, 204);
        this.Controls.Add(this.textIncludePath);
        this.Controls.Add(this.labelIncludePath);
        this.Controls.Add(this.buttonInclude);
        this.Controls.Add(this.labelDefines);
        this.Controls.Add(this.textDefines);
        this.Controls.Add(this.buttonSet);
        this.Controls.Add(this.labelEntry);
        this.Controls.Add(this.textEntry);
        this.Controls.Add(this.buttonCancel);
        this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
        this.Margin = new System.Windows.Forms.Padding(2);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(489, 242);
        this.Name = "ShaderSettings";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Shader Settings";
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion
    }
}
