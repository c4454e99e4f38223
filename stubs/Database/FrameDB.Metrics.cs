// Stand-in for the frame database's metrics. There is no GPU to measure, so each value is worked out
// from what the capture says about the erg: vertices, primitives, the pixels of its rectangle, the
// length of its shaders and the size of the textures it reads; the GPU duration is an estimate made
// from those (see Measure). ORIGINAL uses the capture as loaded; MODIFIED applies the current edits and
// experiments (GetErgEdit of FrameDB.State.cs). Results come back later on a worker thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DBCommon;
using Database.Elements;
using Database.Playback;
using Database.Playback.Metrics;

namespace Database
{
    public partial class FrameDB : IRegionMetricProvider
    {
        const uint MetricIdBase = 0x70000000;

        enum M
        {
            GpuDuration, VsDuration, PsDuration, VsInvocations, Primitives, PixelsWritten, Coverage,
            VsInstructions, PsInstructions, TexturesRead, TextureBytes, Count
        }

        // Category is the kind of erg a metric measures (all of these are "Render"; the Details tab
        // shows a category only when a selected erg is of that kind); the group names its rows.
        static MetricInfo Info(M m, string name, string symbol, string units, GT_METRIC_TYPE type, string group, string uri, string description)
        {
            return new MetricInfo
            {
                Id = MetricIdBase + 1 + (uint)m, Name = name, SymbolicName = symbol, Units = units, Type = type,
                Category = "Render", MetricGroup = group, Uri = uri, Description = description,
            };
        }

        readonly List<MetricInfo> m_metricsAll = new List<MetricInfo>
        {
            Info(M.GpuDuration, "GPU Duration", "GpuDuration", "us", GT_METRIC_TYPE.GT_METRIC_TYPE_DURATION, "Time", "sw.gpu.duration",
                "Estimated time of the erg: 0.5 us, plus its vertex and pixel shader durations, plus 1 us per 20,000 texture bytes read."),
            Info(M.VsDuration, "VS Duration", "VsDuration", "us", GT_METRIC_TYPE.GT_METRIC_TYPE_DURATION, "Time", "sw.gpu.vs.vs_duration",
                "Estimated vertex work: invocations x vertex shader instructions / 2,000 us, plus primitives / 100 us."),
            Info(M.PsDuration, "PS Duration", "PsDuration", "us", GT_METRIC_TYPE.GT_METRIC_TYPE_DURATION, "Time", "sw.gpu.wm.ps_duration",
                "Estimated pixel work: pixels x (pixel shader instructions + 2 per texture) / 400 us; a clear or copy: pixels / 4,000 or / 1,000 us."),
            Info(M.VsInvocations, "Vertex Shader Invocations", "VsInvocations", "vertices", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Geometry", "sw.gpu.vs.invocations",
                "Vertices the erg sends through the vertex shader (index or vertex count x instances)."),
            Info(M.Primitives, "Primitives", "Primitives", "primitives", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Geometry", "sw.gpu.primitives",
                "Primitives the erg draws, from its topology and count, all instances."),
            Info(M.PixelsWritten, "Pixels Written", "PixelsWritten", "pixels", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Pixels", "sw.gpu.pixels",
                "Pixels of the rectangle the erg writes, inside its target."),
            Info(M.Coverage, "Target Coverage", "TargetCoverage", "", GT_METRIC_TYPE.GT_METRIC_TYPE_RATIO, "Pixels", "sw.gpu.coverage",
                "Share of the target's pixels the erg writes, as a fraction (0.75 is three quarters)."),
            Info(M.VsInstructions, "VS Instructions", "VsInstructions", "instructions", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Shaders", "sw.gpu.vs.instructions",
                "Vertex shader instructions executed: invocations x the bound vertex shader's length."),
            Info(M.PsInstructions, "PS Instructions", "PsInstructions", "instructions", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Shaders", "sw.gpu.ps.instructions",
                "Pixel shader instructions executed: pixels x the bound pixel shader's length."),
            Info(M.TexturesRead, "Textures Read", "TexturesRead", "textures", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Textures", "sw.gpu.textures",
                "Textures the erg binds."),
            Info(M.TextureBytes, "Texture Bytes Read", "TextureBytes", "bytes", GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER, "Textures", "sw.gpu.texture_bytes",
                "Bytes of the bound textures down to the mip the erg may read (RGBA, all faces)."),
        };

