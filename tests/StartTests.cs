using System;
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
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void BadOptionEndsWithoutAWindow()
        {
            Program.MainForm = null;
            RunMain("/quiet", "/nosuchoption");
            Assert.True(Program.LaunchArgs.quiet);
            Assert.Null(Program.MainForm);
        }

        [Fact]
        public void OptionWithoutItsValueEndsWithoutAWindow()
        {
            Program.MainForm = null;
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
                try { RunMain("/testmode", "/selectall", "/remotefile", "frame.txt", "/target", "localhost"); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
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
            Assert.Equal(" /testmode /selectall", launched.GetReLaunchCommandLine());
        }
    }
}
