/*
 * Calls the non-public Program.Main through reflection with chosen command lines, then checks the
 * parsed Program.LaunchArgs and whether Program.MainForm was created. Tests that start a window
 * run Main on their own STA thread, poll for the form, close it with BeginInvoke on its own
 * thread, then join that thread. These tests share Program's static state, so each one that checks
 * MainForm first sets it to null.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Framealyzer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Program.Main: the command line as the program parses it.
    /// </summary>
    public class StartTests
    {
        internal static void RunMain(params string[] args)
        {
            // Main is static and non-public, so it is found with those binding flags and invoked
            // with the argument array as its single parameter; an exception thrown inside Main
            // arrives wrapped in a TargetInvocationException.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void BadOptionEndsWithoutAWindow()
        {
            Program.MainForm = null;
            // /quiet, given alongside the unknown option, is still recorded, yet no main form is
            // made.
            RunMain("/quiet", "/nosuchoption");
            Assert.True(Program.LaunchArgs.quiet);
            Assert.Null(Program.MainForm);
        }

        [Fact]
        public void OptionWithoutItsValueEndsWithoutAWindow()
        {
            Program.MainForm = null;
            // /localfile is given with no file after it, so capture_file stays null and no window
            // starts.
            RunMain("/quiet", "/localfile");
            Assert.Null(Program.LaunchArgs.capture_file);
            Assert.Null(Program.MainForm);
        }

        [Fact]
        public void GoodCommandLineStartsTheMainWindow()
        {
            Program.MainForm = null;
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                // Exceptions are caught and kept on the thread, since one thrown there would not
                // reach the test's assertions.
                try { RunMain("/testmode", "/selectall", "/remotefile", "frame.txt", "/target", "localhost"); }
                catch (Exception ex) { failure = ex; }
            });
            // The window's thread is set to a single-threaded apartment, which Windows Forms
            // requires.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits up to 60 seconds for the form and its handle, which BeginInvoke needs.
            for (int i = 0; i < 600 && (Program.MainForm == null || !Program.MainForm.IsHandleCreated); i++)
                Thread.Sleep(100);
            Assert.NotNull(Program.MainForm);
            Program.MainForm.BeginInvoke(new Action(() => Program.MainForm.Close()));
            Assert.True(thread.Join(60000));
            Assert.Null(failure);

            ProgramArguments launched = Program.LaunchArgs;
            Assert.True(launched.test_mode);
            Assert.True(launched.select_all);
            Assert.True(launched.remote_file);
            Assert.Equal("frame.txt", launched.capture_file);
            Assert.Equal("localhost", launched.target_address);
            // The relaunch command line keeps only /testmode and /selectall, each with a leading
            // space; the remote file and the target are left out.
            Assert.Equal(" /testmode /selectall", launched.GetReLaunchCommandLine());
        }

        [Fact]
        public void WindowPlacementIsSavedAtExitAndRestoredAtStart()
        {
            Point location = new Point(40, 30);
            Size size;
            // The window is moved and shrunk inside its own App; after the using block ends it,
            // Reload rereads the settings from storage so the saved values are compared rather
            // than ones held in memory.
            using (App app = new App())
            {
                size = app.UI(() =>
                {
                    Program.MainForm.Location = location;
                    Program.MainForm.Size = new Size(Program.MainForm.Width - 20, Program.MainForm.Height - 10);
                    return Program.MainForm.Size;
                });
            }
            Framealyzer.Properties.Settings.Default.Reload();
            Assert.Equal(location, Framealyzer.Properties.Settings.Default.MainLocation);
            Assert.Equal(size, Framealyzer.Properties.Settings.Default.MainSize);

            // The next start restores them before it shows the window.
            Program.MainForm = null;
            Thread thread = new Thread(() => RunMain("/testmode"));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Polls until the form has its InterfaceLayout, then reads Location and Size on the
            // form's own thread through Invoke.
            for (int i = 0; i < 600 && (Program.MainForm == null || Program.MainForm.InterfaceLayout == null); i++)
                Thread.Sleep(100);
            Main main = Program.MainForm;
            Assert.Equal(location, (Point)main.Invoke(new Func<Point>(() => main.Location)));
            Assert.Equal(size, (Size)main.Invoke(new Func<Size>(() => main.Size)));
            main.BeginInvoke(new Action(main.Close));
            Assert.True(thread.Join(30000));
        }
    }
}
