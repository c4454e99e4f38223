/*
 * Hosts an interactive Python console tab. Output goes to a read-only rich text box through an
 * RtbWriter, and input comes from a text box through a TextboxReader into a PythonManager. The
 * constructor creates the writer and manager and registers with the erg manager.
 * InitializeContents then builds the test interface and Capuchin, exposes Capuchin to Python as
 * "capuchin", wires the callbacks through which scripts change the active ergs, and starts a
 * background thread running the manager's Run loop. It starts a second thread for a script file
 * when one was given. Erg selection flows both ways: script callbacks update the erg manager, and
 * ErgSelectionChanged pushes the erg manager's active list to the test interface. The threads are
 * aborted by DeleteContents, on disposal, or through the test interface's close callback.
 */
using System.Collections.Generic;
using System.Threading;
using DBCommon;
using Framealyzer.Internals;

namespace Framealyzer.MainWindow.Tabs
{
    public class DeveloperConsole : System.Windows.Forms.UserControl, IControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBoxConsole;
        private System.Windows.Forms.TextBox tbxInput;
        private System.Windows.Forms.RichTextBox rtbOutput;
        private TestInterface m_tester;
        private string m_outputFile;
        private string m_scriptFile;
        private PythonManager m_manager;
        private Capuchin m_capuchin;
        private Thread m_parsingThread;
        private MainLayout m_mainLayout;
        private RtbWriter m_rtbWriter;
        private System.Windows.Forms.CheckBox checkBoxClearOutput;
        private TextboxReader m_tbxReader;
        private Thread m_fileReaderThread;
        /// <summary>
        /// Set by DeleteContents so the three selection callbacks stop touching the erg manager
        /// while the console shuts down.
        /// </summary>
        public bool m_dying;