        List<MetricInfo> m_metricsUser;
        double[][] m_original;                  // per erg index, per M
        int m_metricWork, m_metricWorkRequired;
        readonly List<MetricSubscription> m_subscriptions = new List<MetricSubscription>();
        readonly List<EventHandler> m_hideHandlers = new List<EventHandler>();
        readonly List<VoidCallback> m_userMetricSetHandlers = new List<VoidCallback>();

        class MetricSubscription
        {
            public bool Regions;
            public List<ID> Metrics;
            public Action<VERSION> Callback;
            public VERSION Version;
        }

        public List<MetricInfo> MetricInfoAll { get { return new List<MetricInfo>(m_metricsAll); } }

        /// <summary>The metrics the user chose (all of them until set); setting it tells the registered handlers.</summary>
        public List<MetricInfo> MetricInfoUser
        {
            get { return new List<MetricInfo>(m_metricsUser ?? m_metricsAll); }
            set
            {
                m_metricsUser = value == null ? null : new List<MetricInfo>(value);
                VoidCallback[] handlers;
                lock (m_userMetricSetHandlers)
                    handlers = m_userMetricSetHandlers.ToArray();
                foreach (VoidCallback h in handlers)
                    h();
            }
        }

        public ID TimingMetricID { get { return m_metricsAll[(int)M.GpuDuration].Id; } }

        public int TimingMetricIndexAllAvailable { get { return m_metricsAll.FindIndex(m => m.Id == TimingMetricID); } }

        public int TimingMetricIndexUserSelected { get { return MetricInfoUser.FindIndex(m => m.Id == TimingMetricID); } }

        public void RequestUserMetricSetChangeNotification(VoidCallback handler)
        {
            lock (m_userMetricSetHandlers)
                m_userMetricSetHandlers.Add(handler);
        }

        public void RegisterHideNewMetricValuesHandler(EventHandler handler)
        {
            lock (m_hideHandlers)
                m_hideHandlers.Add(handler);
        }

        EventHandler[] HideHandlers()
        {
            lock (m_hideHandlers)
                return m_hideHandlers.ToArray();
        }

        /// <summary>Requests still being answered (0: idle).</summary>
        public int GetMetricWorkRemaining()
        {
            return Thread.VolatileRead(ref m_metricWork);
        }

        /// <summary>Erg measurements the last request needed.</summary>
        public int GetMetricWorkRequired()
        {
            return Thread.VolatileRead(ref m_metricWorkRequired);
        }

        // ---- values ----

        void ComputeOriginalMetrics()
        {
            m_original = Capture.Ergs.Select(e => Measure(e, null)).ToArray();
        }

        /// <summary>The metrics of one erg, with an edit applied when given.</summary>
        double[] Measure(CaptureErg e, ErgEdit edit)
        {
            Capture cap = Capture;
            var v = new double[(int)M.Count];
            CaptureTarget target = null;
            uint t = e.Kind == "COPY" ? e.Destination : (e.RenderTargets.Count > 0 ? e.RenderTargets[0] : e.DepthTarget);
            cap.Targets.TryGetValue(t, out target);
            int tw = target != null ? target.Width : 0, th = target != null ? target.Height : 0;
            CaptureTexture tex;
            if (target == null && cap.Textures.TryGetValue(t, out tex))
            {
                tw = tex.Width;
                th = tex.Height;
            }
            var rect = e.Rect.IsEmpty ? new System.Drawing.Rectangle(0, 0, tw, th) : System.Drawing.Rectangle.Intersect(e.Rect, new System.Drawing.Rectangle(0, 0, tw, th));
            double pixels = Math.Max(rect.Width, 0) * (double)Math.Max(rect.Height, 0);
            bool draw = e.Kind == "DRAW";
            bool nothing = edit != null && edit.DrawNothing;
            if (edit != null && edit.Scissor1x1)
                pixels = Math.Min(pixels, 1);
            if (nothing)
                pixels = 0;

            if (draw)
            {
                int vsLen = ShaderLengthOf(e, "VS", edit);
                int psLen = ShaderLengthOf(e, "PS", edit);
                if (edit != null && edit.SimplePixelShader)
                    psLen = 1;
                double texBytes = 0;
                foreach (uint id in e.Textures)
                {
                    if (!cap.Textures.TryGetValue(id, out tex))
                        continue;
                    if (edit != null && edit.Textures2x2)
                    {
                        texBytes += 2 * 2 * 4 * tex.Faces;
                        continue;
                    }
                    int maxMip;
                    int firstMip = edit != null && edit.MaxMips.TryGetValue(id, out maxMip) && maxMip > 0 ? Math.Min(maxMip, tex.Mips - 1) : 0;
                    for (int m = firstMip; m < tex.Mips; m++)
                        texBytes += Math.Max(tex.Width >> m, 1) * (double)Math.Max(tex.Height >> m, 1) * Math.Max(tex.Depth >> m, 1) * 4 * tex.Faces;
                }
                double vsInv = (e.Indices > 0 ? e.Indices : e.Vertices) * (double)Math.Max(e.Instances, 1);
                double prims = LogEntryLiaison.Primitives(e, Math.Max(e.Instances, 1));
                if (nothing)
                {
                    vsInv = prims = texBytes = 0;
                }
                v[(int)M.VsInvocations] = vsInv;
                v[(int)M.Primitives] = prims;
                v[(int)M.VsInstructions] = vsInv * vsLen;
                v[(int)M.PsInstructions] = pixels * psLen;
                v[(int)M.TexturesRead] = nothing ? 0 : e.Textures.Count;
                v[(int)M.TextureBytes] = texBytes;
                v[(int)M.VsDuration] = vsInv * vsLen / 2000.0 + prims / 100.0;
                v[(int)M.PsDuration] = pixels * (psLen + 2 * e.Textures.Count) / 400.0;
                v[(int)M.GpuDuration] = 0.5 + v[(int)M.VsDuration] + v[(int)M.PsDuration] + texBytes / 20000.0;
            }
            else
            {
                v[(int)M.PsDuration] = pixels / (e.Kind == "COPY" ? 1000.0 : 4000.0);
                v[(int)M.GpuDuration] = 0.5 + v[(int)M.PsDuration];
            }
            v[(int)M.PixelsWritten] = pixels;
            v[(int)M.Coverage] = tw * th == 0 ? 0 : pixels / (tw * (double)th);
            return v;
        }

