/*
 * Keeps a stack of nested timing and memory events for the initial database load, and attaches a
 * text trace listener for the named file to Debug output. StartEvent and EndEvent must be called
 * in matching pairs, since EndEvent pops the stack and Stack.Pop throws when it is empty.
 */
namespace Framealyzer.Internals
{
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// This class is used to record time and memory events during initial database load.
    /// </summary>
    public class InitializationTracer
    {
      private readonly TextWriterTraceListener m_textTraceListener;

      public InitializationTracer(string outputFilename)
      {
        m_textTraceListener = new TextWriterTraceListener(outputFilename);
        Debug.Listeners.Add(m_textTraceListener);
      }

      public void Close() { m_textTraceListener.Close(); }

      public void StartEvent(string context)
      {
        // GetTotalMemory(true) forces a collection first, so startBytes reflects live memory
        // rather than garbage; TickCount is in milliseconds.
        var log = new Log {startTime = System.Environment.TickCount, startBytes = System.GC.GetTotalMemory(true), context = context};
        m_EventStack.Push(log);
      }

      public void EndEvent()
      {
        // The indent is set to the depth of the event being closed, so a top-level event gets
        // level 0 and one nested inside it gets level 1.
        Debug.IndentLevel = m_EventStack.Count - 1;
        var log = m_EventStack.Pop();
        System.GC.GetTotalMemory(true);
      }

      private struct Log
      {
        public int startTime;
        public long startBytes;
        public string context;
      }

      private readonly Stack<Log> m_EventStack = new Stack<Log>();
    }
}