        /// <summary>
        /// Used by SynchMetrics to pass a parameterless method to Invoke.
        /// </summary>
        private delegate void VoidFunction();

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
            this.groupBoxConsole = new System.Windows.Forms.GroupBox();
            this.checkBoxClearOutput = new System.Windows.Forms.CheckBox();
            this.tbxInput = new System.Windows.Forms.TextBox();
            this.rtbOutput = new System.Windows.Forms.RichTextBox();
            this.groupBoxConsole.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxConsole
            // 
            this.groupBoxConsole.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxConsole.Controls.Add(this.checkBoxClearOutput);
            this.groupBoxConsole.Controls.Add(this.tbxInput);
            this.groupBoxConsole.Controls.Add(this.rtbOutput);
            this.groupBoxConsole.Location = new System.Drawing.Point(3, 3);
            this.groupBoxConsole.Name = "groupBoxConsole";
            this.groupBoxConsole.Size = new System.Drawing.Size(585, 296);
            this.groupBoxConsole.TabIndex = 12;
            this.groupBoxConsole.TabStop = false;
            this.groupBoxConsole.Text = "Developer Console";
            // 
            // checkBoxClearOutput
            // 
            this.checkBoxClearOutput.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxClearOutput.AutoSize = true;
            this.checkBoxClearOutput.Location = new System.Drawing.Point(6, 270);
            this.checkBoxClearOutput.Name = "checkBoxClearOutput";
            this.checkBoxClearOutput.Size = new System.Drawing.Size(85, 17);
            this.checkBoxClearOutput.TabIndex = 2;
            this.checkBoxClearOutput.Text = "Clear Output";
            this.checkBoxClearOutput.UseVisualStyleBackColor = true;
            this.checkBoxClearOutput.CheckedChanged += new System.EventHandler(this.checkBoxClearOutput_CheckedChanged);
            // 
            // tbxInput
            // 
            this.tbxInput.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbxInput.Location = new System.Drawing.Point(97, 270);
            this.tbxInput.Name = "tbxInput";
            this.tbxInput.Size = new System.Drawing.Size(482, 20);
            this.tbxInput.TabIndex = 0;
            // 
            // rtbOutput
            // 
            this.rtbOutput.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbOutput.Location = new System.Drawing.Point(5, 21);
            this.rtbOutput.Name = "rtbOutput";
            this.rtbOutput.ReadOnly = true;
            this.rtbOutput.Size = new System.Drawing.Size(574, 243);
            this.rtbOutput.TabIndex = 1;
            this.rtbOutput.Text = "";
            // 
            // DeveloperConsole
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxConsole);
            this.Name = "DeveloperConsole";
            this.Size = new System.Drawing.Size(585, 296);
            this.groupBoxConsole.ResumeLayout(false);
            this.groupBoxConsole.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        public DeveloperConsole(string outputFile, string scriptFile, MainLayout mainLayout)
        {
            m_outputFile = outputFile;
            m_scriptFile = scriptFile;
            m_mainLayout = mainLayout;

            // The Disposed handler checks each thread for null, so disposing before
            // InitializeContents has run does not fail.
            this.Disposed += DeveloperConsole_Disposed;
            InitializeComponent();

            // One writer instance serves as output for the Python manager, the test interface and
            // Capuchin.
            m_rtbWriter = new RtbWriter(rtbOutput, this);
            m_manager = new PythonManager(m_rtbWriter);

            m_manager.Initialize(outputFile);

            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);
        }

        public PythonManager Python
        {
            get { return m_manager; }
        }

        #region IControl Members

        void IControl.InitializeContents()
        {
            var input = m_rtbWriter;

            #region Prepare the test interface, capuchin

            // The reader is kept in a field so the Clear Output checkbox can reach it. Until this
            // line runs, toggling that checkbox has no effect.
            var reader = m_tbxReader = new TextboxReader(tbxInput, m_rtbWriter);

            #region Test Interface
            m_tester = new TestInterface(input, Main.Cutie);
            
            // Capuchin receives the number of ergs known at this moment.
            m_capuchin = new Capuchin(Main.Cutie.GetErgs().Count, m_mainLayout, m_tester, input, Main.NoRedirect);
            m_manager.SetVariable("capuchin", m_capuchin);

            // These callbacks run on whatever thread the test interface calls them from. Of them,
            // only SynchMetrics switches to the UI thread.
            m_tester.SetErgSelectedCallback(ErgsSelectedInTestInterface);
            m_tester.SetErgDeselectedCallback(ErgsDeselectedInTestInterface);
            m_tester.SetErgSetCallback(ErgsSetInTestInterface);
            m_tester.SetSynchMetricCallback(SynchMetrics);
            m_tester.SetCloseCallback(ClosedCallback);
            #endregion

            #endregion

            #region Kick off python thread

            // Preparing the tester and assigning the reader happen before the thread starts, so
            // Run sees both.
            m_tester.Prepare();
            m_manager.Reader = reader;

            m_parsingThread = new Thread(m_manager.Run);
            m_parsingThread.Name = "Developer Console Python Reader Thread";
            // As a background thread, it does not keep the process alive when the application
            // exits.
            m_parsingThread.IsBackground = true;
            m_parsingThread.Start();
            #endregion

            if (m_scriptFile != null)
            {
                // This thread is not marked as a background thread, unlike the reader thread. The
                // script path is passed as the thread's start argument.
                m_fileReaderThread = new Thread(m_manager.RunFileThread);
                m_fileReaderThread.Name = "Developer Console Python Script File Thread";
                m_fileReaderThread.Start(m_scriptFile);
            }


            // History navigation is hooked up only here, so it works only after
            // InitializeContents.
            tbxInput.KeyDown += tbxInput_KeyDown;
        }

        void tbxInput_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            string result = null;
            // Up asks the manager for an older history entry and Down for a newer one. A null
            // result empties the box. The caret is moved to the end, and Handled stops the text
            // box from also moving the caret.
            if ((e.KeyCode == System.Windows.Forms.Keys.Up) || (e.KeyCode == System.Windows.Forms.Keys.Down))
            {
                result = m_manager.DealWithHistory(e.KeyCode == System.Windows.Forms.Keys.Up);
                tbxInput.Text = result ?? string.Empty;
                tbxInput.Select(tbxInput.Text.Length, 0);
                e.Handled = true;
            }
        }
        void IControl.DeleteContents()
        {
            // The flag is set before the aborts, so selection callbacks arriving while the threads
            // unwind are ignored.
            m_dying = true;
            if (m_parsingThread != null)
            {
                m_parsingThread.Abort();
            }
            if (m_fileReaderThread != null)
            {
                m_fileReaderThread.Abort();
            }
        }

        /// <summary>
        /// Abort the python thread before this form is disposed otherwise it will crash
        /// </summary>
        public void DeveloperConsole_Disposed(object sender, System.EventArgs e)
        {
            // This can run more than once, from disposal, from ClosedCallback, and after
            // DeleteContents has already aborted the threads. A ThreadStateException from Abort is
            // swallowed so cleanup continues to the second thread.
            if (m_parsingThread != null)
            {
                try
                {
                    m_parsingThread.Abort();
                }
                catch (ThreadStateException)
                {
                }


            }

            if (m_fileReaderThread != null)
            {
                try
                {
                    m_fileReaderThread.Abort();
                }
                catch (ThreadStateException)
                {
                }

            }

        }

        /// <summary>
        /// Unifies the multitude of ways this form may be closed by forwarding it to DeveloperConsole_Disposed
        /// </summary>
        public void ClosedCallback()
        {
            // The handler ignores its arguments, so a null EventArgs is acceptable.
            DeveloperConsole_Disposed(this, null);
        }

        protected override void OnVisibleChanged(System.EventArgs e)
        {
            // Focusing the input on show lets the user type commands immediately.
            if (Visible)
            {
                tbxInput.Focus();
            }
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// User has selected some erg(s) through the test interface, so we pass the info on to the main erg manager
        /// </summary>
        public void ErgsSelectedInTestInterface(List<ID> ergIds)
        {
            if (!m_dying)
            {
                Main.ErgManager.AddActive(ergIds);
                // Each change is followed by a wait on the erg manager's notifications before the
                // callback returns to the test interface.
                Main.ErgManager.WaitUntilNotificationsProcessed();
            }

        }

        /// <summary>
        /// Opposite of the above function
        /// </summary>
        public void ErgsDeselectedInTestInterface(List<ID> ergIds)
        {
            if (!m_dying)
            {
                Main.ErgManager.RemoveActive(ergIds);
                Main.ErgManager.WaitUntilNotificationsProcessed();
            }
        }

        /// <summary>
        /// Sets the active ergs as chosen through the test interface
        /// </summary>
        public void ErgsSetInTestInterface(List<ID> ergIds)
        {
            if (!m_dying)
            {
                Main.ErgManager.SetActive(ergIds);
                Main.ErgManager.WaitUntilNotificationsProcessed();
            }
        }

        /// <summary>
        /// Notifies the test interface that it should refresh its metric names which puts everything in synch
        /// </summary>
        public void SynchMetrics()
        {

            // Invoke runs the tester's refresh on the UI thread and blocks the calling thread
            // until it finishes.
            this.Invoke(new VoidFunction(m_tester.SynchMetrics));
        }

        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            // Only the full active list is forwarded; the newly active and newly inactive lists
            // are not used.
            m_tester.ErgsUpdateSelectionById(currentlyActive);
        }

        #endregion
        #region GUI AND MISC Handlers
        


        private void checkBoxClearOutput_CheckedChanged(object sender, System.EventArgs e)
        {
            if (m_tbxReader != null)
            {
                m_tbxReader.Clear = checkBoxClearOutput.Checked;
            }
        }
        #endregion
    }
}
