/*
 * Hosts an IronPython console over one script scope that every execution shares, so names defined
 * by one line stay visible to later lines and files. Initialize must come first: it exposes the
 * assembly and this manager to Python, runs the import preamble, and sends Python and Console
 * output to the given writer. It can also mirror that writer to a file, and it appends the first
 * library directory found to sys.path. Run then reads lines from Reader until the input ends or it
 * sees exit, echoing and executing each. RunPythonCode records typed code for DealWithHistory to
 * step through, and RunFileThread lets a script on another thread wait for StartFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Framealyzer.Internals;
using System.Threading;
using System.IO;
using Framealyzer.MainWindow.Tabs;
using System.Reflection;
using IronPython.Runtime;
using IronPython.Compiler;

namespace Framealyzer.Internals
{
    public class PythonManager
    {

        ScriptEngine m_scriptEngine;
        ScriptScope m_scriptScope;
        TextReader m_reader;
        /// <summary>
        /// Joined with newlines and run as one script by the array overload; it needs the assembly
        /// variable set beforehand, since clr.AddReference(assembly) loads this program's types so
        /// the later imports can find them.
        /// </summary>
        static readonly string[] s_startCode =
        {
            "import clr",
            "clr.AddReference(assembly)",
            "import System",
            "from System.Collections.Generic import List",
            "import Framealyzer.Internals",
            "from Framealyzer.Internals import ExperimentType",
            "from Framealyzer.MainWindow.MainLayout import Tab",
            "from Framealyzer.Internals import ShowType",
            "from Framealyzer.Internals import GeometryPipelineStage",
            "from Framealyzer.Internals import SelectedErgOption",
            "from Framealyzer.Internals import UnselectedErgOption",
            "from Framealyzer.MainWindow.Tabs.NotADraw import CurrentSurface",
        };

        TextWriter m_writer;

        /// <summary>
        /// Auto-reset, so one StartFile releases one wait; RunFileThread sets the field to null
        /// after its wait, and from then on StartFile does nothing.
        /// </summary>
        AutoResetEvent m_startFileEvent;

        String m_outputFile;

        bool bLibrariesFound = false;
        string m_librariesLocation;

        List<string> m_inputHistory;
        /// <summary>
        /// Ranges from 0 to the history count; the count itself means the position just past the
        /// newest entry.
        /// </summary>
        uint m_currentHistoryIndex;

        /// <summary>
        /// Stays false until Initialize ends, so the setup code it runs through
        /// RunPythonCode(string) does not go into the history.
        /// </summary>
        bool bTrackHistory;

        public PythonManager(TextWriter writer)
        {
            m_scriptEngine = Python.CreateEngine();
            m_scriptScope = m_scriptEngine.CreateScope();
            m_startFileEvent = new AutoResetEvent(false);
            m_writer = writer;
            
            m_inputHistory = new List<string>();
            bTrackHistory = false;
        }

        public void Initialize(string outputFile)
        {
            Assembly scriptAssembly = Assembly.GetExecutingAssembly();

            // Must precede the preamble, whose clr.AddReference(assembly) reads this variable.
            m_scriptScope.SetVariable("assembly", scriptAssembly);
            this.SetVariable("PythonManager", this);
            RunPythonCode(s_startCode);

            if (!Main.NoRedirect)
            {
                // IronPython 3 writes print output as bytes to a stream, so it gets one that passes
                // them on to the writer.
                m_scriptEngine.Runtime.IO.SetOutput(new WriterStream(m_writer), System.Text.Encoding.UTF8);
                // Also sends .NET Console writes, such as the messages from RunFileThread and Run,
                // to the same writer.
                Console.SetOut(m_writer);
            }

            // A non-null path requires the writer to be an RtbWriter because of the cast below;
            // the file is opened with AutoFlush and wrapped by TextWriter.Synchronized.
            m_outputFile = outputFile;
            // /output FILE: everything the console shows is copied to the file.
            if (m_outputFile != null)
            {
                ((RtbWriter)m_writer).Copy = TextWriter.Synchronized(new StreamWriter(m_outputFile) { AutoFlush = true });
            }

            // Sets bLibrariesFound and m_librariesLocation, which the branch below reads.
            FindPythonLibraries();

            if (bLibrariesFound)
            {
                if (!Main.NoRedirect)
                {
                    String findLibraries = String.Format("print('Libraries were found at: {0}')", m_librariesLocation);
                    RunPythonCode(findLibraries);
                }
                RunPythonCode("import sys");
                // The path goes into a single-quoted Python literal; the doubled backslashes of
                // the first candidate become single ones there, while the single backslashes in
                // the others come before letters that start no escape.
                RunPythonCode(String.Format("sys.path.append('{0}')", m_librariesLocation));
            }
            else
            {
                // Shown even when output is not redirected; the session goes on without a library
                // path.
                RunPythonCode("print('No libraries were found. Call sys.path.append(libraryDir) to set up your Python libraries.')");
                RunPythonCode("print('The property LibrariesFound will return False for this session.')");
                
            }

            // From here on, each RunPythonCode(string) call is added to the history.
            bTrackHistory = true;
        }

        //This can basically run any python file :P
        public void RunFile(string fileloc)
        {
            // Runs in the shared scope, so the file sees earlier variables and leaves its own
            // behind; errors reach the caller.
            ScriptSource source = m_scriptEngine.CreateScriptSourceFromFile(fileloc);
            source.Execute(m_scriptScope);
        }

        public void RunPythonCode(string code)
        {

            if (bTrackHistory)
            {
                m_inputHistory.Add(code);
                // Setting the index to the count puts it just past the newest entry, so the next
                // step up returns that entry.
                m_currentHistoryIndex = (uint) m_inputHistory.Count;
            }

            ScriptSource source = m_scriptEngine.CreateScriptSourceFromString(code);
            // Exceptions from the script reach the caller; Run catches them line by line.
            source.Execute(m_scriptScope);
        }

       

        /// <summary>
        /// Runs the lines as one joined script and never records them in the history, whatever
        /// bTrackHistory holds.
        /// </summary>
        private void RunPythonCode(string[] code)
        {
            string str = String.Join("\n", code);
            ScriptSource source = m_scriptEngine.CreateScriptSourceFromString(str);
            source.Execute(m_scriptScope);
        }

        /// <summary>
        /// Checks the candidates in order and keeps the first directory that exists; the relative
        /// one is resolved against the current working directory. If none exists, both fields keep
        /// their defaults.
        /// </summary>
        void FindPythonLibraries()
        {
            List<string> possibleLibraryLocation = new List<string>();
            possibleLibraryLocation.Add(@"..\\..\\build\\tools\\python\\lib");
            possibleLibraryLocation.Add(@"C:\Program Files (x86)\IronPython 2.7\Lib");
            possibleLibraryLocation.Add(@"C:\Python27\Lib");

            foreach (string libLocCheck in possibleLibraryLocation)
            {
                if (Directory.Exists(libLocCheck))
                {
                    m_librariesLocation = libLocCheck;
                    bLibrariesFound = true;
                    break;
                }
            }
        }

       
        /// <summary>
        /// Returns null for an empty history or when stepping down past the newest entry. With
        /// history a, b, c and index 3: up gives c (index 2), then b, then a (index 0), then wraps
        /// to c; down from a gives b, then c, then null with index 3.
        /// </summary>
        public string DealWithHistory(bool bUp)
        {
            //Can't deal with it if no history...
            if (m_inputHistory.Count == 0)
            {
                return null;
            }

            //Deal with moving up in history
            if (bUp)
            {
                //At the start, wrap around to the last entry
                if (m_currentHistoryIndex == 0)
                {
                    m_currentHistoryIndex = (uint)(m_inputHistory.Count - 1);
                    return m_inputHistory[(int)m_currentHistoryIndex];
                }
                //If there is stuff in history, return it
                else
                {
                    m_currentHistoryIndex--;
                    return m_inputHistory[(int)m_currentHistoryIndex];
                }
            }
            //Deal with moving down the history
            else
            {
                //If there is stuff in history, return it
                if (m_currentHistoryIndex < m_inputHistory.Count - 1)
                {
                    m_currentHistoryIndex++;
                    return m_inputHistory[(int)m_currentHistoryIndex];
                }
                //Already at the end
                else
                {
                    // Back at the count, so the next step up starts from the newest entry again.
                    m_currentHistoryIndex = (uint)m_inputHistory.Count;
                    return null;
                }
            }
        }

        public uint CurrentHistoryIndex
        {
            get { return m_currentHistoryIndex; }
        }

        public void SetVariable(String variableName, object variable)
        {
            m_scriptScope.SetVariable(variableName, variable);
        }

        /// <summary>
        /// Must be set before Run, which reads every input line from it.
        /// </summary>
        public TextReader Reader
        {
            set
            {
                m_reader = value;
            }
        }


        /// <summary>
        /// Takes an object so it can serve as a ParameterizedThreadStart; it blocks until StartFile
        /// signals, then runs the file in the shared scope and prints any error message through
        /// Console instead of throwing.
        /// </summary>
        internal void RunFileThread(Object scriptFile)
        {
            m_startFileEvent.WaitOne();
            // Once this is null, later StartFile calls do nothing.
            m_startFileEvent = null;
            try
            {
                ScriptSource source = m_scriptEngine.CreateScriptSourceFromFile(scriptFile as string);
                source.Execute(m_scriptScope);
            }
            catch (ThreadAbortException e)
            {
                //When you stop the file after finishing, this gets thrown, no biggie
                Console.Write("ThreadAbortException.");
                Console.Write(e.Message);
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }

        }

        /// <summary>
        /// If this comes before RunFileThread starts waiting, the auto-reset event stays set and
        /// that wait returns at once.
        /// </summary>
        public void StartFile()
        {
            if (m_startFileEvent != null)
            {
                m_startFileEvent.Set();
            }
        }




        /// <summary>
        /// Blocks on each ReadLine; the loop ends when the reader returns null or the line is
        /// exactly exit, with no trimming or case folding.
        /// </summary>
        public void Run()
        {

            string line = null;

            while (((line = m_reader.ReadLine()) != null) && (line != "exit"))
            {
                

                // The line reaches the echo as a Python variable rather than as text spliced into
                // code, so quotes in it cannot break the echo statement.
                SetVariable("_line", line);
                
                try
                {
                    // The echo goes through Python print, so it reaches the same redirected output
                    // as the script's own prints.
                    ScriptSource source = m_scriptEngine.CreateScriptSourceFromString("print('>{}'.format(_line))");
                    source.Execute(m_scriptScope);
                    // Goes through the public overload, so typed lines enter the history.
                    RunPythonCode(line);
                    
                }
                catch (Exception e)
                {
                    // A failing line prints its message and the loop goes on to the next one.
                    m_writer.WriteLine(e.Message);
                }
                
            }
            System.Console.Write("Ended parsing.");

        }

        public bool LibrariesFound
        {
            get { return bLibrariesFound; }
        }

        /// <summary>
        /// A write-only stream that decodes the UTF-8 bytes written to it and passes the text on
        /// to a writer.
        /// </summary>
        class WriterStream : Stream
        {
            readonly TextWriter m_target;
            /// <summary>
            /// A Decoder keeps state between calls, so a multi-byte UTF-8 character split across
            /// two writes is held until its last byte arrives.
            /// </summary>
            readonly System.Text.Decoder m_decoder = System.Text.Encoding.UTF8.GetDecoder();

            public WriterStream(TextWriter target)
            {
                m_target = target;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // GetCharCount counts bytes held from an earlier call without consuming them;
                // GetChars then decodes and updates the held state.
                char[] chars = new char[m_decoder.GetCharCount(buffer, offset, count)];
                m_decoder.GetChars(buffer, offset, count, chars, 0);
                m_target.Write(new string(chars));
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        
    }
}
