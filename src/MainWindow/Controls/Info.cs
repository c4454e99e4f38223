/*
 * Shows a read-only report about the loaded capture and lets the user copy it to the clipboard or
 * save it as a text file. The constructor runs the designer setup, then InitializeContents fills
 * the text box from Database.FrameDB.MrsCutie. OpenGL captures get the file name and a system info
 * string; other APIs get four headed sections whose headings are then bolded. The save handler
 * remembers the last directory in m_latestPath, exposed through LatestPath, and reuses the same
 * dialog object across clicks.
 */
using GT;
using Database.Liaisons;
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Resources;
using FrameAnalyzer.Localization.Resources;


namespace Framealyzer.MainWindow.Controls
{
    public partial class Info : System.Windows.Forms.Form
	{
		#region MEMBER FIELDS

		/// <summary>
		/// Kept as a field so its filter and initial directory persist between clicks of Save As.
		/// </summary>
		System.Windows.Forms.SaveFileDialog fd = new System.Windows.Forms.SaveFileDialog();
		private string m_latestPath = "";

		#endregion

		public string LatestPath
		{
			get {return m_latestPath;}
			set {m_latestPath = value;}
		}


		#region INITIALIZATION

		public Info()
		{
			InitializeComponent();
			InitializeContents();
		}

		private void InitializeContents()
		{
			textBoxSysInfo.ReadOnly = true;
			string strCapturePath = Database.FrameDB.MrsCutie.CaptureFileName;
			System.IO.FileInfo fi = new System.IO.FileInfo(strCapturePath);
			// Bytes to megabytes, printed with one decimal; e.g. 5,452,595 bytes gives 5.2 MB.
			double dByteToMB = fi.Length / (1024.0 * 1024.0);
			string dFileSize = string.Format("{0:0.0} MB" ,dByteToMB);
			
			if (Database.FrameDB.MrsCutie.GraphicsApi == Database.GRAPHICS_API.OPENGL)
			{
				textBoxSysInfo.Text = "Capture File:" + Environment.NewLine;  
				textBoxSysInfo.Text += "\tFile Name: " + strCapturePath + Environment.NewLine + Environment.NewLine;
				textBoxSysInfo.Text += Database.FrameDB.MrsCutie.GetSystemInfoString();

			}
			else
			{
				Database.IO.FrameInfo info = Database.FrameDB.MrsCutie.GetFrameInfo();
				Database.Liaisons.CaptureFileSystemInfo captureFileInfo = Database.FrameDB.MrsCutie.GetCaptureFileInfo();
				string strCaptureDate = captureFileInfo.CaptureDate;
				string strMachineInfo = captureFileInfo.SystemInfo;

				// create sections
				List<string> oLines = new List<string>();

				// Each heading is held here so the same string can be written into the report and
				// later searched for to bold it.
				oLines.Add(LocalizationStrings.Info_FrameAnalyzer );
				oLines.Add("Capture File");
				oLines.Add("Information of the System on which the Frame was Captured");
				oLines.Add("Playback System Information");

				string sLine = oLines[0] + Environment.NewLine;
				sLine += "Copyright: " +  LocalizationStrings.Info_Copyright+ Environment.NewLine;
				sLine += "Version: " + info.ProductVersion + Environment.NewLine;
				sLine += "Host IP: " + Database.FrameDB.MrsCutie.ServerAddress  + Environment.NewLine;
				textBoxSysInfo.Text += sLine + Environment.NewLine;


				sLine = oLines[1] + Environment.NewLine;
				sLine += "File Name: " + strCapturePath + Environment.NewLine;
				sLine += "App Name: " + info.ProcessName + Environment.NewLine;
				sLine += "Graphics API: " + info.ApiVersion + Environment.NewLine;
				sLine += "Frame Number: " + info.Frame + Environment.NewLine;
				sLine += "File Size: " + dFileSize + Environment.NewLine;
				textBoxSysInfo.Text += sLine + Environment.NewLine;

				// Only trailing newlines, tabs, carriage returns and NUL characters are removed;
				// e.g. a value ending in a carriage return, a line feed and a NUL keeps only the
				// text before them.
				char[] cRemoveChars = { '\n', '\t', '\r', '\0' };

				textBoxSysInfo.Text += oLines[2] + Environment.NewLine;

				textBoxSysInfo.Text += "File Capture Date: ";
				// An empty value prints a not-available line instead of a blank entry.
				if (strCaptureDate == "")
					textBoxSysInfo.Text += "Information is Not Available" + Environment.NewLine;
				else
					textBoxSysInfo.Text += strCaptureDate.TrimEnd(cRemoveChars)  + Environment.NewLine;
					
				if (strMachineInfo == "")					
					textBoxSysInfo.Text += "System Information: Not Available" + Environment.NewLine;
				else
					textBoxSysInfo.Text += strMachineInfo.TrimEnd(cRemoveChars)  + Environment.NewLine;


				textBoxSysInfo.Text += Environment.NewLine + oLines[3] + Environment.NewLine;
				textBoxSysInfo.Text += Database.FrameDB.MrsCutie.GetTargetPlatformInfo() + Environment.NewLine;


				Font oMyFont = new Font(textBoxSysInfo.Font.ToString(), 9, FontStyle.Bold);
				{
					foreach (string oSection in oLines)
					{
						// Find selects the first case-sensitive match in the text, and
						// SelectionFont then applies the bold font to that selection, so only the
						// first occurrence of each heading is bolded.
						textBoxSysInfo.Find(oSection, RichTextBoxFinds.MatchCase); 
						textBoxSysInfo.SelectionFont = oMyFont;
					}
				}
			
			}

			

			helpProvider1.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Menu_Help_FA.htm";

		} //initialize contents


		
		#endregion

		
		#region BUTTON HANDLERS

