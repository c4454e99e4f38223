using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Framealyzer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program started as its command line starts it (in /testmode), with the sample capture
    /// opened through Main's own open path. Shared by the tests of the "App" collection.
    /// </summary>
    public class App : IDisposable
    {
        public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "fa-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Thread m_thread;

        public App()
        {
            Directory.CreateDirectory(DataDirectory);
            Environment.SetEnvironmentVariable("FA_DATA_DIR", DataDirectory);
            Program.MainForm = null;
            m_thread = new Thread(() => StartTests.RunMain("/testmode"));
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            // Main_Load has run once the layout is there.
            for (int i = 0; i < 600 && (Program.MainForm == null || Program.MainForm.InterfaceLayout == null); i++)
                Thread.Sleep(100);
            Open(Sample("sample.d3d11.gpa_frame"));
        }

        /// <summary>
        /// The full path of a capture shipped in samples/.
        /// </summary>
        public static string Sample(string name)
        {
            return Path.Combine(RepositoryDirectory(), "samples", name);
        }

        // The folder above tests/, wherever the build put Tests.dll.
        private static string RepositoryDirectory([CallerFilePath] string here = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(here));
        }

        /// <summary>
        /// Opens a capture as File→Open does and waits until the layout has initialized.
        /// </summary>
        public void Open(string capture)
        {
            FieldInfo complete = typeof(Main).GetField("m_isInitializationComplete", BindingFlags.NonPublic | BindingFlags.Instance);
            complete.SetValue(Program.MainForm, false);
            Main.TestMode = true;
            UI(() => Main.Instance.OpenCaptureFileAndClosePrevious(capture));
            for (int i = 0; i < 600 && !(bool)complete.GetValue(Program.MainForm); i++)
                Thread.Sleep(100);
            Assert.True((bool)complete.GetValue(Program.MainForm), "the capture did not load: " + Main.CurrentError);
        }

        public T UI<T>(Func<T> action)
        {
            return (T)Program.MainForm.Invoke(action);
        }

        public void UI(Action action)
        {
            Program.MainForm.Invoke(action);
        }

        public void Dispose()
        {
            Program.MainForm.BeginInvoke(new Action(() => Program.MainForm.Close()));
            m_thread.Join(30000);
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App>
    {
    }
}
