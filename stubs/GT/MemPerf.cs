// Stand-in for the common front-end library's timing helper: when enabled (by a timing mask on
// the command line) each snapshot writes the time and managed memory used since the last one.
using System;
using System.Diagnostics;

namespace GT
{
    public class MemPerf
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private readonly bool m_flush;

        public bool Enabled { get; private set; }

        public MemPerf()
        {
        }

        // flush: collect garbage before each memory reading. mask: timing-disable mask; all bits
        // set turns timing off.
        public MemPerf(bool flush, uint mask)
        {
            m_flush = flush;
            Enabled = mask != uint.MaxValue;
        }

        public void Start(out long time, out long mem)
        {
            time = s_clock.ElapsedMilliseconds;
            mem = Enabled ? GC.GetTotalMemory(m_flush) : 0;
        }

        public void SnapShot(string label, ref long time, ref long mem)
        {
            if (!Enabled)
            {
                return;
            }
            long now = s_clock.ElapsedMilliseconds;
            long bytes = GC.GetTotalMemory(m_flush);
            Console.WriteLine("[timing] {0}: {1} ms, {2:+#,0;-#,0;0} KB (now {3:#,0} KB)",
                label, now - time, (bytes - mem) / 1024, bytes / 1024);
            Console.Out.Flush();
            time = now;
            mem = bytes;
        }
    }
}
