/*
 * Hosts the application's main window. On load it restores the saved window placement, then builds
 * the shared database, the managers and the layout. It then opens a capture file by one of two
 * routes: a D3D route (connect to a server, check the device, load) or an OpenGL route (find a
 * device, pick a file, load). Loading is given CompleteInitialization and MemoryWarning as
 * callbacks; both move to the UI thread before the layout controls are initialized. Closing a file
 * tears down controls, event subscribers and the database in a fixed order and builds fresh ones,
 * so Cutie, ErgManager and InterfaceLayout change identity per file. Errors from anywhere reach
 * one locked handler, which shows a dialog and then ends or relaunches the process, unless the
 * user chooses to continue or the error is one of a few informational kinds.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Collections.Generic;
using Database;
using GT;
using Framealyzer;
using System.Diagnostics;

namespace Framealyzer
{
    /// <summary>
    /// This is the main window of the application. It contains all the child forms
    /// </summary>
    public class Main : Form
    {
        private const string m_ServerLocalMachine = "<This Machine>";
        /// <summary>
        /// Set by the UI-thread error handler once it has committed to ending the process. After
        /// that, errors on the UI thread are ignored and errors on worker threads abort their
        /// thread.
        /// </summary>
        private static bool s_shuttingDown = false;
        /// <summary>
        /// Held across the whole classification and dialog sequence; a worker thread releases it
        /// while the UI thread handles that worker's error.
        /// </summary>
        private static object m_GlobalErrorLock = new object(); //This is used to ensure only 1 Exception is processed at a time
        /// <summary>
        /// -1 means the setting has not been read yet; SpecialFeaturesEnabled reads it once and
        /// caches it, and Dispose puts the sentinel back.
        /// </summary>
        private static int s_specialFeaturesRegKeyValue = -1;
        /// <summary>
        /// Cleared when a file is closed through TryToCloseCurrentFile and when the form is
        /// disposed.
        /// </summary>
        private static bool s_deviceSpecificInfoAvailable = false;
        /// <summary>
        /// Exposed through DepthStencilSupported; Dispose resets it to false.
        /// </summary>
        private static bool s_depthStencilSupported = false;

        public delegate void VoidErrorCallback(ManagedException ex); //This error handler callback is just used for error handling
        /// <summary>
        /// Points at GlobalErrorCallbackImplementation. Calling through this field is how the
        /// handler reenters itself for a wrapped exception, and how a worker thread queues the
        /// handler onto the UI thread.
        /// </summary>
        public VoidErrorCallback GlobalErrorCallback;

        public delegate bool BooleanErrorCallback(ManagedException ex); //This error handler callback is just used for error handling
        /// <summary>
        /// Points at GlobalYesNoErrorCallbackImplementation, which Invoke uses to rerun the yes/no
        /// handler on the UI thread.
        /// </summary>
        public BooleanErrorCallback GlobalYesNoErrorCallback;

        //Controls for data exchange
        private static Framealyzer.Internals.ErgManager s_ergManager = null; //This contains the info for the loaded data so all user controls know how to get to it
        /// <summary>
        /// Replaced together with s_ergManager whenever a file is closed and the next one prepared.
        /// </summary>
        private static Framealyzer.Internals.PipelineManager s_pipelineManager = null;

        //Manages the software update
        private GT.SoftwareUpdate m_softwareUpdate = new SoftwareUpdate();

        /// <summary>
        /// Data folder for the current file, set while a capture file is opened and by
        /// LoadConnectForm; null before the first open and after Dispose.
        /// </summary>
        private static string s_localPath = null;

        /// <summary>
        /// Designer component container, disposed in Dispose when non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;

#region Public Methods

        /// <summary>
        /// Get the Main window
        /// </summary>
        public static Main Instance { get { return m_ThisMainWindow; } }
        /// <summary>
        /// Assigned at the start of the constructor, so Instance returns the most recently
        /// constructed window even while InitializeComponent is still running.
        /// </summary>
        private static Main m_ThisMainWindow;
        /// <summary>
        /// The window registers itself before InitializeComponent runs. The launch flags are copied
        /// before the global callbacks are registered, so any error reported afterwards already
        /// sees TestMode. The shared exception catcher and this form's own delegate fields are
        /// given the same two implementations, so errors from either route reach one handler.
        /// </summary>
        public Main()
        {
            m_ThisMainWindow = this;

            TestMode = Program.LaunchArgs.test_mode;
            NoRedirect = Program.LaunchArgs.no_redirect;

            InitializeComponent();

            Database.GlobalExceptionCatcher.Instance.ErrorCallback = new Database.GlobalExceptionCatcher.GlobalErrorCallback(GlobalErrorCallbackImplementation);
            Database.GlobalExceptionCatcher.Instance.YesNoErrorCallback = new Database.GlobalExceptionCatcher.GlobalYesNoErrorCallback(GlobalYesNoErrorCallbackImplementation); ;
            GlobalErrorCallback = new VoidErrorCallback(GlobalErrorCallbackImplementation);
            GlobalYesNoErrorCallback = new BooleanErrorCallback(GlobalYesNoErrorCallbackImplementation);   //this is where the global errors get redirected to the form
            FormClosing += Main_FormClosing;
            FormClosed += Main_FormClosed;

            Resize += Main_Resize;

            // start checking for updates
            m_softwareUpdate.CheckForUpdates(SoftwareUpdate.GPA_APP.GPA_FRAME_ANALYZER, NewVersionCallback);
        }

        /// <summary>
        /// Is the FrameAnalyzer exiting
        /// </summary>
        public static bool IsExiting { get; private set; }

        /// <summary>
        /// Raised by InitializeLayout after every layout control has initialized its contents.
        /// CaptureFileCleanup drops all subscribers, so handlers must subscribe again for each
        /// file.
        /// </summary>
        public event EventHandler Initializing;

        /// <summary>
        /// The delegate is copied to a local before the null check, so a subscriber removed on
        /// another thread between the check and the call cannot cause a null invocation.
        /// </summary>
        public void InvokeInitializing(EventArgs e)
        {
            EventHandler handler = Initializing;
            if (handler != null)
                handler(this, e);
        }
        /// <summary>
        /// Returns the shared catcher singleton that the constructor wires to this window's
        /// handlers.
        /// </summary>
        public static Database.GlobalExceptionCatcher GetGlobalExceptionCatcher()
        {
            return Database.GlobalExceptionCatcher.Instance;
        }
        /// <summary>
        /// Shows a non-exiting error report with no owner window and returns. Unlike HandleError it
        /// never reaches the global handler, so the process keeps running. The ref parameter is
        /// only read.
        /// </summary>
        public static void HandleRecoverableError(ref ManagedException ex)
        {
            ErrorReportDialog dialog = new ErrorReportDialog(ex, false);
            dialog.ShowErrorDialog( null );
        }
        /// <summary>
        /// Goes through Program.MainForm rather than Instance, so that form must exist. The error
        /// then gets all the exit and relaunch rules of GlobalErrorCallbackImplementation.
        /// </summary>
        public static void HandleError(ref ManagedException ex)   //This is used as a wrapper for the global error handler
        {
            Program.MainForm.GlobalErrorCallback(ex);
        }
        /// <summary>
        /// Classifies an error, shows the matching dialog, then returns, exits, or relaunches with
        /// the same command line. Every path that reaches the end of the UI-thread branch sets
        /// s_shuttingDown and ends with Environment.Exit(-1). Only these return to the caller:
        /// TestMode, an earlier shutdown, a missing API, a Yes answer to the D3D or API prompts,
        /// and worker-thread calls. Example: a FILE_IO FILE_NOT_FOUND error counts as a load
        /// failure; its message is shown with the load-a-new-file prompt, the program is restarted
        /// and this process exits.
        /// </summary>
        public void GlobalErrorCallbackImplementation(ManagedException ex)   //This is the implementation of the callback from a global error
        {
            // Recorded even in TestMode, where no dialog appears and the method returns at once.
            CurrentError = ex;
            if (TestMode)
                return;

            ManagedException curlException;

            // A framework error may carry an earlier exception, which is reported first through
            // this same handler. If that nested call ends the process, the outer error is never
            // shown.
            if (ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR)
            {
                curlException = ex.GetPrevEx();
                if (curlException != null)
                {
                    GlobalErrorCallback(curlException);
                }
            }
            bool bExitApplication = false;
            bool bCommonPointOfFailureReport = false;
            bool bIsPlaybackError = false;
            // Server command failures carry the D3D result name in the extra parameter; it is
            // checked below to choose between the device-lost message, the interface message and
            // the three-way prompt.
            bool bIsD3DError = (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_SERVER_COMMAND_FAILED);
            // A load failure needs both the code and the class to match. For example,
            // FILE_NOT_FOUND with a framework class is not a load failure; it falls to the final
            // else branch and ends with the exit report.
            bool bIsLoadFailure = ((ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_INVALID_FILE && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR) ||
                                   (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_UNSUPPORTED_FILE_VERSION && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR) ||
                                   (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_FILE_NOT_FOUND && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FILE_IO) ||
                                   (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_PATH_NOT_FOUND && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FILE_IO) ||
                                   (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_FILE_READ && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FILE_IO) ||
                                   (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_BAD_FILE_FORMAT && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI));
            bool bIsDeviceFailure = (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_SERVER_DEVICE_ERROR &&
                                          ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT);
            bool bIsAPINotFoundError = ((ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_API_NOT_SUPPORTED) && (ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR));
            bool bIsPlaybackFailure = ((ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_OPEN_FAILURE) && (ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR));
            bool bIsAPIFailure = ((ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_USER_BUG) && (ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR));
            bool bErrorFromOutOfMemory = false;

            string d3dError = null;
            string title = null;

            bool bInvalidD3DDevice = false;
            bool bInvalidD3DInterface = false;
            if (bIsD3DError)
            {
                // Without an extra parameter no flag is set, and the three-way prompt is shown.
                d3dError = ex.GetExtraParam();
                if (d3dError != null)
                {
                    // These are exact, case-sensitive matches; any other result name leads to the
                    // three-way prompt.
                    if (d3dError.Equals("D3DERR_DEVICELOST"))
                        bInvalidD3DDevice = true;
                    if (d3dError.Equals("E_NOINTERFACE"))
                        bInvalidD3DInterface = true;
                    if (d3dError.Equals("DXGI_ERROR_UNSUPPORTED"))
                        bInvalidD3DInterface = true;
                }
            }

            lock (m_GlobalErrorLock)
            {
                // Dialogs must be shown on the UI thread, so a worker thread hands the error over
                // instead of classifying it here.
                if (InvokeRequired)
                {
                    // Once shutdown has begun, a worker thread that reports another error is
                    // aborted rather than queuing more dialogs.
                    if (s_shuttingDown)
                        Thread.CurrentThread.Abort();

                    // BeginInvoke queues the handler on the UI thread. The lock is released during
                    // the wait because the queued call takes the same lock; holding it would leave
                    // both threads waiting on each other. It is taken again before the lock block
                    // ends, so the block's own release has a lock to release.
                    IAsyncResult asyncResult = BeginInvoke( new Action<ManagedException>( GlobalErrorCallback ), ex );
                    System.Threading.Monitor.Exit(m_GlobalErrorLock);
                    asyncResult.AsyncWaitHandle.WaitOne();
                    System.Threading.Monitor.Enter(m_GlobalErrorLock);
                    return;
                }
                else
                {
                    // A further error after shutdown has been decided is dropped silently.
                    if (s_shuttingDown)
                        return;
                    // Shows an informational message and returns without shutting down.
                    if (bIsAPINotFoundError)
                    {
                        MessageBox.Show(Utility.GetString(20003), LocalizationStrings.Info_FrameAnalyzer, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    else if (bIsD3DError)
                    {
                        // Device-lost and interface errors show a message and then fall through to
                        // shutdown, with no report dialog and no relaunch, ending in a plain exit.
                        if (bInvalidD3DDevice)
                        {
                            MessageBox.Show(Utility.GetString(20004), "D3D Device Error", MessageBoxButtons.OK);
                        }
                        else if (bInvalidD3DInterface)
                        {
                            MessageBox.Show(Utility.GetString(20005), "D3D Interface Error", MessageBoxButtons.OK);
                        }
                        else
                        {
                            // Yes returns to the application, No relaunches it, and Cancel exits
                            // through the error report dialog.
                            DialogResult result = MessageBox.Show(Utility.GetString(20006), "Server D3D Error", MessageBoxButtons.YesNoCancel);
                            switch (result)
                            {
                                case DialogResult.Yes:
                                    //ignorable error, return to the main app
                                    return;

                                case DialogResult.No:
                                    {
                                        //trigger a layer restart
                                        bIsPlaybackError = true;
                                    }
                                    break;

                                case DialogResult.Cancel:
                                    bExitApplication = true;
                                    break;
                            }
                        }
                    }
                    else if (bIsLoadFailure)
                    {
                        // Setting a title means that, once the lock is released, the message is
                        // shown with the load-a-new-file prompt and the program is then
                        // relaunched.
                        title = "Invalid File";
                        bIsPlaybackError = true;
                    }
                    else if (bIsDeviceFailure)
                    {
                        title = "Device Error";
                        bIsPlaybackError = true;
                    }
                    else if (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_SERVER_CLOSED)
                    {
                        // Only a server-class close gets the recoverable dialog; after it closes,
                        // execution continues to the shutdown steps and the plain exit. Any other
                        // class takes the message-and-relaunch path, including the
                        // METHOD_DELEGATION errors built by ServerShutdownHandler and
                        // ConnectionTimeoutHandler.
                        if (ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_SERVER)
                        {
                            ErrorReportDialog errorDialogResume = new ErrorReportDialog(ex, ErrorReportDialog.ERROR_TYPE.USER_ERROR_RECOVERABLE);
                            errorDialogResume.ShowErrorDialog( this );
                        }
                        else
                            bErrorFromOutOfMemory = true;
                    }
                    else if (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_TCP_TIMEOUT && ex.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT)
                    {
                        bErrorFromOutOfMemory = true;
                    }
                    else if (bIsPlaybackFailure)
                    {
                        // With a title and the exit flag set, the message ends with the exit
                        // prompt and the exit report dialog follows.
                        title = "Playback Error";
                        bExitApplication = true;
                    }
                    else if (bIsAPIFailure)
                    {
                        // Yes ignores the problem and returns; No relaunches the program.
                        DialogResult apiError = MessageBox.Show(Utility.GetString(20013),
                            "Application API Problem",
                            MessageBoxButtons.YesNo);
                        switch (apiError)
                        {
                            case DialogResult.Yes:
                                return;

                            case DialogResult.No:
                                {
                                    bCommonPointOfFailureReport = true;
                                    bIsPlaybackError = true;
                                }
                                break;
                        }
                    }
                    else
                    {
                        // An EMPTY_FILE error sets no flag, so it ends in a plain exit with no
                        // report dialog; every other unclassified error exits through the report
                        // dialog.
                        if (ex.GetErrCodeType() != MANAGED_RETURN.MANAGED_RET_ERR_EMPTY_FILE)
                        {
                            bExitApplication = true;
                        }
                    }

                    // Shows the exception message, or the fallback string when that message is
                    // null or empty, then relaunches.
                    if (bErrorFromOutOfMemory)
                    {
                        string message = ex.Message;
                        if (message == null || message == "")
                        {
                            message = Utility.GetString(20007);
                        }
                        MessageBox.Show(message, LocalizationStrings.ErrorTitle_FrameAnalyzerError, MessageBoxButtons.OK);
                        bIsPlaybackError = true;
                    }

                    // Reached by every case that did not return above. From here on, later errors
                    // are dropped or their threads aborted, and this process ends below.
                    s_shuttingDown = true;
                    bCommonPointOfFailureReport = true;
                }
            }

            // Runs after the lock is released; the closing sentence of the message depends on
            // whether a relaunch follows.
            if (title != null)
            {
                DialogResult result;
                string verb = "Press OK to exit Frame Analyzer.";
                if (bIsPlaybackError)
                    verb = "Press OK to load a new file.";

                result = MessageBox.Show(ex.GetMsg() + Environment.NewLine + Environment.NewLine + verb, title, MessageBoxButtons.OK);
            }

            // The exit report is checked first. A relaunch starts a new process with arguments
            // rebuilt from Program.LaunchArgs; in every case this process then exits with -1.
            if (bCommonPointOfFailureReport)
            {
                if (bExitApplication)
                {
                    ErrorReportDialog errorDialogExit = new ErrorReportDialog(ex, true);
                    errorDialogExit.ShowErrorDialog( this );
                }
                else if (bIsPlaybackError)
                {
                    string programName = Program.LaunchArgs.GetReLaunchCommandLine();
                    System.Diagnostics.Process.Start(Application.ExecutablePath, programName);
                }

                Environment.Exit(-1);
            }
        }
        /// <summary>
        /// Asks a yes/no question about an error and returns the answer. TestMode answers yes
        /// without asking. A worker thread runs this same method on the UI thread through Invoke
        /// and returns its result. Three D3D10/DX12 load codes form a list whose answer can be
        /// false; any other error answered with anything but Yes ends the process. Example:
        /// FEATURE_LEVEL_NOT_SUPPORTED with the quiet launch option returns true without a dialog;
        /// without that option, a No answer returns false.
        /// </summary>
        public bool GlobalYesNoErrorCallbackImplementation(ManagedException ex)   //This is the implementation of the callback from a global yes/no error
        {
            CurrentError = ex;
            if (TestMode)
                return true;
            if (InvokeRequired)
            {
                return (bool)Invoke(new Predicate<ManagedException>(GlobalYesNoErrorCallback), new object[] { ex });
            }
            else
            {
                bool isBlackList = ((ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_DATA_LOAD_FAILURE) ||
                                    (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_FEATURE_LEVEL_NOT_SUPPORTED) ||
                                    (ex.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_DX10_11_INSTRUMENTED_B_ON_DX12)
                                    );
                if (isBlackList && Program.LaunchArgs.quiet)
                    return true;

                ErrorReportDialog errorDialog = new ErrorReportDialog(ex, ErrorReportDialog.ERROR_TYPE.USER_ERROR_YES_NO);
                DialogResult drResult = errorDialog.ShowErrorDialog( this );
                if (drResult == DialogResult.Yes)
                {
                    return true;
                }
                else
                {
                    if (isBlackList == true)
                    {
                        return false;
                    }
                }
                // Reached only for errors outside the list when the answer was not Yes.
                Environment.Exit(-1);
            }
            return false;
        }


        /// <summary>
        /// Event from the monitor server telling us we are shutting down
        /// This will get rethrown as an exception into the GlobalErrorCallbackImplementation
        /// </summary>
        private void ServerShutdownHandler()
        {
            // Tears down the open file and marks the window as exiting before the error is raised.
            // The server-closed code with the METHOD_DELEGATION class takes the handler's
            // message-and-relaunch path.
            Main_FormClosed(this, null);
            ManagedException ex = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_METHOD_DELEGATION, GT.MANAGED_RETURN.MANAGED_RET_ERR_SERVER_CLOSED, "monitor closed.");
            HandleError(ref ex);
        }

        private void ConnectionTimeoutHandler()
        {
            // Same teardown and error path as ServerShutdownHandler; only the message text
            // differs.
            Main_FormClosed(this, null);
            ManagedException ex = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_METHOD_DELEGATION, GT.MANAGED_RETURN.MANAGED_RET_ERR_SERVER_CLOSED, "Connection lost.");
            HandleError(ref ex);
        }


        /// <summary>
        /// Autogenerated from the designer
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.SuspendLayout();
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1685, 1216);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MinimumSize = new System.Drawing.Size(1701, 1250);
            this.Name = "Main";
            this.Text = "Intel® GPA Frame Analyzer";
            this.Load += new System.EventHandler(this.Main_Load);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Raised near the end of CaptureFileCleanup, after the layout controls are disposed, and
        /// then cleared along with Initializing.
        /// </summary>
        public event EventHandler CleaningUp;

        /// <summary>
        /// Uses the same local-copy pattern as InvokeInitializing.
        /// </summary>
        public void InvokeCleaningUp(EventArgs e)
        {
            EventHandler handler = CleaningUp;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// notify us that a new version is available
        /// </summary>
        /// <param name="found">returns true if a different version is found</param>
        void NewVersionCallback( bool found )
        {
            // Nothing happens when found is false. Otherwise showing the updates is posted to the
            // UI thread with BeginInvoke rather than done directly.
            if (!found)
                return;

            BeginInvoke( new GT.VoidCallback( m_softwareUpdate.ShowAvailableUpdates) );
        }

        /// <summary>
        /// This ProgressTracker needs to be populated if the
        /// UI should not be interactive when the data is being loaded.
        /// </summary>
        public static MainWindow.Controls.ProgressTracker MasterProgress
        {
            get { return s_tracker; }
            set { s_tracker = value; } //should only be set during file load
        }
        /// <summary>
        /// CaptureFileCleanup and Main_FormClosed call StopTracking on it without a null check, so
        /// a tracker must be assigned before either runs; Dispose sets it back to null.
        /// </summary>
        static MainWindow.Controls.ProgressTracker s_tracker = null; //This only gets populated when it is time to block the UI

        /// <summary>
        /// Set by CompleteInitialization; until then Main_FormClosing does not save the window
        /// placement.
        /// </summary>
        private bool m_isInitializationComplete;

        /// <summary>
        /// Display a memory warning if the client is out of resurces
        /// </summary>
        private void MemoryWarning()
        {
            // In TestMode the warning is skipped and loading continues.
            if (TestMode)
                return;
            // Off the UI thread, the caller blocks on m_wait until the UI thread has shown the
            // box. The event is set as soon as the box closes and before No triggers
            // Application.Exit, so the waiting thread is released in both cases.
            if (InvokeRequired)
            {
                m_wait.Reset();
                BeginInvoke(new GT.VoidCallback(MemoryWarning));
                m_wait.WaitOne();
                return;
            }
            DialogResult result = MessageBox.Show(Utility.GetString(20009), "Frame Analyzer Memory Warning", MessageBoxButtons.YesNo);
            m_wait.Set();
            // No asks the application to exit; Yes just lets loading continue.
            switch (result)
            {
                case DialogResult.Yes:
                    break;
                case DialogResult.No:
                    Application.Exit();
                    break;
            }
        }

        /// <summary>
        /// This only runs after a file has been sucessfully loaded
        /// </summary>
        private void CompleteInitialization()
        {
            // A load that finishes after the window began closing is ignored, because
            // Main_FormClosed sets IsExiting before tearing things down.
            if (IsExiting)
                return;

            // Invoke this if we are not running in the GUI thread.
            if ( InvokeRequired )
            {
                // Loading calls this back as a completion callback, so it reposts itself to the UI
                // thread and returns at once; the caller does not wait.
                BeginInvoke( new GT.VoidCallback(CompleteInitialization) );
                return;
            }
        
            // Initializes every layout control, then marks initialization complete so that closing
            // will save the placement, and then calls HideInappropriateTabs on the current layout.
            InitializeLayout();
            m_isInitializationComplete = true;
            Program.MainForm.InterfaceLayout.HideInappropriateTabs();

            BringToFront();

            // A script given on the command line starts only after the layout is ready.
            if (Program.LaunchArgs.script_file != null)
                m_mainLayout.Python.StartFile();
        }

        /// <summary>
        /// Recreated for each file by CloseCaptureFilePlease; its constructor also fills
        /// m_controlsToInitialize through an out parameter.
        /// </summary>
        MainWindow.MainLayout m_mainLayout;

        /// <summary>
        /// These controls don't get initialized until the file is loaded
        /// </summary>
        private List<Internals.IControl> m_controlsToInitialize;

        /// <summary>
        /// Created once in Main_Load and handed to every MainLayout; InitializeLayout shows it
        /// while the controls initialize.
        /// </summary>
        ProcessingDialog m_processingDialog;

        /// <summary>
        /// Keeps a single details window. The first call creates and shows it; later calls make it
        /// visible, restore it from minimized and bring it forward. CaptureFileCleanup closes it
        /// and records whether it was visible.
        /// </summary>
        public void OnApiDetails()
        {
            if (m_apiDetailsForm == null)
            {
                m_apiDetailsForm = new MainWindow.TopLevel.ApiDetails();
                m_apiDetailsForm.Show();
            }
            else
            {
                if (!m_apiDetailsForm.Visible)
                    m_apiDetailsForm.Visible = true;

                if (m_apiDetailsForm.WindowState == FormWindowState.Minimized)
                    m_apiDetailsForm.WindowState = FormWindowState.Normal;

                m_apiDetailsForm.BringToFront();
            }

        }

        Form m_apiDetailsForm;

        /// <summary>
        /// call function ResetMetricSelections in the MainLayout class
        /// </summary>
        public void OnResetMetricSelections()
        {
            m_mainLayout.ResetMetricSelections();
        }

        /// <summary>
        /// Get the database that holds the current data
        /// </summary>
        public static Database.FrameDB Cutie { get { return Database.FrameDB.MrsCutie; } }

        /// <summary>
        /// Get the ErgManager that holds the current data
        /// </summary>
        public static Framealyzer.Internals.ErgManager ErgManager { get { return s_ergManager; } }
        
        /// <summary>
        /// Get the current PiplelineManger
        /// </summary>
        public static  Framealyzer.Internals.PipelineManager PipelineManager { get { return s_pipelineManager; } }

        /// <summary>
        /// Read from settings on every access, not cached; either a non-zero EnableWorkingView
        /// setting or the launch option turns it on.
        /// </summary>
        public bool EnableWorkingView
        {
            get
            {
                int windowsRegKey = Utility.ReadSettingIntW("EnableWorkingView", 0);
                bool showMe = (windowsRegKey != 0) || (Program.LaunchArgs.enable_working_view);

                return showMe;
            }
        }

        public static string LocalPath
        {
            get
            {
                return s_localPath;
            }
    }

        /// <summary>
        /// The setting is read at most once per window lifetime, because only -1 triggers a read.
        /// With the default of 0, the cached value is 0 and the property stays false without
        /// reading again.
        /// </summary>
        public static bool SpecialFeaturesEnabled //check settings to see if we are to displayspecial info
        {
            get
            {
                if (s_specialFeaturesRegKeyValue < 0)
                {
                    s_specialFeaturesRegKeyValue = Utility.ReadSettingIntW("SpecialEdition", 0);
                }

                bool showMe = (0 != s_specialFeaturesRegKeyValue);
                return showMe;
            }
        }

        /// <summary>
        /// Unlike SpecialFeaturesEnabled, this reads the setting on every call;
        /// WantToOpenCaptureFile consults it each time it picks a flow.
        /// </summary>
        public static bool OpenGLSupportExposed // whether or not the GRAPHICS_API entry carries OpenGL as an option for collection
        {
            get
            {
                return (0 != Utility.ReadSettingIntW("opengl", 0));
            }
        }

        public static bool DeviceSpecificInfoAvailable
        {
            get
            {
                return s_deviceSpecificInfoAvailable;
            }
            set
            {
                s_deviceSpecificInfoAvailable = value;
            }
        }

        /// <summary>
        /// True if the game supports depth/stencil
        /// </summary>
        public static bool DepthStencilSupported
        {
            get
            {
                return s_depthStencilSupported;
            }
            set
            {
                s_depthStencilSupported = value;
            }
        }

        /// <summary>
        /// Closes the file but keeps the saved layout settings.
        /// </summary>
        public void CloseCaptureFilePlease()
        {
            CloseCaptureFilePlease(false);
        }

        /// <summary>
        /// CaptureFileCleanup still walks the old control list, so the list is cleared only
        /// afterwards; the new MainLayout then fills a fresh list through its out parameter. When
        /// requested, the settings reset runs after cleanup has saved its values, so those values
        /// are replaced by defaults. A new FrameDB and new managers replace the old ones, so a
        /// reference taken earlier still points at the closed file's objects.
        /// </summary>
        public void CloseCaptureFilePlease(bool resetLayout)   //Prepare FA to open a new file, do cleanup, otherwise we get crashes when we dispose of the forms.
        {
            CaptureFileCleanup();

            m_controlsToInitialize.Clear();
            m_controlsToInitialize = null;

            if (resetLayout)
                Framealyzer.Properties.Settings.Default.Reset();

            FrameDB.MrsCutie = new FrameDB();    //Make a new FrameDB

            s_ergManager = new Internals.ErgManager();
            s_pipelineManager = new Internals.PipelineManager();
            m_mainLayout = new MainWindow.MainLayout(out m_controlsToInitialize, m_processingDialog);
            m_mainLayout.Parent = this;
        }

        /// <summary>
        /// The ErgManager is stopped, the metric subscriptions dropped and the tracker stopped
        /// before the controls that show the data are emptied and disposed. Each control is removed
        /// from its parent before Dispose. CleaningUp is raised once and then both event lists are
        /// cleared, so subscribers from the closed file are not called again.
        /// </summary>
        private void CaptureFileCleanup()
        {
            ErgManager.Exit();
            Cutie.UnSubscribeToAllMetricNotifications();
            s_tracker.StopTracking();

            // m_controlsToInitialize must be non-null here. A control that is not a Control still
            // gets DeleteContents, but nothing is disposed.
            foreach (Internals.IControl control in m_controlsToInitialize)
            {
                Control uicon = control as Control;
                control.DeleteContents();
                if (uicon != null)
                {
                    if (uicon.Parent != null)
                        uicon.Parent.Controls.Remove(uicon);
                    uicon.Dispose();
                }
            }
            InvokeCleaningUp(EventArgs.Empty);

            CleaningUp = null;
            Initializing = null;
            // Records whether the details window was open and then closes it; with no window the
            // flag is saved as false. All settings are saved right after.
            if (m_apiDetailsForm != null)
            {
                Framealyzer.Properties.Settings.Default.APIDetailsOpen = m_apiDetailsForm.Visible;
                m_apiDetailsForm.Close();
                m_apiDetailsForm.Dispose();
                m_apiDetailsForm = null;
            }
            else
            {
                Framealyzer.Properties.Settings.Default.APIDetailsOpen = false;
            }
            Framealyzer.Properties.Settings.Default.Save();

            // The layout is removed from the form before disposal, and m_mainLayout stays null
            // until a new layout is built.
            this.Controls.Remove(m_mainLayout);
            m_mainLayout.Dispose();
            m_mainLayout = null;
            
            // Forces a full collection and waits for finalizers, so objects released by the
            // disposed controls are reclaimed before the next file loads.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Returns whichever layout is current. It is null between CaptureFileCleanup and the next
        /// MainLayout, and a different object after each file close.
        /// </summary>
        public MainWindow.MainLayout InterfaceLayout { get { return m_mainLayout; } }

        #endregion

        #region private Methods

        /// <summary>
        /// When this method is called, automatically display it in its non-minimized state.
        /// </summary>
        public void BringForthTheWindowUntoYourGreatness()
        {
            // Restores the last non-minimized state recorded by Main_Resize, which is Normal until
            // a resize records another. A window that is not minimized keeps its state and is only
            // activated.
            if (this.WindowState == FormWindowState.Minimized)
            {
                WindowState = m_stateToRestore;
            }
            Activate();
        }
        /// <summary>
        /// Shows the processing dialog and advances its bar by one per control, starting from the
        /// bar's current value. Example: starting at 3 with two controls, the bar shows 3 and 4
        /// with each control's name, then 5 at the end. Initializing is raised only if every
        /// control succeeded. The dialog is hidden whether or not an error occurred, unless the
        /// error handler ends the process first.
        /// </summary>
        private void InitializeLayout()
        {
            m_processingDialog.Show();
            int curlProgressValue = m_processingDialog.Value;
            long time_last, memory_last;

            Program.mem_perf.Start(out time_last, out memory_last);

            try
            {
                foreach (Internals.IControl inControl in m_controlsToInitialize)
                {
                    Control uicon = inControl as Control;
                    string controlName = uicon != null ? uicon.Name : "Unknown";

                    m_processingDialog.SetProgressBarVal(curlProgressValue++, LocalizationStrings.ProcessingDialog_actionTwo + " " + controlName);
                    inControl.InitializeContents();

                    // Records the time and memory each control's initialization used; time_last
                    // and memory_last carry the previous snapshot forward.
                    Program.mem_perf.SnapShot(string.Format("InitializeContents {0}", inControl), ref time_last, ref memory_last);
                }
                m_processingDialog.SetProgressBarVal(curlProgressValue);
                InvokeInitializing(EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The type test is exact, so a subclass of ManagedException takes the second
                // branch and is wrapped. Other exceptions are reported only while the database is
                // connected; otherwise they are swallowed and initialization stops at the failing
                // control.
                if (ex.GetType() == typeof(ManagedException))
                {
                    ManagedException exx = (ManagedException)ex;
                    GlobalErrorCallback(exx);
                }
                else if (Cutie.IsConnected)
                {
                    ManagedException e = new ManagedException(ex);
                    GlobalErrorCallback(e);
                }
            }
            m_processingDialog.Hide();
        }

        /// <summary>
        /// The placement is saved only once a file has finished loading and the window is not
        /// minimized; otherwise the window is set to Normal and the saved values stay as they were.
        /// A maximized window stores m_lastKnownLocation, the last position seen while Normal. The
        /// saved size is the current Size in every case.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!m_isInitializationComplete || WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
                return;
            }
            Framealyzer.Properties.Settings.Default.MainMaximized = WindowState == FormWindowState.Maximized;
            if (Framealyzer.Properties.Settings.Default.MainMaximized == true)
            {
                Framealyzer.Properties.Settings.Default.MainLocation = m_lastKnownLocation;
            }
            else
            {
                Framealyzer.Properties.Settings.Default.MainLocation = Location;
            }
            Framealyzer.Properties.Settings.Default.MainSize = Size;
            Framealyzer.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Only moves made in the Normal state are recorded, since maximizing or minimizing also
        /// changes Location.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            if (this.WindowState == FormWindowState.Normal)
            {
                m_lastKnownLocation = Location;
            }
            base.OnLocationChanged(e);
        }

        /// <summary>
        /// IsExiting is set first, so a CompleteInitialization that arrives later does nothing.
        /// Cleanup runs before the database is dropped, and DoEvents lets queued window messages
        /// run while the old FrameDB still exists. ErgManager.Exit and StopTracking run here as
        /// well as inside CaptureFileCleanup.
        /// </summary>
        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            IsExiting = true;
            CaptureFileCleanup();
            s_tracker.StopTracking();
            if (s_ergManager != null)
            {
                s_ergManager.Exit();
            }

            Application.DoEvents();
            FrameDB.MrsCutie = null;
        }

        /// <summary>
        /// When the windows state changes, capture what the original state was,
        /// so that we can restore it later.  If the minimize restore state
        /// is minimized, then vanish, because the processrunner is about to
        /// be invoked;  restoration can occur later
        /// </summary>
        private void Main_Resize(object sender, EventArgs e)
        {
            // Records every state except Minimized, which gives
            // BringForthTheWindowUntoYourGreatness a state to restore to.
            if (this.WindowState != FormWindowState.Minimized)
            {
                m_stateToRestore = this.WindowState;
            }
        }

        //This is the method that is called after the data is loaded
        [STAThread]
        private void Main_Load(object sender, EventArgs e)
        {
            // Runs on the form's Load event, before any file is open. The placement comes from
            // saved settings. The processing dialog and the control list are needed by the
            // MainLayout constructor, so FrameDB, the managers and the dialog are all created
            // before the layout.
            this.Location = Framealyzer.Properties.Settings.Default.MainLocation;
            this.Size = Framealyzer.Properties.Settings.Default.MainSize;

            if (Framealyzer.Properties.Settings.Default.MainMaximized == true)
            {
                this.WindowState = FormWindowState.Maximized;
            }
            else
            {
                this.WindowState = FormWindowState.Normal;
            }

            Database.FrameDB.MrsCutie = new Database.FrameDB();
            Database.FrameDB.MrsCutie.SetTiming(Program.mem_perf);

            s_ergManager = new Internals.ErgManager();
            s_pipelineManager = new Internals.PipelineManager();
            m_processingDialog = new ProcessingDialog();

            // Runs before the layout is built. It may clear the launch capture file when that file
            // is invalid, which changes the path WantToOpenCaptureFile takes.
            ValidateAndCopyCaptureFile(Program.LaunchArgs.capture_file);
            m_mainLayout = new MainWindow.MainLayout(out m_controlsToInitialize, m_processingDialog);
            m_mainLayout.Parent = this;

            // Opening is deferred to the Shown event, so the window is on screen before any file
            // dialog appears; in TestMode no file is opened here.
            if (!TestMode)
                this.Shown += delegate { WantToOpenCaptureFile(); };
        }

        private void ValidateAndCopyCaptureFile(string captureFile)
        {
            // Remote files and a missing argument are left alone. Example: capture file
            // C:\caps\a.gpa_frame with data directory D:\data gives D:\data\a.gpa_frame. A valid
            // copy already at that path is kept. Otherwise a valid source is copied there, and its
            // attributes are reset to Normal, which clears read-only. An invalid source clears the
            // launch argument and shows a message.
            if (captureFile == null || Program.LaunchArgs.remote_file)
                return;

            CommonSettings settings = new CommonSettings();
            string dataDir = settings.GetDataDirectory();
            string destPath = "" + dataDir + "\\" + Path.GetFileName(captureFile);

            // check the file already in the cache
            if (DoesFileSeemValid(destPath))
                return;

            // check that the new file is there
            if (DoesFileSeemValid(captureFile))
            {
                // copy the file and remove the readonly flag
                File.Copy(captureFile, destPath);
                File.SetAttributes(destPath, FileAttributes.Normal);
            }
            else
            {
                // invalidate the invalid cmd line arg, and show error
                Program.LaunchArgs.capture_file = null;
                MessageBox.Show(Utility.GetString(20011), "Invalid File");
            }
        }

        /// <summary>
        /// A file is invalid only if it is missing, or if it has a GL header whose version FrameDB
        /// reports as unsupported. Any other existing file passes without further checks of its
        /// contents.
        /// </summary>
        private bool DoesFileSeemValid(string filepath)
        {
            // there is no file there
            if (!File.Exists(filepath))
                return false;

            // now that we know the file exists, check if it is a valid GL file
            if (FrameDB.CaptureFileHeaderIsGL(filepath))
            {
                // collection tool isn't installed (file is invalid)
                if (!FrameDB.GLCaptureFileVersionIsSupported(filepath))
                    return false;
            }

            // File is valid (exists and no GL present or GL present with collector still installed)
            return true;
        }

        /// <summary>
        /// Ask the user which server to connect to and which file to load
        /// </summary>
        /// <returns>Whether a file was chosen or the dialog was cancelled</returns>
        public bool WantToOpenCaptureFile()
        {
            // A capture file from the command line goes straight to
            // OpenCaptureFileAndClosePrevious. Without one, the opengl setting selects the GL
            // dialog flow, and otherwise the D3D flow runs.
            string captureFile = Program.LaunchArgs.capture_file;
            if (captureFile != null) // FA started with a file open
            {
                return OpenCaptureFileAndClosePrevious(captureFile);
            }

            // FA not started with a file - select file dialog
            if (OpenGLSupportExposed)
                return WantToOpenCaptureFile_GL();
            else
                return WantToOpenCaptureFile_DX();
        }

        private static bool DetectAndroidDeviceBridge()
        {
            // Runs where.exe hidden and reads all of its standard output before WaitForExit, which
            // avoids blocking when the output fills the pipe. Success is judged only by the output
            // containing adb.exe; otherwise a warning is shown and false is returned.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true; // where.exe adb.exe won't work without any output read
            psi.FileName = "where.exe";
            psi.Arguments = "adb.exe";

            using (Process p = new Process())
            {
                p.StartInfo = psi;
                p.Start();
                string whereResult = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                // If adb.exe is not found show dialog
                if (!whereResult.Contains("adb.exe"))
                {
                    MessageBox.Show("To run Frame Analyzer with Android devices, Android Device Bridge (adb.exe) must be installed, and adb.exe must be set in the PATH environment variable.",
                        "Warning",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The current file must be closed first. If the user cancels, or the API is neither D3D
        /// nor OpenGL, the method returns false without opening anything.
        /// </summary>
        public bool WantToOpenCaptureFileUsingConnectionMethod(Database.GRAPHICS_API api)
        {
            if (TryToCloseCurrentFile())
            {
                switch (api)
                {
                    case Database.GRAPHICS_API.GT_API_D3D: return WantToOpenCaptureFile_DX();
                    case Database.GRAPHICS_API.GT_API_OPENGL: return WantToOpenCaptureFile_GL();
                }
            }

            return false;
        }

        /// <summary>
        /// Loops until a file is loaded. Each pass takes an address and file from the stored
        /// fields, the launch arguments or the open-capture dialog, then connects, checks the
        /// device and loads. Launch arguments are wiped on the first pass, so a failed load that
        /// loops again shows the dialog. A GL capture found in the data directory is handed to
        /// WantToOpenCaptureFile_GL. Connection or device failures return false. The method returns
        /// true when the loop ends: after a successful load, or after the single pass taken from
        /// the stored fields.
        /// </summary>
        public bool WantToOpenCaptureFile_DX()
        {
            bool trying = true;
            while (trying)
            {
                bool resultsOkToLoad = false;
                bool bCopyLocal = false;
                bool bSkipConnection = false;

                string ip_addr = null;
                string capture_file = null;
                string launch_args_file = null;
                string launch_args_ip = null;

                // This branch needs both stored fields to be set, and it limits the loop to a
                // single pass.
                if (m_ipAddr != null && m_captureFile != null)
                {
                    ip_addr = m_ipAddr;
                    capture_file = m_captureFile;
                    trying = false; // only try once to get the command line args
                }
                else
                {
                    ip_addr = Program.LaunchArgs.target_address;
                    capture_file = Program.LaunchArgs.capture_file;
                }

                //Wipe the launch args, we only read them once
                launch_args_ip = Program.LaunchArgs.target_address = null;
                // Both launch values and both stored fields are cleared on every pass, so each is
                // used only once.
                launch_args_file = Program.LaunchArgs.capture_file = null;

                m_ipAddr = null;
                m_captureFile = null;

                this.Text = LocalizationStrings.Info_FrameAnalyzer;

                // bSkipConnection true means a file and an address are both known. It gates the
                // connect block further down; while it stays false, no connection or load is
                // attempted.
                if (capture_file != null && ip_addr != null)
                {
                    bSkipConnection = true;
                }

                ErrorReportConfig.Instance.CaptureFileName = capture_file;

                if (!bSkipConnection)
                {
                    gpautils1.OpenCaptureFile ofc = null;
                    try
                    {
                        // A file without an address is treated as local and uses 127.0.0.1. With
                        // neither, the open-capture dialog supplies the address and the first
                        // selected file; selecting nothing leaves bSkipConnection false, and the
                        // method returns false below.
                        if (capture_file != null)
                        {
                            ip_addr = "127.0.0.1";
                            bSkipConnection = true;
                        }
                        else
                        {
                            ofc = new gpautils1.OpenCaptureFile(gpautils1.Application_Type.FRAME);
                            ((Form)ofc).ShowDialog();
                            List<Tuple<string, string>> captures = ofc.OpenedFiles;
                            ip_addr = ofc.Address;

                            if (captures.Count > 0)
                            {
                                capture_file = captures[0].Item1;
                                bSkipConnection = true;
                            }
                        }
                    }
                    finally
                    {
                        // The dialog is disposed even if showing it throws.
                        if(ofc != null)
                            ofc.Dispose();
                    }
                }

                string fullfilepath_atServer = null;
                string fullfilepathAndName_atClient = null;
                string tempPath = null;

                // The GL check looks at the file of that name in the data directory, not at the
                // path that was chosen.
                s_localPath = new CommonSettings().GetDataDirectory();
                fullfilepath_atServer = String.Concat(s_localPath, "\\", Path.GetFileName(capture_file));

                bool bCaptureFileIsGL = FrameDB.CaptureFileHeaderIsGL(fullfilepath_atServer);
                // A GL capture drops the D3D connection and hands over to the GL flow through the
                // launch argument, which that flow reads and clears.
                if (bCaptureFileIsGL)
                {
                    FrameDB.MrsCutie.Disconnect();
                    Program.LaunchArgs.capture_file = fullfilepath_atServer;
                    return WantToOpenCaptureFile_GL();
                }

                if (bSkipConnection)
                {
                    // Connect to the server.
                    const int MaxServerConnectionTimeMilliseconds = 240000;
                    const int ServerConnectRetryIntervalMilliseconds = 1000;
                    // 240000 / 1000 gives 240 connection attempts.
                    int iterations = MaxServerConnectionTimeMilliseconds / ServerConnectRetryIntervalMilliseconds;

                    try
                    {
                        for (int i = 0; i < iterations; ++i)
                       {
                            try
                            {
                                // On success, the file's data-directory path is added to the
                                // recently used list, the menu is rebuilt, and the loop stops.
                                FrameDB.MrsCutie.Connect(ip_addr, null, null);    // connect with no timeout handler, because we are not collecting, and no process starter either.
                                // psr and filename probably updated, and handled from here on
                                {
                                    String fullFilePathAtClient = new CommonSettings().GetDataDirectory();
                                    String fileName = fullFilePathAtClient + "\\" + Path.GetFileName(capture_file);
                                    // add it to the recently used file list
                                    Framealyzer.RecentlyUsedFiles recentlyUsedFiles = new Framealyzer.RecentlyUsedFiles();
                                    recentlyUsedFiles.AddFile(fileName);
                                    m_mainLayout.PopulateRecentlyUsedFilesMenu();
                                }

                                break;
                            }
                            catch (ManagedException mEx)
                            {
                                Main.CurrentError = mEx;
                                FrameDB.MrsCutie.Disconnect();

                                // Only CONNECT_FAIL is retried. Any other error is rethrown to the
                                // outer catch, which reports it as recoverable and returns false.
                                if (mEx.GetErrCodeType() != MANAGED_RETURN.MANAGED_RET_ERR_CONNECT_FAIL)
                                    throw mEx;

                                // For a local address, RunLocalMonitor gets a chance to start the
                                // server and the attempt is repeated; if it returns false, the
                                // method gives up. A remote address gets a message naming it,
                                // except in TestMode, and the method returns false.
                                if (ip_addr.Equals("127.0.0.1") ||
                                    ip_addr.Equals("localhost") ||
                                    ip_addr.Equals(m_ServerLocalMachine))
                                {
                                    if (Utility.RunLocalMonitor(this, ip_addr)) //If that doesn't work try server
                                    {
                                        continue;
                                    }
                                    return false; // already did an exit
                                }

                                if (!TestMode)
                                {
                                    MessageBox.Show(Utility.FormatString(20010, new object[] { ip_addr }), "Connection Error", MessageBoxButtons.OK);
                                }
                                return false;
                            }
                        }

                        // Reached after a successful connect or once the attempts run out;
                        // RemoteFileList is called before loading is allowed.
                        s_localPath = new CommonSettings().GetDataDirectory();
                        FrameDB.MrsCutie.RemoteFileList();
                        resultsOkToLoad = true;
                    }
                    catch (ManagedException mEx)
                    {
                        ManagedException ex;
                        // VERSION_INCOMPATIBLE is shown as raised. A mismatch is reworded as a
                        // client error. Anything else becomes a bad-socket error whose message and
                        // extra parameter carry the address.
                        if (mEx.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_VERSION_INCOMPATIBLE)
                        {
                            ex = mEx;
                        }
                        else if (mEx.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_VERSION_MISMATCH)
                        {
                            ex = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT, MANAGED_RETURN.MANAGED_RET_ERR_VERSION_MISMATCH,
                                String.Format(LocalizationStrings.ErrorMessage_ServerVersionMismatch));
                        }
                        else
                        {
                            ex = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT, MANAGED_RETURN.MANAGED_RET_ERR_TCP_BAD_SOCKET,
                                string.Format(LocalizationStrings.ErrorMessage_ServerConnectErrorFormat, ip_addr), ip_addr);
                        }
                        FrameDB.MrsCutie.Disconnect();
                        Main.HandleRecoverableError(ref ex);

                        ip_addr = null;
                        return false;
                    }
                }

                // Check for an invalid capture file.
                if (!resultsOkToLoad)
                {
                    return false;
                }

                bool supported;
                try
                {
                    // resultsOkToLoad is set here when the check returns normally. If it throws,
                    // the handlers below decide whether loading may continue.
                    resultsOkToLoad = supported = FrameDB.MrsCutie.IsSupportedDevice();
                }
                catch (ManagedException ex)
                {
                    // Each code has its own outcome. The non-warning code keeps resultsOkToLoad at
                    // its earlier true. The warning asks the user. The hard error shows a
                    // recoverable dialog and stops. Any other error propagates out of this method.
                    Main.CurrentError = ex;
                    if (ex.GetErrCode() == (int)MANAGED_RETURN.MANAGED_RET_NON_WARNING_SYSTEM) // this device is supported in analyze but not in update, meant as a warning for the user
                    {
                        supported = true; // do things how they should be supported 
                    }
                    else if (ex.GetErrCode() == (int)MANAGED_RETURN.MANAGED_RET_WARN_UNSUPPORTED_DEVICE) // this device is unsupported but can still be adjusted to be the right minimum
                    {
                        // Present unsupported device dialog but continue on if user confirms
                        resultsOkToLoad = supported = ContinueDespiteUnsupportedDevice(ex);
                    }
                    else if (ex.GetErrCode() == (int)MANAGED_RETURN.MANAGED_RET_ERR_UNSUPPORTED_DEVICE) // this device is absolutely unsupported by GPA
                    {
                        resultsOkToLoad = false;
                        ErrorReportDialog errorDialog = new ErrorReportDialog(ex, ErrorReportDialog.ERROR_TYPE.USER_ERROR_RECOVERABLE);
                        errorDialog.ShowErrorDialog(this);
                    }
                    else
                    {
                        throw ex;
                    }
                }

                // A refused or unsupported device disconnects before returning false.
                if (!resultsOkToLoad)
                {
                    FrameDB.MrsCutie.Disconnect();
                    return false;
                }

                try
                {
                    try
                    {
                        // Only the file name is passed as the server path, and the client path is
                        // that name resolved against the current working directory. Example:
                        // C:\caps\a.gpa_frame gives a.gpa_frame, which becomes C:\work\a.gpa_frame
                        // when the working directory is C:\work.
                        fullfilepath_atServer = Path.GetFileName(capture_file);
                        fullfilepathAndName_atClient = Path.GetFullPath(fullfilepath_atServer);
                        tempPath = Path.GetFullPath(fullfilepath_atServer);
                    }
                    catch
                    {
                        // Any path exception becomes a UI-class failure, which the load catch
                        // below passes to HandleError.
                        ManagedException err = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_FAIL, "Could not get actual filename", capture_file);
                        Main.CurrentError = err;
                        throw err;
                    }

                    ProgressDialog prog = new ProgressDialog(this);

                    bool bMemoryLogging = Program.mem_perf.Enabled;
                    long time_last, memory_last;
                    Program.mem_perf.Start(out time_last, out memory_last);

                    // CompleteInitialization and MemoryWarning are passed as callbacks; bCopyLocal
                    // is false on this path.
                    FrameDB.MrsCutie.OpenCaptureFile(fullfilepath_atServer,
                        fullfilepathAndName_atClient,
                        bCopyLocal,
                        CompleteInitialization,
                        MemoryWarning,
                        prog);

                    Program.mem_perf.SnapShot("OpenCaptureFile", ref time_last, ref memory_last);

                    // Clearing trying ends the loop, so the method returns true.
                    this.Text = LocalizationStrings.MainWindow_Title + capture_file;
                    trying = false;
                }
                catch (ManagedException loadError)
                {
                    Main.CurrentError = loadError;
                    // A missing file or a D3D10 load problem disconnects, and the loop runs again;
                    // it now shows the open dialog because the launch arguments are gone. Other
                    // errors go to the global handler, which either returns, after which the loop
                    // runs again, or ends the process.
                    if ((loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_FILE_NOT_FOUND) &&  //We were unable to open the file
                        (loadError.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR))
                    {
                        if (!TestMode)
                        {
                            MessageBox.Show(Utility.GetString(20011), "Invalid File");
                        }
                        FrameDB.MrsCutie.Disconnect();
                    }
                    else if (loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_DATA_LOAD_FAILURE || loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_FEATURE_LEVEL_NOT_SUPPORTED)
                    {
                        FrameDB.MrsCutie.Disconnect();
                    }
                    else if (loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_DX10_11_INSTRUMENTED_B_ON_DX12 || loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_FEATURE_LEVEL_NOT_SUPPORTED)
                    {
                        // The DX12 instrumentation code shows its own message before
                        // disconnecting.
                        MessageBox.Show(Utility.GetString(20016), "Windows 8 Target with DX10.x File");
                        FrameDB.MrsCutie.Disconnect();
                    }
                    else
                    {
                        HandleError(ref loadError);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false for a null path, or when the user keeps the current file open. The file
        /// must exist at the given path or under the same name in the data directory; if neither
        /// exists, a FILE_IO PATH_NOT_FOUND exception is thrown, which the global handler treats as
        /// a load failure. The launch argument is then pointed at the data-directory copy, whose
        /// header selects the GL or D3D flow. The layout's open state follows the result.
        /// </summary>
        public bool OpenCaptureFileAndClosePrevious(string newCaptureFile)
        {
            if (newCaptureFile == null || TryToCloseCurrentFile() == false)
                return false;

            bool bCaptureFileIsGL = false;
            bool openSucceeded = false;

            var dataDir = new GT.CommonSettings().GetDataDirectory();
            var destPath = Path.Combine(dataDir, Path.GetFileName(newCaptureFile));
            if (!File.Exists(newCaptureFile) && !File.Exists(destPath))
            {
                var err = String.Format(LocalizationStrings.Error_FileNotFound, newCaptureFile);
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FILE_IO, MANAGED_RETURN.MANAGED_RET_ERR_PATH_NOT_FOUND, err);
            }
            else
            {
                Program.LaunchArgs.capture_file = destPath;
            }

            bCaptureFileIsGL = FrameDB.CaptureFileHeaderIsGL(destPath);

            openSucceeded = WantToOpenCaptureFileUsingConnectionMethod(bCaptureFileIsGL ? Database.GRAPHICS_API.GT_API_OPENGL : Database.GRAPHICS_API.GT_API_D3D);
            m_mainLayout.SetFileOpenState(openSucceeded);

            return openSucceeded;
        }

        /// <summary>
        /// Asks the user if they want to close the current capture file and load a new one
        /// </summary>
        /// <returns>Whether or not it is safe to load a new capture file</returns>
        private bool TryToCloseCurrentFile()
        {
            // With no open file, this returns true without asking. After OK, the file is closed
            // without resetting layout settings. Closing builds a new MainLayout, so
            // SetFileOpenState is applied to the new one.
            if (FrameDB.MrsCutie.IsFileOpen == true)
            {
                DialogResult result = MessageBox.Show(Utility.GetString(20008), "Close File Warning", System.Windows.Forms.MessageBoxButtons.OKCancel);
                if (result != DialogResult.OK)
                    return false;

                Program.MainForm.CloseCaptureFilePlease();
                m_mainLayout.SetFileOpenState(false);
                DeviceSpecificInfoAvailable = false;
            }

            return true;
        }

        /// <summary>
        /// Fills m_device from the launch argument once. The value none skips the device search and
        /// returns just that name. Otherwise devices are listed behind a two-step processing
        /// dialog. A requested device that is not found is cleared, both here and in the launch
        /// arguments, and a single found device is preselected. Example: requesting devB when only
        /// devA is found sets m_device to null, then to devA.
        /// </summary>
        IEnumerable<string> GetGLDeviceNames()
        {
            if (m_device == null)
                m_device = Program.LaunchArgs.device;

            IList<string> deviceNames;
            if(m_device == null || !m_device.Equals("none"))
            {
                using (var processing = new ProcessingDialog())
                {
                    processing.SetProgressBarBounds(0, 2);
                    processing.SetBaseText("");
                    processing.Show();
                    processing.SetProgressBarVal(1, "Searching for devices...");

                    using (var model = new MainWindow.Controls.OpenFileGLDialog.OpenFileModel())
                    {
                        deviceNames = model.GetDeviceNames().ToList();
                    }

                    processing.SetProgressBarVal(2, "Finished searching.");
                    processing.Hide();
                }

                if (m_device != null && !deviceNames.Contains(m_device))
                    m_device = Program.LaunchArgs.device = null;

                // this will help skip the dialog later
                if (deviceNames.Count == 1)
                    m_device = deviceNames.FirstOrDefault();
            }
            else
            {
                deviceNames = new string[] { m_device };
            }

            return deviceNames;
        }

        /// <summary>
        /// Looks for the launch file by name in the data directory only, then consumes the launch
        /// argument. With no launch file, the combined path ends in the separator, File.Exists
        /// returns false for it, and capture_file stays null. With no device found and no adb.exe
        /// on PATH, the method stops. If no file is known, the dialog asks for both file and
        /// device; if a file is known but no device, it asks only for the device. Cancelling either
        /// dialog returns false.
        /// </summary>
        public bool WantToOpenCaptureFile_GL()
        {
            string capture_file = null;

            // look for the specified file in the data directory
            capture_file = new CommonSettings().GetDataDirectory() + "\\" + Path.GetFileName(Program.LaunchArgs.capture_file);
            if (!File.Exists(capture_file))
                capture_file = null;
            Program.LaunchArgs.capture_file = null;

            IEnumerable<string> deviceNames = GetGLDeviceNames();
            if (!deviceNames.Any() && !DetectAndroidDeviceBridge())
                return false;

            Text = LocalizationStrings.Info_FrameAnalyzer;

            ErrorReportConfig.Instance.CaptureFileName = capture_file;

            // if the cmd line didn't provide a capture file, ask for one
            if (capture_file == null)
            {
                using (var ofgl = new MainWindow.Controls.OpenFileGLDialog.OpenFileGLDialog(false, deviceNames))
                {
                    if (m_device != null)
                        ofgl.Presenter.SelectedDevice = m_device;

                    DialogResult res = ofgl.ShowDialog();

                    if (res != DialogResult.OK)
                        return false;

                    // Only the first selected file is used, and the device chosen in the dialog
                    // replaces m_device.
                    capture_file = ofgl.Presenter.SelectedFiles.FirstOrDefault();
                    m_device = ofgl.Presenter.SelectedDevice;
                }
            }
            // if the cmd line provided a capture file, only ask for the device name
            else if (m_device == null)
            {
                using (var ofgl = new MainWindow.Controls.OpenFileGLDialog.OpenFileGLDialog(true, deviceNames))
                {
                    DialogResult res = ofgl.ShowDialog();

                    if (res != DialogResult.OK)
                        return false;

                    m_device = ofgl.Presenter.SelectedDevice;
                }
            }

            // add it to the recently used file list
            try
            {
                // A failure while recording the recently used file aborts the open with false,
                // before any device connection.
                String fullFilePathAtClient = new CommonSettings().GetDataDirectory();
                String fileName = fullFilePathAtClient + "\\" + Path.GetFileName(capture_file);
                Framealyzer.RecentlyUsedFiles recentlyUsedFiles = new Framealyzer.RecentlyUsedFiles();
                recentlyUsedFiles.AddFile(fileName);
                m_mainLayout.PopulateRecentlyUsedFilesMenu();
            }
            catch (Exception)
            {
                return false;
            }


            // this can fail if the user wasnt on a root account, as this will not be accessible to them.
            // but this only blocks the collection with adb, which really does need to be a root account as it needs to start collecting
            // FA analysis can still continue.
            if (!m_device.Equals("none"))
            {
                // The device none skips the connection; a named device is connected behind a
                // two-step processing dialog.
                using (var processing = new ProcessingDialog())
                {
                    processing.SetProgressBarBounds(0, 2);
                    processing.SetBaseText("");
                    processing.Show();
                    processing.SetProgressBarVal(1, "Connecting to device...");
                    FrameDB.MrsCutie.ConnectToActiveDevice(m_device);
                    processing.SetProgressBarVal(2, "Connected.");
                    processing.Hide();
                }
            }

            try
            {
                String dataDir = new CommonSettings().GetDataDirectory();
                s_localPath = dataDir;

                string tempPath = null;
                string fullfilepath_atServer = null;
                try
                {
                    // The file is loaded from the data directory under its bare name, with
                    // CompleteInitialization and MemoryWarning as callbacks.
                    fullfilepath_atServer = s_localPath + "\\" + Path.GetFileName(capture_file);
                    tempPath = Path.GetFullPath(fullfilepath_atServer);
                }
                catch
                {
                    ManagedException err = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_FAIL, "Could not get actual filename", capture_file);
                    Main.CurrentError = err;
                    throw err;
                }

                ProgressDialog prog = new ProgressDialog(this);

                FrameDB.MrsCutie.OpenCaptureFile_GL(
                    fullfilepath_atServer,
                    CompleteInitialization,
                    MemoryWarning,
                    prog);

                Text = LocalizationStrings.MainWindow_Title + capture_file;
            }
            catch (ManagedException loadError)
            {
                // A missing file shows a message and returns false. D3D10 load codes return false
                // silently. Other errors go to the global handler, and if that returns, the method
                // returns true.
                Main.CurrentError = loadError;
                if ((loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_FILE_NOT_FOUND) &&  //We were unable to open the file
                    (loadError.GetErrClassType() == MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR))
                {
                    if (!TestMode)
                    {
                        MessageBox.Show(Utility.GetString(20011), "Invalid File");
                    }
                    return false;
                }
                else if (loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_DATA_LOAD_FAILURE || loadError.GetErrCodeType() == MANAGED_RETURN.MANAGED_RET_ERR_D3D10_FEATURE_LEVEL_NOT_SUPPORTED)
                {
                    return false;
                }
                else
                {
                    HandleError(ref loadError);
                }
            }

            return true;
        }

        /// <summary>
        /// With GPU warnings disabled, the answer is yes without asking. Otherwise the dialog's
        /// do-not-show-again choice is saved whatever the answer, and only Yes continues.
        /// </summary>
        private bool ContinueDespiteUnsupportedDevice(ManagedException ex)
        {
            CommonSettings settings = new CommonSettings();
            settings.Load();
            WarningSettings s = settings.GetWarningSettings();
            if (s.showGPUWarnings)
            {
                GPUErrorDialog warning = new GPUErrorDialog(ex);
                DialogResult result = warning.ShowDialog(this);
                if (warning.checkBoxDoNotShowAgain.Checked)
                {
                    s.showGPUWarnings = false;
                    settings.Save();
                }
                if (result == DialogResult.Yes)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets s_localPath from the saved default folder, or from the data directory when none is
        /// saved. It then gets a file in one of three ways: a local file dialog, the server's
        /// remote list, or a name already known. Returns false when a dialog is cancelled or the
        /// server lists no files.
        /// </summary>
        private bool LoadConnectForm(ConnectForm cf, ref string capture_file, out string fileNameForTitleBar)   //Ask the server what files are available then display the load dialog so we get the file we want
        {
            fileNameForTitleBar = capture_file;

            if (Framealyzer.Properties.Settings.Default.DefaultLocalFilePath != null && Framealyzer.Properties.Settings.Default.DefaultLocalFilePath != "")
            {
                s_localPath = Properties.Settings.Default.DefaultLocalFilePath;
            }
            else
            {
                CommonSettings settings = new CommonSettings();
                s_localPath = settings.GetDataDirectory();
            }

            if (cf.bOpenLocal) 	//This is saying load any GPA file from local disk
            {
                // The dialog opens in the last folder used, or else in s_localPath, and filters
                // for *.gpa_frame. The chosen file's folder becomes s_localPath and is saved as
                // the next starting folder.
                if (capture_file == null)
                {
                    using (OpenFileDialog openFileDialog = new OpenFileDialog())
                    {
                        if (Framealyzer.Properties.Settings.Default.PreviousFileOpenPath != null && Framealyzer.Properties.Settings.Default.PreviousFileOpenPath != "")
                        {
                            openFileDialog.InitialDirectory = Framealyzer.Properties.Settings.Default.PreviousFileOpenPath;
                        }
                        else
                        {
                            openFileDialog.InitialDirectory = s_localPath;
                        }
                        openFileDialog.DefaultExt = "gpa_frame";
                        openFileDialog.Filter = Program.ResourceManager.GetString("OpenDialog_FilterFormatString", Program.CultureInfo) + "|*.gpa_frame";
                        openFileDialog.FilterIndex = 1;
                        if (DialogResult.OK == openFileDialog.ShowDialog(this))
                        {
                            fileNameForTitleBar = openFileDialog.SafeFileName;
                            capture_file = openFileDialog.FileName;
                            ErrorReportConfig.Instance.CaptureFileName = capture_file;
                            //Assume that the chosen file is local if it is open locally
                            s_localPath = Path.GetDirectoryName(capture_file);

                            Framealyzer.Properties.Settings.Default.PreviousFileOpenPath = s_localPath;
                            Framealyzer.Properties.Settings.Default.Save();
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    try
                    {
                        //Set the path, and drive Path.GetDirectoryName
                        s_localPath = Path.GetDirectoryName(capture_file);
                        // A bare file name has an empty directory, which is replaced by the
                        // current directory. Example: a.gpa_frame gives an empty string, which
                        // becomes ".".
                        if (s_localPath == "")
                        {
                            s_localPath = ".";
                        }
                    }
                    catch
                    {
                        // An invalid path is reported through HandleError; if that returns, the
                        // method still returns true.
                        ManagedException err = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_FAIL, "Directory name invalid", capture_file);
                        Main.HandleError(ref err); //error system initialized enough to report this error
                    }
                }
            }
            else if (capture_file == null)	//open the remote file dialog box
            {
                string[,] files = FrameDB.MrsCutie.RemoteFileList(); //get the available files from the server

                // A list with zero rows ends here with a message, which is skipped in TestMode.
                if (files.GetLength(0) == 0) //There are no loadable files on the server 
                {
                    if (!TestMode)
                    {
                        MessageBox.Show(Program.ResourceManager.GetString("MessageBox_NoLoadableFiles", Program.CultureInfo), Program.ResourceManager.GetString("MessageBoxTitle_FrameAnalyzer", Program.CultureInfo));
                    }
                    return false;
                }

                using (RemoteFileForm rfg = new RemoteFileForm())
                {
                    rfg.LocalFileDirectory = s_localPath;
                    if (DialogResult.OK == rfg.ShowDialog(this))
                    {
                        fileNameForTitleBar = rfg.FileName;
                        capture_file = rfg.FileName;
                        ErrorReportConfig.Instance.CaptureFileName = capture_file;
                        // An empty name from the dialog is a recoverable error. A changed local
                        // folder is stored as the new default.
                        if (fileNameForTitleBar == null || fileNameForTitleBar.Equals(""))
                        {
                            ManagedException err = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_ERR_NO_LOADABLE_FILES, "No loadable files found in the remote cache.");
                            Main.HandleRecoverableError(ref err);
                            return false;
                        }
                        //Save the last path we did this from
                        if (!rfg.LocalFileDirectory.Equals(s_localPath))
                        {
                            s_localPath = rfg.LocalFileDirectory;
                            Properties.Settings.Default.DefaultLocalFilePath = rfg.LocalFileDirectory;
                            Properties.Settings.Default.Save();
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else //We already know the name of the file we are loading  Should only be in no gui mode
            {
                try
                {
                    // The remote list is requested and its result is not used; the title name
                    // keeps only the file part of the path.
                    FrameDB.MrsCutie.RemoteFileList();

                    fileNameForTitleBar = Path.GetFileName(fileNameForTitleBar);
                    ErrorReportConfig.Instance.CaptureFileName = capture_file;
                }
                catch
                {
                    ManagedException err = new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_FAIL, "Could not get actual filename", fileNameForTitleBar);
                    Main.HandleError(ref err);
                }

            }
            return true;
        }
        //App closing stuff
        void CloseAppl()
        {
            // Close raises FormClosing and FormClosed, so saving the placement and tearing down
            // run through those handlers.
            Close();
        }
        /// <summary>
        /// The global catcher's callbacks are cleared so it no longer calls into this disposed
        /// form. The static fields go back to their startup values, so a later Main starts from the
        /// same state. The base form is disposed whenever m_disposed is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_disposed) // Don't dispose twice
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                    Database.GlobalExceptionCatcher.Instance.ErrorCallback = null;
                    Database.GlobalExceptionCatcher.Instance.YesNoErrorCallback = null;
                    FormClosing -= Main_FormClosing;
                    FormClosed -= Main_FormClosed;

                    //everything else
                    IsExiting = false;
                    s_tracker = null;
                    s_ergManager = null;

                    s_localPath = null;
                    s_specialFeaturesRegKeyValue = -1;

                    s_deviceSpecificInfoAvailable = false;
                    s_depthStencilSupported = false;
                    CurrentError = null;

                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Set from the launch arguments in the constructor. When true, the error handlers skip
        /// their dialogs and no file is opened on Shown.
        /// </summary>
        public static bool TestMode { get; set; }
        /// <summary>
        /// Copied from the launch arguments in the constructor.
        /// </summary>
        public static bool NoRedirect { get; set; }

        private bool m_disposed;
        /// <summary>
        /// Used only by MemoryWarning, to hold a worker thread until the UI thread has shown the
        /// warning.
        /// </summary>
        private System.Threading.AutoResetEvent m_wait = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Last non-minimized window state; Normal until Main_Resize records another.
        /// </summary>
        FormWindowState m_stateToRestore;
        /// <summary>
        /// Location while Normal; on close it is saved instead of the maximized position.
        /// </summary>
        Point m_lastKnownLocation;
        /// <summary>
        /// Read and cleared by WantToOpenCaptureFile_DX; when this and m_captureFile are both set,
        /// that method makes a single pass with them.
        /// </summary>
        private string m_ipAddr;
        private string m_captureFile;
        /// <summary>
        /// Selected GL device; the value none means no device connection is made.
        /// </summary>
        private string m_device;

        /// <summary>
        /// Last error seen by the handlers and the load paths; cleared by Dispose.
        /// </summary>
        public static ManagedException CurrentError { get; set; }

#endregion
    }
}
