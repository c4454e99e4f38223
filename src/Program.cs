/*
 * Starts the application. It refuses to run on unsupported systems, installs process-wide
 * exception handlers, loads localized strings, parses the command line into the static LaunchArgs
 * and then runs the main form. ProgramArguments holds the parsed options and builds a relaunch
 * command line from the flag options added to it. The resource manager is loaded before parsing
 * because PrintUsage reads it. Any parse failure, help included, ends in one catch that shows
 * usage unless quiet was already set, and then returns without creating the form.
 */
using System;
using System.Windows.Forms;
using Database;
using DBCommon;
using GT;

namespace Framealyzer
{
    /// <summary>
    /// The parsed program arguments
    /// </summary>
    public class ProgramArguments
    {
        // The file to import, if any.
        public string capture_file;

        //Launched in quiet mode
        public bool quiet;

        /// <summary>
        /// Set by the xyzzy option, and also turned on by script.
        /// </summary>
        public bool super_secret_developer_mode;
        public string super_secret_developer_mode_output_file;
        public string target_address;
        public string script_file;
        public bool select_all;
        public bool test_mode;
        public bool enable_working_view;
        public bool no_redirect;
        public string device;
        /// <summary>
        /// Raw text of the timing option; it is converted to a uint after parsing.
        /// </summary>
        public string timing_disable_mask;
        public bool timing_flush;

        //Keeps track of the capture file is from remote or local source, can only import one source

        public bool remote_file = true;

        //Relaunch args

        private string m_relaunchArgs = "";

        /// <summary>
        /// Returns the options added so far, each led by a space: quiet and then selectall, typed
        /// with a slash, give " /quiet /selectall". In this parsing code only flag options are
        /// added, never options that take a value.
        /// </summary>
        public string GetReLaunchCommandLine()
        {
            return m_relaunchArgs;
        }

        public void AddOptionToRelaunchCommandLine(string arg)
        {
            m_relaunchArgs += ' ';
            m_relaunchArgs += arg;
        }
    }

    static class Program
    {
        /// <summary>
        /// Filled during parsing in Main; the main form is created only after parsing succeeds.
        /// </summary>
        public static ProgramArguments LaunchArgs;

        // Resource Manager for localized strings
        private static System.Resources.ResourceManager m_resourceManager;

        // Culture information dependent on settings file.
        private static System.Globalization.CultureInfo m_cultureInfo;

        public static System.Resources.ResourceManager ResourceManager
        {
            get { return m_resourceManager; }
        }

        public static System.Globalization.CultureInfo CultureInfo
        {
            get { return m_cultureInfo; }
        }

        // The main window.
        public static Main MainForm { get; set; }

        /// <summary>
        /// Reads ResourceManager, so it works only after Main has loaded it.
        /// </summary>
        static private void PrintUsage()
        {
            MessageBox.Show(
                Program.ResourceManager.GetString("Message_Usage", Program.CultureInfo),
                Program.ResourceManager.GetString("MessageBoxTitle_FrameAnalyzer", Program.CultureInfo));
        }

        /// <summary>
        /// Handles exceptions on the UI thread. Once the main form exists, they go to its
        /// GlobalErrorCallback and this handler returns. Before that, an error dialog is shown and
        /// the process exits with -1.
        /// </summary>
        private static void UiException(object sender, System.Threading.ThreadExceptionEventArgs t)
        {
            ManagedException error = new ManagedException(t.Exception);
            if (Program.MainForm != null)
            {
                Program.MainForm.GlobalErrorCallback(error);
                return;
            }
            ErrorReportDialog dialog = new ErrorReportDialog(error, true);
            dialog.ShowErrorDialog(null);
            Environment.Exit(-1);
        }

        /// <summary>
        /// Handles exceptions that no other handler caught. ExceptionObject need not derive from
        /// Exception, so such objects become a generic fatal error. The main form's callback is
        /// called first when the form exists; the dialog and the exit with -1 follow in either
        /// case.
        /// </summary>
        private static void UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
	        //We could get a variety of exception types here
            Exception managed = e.ExceptionObject as Exception;

            ManagedException error;
            if (managed != null)
		        error = new ManagedException(managed);
	        else
	            error = new ManagedException(MANAGED_ERROR_CLASS.FRAME_ANALYZER, MANAGED_RETURN.FATAL, "Unknown Error Occurred. Unhandled Error");

            if (Program.MainForm != null)
            {
                Program.MainForm.GlobalErrorCallback(error);
            }
            ErrorReportDialog dialog = new ErrorReportDialog(error, true);
            dialog.ShowErrorDialog(null);
            Environment.Exit(-1);
        }

