// Stand-in for the frame database's IO side: the playback devices of the GL path (the stand-in server
// on this machine is the one device) and the render-target dependency calculator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DBCommon;
using Database.Elements;

namespace Database.IO
{
    public class PlaybackDevice
    {
        public string DeviceName { get; internal set; }
    }

    public static class RemoteFileManager_GL
    {
        /// <summary>The frame server on this machine is the only playback device.</summary>
        public static List<PlaybackDevice> GetActivePlaybackDevices()
        {
            return new List<PlaybackDevice> { new PlaybackDevice { DeviceName = Environment.MachineName } };
        }
    }
}

namespace Database.IO.Generated.Data
{
    /// <summary>Which render-target regions read what earlier regions wrote (a texture or copy source
    /// that is a render target written by an earlier region), directly and through other regions.</summary>
    public class RenderTargetDependencyCalculator
    {
        readonly TextWriter m_log;

        public RenderTargetDependencyCalculator(TextWriter log)
        {
            m_log = log;
        }

        public void QueryRenderTargetDependencies(Action<HashSet<int>[], HashSet<int>[]> done)
        {
            FrameDB db = Database.Liaisons.LiaisonsBase.Db;
            List<Region> regions = db.GetRenderTargetRegions();
            Database.Liaisons.LiaisonsBase.Later(() =>
            {
                Capture cap = db.Capture;
                int n = regions.Count;
                var written = new HashSet<uint>[n];
                var direct = new HashSet<int>[n];
                for (int i = 0; i < n; i++)
                {
                    direct[i] = new HashSet<int>();
                    written[i] = new HashSet<uint>();
                    var ergs = cap.Ergs.Where(e => e.Id >= (uint)regions[i].ErgStart && e.Id <= (uint)regions[i].ErgEnd).ToList();
                    foreach (CaptureErg e in ergs)
                    {
                        var reads = new List<uint>(e.Textures);
                        if (e.Kind == "COPY")
                            reads.Add(e.Source);
                        foreach (uint r in reads)
                            for (int j = i - 1; j >= 0; j--)
                                if (written[j].Contains(r))
                                {
                                    direct[i].Add(j);
                                    break;
                                }
                        written[i].UnionWith(e.Kind == "COPY" ? new[] { e.Destination } : e.RenderTargets.Concat(new[] { e.DepthTarget }));
                    }
                }
                var all = new HashSet<int>[n];
                for (int i = 0; i < n; i++)
                {
                    all[i] = new HashSet<int>(direct[i]);
                    foreach (int j in direct[i])
                        all[i].UnionWith(all[j]);
                }
                if (m_log != null)
                    m_log.WriteLine("Render-target dependencies of {0} regions computed.", n);
                done(direct, all);
            });
        }
    }
}
