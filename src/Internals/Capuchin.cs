/*
 * Lets scripts drive the frame analyzer through a single object, with a help catalogue for its
 * commands. Capuchin forwards each call to the test interfaces taken from the main layout, either
 * at once or by building a Command object and running it. It can also build a shuffled queue of
 * random erg selections, tab switches and experiment toggles. That queue is then written out as
 * script lines or run with a pause between steps, so ConstructNewCommandQueue must come before
 * WriteCommands or RunCommands. One Random instance serves both queue building and the scripted
 * Random call, so RandomSeed makes both repeatable. CapuchinHelp holds a table of command
 * descriptions keyed by name and prints them to the writer passed to Capuchin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Database;
using Framealyzer.MainWindow;
using static Framealyzer.MainWindow.Tabs.NotADraw;
using Framealyzer.MainWindow.TopLevel;

namespace Framealyzer.Internals
{
    public class Capuchin
    {
        /// <summary>
        /// Number of ergs; random selection sets draw indices from 0 to m_ergCount - 1.
        /// </summary>
        private int m_ergCount;
        /// <summary>
        /// Shared by queue building, Shuffle and the scripted Random method; RandomSeed replaces
        /// it.
        /// </summary>
        private Random m_random;
        private TestTabInterface m_testTabInterface;
        /// <summary>
        /// Count of declared Tab values, used as the exclusive upper bound when picking a random
        /// tab.
        /// </summary>
        private int m_maxTabs;
        /// <summary>
        /// Stays null until ConstructNewCommandQueue runs, so WriteCommands and RunCommands throw a
        /// NullReferenceException if called first.
        /// </summary>
        private List<Command> m_commands;
        private TestInterface m_testInterface;
        /// <summary>
        /// Set only inside WriteCommands when a file name is given; the writer passed to the
        /// constructor goes to the help object instead.
        /// </summary>
        private TextWriter m_writer;
        /// <summary>
        /// Prefix put before each written command, so every saved line reads as a call on this
        /// object, e.g. "capuchin." followed by the command's representation.
        /// </summary>
        private string m_pythonVarName = "capuchin";
        private CapuchinHelp m_help;
        private GeometryGrabber m_geometryGrabber;
        private ISideshowTest m_sideshowInterface;
        private IMainStageTest m_mainStageInterface;

        /// <summary>
        /// All interfaces are taken from the layout once, here; later calls reuse these references.
        /// </summary>
        public Capuchin(int ergCount, MainLayout layout, TestInterface testInterface, TextWriter writer, bool bAutomatedTest)
        {
            m_ergCount = ergCount;
            m_random = new Random();
            // Casting 0..n-1 back to Tab yields the declared members only when they are numbered
            // contiguously from zero.
            m_maxTabs = Enum.GetValues(typeof(MainLayout.Tab)).Length;
            m_testTabInterface = new TestTabInterface(layout);
            m_testInterface = testInterface;
            m_help = new CapuchinHelp(writer);
            m_geometryGrabber = new GeometryGrabber();
            m_sideshowInterface = layout.SideshowTestInterface;
            m_mainStageInterface = layout.MainStageTestInterface;

            // In automated runs, global errors go to the handlers below, so a failure writes a
            // crash file and ends the process with exit code -1.
            if (bAutomatedTest)
            {
                GlobalExceptionCatcher ge = Main.GetGlobalExceptionCatcher();
                ge.ErrorCallback = null;
                ge.YesNoErrorCallback = null;
                ge.ErrorCallback = HandleVoidError;
                ge.YesNoErrorCallback = HandleBooleanError;

                // Both the exception catcher and the Main instance get the same two handlers, so
                // errors reported through either path end the run the same way.
                Main.Instance.GlobalErrorCallback = HandleVoidError;
                Main.Instance.GlobalYesNoErrorCallback = HandleBooleanError;
            }
        }

        #region ErrorHandling
        /// <summary>
        /// Saves the exception to "capuchinCrash.xml" and then exits.
        /// </summary>
        public void HandleVoidError(GT.ManagedException ex)
        {
            new GT.ErrorReportSave().SaveErrorFile(ex, "capuchinCrash.xml");
            // terminate the program - we can't recover
            System.Environment.Exit(-1);
        }

        /// <summary>
        /// Behaves like HandleVoidError but fits the yes/no callback signature. Environment.Exit
        /// does not return, so the final return only completes that signature.
        /// </summary>
        public bool HandleBooleanError(GT.ManagedException ex)
        {
            new GT.ErrorReportSave().SaveErrorFile(ex, "capuchinCrash.xml");
            // terminate the program - we can't recover
            System.Environment.Exit(-1);

            return true;
        }
        #endregion

        /// <summary>
        /// Replaces any earlier queue. The three command kinds are added in blocks and then mixed
        /// by Shuffle; e.g. (10, 10, 10, false) yields 30 commands in random order, each erg
        /// selection picking about half of the ergs.
        /// </summary>
        public void ConstructNewCommandQueue(uint numErgSelects, uint numTabSelects, uint numExperimentApplies, bool bSparse)
        {
            m_commands = new List<Command>();

            for (uint i = 0; i < numErgSelects; ++i)
            {
                // Each SelectErgs gets its own random set, drawn now, so a written queue records
                // fixed index lists rather than rerolling when run.
                m_commands.Add(new SelectErgs(CreateRandomSet(bSparse), m_testInterface));
            }

            for (uint i = 0; i < numTabSelects; ++i)
            {
                m_commands.Add(new SelectTab(GetRandomTab(), m_testTabInterface));
            }

            for (uint i = 0; i < numExperimentApplies; ++i)
            {
                m_commands.Add(new ToggleExperiment(GetRandomExperimentType(), m_testTabInterface));
            }

            // Without this step, every erg selection would run before every tab switch, and all
            // tab switches before any experiment.
            Shuffle();
        }

        /// <summary>
        /// An empty file name prints the commands to the console without the variable prefix. A
        /// non-empty name creates or overwrites that file with one "capuchin.&lt;command&gt;" line
        /// per command. A null name is not treated as empty.
        /// </summary>
        public void WriteCommands(string filename)
        {
            if (filename != "")
            {
                m_writer = new StreamWriter( filename );

                for (int i = 0; i < m_commands.Count; ++i )
                {
                    m_writer.WriteLine("{0}.{1}", m_pythonVarName, m_commands[i].GetRepresentation());
                }

                // The file is closed at once, so the file is complete when the method returns.
                m_writer.Close();
            }
            else
            {
                for (int i = 0; i < m_commands.Count; ++i)
                {
                    Console.Write(m_commands[i].GetRepresentation());
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Runs the queue in its shuffled order, one command at a time. The result is always true.
        /// </summary>
        public bool RunCommands()
        {
            for (int i = 0; i < m_commands.Count; ++i)
            {
                m_commands[i].RunCommand();

                // Waits 100 ms after each command, so a 30-command queue takes at least 3 seconds.
                Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Picks uniformly among the ExperimentType values by position 0..n-1, so it depends on
        /// those values being numbered from zero without gaps.
        /// </summary>
        private ExperimentType GetRandomExperimentType()
        {
            return (ExperimentType) m_random.Next(Enum.GetValues(typeof(ExperimentType)).Length);
        }

        private MainLayout.Tab GetRandomTab()
        {
            return (MainLayout.Tab) m_random.Next( m_maxTabs );
        }

        /// <summary>
        /// Each erg index is kept on its own with the given chance, so the set is in ascending
        /// order and may be empty. With 100 ergs, sparse mode keeps about 10 and dense mode about
        /// 50.
        /// </summary>
        private List<uint> CreateRandomSet(bool bSparse)
        {
            List<uint> randomSet = new List<uint>();
            double probability = 0.1;

            if (!bSparse)
            {
                probability = 0.5;
            }

            for (uint i = 0; i < m_ergCount; ++i)
            {
                // NextDouble returns a value in [0, 1), so a probability of 0.1 passes for about
                // one draw in ten.
                if (probability > m_random.NextDouble())
                {
                    randomSet.Add(i);
                }
            }

            return randomSet;
        }

        /// <summary>
        /// Builds numSets independent random sets; zero sets gives null, not an empty list.
        /// </summary>
        private List<List<uint>> GenerateSets(uint numSets, bool bSparse)
        {
            List<List<uint>> outerSet = null;

            if (numSets > 0 )
            {
                outerSet = new List<List<uint>>();

                for (int i = 0; i < numSets; ++i)
                {
                    outerSet.Add(CreateRandomSet(bSparse));
                }
            }

            return outerSet;
        }

        private List<MainLayout.Tab> CreateRandomTabSet(uint numTabs)
        {
            // Zero requested tabs gives null rather than an empty list.
            List<MainLayout.Tab> tabSet = null;

            if (numTabs > 0)
            {
                tabSet = new List<MainLayout.Tab>();

                for (uint i = 0; i < numTabs; ++i)
                {
                    tabSet.Add((MainLayout.Tab) m_maxTabs);
                }
            }

            return tabSet;
        }

        /// <summary>
        /// Walks from the last index down to 1 and swaps each position with one drawn from the
        /// positions before it. Lists of zero or one command are left unchanged.
        /// </summary>
        private void Shuffle()
        {
            for (int i = m_commands.Count - 1; i > 0; --i)
            {
                // Next(i) returns 0..i-1, so position i is always swapped with a strictly earlier
                // position; e.g. with three commands, i = 2 picks j from {0, 1}, then i = 1 forces
                // j = 0.
                int j = m_random.Next(i);
                Command tempCmd = m_commands[j];

                m_commands[j] = m_commands[i];
                m_commands[i] = tempCmd;
            }
        }

        public int ErgCount
        {
            get { return m_ergCount; }
        }

        public List<int> GetSelectedErgs()
        {
            return m_testInterface.GetSelectedErgs();
        }

        /// <summary>
        /// bSelected chooses between what is currently selected and what is available; ShowType
        /// values other than Erg, File and Metric print nothing.
        /// </summary>
        public void Show(bool bSelected, ShowType type)
        {
            if (bSelected)
            {
                switch(type)
                {
                    case ShowType.Erg:
                        m_testInterface.PrintSelectedErgs();
                        break;
                    case ShowType.File:
                        m_testInterface.PrintCurrentFile();
                        break;
                    case ShowType.Metric:
                        m_testInterface.PrintSelectedMetrics();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch(type)
                {
                    case ShowType.Erg:
                        m_testInterface.PrintErgs();
                        break;
                    case ShowType.File:
                        m_testInterface.ListAvailableCaptures();
                        break;
                    case ShowType.Metric:
                        m_testInterface.PrintAvailableMetrics();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// GetTotalMemory(true) forces a collection first, so the figure reflects live objects. It
        /// is divided by 1,000,000 (decimal megabytes): 52,430,000 bytes prints "52.43MB" and
        /// returns 52.43.
        /// </summary>
        public double GetMemory()
        {
            double bytes = GC.GetTotalMemory(true) / 1000000.0;
            Console.WriteLine("{0:0.00}MB", bytes);
            return bytes;
        }

        /// <summary>
        /// Prints the count as well as returning it, so an interactive console shows the value even
        /// when a script discards it.
        /// </summary>
        public int GetRemainingPasses()
        {
            int numPasses = m_testInterface.RemainingPasses();
            Console.WriteLine("{0}", numPasses);
            return numPasses;
        }

        public void MetricShow()
        {
            m_testInterface.MetricShow();
        }

        /// <summary>
        /// Saves images for each selected erg on its own, then restores the original selection. For
        /// base name "SubD11" and erg 7 the image path is &lt;docs&gt;\Visualization\SubD11_7.
        /// </summary>
        public void SaveVisualizations(string baseFilename)
        {
            // Write the visualization images to the Visualization folder in the docs path
            string outputPath = String.Format( @"{0}\{1}", GT.Utility.GetIGPADocsPath(true), "Visualization" );
 
            if (m_testTabInterface != null)
            {
                // The selection is copied before the loop changes it; it is needed afterwards to
                // restore the user's choice.
                List<uint> selectedErgs = m_testInterface.GetSelectedErgIndices();
                // CreateDirectory does nothing if the folder already exists. The folder is still
                // created when the selection is empty, in which case no images are written.
                Directory.CreateDirectory(outputPath);

                foreach(uint ergIndex in selectedErgs)
                {
                    int index = (int) ergIndex;

                    // Select an erg
                    m_testInterface.ErgsUnselectAll();
                    // Clearing first and then selecting one index leaves exactly that erg
                    // selected, so each image shows a single erg.
                    m_testInterface.ErgSelectbyIndex(index);
                    // Waits one second between selecting the erg and writing its images, so each
                    // shot is taken well after the selection change.
                    System.Threading.Thread.Sleep(1000);

                    // Write out a picture of that erg now.
                    m_testTabInterface.WriteVisualizationImages(String.Format(@"{0}\{1}_{2}", outputPath, baseFilename, index));
                }

                // Reselect input selection.
                m_testInterface.ErgsSelectByIndex(selectedErgs);
            }
        }

        public void GetAPI(int ergId)
        {
            m_testInterface.GetApi(ergId, false);
        }

        public void GetAllRenderTargets(bool save)
        {
            m_testInterface.GetAllRenderTargets(save);
        }

        public void CollectMetrics()
        {
            m_testInterface.MetricCollectAndShow();
        }

        public void GetTextures()
        {
            m_testInterface.GetTextures(false);
        }

        /// <summary>
        /// Python lists arrive as PythonList and are converted to uint indices, then run as the
        /// same SelectErgs command the random queue uses, but immediately.
        /// </summary>
        public void Select(IronPython.Runtime.PythonList ergs)
        {
            SelectErgs selectErgs = new SelectErgs(ConvertListUint(ergs), m_testInterface);
            selectErgs.RunCommand();
        }

        /// <summary>
        /// The list-less overloads here and below build their command without an index or name list
        /// and run it at once.
        /// </summary>
        public void Select()
        {
            SelectErgs selectErgs = new SelectErgs(m_testInterface);
            selectErgs.RunCommand();
        }

        public void Unselect(IronPython.Runtime.PythonList ergs)
        {
            DeselectErgs deselectErgs = new DeselectErgs(ConvertListUint(ergs), m_testInterface);
            deselectErgs.RunCommand();
        }

        public void Unselect()
        {
            DeselectErgs deselectErgs = new DeselectErgs(m_testInterface);
            deselectErgs.RunCommand();
        }

        /// <summary>
        /// Runs on the tab interface, like queued toggles. Help describes it as acting on the
        /// currently selected ergs, so selection usually comes first.
        /// </summary>
        public void ToggleExperiment(ExperimentType experiment)
        {
            ToggleExperiment toggleExperiment = new ToggleExperiment(experiment, m_testTabInterface);
            toggleExperiment.RunCommand();
        }

        public void SelectTab(MainLayout.Tab tab)
        {
            SelectTab selectTab = new SelectTab(tab, m_testTabInterface);
            selectTab.RunCommand();
        }

        public void Revert()
        {
            Revert revert = new Revert(m_testInterface);
            revert.RunCommand();
        }

        public void Connect(string address)
        {
            m_testInterface.Connect(address);
        }

        public void Open(string name)
        {
            m_testInterface.Open(name);
        }

        public void RTDependenciesShow()
        {
            m_testInterface.RTDependenciesShow(); 
        }

        /// <summary>
        /// Metric names must be strings; any other element makes ConvertListString throw before a
        /// command is built.
        /// </summary>
        public void SelectMetrics(IronPython.Runtime.PythonList list)
        {
            SelectMetrics selectMetrics = new SelectMetrics(ConvertListString(list), m_testInterface);
            selectMetrics.RunCommand();
        }

        public void SelectMetrics()
        {
            SelectMetrics selectMetrics = new SelectMetrics(m_testInterface);
            selectMetrics.RunCommand();
        }

        public void DeselectMetrics(IronPython.Runtime.PythonList list)
        {
            List<string> metrics = ConvertListString(list);
            DeselectMetrics selectMetrics = new DeselectMetrics(metrics, m_testInterface);
            selectMetrics.RunCommand();
        }

        public void DeselectMetrics()
        {
            DeselectMetrics deselectMetrics = new DeselectMetrics(m_testInterface);
            deselectMetrics.RunCommand();
        }

        /// <summary>
        /// Takes whole degrees and converts each to radians as a float, e.g. 90 becomes π/2 ≈
        /// 1.5708. The int is widened to double before multiplying, so large values do not
        /// overflow.
        /// </summary>
        public void RotateGeometry(int x, int y, int z)
        {
            m_testTabInterface.RotateGeometry(
                1.0f * (float)(x * Math.PI / 180.0d), 
                1.0f * (float)(y * Math.PI / 180.0d),
                1.0f * (float)(z * Math.PI / 180.0d));
        }

        public void Screenshot(string filename)
        {
            m_testTabInterface.Screenshot(filename);
        }

        public void SwitchPipelineStage(GeometryPipelineStage stage)
        {
            m_testTabInterface.SwitchPipelineStage(stage);
        }

        public void Geometry_SetPositionIndex(int index)
        {
            m_testTabInterface.Geometry_SetPositionIndex(index);
        }

        public void SwitchSurface(MainWindow.Tabs.NotADraw.CurrentSurface surface)
        {
            m_testTabInterface.SwitchSurface(surface);
        }

        public float[] GrabGeometry(int ergIndex, GeometryPipelineStage stage)
        {
            // Note: This may be inefficent, as it requires all the parsing stuff to be done, and then directly
            // asks the parser for the data. Try not to abuse the function.
            return m_geometryGrabber.GetGeometryVertexData(ergIndex, stage);
        }

        public List<GeometryPipelineStage> GetAvailableStages(int ergIndex)
        {
            return m_geometryGrabber.GetAvailableStages(ergIndex);
        }
        #region GotPixelHistory

        public void GetPixelHistoryFromTab(int x, int y)
        {
            m_testTabInterface.GetPixelHistoryFromTab(x,y);
        }

        /// <summary>
        /// Returns the tab interface's result unchanged; per the help text, false means the refresh
        /// button was not enabled.
        /// </summary>
        public bool PixelHistoryRefresh()
        {
            return m_testTabInterface.AttemptPixelHistoryRefresh();
        }

        public bool PixelHistorySelectErgs()
        {
            return m_testTabInterface.AttemptPixelHistorySelectErgs();
        }

        public List<int> ErgsAffectingPixel
        {
            get 
            {
                return m_testTabInterface.ErgsAffectingPixel;
            }
        }
        #endregion
        public string GetStateProperty(string page, string name)
        {
            return m_testTabInterface.GetStateProperty(page, name);
        }

        #region callbacks
        /// <summary>
        /// Signature matching Form.Close, so Close can be passed to Invoke.
        /// </summary>
        private delegate void CloseDelegate();
        /// <summary>
        /// Close must run on the thread that owns the main form. Calls from a script thread are
        /// marshalled through Invoke, which waits for the close to be processed; calls already on
        /// that thread close directly.
        /// </summary>
        public void ExitFA()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke(new CloseDelegate( Program.MainForm.Close ));
            }
            else
            {
                Program.MainForm.Close();
            }
        }
        #endregion

        #region helperMethods
        /// <summary>
        /// Blocks whichever thread runs the script, not the UI thread unless the script runs there.
        /// </summary>
        public void Sleep(int sleepInMilliseconds)
        {
            Thread.Sleep(sleepInMilliseconds);
        }

        public void Help(string command)
        {
            m_help.Help(command);
        }
        public void Help()
        {
            Help("");
        }

        /// <summary>
        /// Replaces the generator, so the same seed followed by the same calls repeats the same
        /// random sets, tabs, experiments and shuffle order.
        /// </summary>
        public void RandomSeed(int seed)
        {
            m_random = new Random(seed);
        }

        /// <summary>
        /// Returns 0..limit-1 from the shared generator, so it advances the same sequence that
        /// queue building uses. A negative limit throws ArgumentOutOfRangeException.
        /// </summary>
        public int Random(int limit)
        {
            return m_random.Next( limit );
        }
        #endregion
        #region helperProperties
        public string GetCurrentFrame()
        {
            return Main.Cutie.CaptureFileName;
        }
        #endregion

        #region RenderTargetViewer
        public IEnumerable<RendertargetState> GetRenderTargetState()
        {
            return m_sideshowInterface.GetRenderTargetState();
        }

        public void SelectRenderTarget(int index)
        {
            m_sideshowInterface.SelectRenderTarget(index);
        }
        #endregion
        #region MainStage

        public int GetBufferCount()
        { 
            return m_mainStageInterface.BufferCount;
        }

        public void SelectBuffer(int index)
        {
            m_mainStageInterface.SelectBuffer(index);
        }

        public StageHand Settings
        {
            get { return m_mainStageInterface.Settings; }
        }

        /// <summary>
        /// Passes the index straight to the main stage interface; no range check is made here.
        /// </summary>
        public int GetBufferPlaybackRequestHashForBuffer(int index)
        {
            return m_mainStageInterface.GetBufferPlaybackRequestHashForBuffer(index);
        }

        #region hacks
        public void GetPixelHistoryFromMainStage(int x, int y)
        {
            m_mainStageInterface.GetPixelHistory(x,y);
        }

        #endregion
        #endregion

        #region HelperMethods
        /// <summary>
        /// Each element is cast directly to String, so a non-string element throws
        /// InvalidCastException, and a None element comes through as null.
        /// </summary>
        private List<string> ConvertListString(IronPython.Runtime.PythonList list)
        {
            List<String> converted = new List<String>();

            foreach (Object obj in list)
            {
                converted.Add((String)obj);
            }

            return converted;
        }

        /// <summary>
        /// Elements must be boxed Int32 values, which is how small Python integers arrive; any
        /// other type, such as a long or float, throws InvalidCastException.
        /// </summary>
        private List<uint> ConvertListUint(IronPython.Runtime.PythonList list)
        {
            List<uint> items = new List<uint>();

            foreach (Object obj in list)
            {
                // The unbox to Int32 must happen before the uint conversion, because unboxing
                // requires the exact type. In the default unchecked context, -1 becomes
                // 4294967295.
                items.Add((uint)((Int32)obj));
            }

            return items;
        }
        #endregion
    }

    /// <summary>
    /// Filled once at construction with a fixed set of entries and then only read. Output goes to
    /// the writer passed in, not to the console.
    /// </summary>
    internal class CapuchinHelp
    {
        /// <summary>
        /// Usage and Examples are stored without the object prefix; ParentObject is added when they
        /// are printed.
        /// </summary>
        private struct HelpInfo
        {  
            public string Name;
            public string Description;
            public string Usage;
            public string ParentObject;
            public List<string> Examples;
        }

        /// <summary>
        /// Keys are the exact command names, compared with the default case-sensitive string
        /// comparer, so "help" and "Help" are different keys.
        /// </summary>
        private Dictionary<String, HelpInfo> m_StringToHelp;
        private TextWriter  m_writer;        

        public CapuchinHelp(TextWriter writer)
        {
            m_writer = writer;
            m_StringToHelp = new Dictionary<String, HelpInfo>();
            InitializeHelp();
        }

        public void Help()
        {
            Help("");
        }

        /// <summary>
        /// Three cases: empty text lists every documented name, a known name prints its details,
        /// and anything else throws.
        /// </summary>
        public void Help(string command)
        {
            // A null command skips this branch and fails at Contains, which throws
            // ArgumentNullException for a null key.
            if (command == "")
            {
                m_writer.WriteLine("{0}", "For further help on a command, type 'capuchin.Help(\"<command>\")'. The following commands are available:");

                // Sort the items by name
                List<string> keyNames = new List<string>(m_StringToHelp.Keys);
                // Dictionary order is not guaranteed, so names are copied and sorted to give a
                // stable alphabetical listing.
                keyNames.Sort();
                
                foreach (string key in keyNames)
                {
                    m_writer.WriteLine("{0}", key);
                }
            }
            else if (m_StringToHelp.Keys.Contains(command))
            {
                HelpInfo info = m_StringToHelp[command];
                // {0,-10} pads the name to at least ten characters, left-aligned; longer names
                // such as "ConstructNewCommandQueue" are not cut, so the dash then follows
                // directly.
                m_writer.WriteLine("{0,-10}- {1}", info.Name, info.Description);
                // Prints the usage with its parent object, e.g. "capuchin.Show ( <bSelected>,
                // <ShowType>)".
                m_writer.WriteLine("\t{0,-10}: {1}.{2}", "usage", info.ParentObject, info.Usage);
                m_writer.WriteLine("\texamples:");
                foreach (string s in info.Examples)
                {
                    m_writer.WriteLine("\t\t{0}.{1}", info.ParentObject, s);
                }
            }
            else
            {
                // Throws rather than printing a message, so a script that asks for an unknown name
                // stops unless it catches the exception.
                throw new Exception("The command you want help for either doesn't exist or isn't documented." );
            }
        }


        /// <summary>
        /// Dictionary.Add throws ArgumentException on a repeated key, so each entry's Name must be
        /// unique or construction fails.
        /// </summary>
        private void AddToHelp(HelpInfo helpInfo)
        {
            m_StringToHelp.Add(helpInfo.Name, helpInfo);
        }

        /// <summary>
        /// Each entry is a local struct with all five fields assigned before AddToHelp; C# requires
        /// every field to be set before a struct local can be passed by value.
        /// </summary>
        private void InitializeHelp()
        {
            // Prefix for every entry but RunFile, which is printed against the PythonManager
            // object because that command is not a method of Capuchin.
            string capuchin = "capuchin";
            string pythonManager = "PythonManager";
            

            // Help
            HelpInfo helpInfo;
            helpInfo.Name = "Help";
            helpInfo.Description = "If you are reading this, you should probably know what help does by now.";
            helpInfo.Usage = "Help ([command])";
            helpInfo.Examples = new List<string>() { "Help(\"Select\")", "Help(\"help\")" };
            helpInfo.ParentObject = capuchin;
            AddToHelp(helpInfo);

            // ConstructNewCommandQueue
            HelpInfo constructInfo;
            constructInfo.Name = "ConstructNewCommandQueue";
            constructInfo.Description = "Construct a randomized command queue that selects ergs, switches tabs and applies experiments.";
            constructInfo.Usage = "ConstructNewCommandQueue ( <num erg selections>, <num tab switches>, <num experiment applies>, <bSparse> )";
            constructInfo.Examples = new List<string>(){"ConstructNewCommandQueue ( 10, 10, 10, False )", "ConstructNewCommandQueue ( 10, 0, 10, True )"};
            constructInfo.ParentObject = capuchin;
            AddToHelp(constructInfo);

            // Write commands
            HelpInfo writeInfo;
            writeInfo.Name = "WriteCommands";
            writeInfo.Description = "Write currently queued commands to a specified file.";
            writeInfo.Usage = "WriteCommands ( <filename> )";
            writeInfo.Examples = new List<string> { "WriteCommands( output.py )" };
            writeInfo.ParentObject = capuchin;
            AddToHelp(writeInfo);

            // Run Commands
            HelpInfo runInfo;
            runInfo.Name = "RunCommands";
            runInfo.Description = "Run currently queued commands.";
            runInfo.Usage = "RunCommands()";
            runInfo.Examples = new List<string>() { "RunCommands()" };
            runInfo.ParentObject = capuchin;
            AddToHelp(runInfo);


            // GetSelectedErgs
            HelpInfo getSelectedInfo;
            getSelectedInfo.Name = "GetSelectedErgs";
            getSelectedInfo.Description = "Returns a list of ints representing the indices of selected ergs.";
            getSelectedInfo.Usage = "GetSelectedErgs()";
            getSelectedInfo.Examples = new List<string>() { "ergList[] = GetSelectedErgs()" };
            getSelectedInfo.ParentObject = capuchin;
            AddToHelp(getSelectedInfo);
            
            
            // Show
            HelpInfo showInfo;
            showInfo.Name = "Show";
            showInfo.Description = "Show data such as selected or available ergs, metrics, or capture files.";
            showInfo.Usage = "Show ( <bSelected>, <ShowType>)";
            showInfo.Examples = new List<string>(){"Show ( True, ShowType.Erg )", "Show ( False, ShowType.File )", "Show ( True, ShowType.Metric )"};
            showInfo.ParentObject = capuchin;
            AddToHelp(showInfo);

            // GetMemory
            HelpInfo getMemoryInfo;
            getMemoryInfo.Name = "GetMemory";
            getMemoryInfo.Description = "Returns the amount of memory used by FrameAnalyzer.";
            getMemoryInfo.Usage = "GetMemory()";
            getMemoryInfo.Examples = new List<string>() { "GetMemory ( ) " };
            getMemoryInfo.ParentObject = capuchin;
            AddToHelp(getMemoryInfo);


            // GetRemainingPasses
            HelpInfo getPassInfo;
            getPassInfo.Name = "GetRemainingPasses";
            getPassInfo.Description = "Returns the number of metric passes remaining.";
            getPassInfo.Usage = "GetRemainingPasses()";
            getPassInfo.Examples = new List<string>() { "GetRemainingPasses()" };
            getPassInfo.ParentObject = capuchin;
            AddToHelp(getPassInfo);


            // MetricShow
            HelpInfo metricShowInfo;
            metricShowInfo.Name = "MetricShow";
            metricShowInfo.Description = "Shows the currently selected metric.";
            metricShowInfo.Usage = "MetricShow()";
            metricShowInfo.Examples = new List<string>() { "MetricShow()" };
            metricShowInfo.ParentObject = capuchin;
            AddToHelp(metricShowInfo);


            // SaveVisualizations
            HelpInfo saveVisInfo;
            saveVisInfo.Name = "SaveVisualizations";
            saveVisInfo.Description = "Iterate over the selected ergs and through the selected visualization options. Save visualization images to the Visualization subdirectory in the GPA docs folder.";
            saveVisInfo.Usage = "SaveVisualizations(<basefilename>)";
            saveVisInfo.Examples = new List<string>() { "SaveVisualizations(\"SubD11\")"};
            saveVisInfo.ParentObject = capuchin;
            AddToHelp(saveVisInfo);


            // GetAPI
            HelpInfo getApiInfo;
            getApiInfo.Name = "GetAPI";
            getApiInfo.Description = "Display the API log entry for the given erg.";
            getApiInfo.Usage = "GetAPI(<ErgID>)";
            getApiInfo.Examples = new List<string>() { "GetAPI(42)" };
            getApiInfo.ParentObject = capuchin;
            AddToHelp(getApiInfo);


            // GetTextures
            HelpInfo getTexturesInfo;
            getTexturesInfo.Name = "GetTextures";
            getTexturesInfo.Description = "Retrieve textures and optionally save them to files.";
            getTexturesInfo.Usage = "GetTextures(<bSave>)";
            getTexturesInfo.Examples = new List<string>() { "GetTextures(True)", "GetTextures(False)" };
            getTexturesInfo.ParentObject = capuchin;
            AddToHelp(getTexturesInfo);

            // GetRenderTargets
            HelpInfo getRenderTargetsInfo;
            getRenderTargetsInfo.Name = "GetAllRenderTargets";
            getRenderTargetsInfo.Description = "Get all render targets and optionally save them to a file.";
            getRenderTargetsInfo.Usage = "GetAllRenderTargets(<bSave>)";
            getRenderTargetsInfo.Examples = new List<string>() { "GetAllRenderTargets(True)", "GetAllRenderTargets(False)" };
            getRenderTargetsInfo.ParentObject = capuchin;
            AddToHelp(getRenderTargetsInfo);


            // Collect metrics
            HelpInfo collectMetricsInfo;
            collectMetricsInfo.Name = "CollectMetrics";
            collectMetricsInfo.Description = "Collect new metrics and display current metrics.";
            collectMetricsInfo.Usage = "CollectMetrics()";
            collectMetricsInfo.Examples = new List<string>() { "CollectMetrics()" };
            collectMetricsInfo.ParentObject = capuchin;
            AddToHelp(collectMetricsInfo);


             // Select
            HelpInfo selectInfo;
            selectInfo.Name = "Select";
            selectInfo.Description = "Select a given set of ergs or all ergs.";
            selectInfo.Usage = "Select(<ergList>)";
            selectInfo.Examples = new List<string>(){"Select()", "Select( list(1, 2, 4, 8, 16, 32) )"};
            selectInfo.ParentObject = capuchin;
            AddToHelp(selectInfo);



            // Unselect
            HelpInfo unselectInfo;
            unselectInfo.Name = "Unselect";
            unselectInfo.Description = "Unselect a given set of ergs or all ergs.";
            unselectInfo.Usage = "Unselect(<ergList>)";
            unselectInfo.Examples = new List<string>(){"Unselect()", "Unselect( list(1, 2, 4, 8, 16, 32) )"};
            unselectInfo.ParentObject = capuchin;
            AddToHelp(unselectInfo);

           
            // ToggleExperiment
            HelpInfo experimentInfo;
            experimentInfo.Name = "ToggleExperiment";
            experimentInfo.Description = "Toggle a given experiment on the currently selected ergs.";
            experimentInfo.Usage = "ToggleExperiment(<experimentType>)";
            experimentInfo.Examples = new List<string>(){"ToggleExperiment (ExperimentType.DisableErg)", "ToggleExperiment (ExperimentType.Scissor)", "ToggleExperiment (ExperimentType.SimplePixel)", "ToggleExperiment (ExperimentType.Texture)"};
            experimentInfo.ParentObject = capuchin;
            AddToHelp(experimentInfo);

            // SelectTab
            HelpInfo tabInfo;
            tabInfo.Name = "SelectTab";
            tabInfo.Description = "Select a given tab.";
            tabInfo.Usage = "SelectTab(<tab>)";
            tabInfo.Examples = new List<string>(){"SelectTab (Tab.Texture)"};
            tabInfo.ParentObject = capuchin;
            AddToHelp(tabInfo);


            //Revert
            HelpInfo revertInfo;
            revertInfo.Name = "Revert";
            revertInfo.Description = "Revert modifications to the frame.";
            revertInfo.Usage = "Revert()";
            revertInfo.Examples = new List<string> { "Revert()" };
            revertInfo.ParentObject = capuchin;
            AddToHelp(revertInfo);

            // Connect
            HelpInfo connectInfo;
            connectInfo.Name = "Connect";
            connectInfo.Description = "Connect to GPA monitor at the specified IP address.";
            connectInfo.Usage = "Connect(<ip>)";
            connectInfo.Examples = new List<string>() { "Connect(\"127.0.0.1\")" };
            connectInfo.ParentObject = capuchin;
            AddToHelp(connectInfo);


            // Open
            HelpInfo openInfo;
            openInfo.Name = "Open";
            openInfo.Description = "Open a capture file.";
            openInfo.Usage = "Open(<filename>)";
            openInfo.Examples = new List<string> { "\"Open(SubD11.gpa_frame)\"" };
            openInfo.ParentObject = capuchin;
            AddToHelp(openInfo);
        

            // SelectMetrics
            HelpInfo selMetricInfo;
            selMetricInfo.Name = "SelectMetrics";
            selMetricInfo.Description = "Select a list of metrics or if none specified, all metrics.";
            selMetricInfo.Usage = "SelectMetrics(<metriclist>)";
            selMetricInfo.Examples = new List<string>() { "SelectMetrics()", "SelectMetrics([\"com.intel.gpu.duration\"])" };
            selMetricInfo.ParentObject = capuchin;
            AddToHelp(selMetricInfo);

            // DeselectMetrics
            HelpInfo deselMetricInfo;
            deselMetricInfo.Name = "DeselectMetrics";
            deselMetricInfo.Description = "Deselect a list of metrics, or if none specified, all metrics.";
            deselMetricInfo.Usage = "DeselectMetrics(<metriclist>)";
            deselMetricInfo.Examples = new List<string>() { "DeselectMetrics()", "DeselectMetrics([\"com.intel.gpu.duration\"])" };
            deselMetricInfo.ParentObject = capuchin;
            AddToHelp(deselMetricInfo);
      

            // Sleep
            HelpInfo sleepInfo;
            sleepInfo.Name = "Sleep";
            sleepInfo.Description = "Sleep a given number of milliseconds on the parsing thread.";
            sleepInfo.Usage = "Sleep(<msec>)";
            sleepInfo.Examples = new List<string>(){"Sleep(100)"};
            sleepInfo.ParentObject = capuchin;
            AddToHelp(sleepInfo);

            //rotateGeometry
            HelpInfo rotationInfo;
            rotationInfo.Name = "RotateGeometry";
            rotationInfo.Description = "Rotate geometry by degrees.";
            rotationInfo.Usage = "RotateGeometry(<x>,<y>,<z>)";
            rotationInfo.Examples = new List<string>() { "RotateGeometry(0,90,0)" };
            rotationInfo.ParentObject = capuchin;
            AddToHelp(rotationInfo);
 

            // RunFile
            HelpInfo runFileInfo;
            runFileInfo.Name = "RunFile";
            runFileInfo.Description = "Run an IronPython script.";
            runFileInfo.Usage = "RunFile(<filename>)";
            runFileInfo.Examples = new List<string>(){"RunFile(\"test.py\")"};
            // Printed usage becomes "PythonManager.RunFile(<filename>)", directing users to that
            // object for this command.
            runFileInfo.ParentObject = pythonManager;
            AddToHelp(runFileInfo);

            //Screenshot
            HelpInfo screenshotInfo;
            screenshotInfo.Name = "Screenshot";
            screenshotInfo.Description = "Dump the current image in the geometry viewer to a file in the GPA Docs folder.";
            screenshotInfo.Usage = "Screenshot(<filename>)";
            screenshotInfo.Examples = new List<string>() { "Screenshot(\"output.bmp\")"};
            screenshotInfo.ParentObject = capuchin;
            AddToHelp(screenshotInfo);

            //SwitchPiplineStage
            HelpInfo pipelineStageInfo;
            pipelineStageInfo.Name = "SwitchPipelineStage";
            pipelineStageInfo.Description = "Switch the current geometry viewer stage to a new stage. No error checking is performed.";
            pipelineStageInfo.Usage = "SwitchPipelineStage(<stage>)";
            pipelineStageInfo.Examples = new List<string>() { "SwitchPipelineStage(GeometryPipelineStage.HSDS)", "SwitchPipelineStage(GeometryPipelineStage.IA)" };
            pipelineStageInfo.ParentObject = capuchin;
            AddToHelp(pipelineStageInfo);

            // SwitchSurface
            HelpInfo switchSurfaceInfo;
            switchSurfaceInfo.Name = "SwitchSurface";
            switchSurfaceInfo.Description = "Switch the current stretch rect viewer surface to a different surface.";
            switchSurfaceInfo.Usage = "SwitchSurface(<surface>)";
            switchSurfaceInfo.Examples = new List<string>() { "SwitchSurface(CurrentSurface.Source)", "SwitchSurface(CurrentSurface.DestBefore)", "SwitchSurface(CurrentSurface.DestAfter)" };
            switchSurfaceInfo.ParentObject = capuchin;
            AddToHelp(switchSurfaceInfo);        

            // SelectRenderTarget
            HelpInfo selectRtInfo;
            selectRtInfo.Name = "SelectRenderTarget";
            selectRtInfo.Description = "Select the active Sideshow Render Target";
            selectRtInfo.Usage = "SelectRenderTarget(<index of RT>)";
            selectRtInfo.Examples = new List<string>() {"SelectRenderTarget(4)"};
            selectRtInfo.ParentObject = capuchin;
            AddToHelp(selectRtInfo);

            // GetPixelHistoryFromTab
            HelpInfo getPHFromTabInfo;
            getPHFromTabInfo.Name = "GetPixelHistoryFromTab";
            getPHFromTabInfo.Description = "Trigger pixel history collection through the pixel history tab callback.";
            getPHFromTabInfo.Usage = "GetPixelHistoryFromTab(<x coordinate>, <y coordinate>)";
            getPHFromTabInfo.Examples = new List<string>() { "GetPixelHistoryFromTab(5, 10)" };
            getPHFromTabInfo.ParentObject = capuchin;
            AddToHelp(getPHFromTabInfo);

            // GetPixelHistoryFromMainStage
            HelpInfo getPHFromMainInfo;
            getPHFromMainInfo.Name = "GetPixelHistoryFromMainStage";
            getPHFromMainInfo.Description = "Trigger pixel history collection through the main stage callback. This will cause the pixel history tab to be selected.";
            getPHFromMainInfo.Usage = "GetPixelHistoryFromMainStage(<x coordinate>, <y coordinate>)";
            getPHFromMainInfo.Examples = new List<string>() { "GetPixelHistoryFromMainStage(5, 10)" };
            getPHFromMainInfo.ParentObject = capuchin;
            AddToHelp(getPHFromMainInfo);

            // PixelHistorySelectErgs
            HelpInfo phSelectErgInfo;
            phSelectErgInfo.Name = "PixelHistorySelectErgs";
            phSelectErgInfo.Description = "Tries to trigger the select ergs callback from the Pixel History tab. Returns true if the button was enabled, false otherwise.";
            phSelectErgInfo.Usage = "PixelHistorySelectErgs()";
            phSelectErgInfo.Examples = new List<string>() { "PixelHistorySelectErgs()" };
            phSelectErgInfo.ParentObject = capuchin;
            AddToHelp(phSelectErgInfo);

            // PixelHistoryRefresh
            HelpInfo phRefreshInfo;
            phRefreshInfo.Name = "PixelHistoryRefresh";
            phRefreshInfo.Description = "Tries to trigger the refresh callback from the Pixel History tab. Returns true if the button was enabled, false otherwise.";
            phRefreshInfo.Usage = "PixelHistoryRefresh()";
            phRefreshInfo.Examples = new List<string>() { "PixelHistoryRefresh()" };
            phRefreshInfo.ParentObject = capuchin;
            AddToHelp(phRefreshInfo);

            //ErgsAffectingPixel
            HelpInfo phErgsInfo;
            phErgsInfo.Name = "ErgsAffectingPixel";
            phErgsInfo.Description = "A property that returns a list of the current erg indices in the PixelHistory tab list.";
            phErgsInfo.Usage = "ErgsAffectingPixel";
            phErgsInfo.Examples = new List<string>() { "ErgsAffectingPixel" };
            phErgsInfo.ParentObject = capuchin;
            AddToHelp(phErgsInfo);
        }
    }    
}