        int ShaderLengthOf(CaptureErg e, string stage, ErgEdit edit)
        {
            int len;
            if (edit != null && edit.ShaderLength.TryGetValue(stage, out len))
                return len;
            uint id;
            CaptureShader s;
            return e.Shaders.TryGetValue(stage, out id) && Capture.Shaders.TryGetValue(id, out s) ? s.Length : 0;
        }

        double[] ValuesOf(int ergIndex, VERSION version)
        {
            CaptureErg e = Capture.Ergs[ergIndex];
            ErgEdit edit = version == VERSION.ORIGINAL ? null : GetErgEdit(e.Id, version);
            return edit == null ? m_original[ergIndex] : Measure(e, edit);
        }

        int MetricIndex(ID metric)
        {
            int i = (int)((uint)metric - MetricIdBase - 1);
            return i >= 0 && i < (int)M.Count ? i : -1;
        }

        /// <summary>Fills a set: for each element the erg indices it covers, combined by the metric's type.
        /// IDs that are not metrics of the list (the graph's "Constant") are left out of the set.</summary>
        MetricValueSet Fill(List<ID> ids, List<ID> metrics, VERSION version, Func<ID, IEnumerable<int>> ergsOf)
        {
            metrics = metrics.Where(x => MetricIndex(x) >= 0).ToList();
            var set = new MetricValueSet(ids, metrics, version);
            if (Capture == null || m_original == null)
                return set;
            var cache = new Dictionary<int, double[]>();
            for (int i = 0; i < ids.Count; i++)
            {
                List<int> ergs = ergsOf(ids[i]).ToList();
                foreach (int ei in ergs)
                {
                    if (!cache.ContainsKey(ei))
                        cache[ei] = ValuesOf(ei, version);
                }
                for (int m = 0; m < metrics.Count; m++)
                {
                    int mi = MetricIndex(metrics[m]);
                    if (mi < 0 || ergs.Count == 0)
                        continue;
                    List<MetricValue> parts = ergs.Select(ei => new MetricValue(cache[ei][mi])).ToList();
                    GT_METRIC_TYPE type = m_metricsAll[mi].Type;
                    bool sum = type == GT_METRIC_TYPE.GT_METRIC_TYPE_COUNTER || type == GT_METRIC_TYPE.GT_METRIC_TYPE_DURATION;
                    set.ValueList[m].Values[i] = parts.Count == 1 ? parts[0] : (sum ? MetricValue.SumMetrics(parts) : MetricValue.AverageMetrics(parts, null));
                }
            }
            return set;
        }