        private static Boolean WindowsXPorEarlier(Version version)
        {
            // A major version below 6 counts as XP or earlier: 5.1 gives true and 6.1 gives false.
            return version.Major < 6;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Checked before any handler or resource is set up, so this message comes from Utility
            // rather than from the resource manager.
            if (WindowsXPorEarlier(Environment.OSVersion.Version) && SystemInformation.TerminalServerSession)
            {
                MessageBox.Show(
                    Utility.GetString(20000),
                    "Intel® GPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            // Second startup check. Failing it also exits before the handlers are installed.
            if (!Utility.SupportsClientApps())
            {
                MessageBox.Show(
                    Utility.GetString(20001),
                    "Intel® GPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }
            
            Application.ThreadException +=new System.Threading.ThreadExceptionEventHandler(UiException);
            // CatchException sends UI thread exceptions to the ThreadException handler above
            // instead of the domain-wide one.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Catches exceptions from threads other than the UI message loop.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);

            // Load the resource manager.
            m_resourceManager = new System.Resources.ResourceManager("Framealyzer.LocalizationStrings",
                                                                       System.Reflection.Assembly.GetExecutingAssembly());

            // Localized lookups follow the current thread's culture.
            m_cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
        
            LaunchArgs = new ProgramArguments();

            try
            {
                // Collects the command line, joined by spaces, for error reports.
                string arg = "";
                // If we're passed one non-optional argument, we want to convert it to "-localfile 'whatever.gpa'"
                if (args.Length == 1 && args[0][0] != '/' && args[0][0] != '-')
                {
                    args = new string[2] { "/localfile", args[0] };
                }
               
                for (int i = 0; i < args.Length; i++)
                {
                    // Values taken through i++ below are skipped by the loop, so only option words
                    // and bare arguments end up in arg.
                    arg += args[i];
                    if (i < args.Length - 1)
                        arg += ' ';
                                  
                    // Both prefixes are accepted for every option. The rest of the word must match
                    // a case label exactly, because a switch on a string is case-sensitive.
                    if (args[i][0] == '/' || args[i][0] == '-') // Arguments to the program start with - on unix and / on windows
                    {
                        String option = args[i].Substring(1);
                        switch (option)
                        {
                            // Help messages
                            case "?":
                            case "help":
                                // Help is reported by throwing, so the catch below shows usage and
                                // exits.
                                throw new SystemException();
                            case "quiet":
                                LaunchArgs.quiet = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;

                            // Usage: /remotefile <filename>. Specifies a file to import automatically on startup.
                            case "remotefile":
                                // Options that take a value read args[i + 1]. If the value is
                                // missing, the index throws and the catch shows usage; the i++
                                // keeps the value from being parsed as an option.
                                LaunchArgs.remote_file = true;
                                LaunchArgs.capture_file = args[i + 1];
                                i++;
                                break;
                            // Whichever of localfile and remotefile comes last wins, setting both
                            // the file and its source.
                            case "localfile":
                                LaunchArgs.remote_file = false;
                                LaunchArgs.capture_file = args[i + 1];
                                i++;
                                break;

                            //Sets the remote target so we can communicate with the backend agents
                            case "target":
                                LaunchArgs.target_address = args[i + 1];
                                i++;
                                break;

                            // Magic option for controlling timing.
                            case "timing":
                                // Kept as text here and converted after the loop.
                                LaunchArgs.timing_disable_mask = args[i + 1];
                                i++;
                                break;
                            case "flush":
                                LaunchArgs.timing_flush = true;
                                break;

                            // Super-secret developer commands.
                            case "xyzzy":
                                LaunchArgs.super_secret_developer_mode = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;
                            case "output":
                                LaunchArgs.super_secret_developer_mode_output_file = args[i + 1];
                                i++;
                                break;
                            case "spew":
                                // Matched case-insensitively against the FrameDB.DebugCategory
                                // names. A name with no match is skipped without error, and
                                // several spew options can add several categories.
                                String category = args[i + 1];
                                foreach (FrameDB.DebugCategory possibleCategory in Enum.GetValues(typeof(FrameDB.DebugCategory)))
                                {
                                    if (possibleCategory.ToString().Equals(category, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        FrameDB.DebugCategory cat = possibleCategory;
                                        FrameDB.AddDebugSpewCategory(cat);
                                        break;
                                    }
                                }
                                i++;
                                break;
                            case "selectall":
                                LaunchArgs.select_all = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;
                            case "script":
                                LaunchArgs.script_file = args[i + 1];
                                i++;
                                LaunchArgs.super_secret_developer_mode = true;
                                break;
                            case "testmode":
                                //Don't launch a new process when attached
                                LaunchArgs.test_mode = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;
                            case "enableworkingview":
                                LaunchArgs.enable_working_view = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;
                            case "noredirect":
                                LaunchArgs.no_redirect = true;
                                LaunchArgs.AddOptionToRelaunchCommandLine(args[i]);
                                break;

                            //Device selection
                            case "device":
                                LaunchArgs.device = args[i + 1];
                                i++;
                                break;

                    		default:
			                    // Unknown options end parsing through the same catch as help.
			                    throw new SystemException();
                        }
                    }
                    else
                    {
                        // A bare word outside the single-argument case above, such as a second
                        // file name, is rejected.
                        throw new SystemException();
                    }
                }
                // arg is recorded only when at least one argument was given.
                if (args.Length > 0)
                {
                    ErrorReportConfig.Instance.CmdLineArgs = arg;
                }
                {
                    if (LaunchArgs.timing_disable_mask != null)
                    {
                        // Non-numeric or out-of-range text throws FormatException or
                        // OverflowException, which is caught below like any bad option. The new
                        // MemPerf replaces the default from the field initializer, and
                        // timing_flush is true only if flush appeared on the command line.
                        UInt32 mask = Convert.ToUInt32(LaunchArgs.timing_disable_mask);
                        mem_perf = new MemPerf(LaunchArgs.timing_flush, mask);
                    }
                }
            }
            catch
            {
                // quiet works only if it was parsed before the failing argument: "/quiet /bogus"
                // fails silently, while "/bogus /quiet" shows usage.
                if (LaunchArgs.quiet == false)
                {
                    PrintUsage();
                }
                // Any failure exits before the main form is created.
                return;
            }

            // Both calls must come before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // MainForm is assigned before Run, so from here on the exception handlers route errors
            // to the form.
            MainForm = new Main();
            ErrorReportConfig.Instance.ErrorSourceApp = ErrorReportConfig.ERROR_SOURCE_APP.FRAME_ANALYZER;
            Application.Run(MainForm);
        }

        /// <summary>
        /// Default instance, replaced in Main when the timing option is given.
        /// </summary>
        public static MemPerf mem_perf = new MemPerf();
    }
}
