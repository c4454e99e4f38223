/*
 * A modal dialog that picks the server to connect to and whether the capture file is opened
 * locally or remotely. The constructor stores the caller's choices, builds the controls and widens
 * the window to fit its caption. On load, the server combo is filled from GT.CommonSettings and
 * the radio buttons are restored from Settings.Default. On closing, the chosen server is saved
 * back into the server list, and the file location is written to LaunchServerIp, bOpenLocal,
 * GT.ErrorReportConfig and the saved settings. Callers read LaunchServerIp and bOpenLocal after
 * the dialog has closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Configuration;
using System.Threading;
using System.Net.Sockets;

using Framealyzer.Properties;


namespace Framealyzer
{
public class ConnectForm : System.Windows.Forms.Form
{
    private const string sThisMachine = "<This Machine>";

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ComboBox cboLaunchServer;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.Label lblConnectServer;
    private System.Windows.Forms.GroupBox grpFileLocation;
    private System.Windows.Forms.RadioButton rdoRemote;
    private System.Windows.Forms.RadioButton rdoLocal;

    /// <summary>
    /// On entry, this is the server to preselect, or null to preselect the first listed entry.
    /// After the form closes, it holds whatever text the combo box showed, which may be the
    /// placeholder.
    /// </summary>
    public string LaunchServerIp;
    /// <summary>
    /// Set from the constructor argument, then overwritten on close with the state of the Local
    /// File radio button.
    /// </summary>
    public bool bOpenLocal;
    /// <summary>
    /// When true, the constructor locks the dialog to Local File and ConnectForm_Load leaves the
    /// radio buttons alone.
    /// </summary>
    private bool bForceLocalFile;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        if( disposing )
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectForm));
        this.cboLaunchServer = new System.Windows.Forms.ComboBox();
        this.btnCancel = new System.Windows.Forms.Button();
        this.btnOk = new System.Windows.Forms.Button();
        this.lblConnectServer = new System.Windows.Forms.Label();
        this.grpFileLocation = new System.Windows.Forms.GroupBox();
        this.rdoRemote = new System.Windows.Forms.RadioButton();
        this.rdoLocal = new System.Windows.Forms.RadioButton();
        this.grpFileLocation.SuspendLayout();
        this.SuspendLayout();
        // 
        // cboLaunchServer
        // 
        this.cboLaunchServer.Location = new System.Drawing.Point(64, 12);
        this.cboLaunchServer.Name = "cboLaunchServer";
        this.cboLaunchServer.Size = new System.Drawing.Size(231, 21);
        this.cboLaunchServer.TabIndex = 1;
        // 
        // btnCancel
        // 
        this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnCancel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(217, 98);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 7;
        this.btnCancel.Text = "&Cancel";
        this.btnCancel.UseVisualStyleBackColor = false;
        // 
        // btnOk
        // 
        this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnOk.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
        this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.btnOk.Location = new System.Drawing.Point(136, 98);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new System.Drawing.Size(75, 23);
        this.btnOk.TabIndex = 6;
        this.btnOk.Text = "OK";
        this.btnOk.UseVisualStyleBackColor = false;
        // 
        // lblConnectServer
        // 
        this.lblConnectServer.AutoSize = true;
        this.lblConnectServer.Location = new System.Drawing.Point(7, 15);
        this.lblConnectServer.Name = "lblConnectServer";
        this.lblConnectServer.Size = new System.Drawing.Size(45, 13);
        this.lblConnectServer.TabIndex = 0;
        this.lblConnectServer.Text = "Monitor:";
        // 
        // grpFileLocation
        // 
        this.grpFileLocation.Controls.Add(this.rdoRemote);
        this.grpFileLocation.Controls.Add(this.rdoLocal);
        this.grpFileLocation.Location = new System.Drawing.Point(64, 39);
        this.grpFileLocation.Name = "grpFileLocation";
        this.grpFileLocation.Size = new System.Drawing.Size(231, 40);
        this.grpFileLocation.TabIndex = 2;
        this.grpFileLocation.TabStop = false;
        this.grpFileLocation.Text = "File Location";
        // 
        // rdoRemote
        // 
        this.rdoRemote.AutoSize = true;
        this.rdoRemote.Location = new System.Drawing.Point(103, 18);
        this.rdoRemote.Name = "rdoRemote";
        this.rdoRemote.Size = new System.Drawing.Size(81, 17);
        this.rdoRemote.TabIndex = 3;
        this.rdoRemote.TabStop = true;
        this.rdoRemote.Text = "Remote File";
        this.rdoRemote.UseVisualStyleBackColor = true;
        // 
        // rdoLocal
        // 
        this.rdoLocal.AutoSize = true;
        this.rdoLocal.Location = new System.Drawing.Point(12, 18);
        this.rdoLocal.Name = "rdoLocal";
        this.rdoLocal.Size = new System.Drawing.Size(70, 17);
        this.rdoLocal.TabIndex = 2;
        this.rdoLocal.TabStop = true;
        this.rdoLocal.Text = "Local File";
        this.rdoLocal.UseVisualStyleBackColor = true;
        // 
        // ConnectForm
        // 
        this.AcceptButton = this.btnOk;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(301, 133);
        this.Controls.Add(this.grpFileLocation);
        this.Controls.Add(this.lblConnectServer);
        this.Controls.Add(this.cboLaunchServer);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnOk);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ConnectForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Intel® GPA Frame Analyzer Connect";
        this.Load += new System.EventHandler(this.ConnectForm_Load);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConnectForm_FormClosing);
        this.grpFileLocation.ResumeLayout(false);
        this.grpFileLocation.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    public ConnectForm(string ip, bool bLocal, bool bForce)
    {
        LaunchServerIp = ip;

        bOpenLocal = bLocal;
        bForceLocalFile = bForce;

        InitializeComponent();

        if(bForce)
        {
            // If bForce = true the file is always local, so the user should not be
            //   able to select the remote option.
            rdoLocal.Checked = true;
            rdoRemote.Checked = false;
            rdoRemote.Enabled = false;
        }       

        // perform an initial sizing of the dialog...
        SizeF size = CreateGraphics().MeasureString(Text, SystemFonts.CaptionFont);
        Size sz = ClientSize;
        // The window is widened to the caption width plus 50 pixels, but it is never narrowed. For
        // example, a caption that measures 280.3 pixels gives 50 + 281 = 331, which is wider than
        // the designed 301, so the client width becomes 331.
        sz.Width = 50 + (int)Math.Ceiling(size.Width);
        if(ClientSize.Width < sz.Width)
        {
            ClientSize = sz;
        }
    }


    /// <summary>
    /// Runs on every close, whether through OK, Cancel or the title bar, so the server list and the
    /// file-location settings are saved even when the dialog is cancelled.
    /// </summary>
    private void ConnectForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
    {
        LaunchServerIp = cboLaunchServer.Text;

        // save out the list of servers...
        GT.CommonSettings cs = new GT.CommonSettings();
        cs.Load();
        GT.ServerSettings ss = cs.GetServerSettings();
        // The combo text is stored as typed, including the placeholder. The next load maps it back
        // to the single local entry through bIsThisMachine.
        ss.AddServer(LaunchServerIp);
        cs.Save();

        // The radio state decides three things together: the remote-capture flag, the bOpenLocal
        // result and the persisted setting that ConnectForm_Load restores next time.
        if (rdoLocal.Checked) {
            GT.ErrorReportConfig.Instance.RemoteCaptureFile = false;
            bOpenLocal = true;
        } else {
            GT.ErrorReportConfig.Instance.RemoteCaptureFile = true;
            bOpenLocal = false;
        }

        Settings.Default["bOpenLocal"] = bOpenLocal;
        Settings.Default.Save();
    }


    bool bIsThisMachine(string s)
    {
        if("127.0.0.1" == s || sThisMachine == s) return true;
        return false;
    }


    /// <summary>
    /// Rebuilds the combo from the saved server list every time the form loads.
    /// </summary>
    private void ConnectForm_Load(object sender, System.EventArgs e)
    {
        // list all entries for this machine once, as "<This Machine>"...
        GT.CommonSettings cs = new GT.CommonSettings();
        cs.Load();
        GT.ServerSettings ss = cs.GetServerSettings();

        bool bAlreadyAddedThisMachine = false;
        
        cboLaunchServer.Items.Clear();
        foreach(string s in ss.servers)
        {
            bool bThisMachine = bIsThisMachine(s);

            if(!bAlreadyAddedThisMachine)
            {
                if(bThisMachine)
                {
                    cboLaunchServer.Items.Add(sThisMachine);
                    bAlreadyAddedThisMachine = true;
                }
            }
            
            if(!bThisMachine)
            {
                cboLaunchServer.Items.Add(s);
            }
        }


        // With no preset server, the first combo item is used, so this relies on the saved list
        // holding at least one entry.
        if(LaunchServerIp == null)
        {
            cboLaunchServer.Text = cboLaunchServer.Items[0].ToString();
        }
        else
        {
            cboLaunchServer.Text = LaunchServerIp;
        }

        // Only when the choice is not forced is the last saved local or remote choice restored,
        // and the remote-capture flag is set to match it.
        if (bForceLocalFile == false)
        {
            if (Settings.Default.bOpenLocal == true)
            {
                rdoLocal.Checked = true;
                GT.ErrorReportConfig.Instance.RemoteCaptureFile = false;
            }
            else
            {
                rdoRemote.Checked = true;
                GT.ErrorReportConfig.Instance.RemoteCaptureFile = true;
            }
        }
    }

    // Local/Remote file radio button handlers
    private void rdoLocal_CheckedChanged(object sender, System.EventArgs e)
    {
        if (rdoLocal.Checked)
        {
            GT.ErrorReportConfig.Instance.RemoteCaptureFile = true;
        }
        else
        {
            GT.ErrorReportConfig.Instance.RemoteCaptureFile = false;
        }
    }

    // Enables/disables the remote option in the UI
    public void EnableRemoteOption(bool bEnable)
    {
        // When enabling, the local/remote configuration is left alone.
        if (bEnable == false)
        {
            // Disabling first moves the selection to Local File, so a disabled Remote File button
            // is never left checked.
            rdoRemote.Checked = false;
            rdoLocal.Checked = true;
        }
        
        rdoRemote.Enabled = bEnable;
    }

}

}
