// Stand-in for the frame database's main object: the connection to the frame server (an in-process
// server on this machine), opening a capture (parsed by Capture.cs on a worker thread), the capture's
// facts, and the element tables (log entries, ergs, regions, markers). Metrics: FrameDB.Metrics.cs.
// Hooks for the other partial files: Capture (the loaded capture, null when none), ModificationsChanged()
// (call after any edit, experiment or revert: the MODIFIED metrics are worked out again and their
// subscribers told), ErgOf(id), RegionById(id).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DBCommon;
using Database.Elements;
using Database.IO;
using Database.Liaisons;
using GT;

namespace Database
{
    public partial class FrameDB
    {
        public enum DebugCategory
        {
            INFORMATIONAL_MESSAGE,
        }

        static readonly HashSet<DebugCategory> s_spew = new HashSet<DebugCategory>();

        public static FrameDB MrsCutie { get; set; }

        bool m_connected;
        string m_address;
        MemPerf m_timing;
        List<LogEntry> m_logEntries = new List<LogEntry>();
        List<Erg> m_ergs = new List<Erg>();
        Dictionary<uint, Erg> m_ergById = new Dictionary<uint, Erg>();
        List<Marker> m_markers = new List<Marker>();
        List<Region> m_regions = new List<Region>();            // the frame, then the marker regions
        List<Region> m_rtRegions = new List<Region>();          // runs of ergs on one render target
        readonly List<EventHandler> m_revertHandlers = new List<EventHandler>();

        /// <summary>Written by the program; the stand-in measures everything in one pass anyway.</summary>
        public bool mmMultipassEnabled;

        public event VoidCallback DirtyLiaisonsNotifications;

        public FrameDB()
        {
            // Edits of the other partial files raise this; the MODIFIED metrics follow them.
            DirtyLiaisonsNotifications += ModificationsChanged;
        }

        internal Capture Capture { get; private set; }

        // ---- static file checks ----

        public static bool CaptureFileHeaderIsGL(string path)
        {
            try
            {
                string api = (Capture.ReadHeader(path).Get("api") ?? "").ToUpperInvariant();
                return api == "GL" || api == "GLES" || api == "OPENGL";
            }
            catch (ManagedException)
            {
                return false;
            }
        }

        public static bool GLCaptureFileVersionIsSupported(string path)
        {
            try
            {
                return CaptureFileHeaderIsGL(path) && Capture.ReadHeader(path).GetInt("format", 1) <= Capture.SupportedFormatVersion;
            }
            catch (ManagedException)
            {
                return false;
            }
        }

        public static void AddDebugSpewCategory(DebugCategory category)
        {
            lock (s_spew)
                s_spew.Add(category);
        }

        public void DebugSpew(DebugCategory category, string format, params object[] args)
        {
            lock (s_spew)
            {
                if (!s_spew.Contains(category))
                    return;
            }
            Console.Error.WriteLine(category + ": " + string.Format(format, args));
        }

        public void SetTiming(MemPerf timing)
        {
            m_timing = timing;
        }

        // ---- the server connection ----

        /// <summary>The server runs on this machine: an address of this machine connects, any other fails.</summary>
        public void Connect(string address, VoidCallback serverShutdown, VoidCallback connectionTimeout)
        {
            if (!IsThisMachine(address))
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT, MANAGED_RETURN.MANAGED_RET_ERR_CONNECT_FAIL,
                    "Could not connect to the frame server at " + address + " (the server runs on this machine only).", address);
            m_address = address;
            m_connected = true;
        }

        public void ConnectToActiveDevice(string device)
        {
            m_address = device;
            m_connected = true;
        }

        public void Disconnect()
        {
            m_connected = false;
        }

        public bool IsConnected { get { return m_connected; } }

        public string ServerAddress { get { return m_address ?? ""; } }

