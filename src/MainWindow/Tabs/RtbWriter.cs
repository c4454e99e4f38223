using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// Rich Text Box Console Writer, if you will
    /// This class is passed into Console.SetOut() so anything that get printed out in Console 
    /// will be printed in rich text box rather than to the output screen
    /// So Console.WriteLine(...) will cause RtbWriter.WriteLine(...) to get called
    /// </summary>
    public class RtbWriter : TextWriter
    {
        private RichTextBox m_rtfBox;
        private DeveloperConsole m_consoleTab;

        private delegate void ClearDelegate();
        private delegate void WriteDelegate(string value);
        private System.Text.Encoding m_encoding = System.Text.Encoding.Default;

        public RtbWriter(RichTextBox rtfBox, DeveloperConsole consoleTab)
        {
            m_rtfBox = rtfBox;
            m_consoleTab = consoleTab;
        }

        public override Encoding Encoding
        {
            get
            {
                return m_encoding;
            }
        }

        /// <summary>
        /// The rich text box that is written to.
        ///  </summary>
        public RichTextBox RichTextBox
        {
            get
            {
                return m_rtfBox;
            }

            set
            {
                m_rtfBox = value;
            }
        }

        /// <summary>
        /// When set (by /output FILE), everything written here is also written to this writer.
        /// </summary>
        public TextWriter Copy { get; set; }

        public void Clear()
        {
            if (m_rtfBox == null)
            {
                throw new Exception("Writer is null.");
            }

            // The null check comes before the dying check here, while Write checks dying first.
            if (m_consoleTab.m_dying)
            {
                return;
            }
            
            // Clear waits on the UI thread through Invoke, while Write uses BeginInvoke and does
            // not wait.
            if (m_rtfBox.InvokeRequired)
            {
                m_rtfBox.Parent.Invoke(new ClearDelegate(this.Clear));
                return;
            }


            m_rtfBox.Clear();
        }

        public override void Write(string format, params object[] arg)
        {
            Write(String.Format(format, arg));
        }

        public override void WriteLine(string format, params object[] arg)
        {
            WriteLine(String.Format(format, arg));
        }


        public override void Write(string value)
        {

            if (m_consoleTab.m_dying)
            {
                return;
            }
            
            if (m_rtfBox == null)
            {
                throw new Exception("Writer is null.");
            }
            //If it called from a thread other than the one that initialized it
            if (m_rtfBox.InvokeRequired)
            {
                m_rtfBox.Parent.BeginInvoke(new WriteDelegate(Write), value);
                return;
            }

            if (Copy != null)
            {
                Copy.Write(value);
            }
            m_rtfBox.AppendText(value);
            // Moves the caret to the end and scrolls, so the newest output stays visible.
            m_rtfBox.SelectionStart = m_rtfBox.Text.Length;
            m_rtfBox.SelectionLength = 0;
            m_rtfBox.ScrollToCaret();
        }

        /// <summary>
        /// The writes that TextWriter builds from characters (such as WriteLine()) end here.
        /// </summary>
        public override void Write(char value)
        {
            Write(value.ToString());
        }

        public override void WriteLine(string text)
        {
            // Sent as two separate writes; from another thread both are queued in order.
            Write(text);
            Write(System.Environment.NewLine);
        }
    }

    /// <summary>
    /// Turns Enter presses in a text box into lines returned by ReadLine, which blocks until a line
    /// arrives.
    /// </summary>
    public class TextboxReader : TextReader {

        private TextBox m_tb;
        private bool m_bClear;
        private EventWaitHandle m_inputAvailable = new EventWaitHandle(false,EventResetMode.ManualReset);
        private ConcurrentQueue<string> m_inputLines = new ConcurrentQueue<string>();
        private RtbWriter m_writer;

        //When set, the output is cleared each time a line is read.
        public bool Clear
        {
            set
            {
                m_bClear = value;
            }
        }

        public TextboxReader(TextBox tb, RtbWriter rtbw)
        {
            m_tb = tb;
            m_writer = rtbw;
            m_tb.KeyDown += new KeyEventHandler(m_tb_KeyDown);
        }

        /// <summary>
        /// Handler for enter key press event.
        /// </summary>
        public void m_tb_KeyDown(System.Object sender, KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Return)
            {
                AddTextLine(m_tb.Text);
                m_tb.Clear();
            }

        }

        private void AddTextLine(string line) {
            // Runs on the UI thread without taking the lock that ReadLine holds while it waits; the
            // queue is safe to use from both threads.
            m_inputLines.Enqueue(line);
            m_inputAvailable.Set();
        }

        public void AddCommand(string cmd) {
            AddTextLine(cmd);        
        }

        public override string ReadLine()
        {
            lock (m_inputLines)
            {
                // With a manual-reset event, Reset after waking means the next read waits again
                // once the queue is empty; a set left from a line already read only repeats the check.
                string line;
                while (!m_inputLines.TryDequeue(out line))
                {
                    m_inputAvailable.WaitOne();
                    m_inputAvailable.Reset();
                }
                // When Clear is set, the output is cleared before each line is handed to the
                // reader.
                if (m_bClear)
                {
                    m_writer.Clear();
                }
                return line;
            }
        }
    }

}
