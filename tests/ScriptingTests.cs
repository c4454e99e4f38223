using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Tabs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Developer Console's Python (/xyzzy, /script): a script drives the loaded sample through
    /// the `capuchin` object and the test interface.
    /// </summary>
    [Collection("App")]
    public class ScriptingTests
    {
        private readonly App m_app;

        public ScriptingTests(App app)
        {
            m_app = app;
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void ScriptSelectsTwoErgsPrintsTheirMetricsAndCallsAndSavesTheCsv()
        {
            TextWriter stdout = Console.Out;
            string directory = Environment.CurrentDirectory;
            DeveloperConsole console = null;
            try
            {
                // The console's test interface keeps its memory log in the current directory.
                Environment.CurrentDirectory = App.DataDirectory;
                console = m_app.UI(() =>
                {
                    DeveloperConsole tab = new DeveloperConsole(null, null, Main.Instance.InterfaceLayout);
                    tab.CreateControl();
                    ((IControl)tab).InitializeContents();
                    return tab;
                });

                string csv = Path.Combine(App.DataDirectory, "ergs.csv");
                console.Python.RunPythonCode(string.Join("\n",
                    "capuchin.Select([2, 3])",
                    "print('selected {}'.format(list(capuchin.GetSelectedErgs())))",
                    "capuchin.MetricShow()",
                    "capuchin.GetAPI(3)"));
                TestInterface tester = (TestInterface)Field(console, "m_tester");
                tester.MetricSaveCsv(csv);

                string output = m_app.UI(() => ((RichTextBox)Field(console, "rtbOutput")).Text).Replace("\r", "");
                Assert.Contains("selected [2, 3]\n", output);
                // Erg 2 writes a 24x20 rectangle, erg 3 a 30x26 one.
                Assert.Contains("Pixels Written(pixels)\nOriginal All: 15324.00\nModified All: 15324.00\nOriginal Selected: 1260.00\n", output);
                Assert.Contains("PSSetShaderResources( 0, 1, 11 )\nDrawIndexed( 36, 0, 0 )\n", output);

                List<ID> ergs = Main.Cutie.GetErgs().Select(e => e.Id).ToList();
                Assert.Equal(new[] { ergs[2], ergs[3] }, m_app.UI(() => Main.ErgManager.GetActive()).OrderBy(id => (uint)id));

                // A selection made in the main window reaches the script's side too.
                m_app.UI(() => Main.ErgManager.SetActive(new List<ID> { ergs[5] }));
                Main.ErgManager.WaitUntilNotificationsProcessed();
                Assert.Equal(new[] { 5 }, ((Capuchin)Field(console, "m_capuchin")).GetSelectedErgs());

                string[] lines = File.ReadAllLines(csv);
                int pixels = Array.IndexOf(lines[0].Split(','), "PixelsWritten");
                Assert.Equal(new[] { "0.2", "0.3" }, lines.Skip(1).Select(l => l.Split(',')[0]));
                Assert.Equal(new[] { "480", "780" }, lines.Skip(1).Select(l => l.Split(',')[pixels]));

                // Every erg, copies too, has state; a run of ergs on one target gives one image, after its last erg.
                // Each of three calls in one script waits for all its images before it prints their size.
                m_app.UI(() => ((RichTextBox)Field(console, "rtbOutput")).Clear());
                console.Python.RunPythonCode(string.Join("\n", Enumerable.Repeat("capuchin.GetAllRenderTargets(False)", 3)));
                output = m_app.UI(() => ((RichTextBox)Field(console, "rtbOutput")).Text).Replace("\r", "");
                List<string> records = RenderTargetTests.ErgLines("sample.d3d11.gpa_frame");
                var expected = new List<string>();
                for (int i = 0; i < records.Count; i++)
                {
                    string rt = RenderTargetTests.Field(records[i], "rt");
                    int next = records.FindIndex(i + 1, l => RenderTargetTests.Field(l, "rt") != null);
                    if (rt != null && (next < 0 || RenderTargetTests.Field(records[next], "rt") != rt))
                        expected.Add("rtID: " + rt + "; ergID: " + (uint)ergs[i] + ";");
                }
                string[] calls = output.Split(new[] { "expecting " + expected.Count + " render targets\n" }, StringSplitOptions.None);
                Assert.Equal(4, calls.Length);
                string size = calls[1].Split('\n').Single(l => l.StartsWith("size of RTs: "));
                Assert.NotEqual("size of RTs: 0", size);
                foreach (string call in calls.Skip(1))
                {
                    Assert.Equal(expected.Concat(new[] { size }), call.Split('\n').Where(l => l.StartsWith("rtID: ") || l.StartsWith("size of RTs: ")));
                }
                // The end-of-playback mark (both IDs 0, no image) is no render target: it leaves the next call's wait unset.
                typeof(TestInterface).GetMethod("RenderTargetReady", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(tester, new object[] { null, (ID)0u, (ID)0u, (ID)0u, null, "", false });
                Assert.False(((System.Threading.AutoResetEvent)Field(tester, "m_rtEvent")).WaitOne(0));

                // A line entered before the console reads is read; the next read waits for the next line.
                var reader = new TextboxReader(new TextBox(), null);
                reader.AddCommand("print('one')");
                Assert.Equal("print('one')", reader.ReadLine());
                var nextRead = System.Threading.Tasks.Task.Run(() => reader.ReadLine());
                Assert.False(nextRead.Wait(200));
                reader.AddCommand("print('two')");
                Assert.Equal("print('two')", nextRead.Result);
            }
            finally
            {
                Console.SetOut(stdout);
                Environment.CurrentDirectory = directory;
                if (console != null)
                {
                    m_app.UI(() =>
                    {
                        ((IControl)console).DeleteContents();
                        console.Dispose();
                    });
                }
            }
        }
    }
}