        void Deliver(Func<MetricValueSet> work, MetricCallback callback, int ergCount)
        {
            Interlocked.Increment(ref m_metricWork);
            Interlocked.Exchange(ref m_metricWorkRequired, ergCount);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                MetricValueSet set;
                try
                {
                    set = work();
                }
                finally
                {
                    Interlocked.Decrement(ref m_metricWork);
                }
                callback(set);
            });
        }

        IEnumerable<int> ErgIndexOf(ID id)
        {
            int i = GetErgIndexById(id);
            return i < 0 ? Enumerable.Empty<int>() : new[] { i };
        }

        IEnumerable<int> RegionErgs(ID id)
        {
            Region r = RegionById(id);
            return r == null ? Enumerable.Empty<int>() : Enumerable.Range(r.FirstIndex, r.ErgCount);
        }

        public void GetErgMetrics(List<ID> ergs, List<ID> metrics, MetricCallback callback, VERSION version, bool unused)
        {
            var e = new List<ID>(ergs);
            var m = new List<ID>(metrics);
            Deliver(() => Fill(e, m, version, ErgIndexOf), callback, e.Count);
        }

        public void GetAllErgMetrics(List<ID> metrics, MetricCallback callback, VERSION version)
        {
            GetErgMetrics(m_ergs.Select(x => x.Id).ToList(), metrics, callback, version, false);
        }

        public void GetRegionMetrics(List<ID> regions, List<ID> metrics, MetricCallback callback, VERSION version, bool unused)
        {
            var r = new List<ID>(regions ?? new List<ID>());
            var m = new List<ID>(metrics);
            Deliver(() => Fill(r, m, version, RegionErgs), callback, r.Sum(x => RegionErgs(x).Count()));
        }

        // ---- notifications: "new values of this version are ready" ----

        void Subscribe(bool regions, List<ID> metrics, Action<VERSION> callback, VERSION version)
        {
            lock (m_subscriptions)
                m_subscriptions.Add(new MetricSubscription { Regions = regions, Metrics = new List<ID>(metrics), Callback = callback, Version = version });
            if (Capture != null)
                ThreadPool.QueueUserWorkItem(_ => callback(version));
        }

        void Unsubscribe(bool regions, Action<VERSION> callback, VERSION? version)
        {
            lock (m_subscriptions)
                m_subscriptions.RemoveAll(s => s.Regions == regions && s.Callback == callback && (version == null || s.Version == version.Value));
        }

        public void SubscribeToErgMetricNotifications(List<ID> metrics, Action<VERSION> callback)
        {
            Subscribe(false, metrics, callback, VERSION.ORIGINAL);
        }

        public void SubscribeToErgMetricNotifications(List<ID> metrics, Action<VERSION> callback, VERSION version)
        {
            Subscribe(false, metrics, callback, version);
        }

        public void SubscribeToRegionMetricNotifications(List<ID> metrics, Action<VERSION> callback, VERSION version)
        {
            Subscribe(true, metrics, callback, version);
        }

        public void UnSubscribeToMyErgMetricNotifications(Action<VERSION> callback)
        {
            Unsubscribe(false, callback, null);
        }

        public void UnSubscribeToMyErgMetricNotifications(Action<VERSION> callback, VERSION version)
        {
            Unsubscribe(false, callback, version);
        }

        public void UnSubscribeToMyRegionMetricNotifications(Action<VERSION> callback, VERSION version)
        {
            Unsubscribe(true, callback, version);
        }

        /// <summary>At a file's cleanup: the closing views' other notifications (new values hidden,
        /// dirty liaisons) go too.</summary>
        public void UnSubscribeToAllMetricNotifications()
        {
            lock (m_subscriptions)
                m_subscriptions.Clear();
            lock (m_hideHandlers)
                m_hideHandlers.Clear();
            DirtyLiaisonsNotifications = null;
        }

        void NotifyMetricSubscribers(VERSION version)
        {
            List<Action<VERSION>> callbacks;
            lock (m_subscriptions)
                callbacks = m_subscriptions.Where(s => s.Version == version).Select(s => s.Callback).ToList();
            foreach (Action<VERSION> cb in callbacks)
                ThreadPool.QueueUserWorkItem(_ => cb(version));
        }

        /// <summary>Hook for the edit, experiment and revert code: the MODIFIED values have changed.</summary>
        internal void ModificationsChanged()
        {
            if (Capture != null)
                NotifyMetricSubscribers(VERSION.MODIFIED);
        }
    }
}