		private void btn_copy_Click_1(object sender, System.EventArgs e)
		{
			try
			{
				// Setting DialogResult to None keeps the form open after the copy; any failure is
				// shown in an error report dialog.
				Clipboard.SetDataObject(this.textBoxSysInfo.Text);
				this.DialogResult = DialogResult.None;
			} //try
			catch (Exception ex)
			{
				GT.ErrorReportDialog dlg = new ErrorReportDialog(new GT.ManagedException(ex), false);
				dlg.ShowErrorDialog(this);
			} //catch

		}

		private void btn_Save_Click_1(object sender, System.EventArgs e)
		{
			try
			{
				fd.Filter = "Text files (*.txt)|*.txt";
				fd.FileName = "";
				// If no existing directory is remembered yet (m_latestPath starts empty), the
				// dialog opens in the path from GT.Utility.GetIGPADocsPath(true).
				if ( ! System.IO.Directory.Exists(m_latestPath))
					fd.InitialDirectory = GT.Utility.GetIGPADocsPath(true); //get my document path	  
				else
					fd.InitialDirectory = m_latestPath;
				DialogResult result = fd.ShowDialog();
				if (result == DialogResult.OK)
				{  	
					// StreamWriter creates or overwrites the chosen file with the report text.
					StreamWriter file = new StreamWriter(fd.FileName);
					file.Write(textBoxSysInfo.Text);
					file.Close();
				} //if
			} //try
			catch (Exception ex)
			{
				GT.ErrorReportDialog dlg = new ErrorReportDialog(new GT.ManagedException(ex), false);
				dlg.ShowErrorDialog(this);
			} //catch
  
			//Remember the path to the file
			try
			{
				// Runs even when the dialog was cancelled or saving failed; if GetDirectoryName
				// throws, the remembered directory is reset to empty, which the next click treats
				// as missing.
				fd.InitialDirectory = Path.GetDirectoryName(fd.FileName);
			} //try
			catch (Exception)
			{
				fd.InitialDirectory = "";
			} //catch

			m_latestPath = fd.InitialDirectory;
			DialogResult = DialogResult.None; //Don't want to close this form (we want to close the result dialog on defaultButton)

		} //btn_Save_Click
		
		#endregion
	}
}