        static bool IsThisMachine(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            if (string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(address, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(address, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
                return false;
            if (IPAddress.IsLoopback(ip))
                return true;
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName()).Any(a => a.Equals(ip));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The captures the server can load: the capture files of the data directory (rows: file name, size in bytes).</summary>
        public string[,] RemoteFileList()
        {
            string dir = new CommonSettings().GetDataDirectory();
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(IsCaptureFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            var list = new string[files.Count, 1];
            for (int i = 0; i < files.Count; i++)
                list[i, 0] = Path.GetFileName(files[i]);
            return list;
        }

        static bool IsCaptureFile(string path)
        {
            try
            {
                Capture.ReadHeader(path);
                return true;
            }
            catch (ManagedException)
            {
                return false;
            }
        }

        /// <summary>The playback device is the stand-in server on this machine, which replays every capture it can read.</summary>
        public bool IsSupportedDevice()
        {
            return true;
        }

        public GT_DEVICE_CONFIG GetDeviceInfo()
        {
            return new GT_DEVICE_CONFIG { vendorId = 0, deviceId = 0, coreClkFreq = 1000.0f, renderArch = GT_HW_RENDER_ARCH.IMR };
        }

        /// <summary>Flags of the capture's device: master and events from its calls, depth-stencil if it has a depth target.</summary>
        public uint GetDeviceSpecificInfo(uint device)
        {
            Capture cap = Capture;
            if (cap == null || device != cap.DeviceId)
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_CLIENT, MANAGED_RETURN.INVALID_PARAMETER, "Unknown device " + device);
            uint flags = (uint)DEVICE_SPECIFIC_INFO.MASTER_AVAILABLE;
            if (cap.Targets.Values.Any(t => t.IsDepth))
                flags |= (uint)DEVICE_SPECIFIC_INFO.DEPTH_STENCIL_AVAILABLE;
            if (cap.Calls.Any(c => c.Name.IndexOf("Query", StringComparison.OrdinalIgnoreCase) >= 0))
                flags |= (uint)DEVICE_SPECIFIC_INFO.EVENTS_USED;
            return flags;
        }

        public void Dispose()
        {
            UnSubscribeToAllMetricNotifications();
            Disconnect();
        }

        // ---- opening a capture ----

        /// <summary>
        /// Checks the file at once (missing, empty, not a capture: ManagedException), then loads it on a
        /// worker thread, reporting through progress, and calls completed. Errors of the load go to
        /// GlobalExceptionCatcher.
        /// </summary>
        public void OpenCaptureFile(string fileAtServer, string fileAtClient, bool copyLocal, VoidCallback completed,
            VoidCallback memoryWarning, IProgress progress)
        {
            string path = Resolve(fileAtServer, fileAtClient);
            Capture.ReadHeader(path);
            if (CaptureFileHeaderIsGL(path))
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR, MANAGED_RETURN.MANAGED_RET_ERR_INVALID_FILE,
                    "A GL capture is opened through the GL path: " + path);
            StartLoad(path, completed, memoryWarning, progress);
        }

        public void OpenCaptureFile_GL(string file, VoidCallback completed, VoidCallback memoryWarning, IProgress progress)
        {
            string path = Resolve(file, null);
            Capture.ReadHeader(path);
            if (!CaptureFileHeaderIsGL(path))
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR, MANAGED_RETURN.MANAGED_RET_ERR_INVALID_FILE,
                    "Not a GL capture: " + path);
            StartLoad(path, completed, memoryWarning, progress);
        }

        /// <summary>The path as given, else that name in the data directory, else the client's copy.</summary>
        static string Resolve(string server, string client)
        {
            if (!string.IsNullOrEmpty(server) && File.Exists(server))
                return server;
            if (!string.IsNullOrEmpty(server))
            {
                string inData = Path.Combine(new CommonSettings().GetDataDirectory(), Path.GetFileName(server.Replace('\\', '/')));
                if (File.Exists(inData))
                    return inData;
            }
            if (!string.IsNullOrEmpty(client) && File.Exists(client))
                return client;
            return server;
        }

        void StartLoad(string path, VoidCallback completed, VoidCallback memoryWarning, IProgress progress)
        {
            var t = new Thread(() => Load(path, completed, memoryWarning, progress));
            t.Name = "Capture loader";
            t.IsBackground = true;
            t.Start();
        }

        void Load(string path, VoidCallback completed, VoidCallback memoryWarning, IProgress progress)
        {
            try
            {
                if (progress != null)
                {
                    progress.SetRange(0, 3);
                    progress.SetMainText("Loading " + Path.GetFileName(path));
                    progress.Show();
                    progress.SetStatusText("Reading the capture");
                }
                Capture cap = Capture.Load(path);
                if (progress != null)
                {
                    progress.Increment(1);
                    if (progress.Canceled())
                    {
                        progress.Hide();
                        return;
                    }
                    progress.SetStatusText("Building the call, erg and region tables");
                }
                BuildElements(cap);
                if (progress != null)
                {
                    progress.Increment(2);
                    progress.SetStatusText("Measuring the ergs");
                }
                Capture = cap;
                ComputeOriginalMetrics();
                if (progress != null)
                {
                    progress.Increment(3);
                    progress.Hide();
                }
                // The images of the frame's targets and textures, as 32-bit pixels: warn when they would not fit.
                long bytes = cap.Targets.Values.Sum(t => (long)t.Width * t.Height * 4 * 2) + cap.Textures.Values.Sum(t => (long)t.Pixels.Length * 2);
                if (memoryWarning != null && bytes > (Environment.Is64BitProcess ? 8L << 30 : 1L << 30))
                    memoryWarning();
                if (completed != null)
                    completed();
                NotifyMetricSubscribers(VERSION.ORIGINAL);
            }
            catch (ManagedException ex)
            {
                if (progress != null)
                    progress.Hide();
                GlobalExceptionCatcher.Instance.Report(ex);
            }
        }

        public bool IsFileOpen { get { return Capture != null; } }

        public string CaptureFileName { get { return Capture == null ? null : Capture.Path; } }

        // ---- facts of the capture ----

        public GRAPHICS_API GraphicsApi
        {
            get
            {
                if (Capture == null)
                    return GRAPHICS_API.INVALID;
                if (Capture.Api == "GL")
                    return GRAPHICS_API.OPENGL;
                if (Capture.Api == "GLES")
                    return GRAPHICS_API.OPENGL_ES;
                return GRAPHICS_API.DX;
            }
        }

        public GRAPHICS_DX_VERSION GraphicsDXVersion
        {
            get { return Capture == null || Capture.IsGL ? GRAPHICS_DX_VERSION.NONE : DxVersion(Capture.Api.Substring(3) + ".0"); }
        }

        public GRAPHICS_DX_VERSION GraphicsDXFeatureLevel
        {
            get { return Capture == null || Capture.IsGL ? GRAPHICS_DX_VERSION.NONE : DxVersion(Capture.FeatureLevel); }
        }

        public GRAPHICS_OGL_VERSION GraphicsOGLVersion
        {
            get
            {
                if (Capture == null || !Capture.IsGL)
                    return GRAPHICS_OGL_VERSION.NONE;
                int major, minor;
                VersionParts(Capture.ApiVersion, out major, out minor);
                return (GRAPHICS_OGL_VERSION)(major * 10 + minor);
            }
        }

        static GRAPHICS_DX_VERSION DxVersion(string text)
        {
            int major, minor;
            VersionParts(text, out major, out minor);
            switch (major)
            {
                case 9: return minor == 3 ? GRAPHICS_DX_VERSION.GRAPHICS_DX_9_3 : GRAPHICS_DX_VERSION.DX9;
                case 10: return minor >= 1 ? GRAPHICS_DX_VERSION.GRAPHICS_DX_10_1 : GRAPHICS_DX_VERSION.DX10;
                case 11: return GRAPHICS_DX_VERSION.DX11;
                case 12: return GRAPHICS_DX_VERSION.DX12;
                default: return GRAPHICS_DX_VERSION.NONE;
            }
        }

        static void VersionParts(string text, out int major, out int minor)
        {
            major = minor = 0;
            string[] parts = (text ?? "").Replace('_', '.').Split('.');
            int.TryParse(parts[0], out major);
            if (parts.Length > 1)
                int.TryParse(parts[1], out minor);
        }

        public string GetSystemInfoString()
        {
            Capture cap = Capture;
            if (cap == null)
                return "";
            return "Capture system: " + cap.SystemInfo + Environment.NewLine +
                   "Graphics API: " + cap.Api + " " + cap.ApiVersion + Environment.NewLine +
                   "Application: " + cap.Process + ", frame " + cap.Frame + Environment.NewLine;
        }

        public FrameInfo GetFrameInfo()
        {
            Capture cap = Capture;
            return cap == null ? new FrameInfo("", 0, "", "") : new FrameInfo(cap.Api + " " + cap.ApiVersion, cap.Frame, cap.Process, cap.Product);
        }

        public CaptureFileSystemInfo GetCaptureFileInfo()
        {
            Capture cap = Capture;
            return new CaptureFileSystemInfo(cap == null ? "" : cap.Date, cap == null ? "" : cap.SystemInfo);
        }

        /// <summary>The playback side: what the capture names as its target, and this machine.</summary>
        public string GetTargetPlatformInfo()
        {
            string target = Capture == null ? "" : Capture.Target;
            return (target.Length > 0 ? target + Environment.NewLine : "") +
                   "Playback machine: " + Environment.MachineName + ", " + Environment.OSVersion + ", " +
                   Environment.ProcessorCount + " processors (frame server stand-in, no GPU)";
        }

        // ---- edits ----

        /// <summary>
        /// Undoes every edit and experiment; the revert handlers are told, and the revert fires one
        /// dirty notification like any change (the views and the MODIFIED metrics refresh on it),
        /// together with any edit's still on its way, after the hide-new-values handlers.
        /// </summary>
        public void RevertAllModifications()
        {
            RevertLiaisons();
            EventHandler[] handlers;
            lock (m_revertHandlers)
                handlers = m_revertHandlers.ToArray();
            foreach (EventHandler h in handlers)
                h(this, EventArgs.Empty);
            LiaisonsChanged();
        }

        int m_dirtyPending;

        /// <summary>
        /// Changes come in bursts (an applied shader is set in every erg that uses it; a revert follows
        /// edits): like the server, the program is told once, a moment after the burst, when the
        /// caller's own work on the change is done. When the burst leaves nothing modified (a revert,
        /// or an edit set back by hand) the views first hide their new metric values; the dirty
        /// notification that follows is then taken as that revert.
        /// </summary>
        internal void LiaisonsChanged()
        {
            if (Interlocked.Exchange(ref m_dirtyPending, 1) == 1)
                return;
            LiaisonsBase.Later(() =>
            {
                Thread.Sleep(100);
                Interlocked.Exchange(ref m_dirtyPending, 0);
                if (EverythingIsTheOriginalVersion)
                {
                    foreach (EventHandler h in HideHandlers())
                        h(this, EventArgs.Empty);
                }
                RaiseLiaisonsDirty();
            });
        }

        public void RegisterOnRevertHandler(EventHandler handler)
        {
            lock (m_revertHandlers)
                m_revertHandlers.Add(handler);
        }

        /// <summary>True when no erg is changed by an edit or experiment.</summary>
        public bool EverythingIsTheOriginalVersion
        {
            get { return Capture == null || Capture.Ergs.All(e => GetErgEdit(e.Id, VERSION.MODIFIED) == null); }
        }

        // ---- element tables ----

        void BuildElements(Capture cap)
        {
            var logs = new List<LogEntry>(cap.Calls.Count);
            var ergs = new List<Erg>(cap.Ergs.Count);
            var byId = new Dictionary<uint, Erg>();
            var markers = new List<Marker>();
            foreach (CaptureCall c in cap.Calls)
            {
                var liaison = new LogEntryLiaison(this, cap, c);
                if (c.Erg != null)
                {
                    var erg = new Erg(c.Id, liaison);
                    ergs.Add(erg);
                    byId[c.Id] = erg;
                    logs.Add(erg);
                }
                else if (c.IsMarkerBegin)
                {
                    var m = new Marker(c.Id, liaison, c.Marker.Name);
                    markers.Add(m);
                    logs.Add(m);
                }
                else
                {
                    logs.Add(new Element(c.Id, liaison));
                }
            }

            uint next = cap.FirstFreeId;
            var regions = new List<Region>();
            if (cap.Ergs.Count > 0)
                regions.Add(new Region(next++, "Frame", cap.Ergs[0], cap.Ergs[cap.Ergs.Count - 1]));
            foreach (CaptureMarker m in cap.Markers.Where(m => m.FirstErg >= 0).OrderBy(m => m.FirstErg).ThenByDescending(m => m.LastErg))
                regions.Add(new Region(next++, m.Name, cap.Ergs[m.FirstErg], cap.Ergs[m.LastErg]));

            var rtRegions = new List<Region>();
            int start = 0;
            uint target = 0;
            for (int i = 0; i < cap.Ergs.Count; i++)
            {
                uint t = TargetOf(cap.Ergs[i]);
                if (i == 0 || (t != 0 && target != 0 && t != target))
                {
                    if (i > 0)
                        rtRegions.Add(RtRegion(cap, next++, target, start, i - 1));
                    start = i;
                    target = t;
                }
                else if (target == 0)
                {
                    target = t;
                }
            }
            if (cap.Ergs.Count > 0)
                rtRegions.Add(RtRegion(cap, next++, target, start, cap.Ergs.Count - 1));

            m_logEntries = logs;
            m_ergs = ergs;
            m_ergById = byId;
            m_markers = markers;
            m_regions = regions;
            m_rtRegions = rtRegions;
        }

        /// <summary>The target an erg writes: its first colour target, a copy's destination, else its depth target (0: none).</summary>
        static uint TargetOf(CaptureErg e)
        {
            if (e.Kind == "COPY")
                return e.Destination;
            if (e.RenderTargets.Count > 0)
                return e.RenderTargets[0];
            return 0;
        }

        static Region RtRegion(Capture cap, uint id, uint target, int first, int last)
        {
            CaptureRecord rec;
            string name = cap.Objects.TryGetValue(target, out rec) ? (rec.Get("name") ?? ("Target " + target)) : "Target " + target;
            return new Region(id, name, cap.Ergs[first], cap.Ergs[last]);
        }

        internal Erg ErgOf(uint id)
        {
            Erg e;
            return m_ergById.TryGetValue(id, out e) ? e : null;
        }

        internal Region RegionById(uint id)
        {
            return m_regions.FirstOrDefault(r => r.Id == id) ?? m_rtRegions.FirstOrDefault(r => r.Id == id);
        }

        public List<Erg> GetErgs()
        {
            return new List<Erg>(m_ergs);
        }

        public Erg GetErgById(ID id)
        {
            return ErgOf(id);
        }

        /// <summary>Position of the erg in the frame (-1: not an erg).</summary>
        public int GetErgIndexById(ID id)
        {
            Erg e = ErgOf(id);
            return e == null ? -1 : e.MyLiaison.Call.Erg.Index;
        }

        // The element lists are kept in memory after the load: these callbacks come back at once, on the calling thread.

        public void GetErgIDList(IDsCallback callback)
        {
            callback(m_ergs.Select(e => e.Id).ToList());
        }

        public void GetLogEntriesIDList(IDsCallback callback)
        {
            callback(m_logEntries.Select(e => e.Id).ToList());
        }

        public void GetLogEntries(LogEntriesCallback callback)
        {
            callback(new List<LogEntry>(m_logEntries));
        }

        public void GetLogEntries(List<ID> ids, LogEntriesCallback callback)
        {
            var byId = m_logEntries.ToDictionary(l => (uint)l.Id);
            var list = new List<LogEntry>(ids.Count);
            foreach (ID id in ids)
            {
                LogEntry l;
                if (byId.TryGetValue(id, out l))
                    list.Add(l);
            }
            callback(list);
        }

        /// <summary>The program acknowledges each delivered batch; batches are delivered whole here, so there is nothing to release.</summary>
        public void AllDone(List<ID> processed)
        {
        }

        public void GetMarkers(Action<List<Marker>> callback)
        {
            callback(new List<Marker>(m_markers));
        }

        List<Region> RegionsOfType(REGION_TYPE type)
        {
            return type == REGION_TYPE.REAL ? m_regions.Skip(1).ToList() : new List<Region>(m_regions);
        }

        public void GetRegionIDList(IDsCallback callback, REGION_TYPE type = REGION_TYPE.ALL)
        {
            callback(RegionsOfType(type).Select(r => r.Id).ToList());
        }

        public void GetRegions(RegionsCallback callback, REGION_TYPE type)
        {
            callback(RegionsOfType(type));
        }

        public void GetRegions(List<ID> ids, RegionsCallback callback)
        {
            callback(ids.Select(i => RegionById(i)).Where(r => r != null).ToList());
        }

        public List<Region> GetRenderTargetRegions()
        {
            return new List<Region>(m_rtRegions);
        }

        /// <summary>True for a call, erg, marker, region or object of the capture.</summary>
        public bool IsThisIdIsReallyInTheSystem(ID id)
        {
            Capture cap = Capture;
            if (cap == null)
                return false;
            return cap.Objects.ContainsKey(id) || m_logEntries.Any(l => l.Id == id) || RegionById(id) != null;
        }
    }
}

namespace Database.IO
{
    public class FrameInfo
    {
        internal FrameInfo(string apiVersion, int frame, string processName, string productVersion)
        {
            ApiVersion = apiVersion;
            Frame = frame;
            ProcessName = processName;
            ProductVersion = productVersion;
        }

        public string ApiVersion { get; private set; }
        public int Frame { get; private set; }
        public string ProcessName { get; private set; }
        public string ProductVersion { get; private set; }
    }
}
