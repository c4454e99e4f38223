using System;
using System.IO;
using System.Linq;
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
            // Every run starts from the default settings, as after View→Restore Defaults.
            // (Mono resets only the values already loaded, so they are read first.)
            Framealyzer.Properties.Settings.Default.MainSize.ToString();
            Framealyzer.Properties.Settings.Default.Reset();
            Program.MainForm = null;
            // The command line copies the sample into the data directory, where the open path looks.
            m_thread = new Thread(() =>
            {
                // Mono sends every window's synchronization-context work to the thread of the first
                // control made in the process; a test that started the program on a thread now ended
                // would leave it dead. The program's one window thread is this one.
                FieldInfo marshal = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
                if (marshal != null)
                {
                    Control control = new Control();
                    control.CreateControl();
                    marshal.SetValue(null, control);
                }
                StartTests.RunMain("/testmode", "/localfile", Sample("sample.d3d11.gpa_frame"));
            });
            m_thread.SetApartmentState(ApartmentState.STA);
            // A window left open by a failed test must not keep the runner from ending.
            m_thread.IsBackground = true;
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
        /// Opens a capture as File→Open does and waits until the layout has initialized. Like the
        /// open dialog's Browse, it first copies a capture from elsewhere into the data directory.
        /// </summary>
        public void Open(string capture)
        {
            string inData = Path.Combine(DataDirectory, Path.GetFileName(capture));
            if (!File.Exists(inData))
                File.Copy(capture, inData);
            FieldInfo complete = typeof(Main).GetField("m_isInitializationComplete", BindingFlags.NonPublic | BindingFlags.Instance);
            complete.SetValue(Program.MainForm, false);
            Main.TestMode = true;
            bool wasOpen = Main.Cutie.IsFileOpen;
            Later(() => Main.Instance.OpenCaptureFileAndClosePrevious(capture));
            if (wasOpen)
                Answer("Close File Warning", DialogResult.OK);
            for (int i = 0; i < 600 && !(bool)complete.GetValue(Program.MainForm); i++)
                Thread.Sleep(100);
            Assert.True((bool)complete.GetValue(Program.MainForm), "the capture did not load: " + Main.CurrentError);
        }

        /// <summary>
        /// Waits until the program shows the modal window with this title (a message box, a dialog).
        /// </summary>
        public Form WaitFor(string title)
        {
            for (int i = 0; i < 300; i++)
            {
                Form form = UI(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title));
                if (form != null)
                    return form;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no window \"" + title + "\"");
        }

        /// <summary>
        /// Answers the modal window with this title as a click on the given button would.
        /// </summary>
        public void Answer(string title, DialogResult result)
        {
            Form form = WaitFor(title);
            UI(() => form.DialogResult = result);
        }

        /// <summary>
        /// Runs the action later on the UI thread, as a click runs, and returns at once; like the
        /// forms library does for an event handler, an exception goes to Application.ThreadException.
        /// </summary>
        public void Later(Action action)
        {
            Program.MainForm.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Application.OnThreadException(ex);
                }
            }));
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
