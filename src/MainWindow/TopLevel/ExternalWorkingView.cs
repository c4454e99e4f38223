/*
 * A top-level window that hosts its own WorkingView, filling the whole client area. The view is
 * given the shared data passed in. The window restores its last saved position and maximized state
 * when it loads and saves them when it closes. Escape closes it, and closing also tells the hosted
 * view that it is closing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using DBCommon;
using Database;
using Database.Liaisons;
using Framealyzer.Properties;

namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// A separate window (Render Target Viewer) that hosts a WorkingView of its own.
    /// </summary>
    public class ExternalWorkingView : Form
    {
        /// <summary>
        /// Created with a null second argument and shares its data with the caller through
        /// sharedData.
        /// </summary>
        private WorkingView m_workingView;
        /// <summary>
        /// Holds the last position seen in the normal window state, so a maximized window can still
        /// save where it sits when restored.
        /// </summary>
        private Point m_lastKnownLocation;

        #region Constructors
        /// <summary>
        /// Show() is called at the end of the constructor, so the window appears, and OnLoad
        /// applies the saved placement, before the constructor returns.
        /// </summary>
        public ExternalWorkingView(WorkingViewOptionsSet defaultOptions, WorkingView.SharedData sharedData)
        {
            InitializeComponent();
            
            m_workingView = new WorkingView(false, null, sharedData);
            m_workingView.Parent = this;
            m_workingView.Dock = DockStyle.Fill;
            this.Show();
        }
        #endregion

        /// <summary>
        /// Kept separate from the constructor. Callers fill the view after the window exists.
        /// </summary>
        public void InitializeContents()
        {
            m_workingView.InitializeContentsForExternalView();
        }
        /// <summary>
        /// A saved location of Point.Empty means nothing has been stored yet, so the centred start
        /// position is kept.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (Framealyzer.Properties.Settings.Default.LargeLocation != Point.Empty)
            {
                Location = Framealyzer.Properties.Settings.Default.LargeLocation;
            }
            WindowState = (Framealyzer.Properties.Settings.Default.LargeMaximized) ? FormWindowState.Maximized : FormWindowState.Normal;
            base.OnLoad(e);
        }
        /// <summary>
        /// Placement is not saved while minimized, so a minimized window never overwrites the
        /// stored state. The hosted view is notified in every case.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.WindowState != FormWindowState.Minimized)
            {
                Framealyzer.Properties.Settings.Default.LargeMaximized = (WindowState == FormWindowState.Maximized);
                // While maximized, Location is the maximized position, so the last normal-state
                // location is stored instead.
                if (Framealyzer.Properties.Settings.Default.LargeMaximized)
                {
                    Framealyzer.Properties.Settings.Default.LargeLocation = m_lastKnownLocation;
                }
                else
                {
                    Framealyzer.Properties.Settings.Default.LargeLocation = this.Location;
                }
                Framealyzer.Properties.Settings.Default.Save();
            }
            m_workingView.Closing();
            base.OnClosing(e);
        }
        /// <summary>
        /// Location is tracked only in the normal state, so moves caused by maximizing or
        /// minimizing are ignored.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            if (FormWindowState.Normal == WindowState)
            {
                m_lastKnownLocation = Location;
            }
            base.OnLocationChanged(e);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (Keys.Escape == keyData)
            {
                // The key is still passed to the base class after Close is requested.
                Close();
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #region boilerplate Microsoft Form Generated Code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExternalWorkingView));
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(624, 444);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ExternalWorkingView";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Render Target Viewer";
			this.ResumeLayout(false);

        }
        #endregion
    }
}
