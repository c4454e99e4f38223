// Stand-in for the frame database's image side: decoded surfaces, pixel converters, and the plain
// "playback" that makes render-target images from the capture (a target starts as its clear value,
// each erg fills its rectangle with its colour, depth or stencil; overdraw counts draws), used by
// the render-target loaders, the Roustabout, not-a-draw images and pixel history.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DBCommon;
using Database.Playback.Regions;

namespace Database.Liaisons
{
    /// <summary>One decoded surface: RGBA bytes, the bitmap made from them and the native format name.</summary>
    public class SurfaceBitmap
    {
        readonly string m_format;

        internal SurfaceBitmap(int width, int height, byte[] rgba, string format)
        {
            Width = width;
            Height = height;
            RawData = rgba;
            m_format = format;
            Bitmap = ToBitmap(width, height, rgba);
        }

        internal int Width, Height;

        public Bitmap Bitmap { get; private set; }
        public Bitmap BitmapLinear { get { return Bitmap; } }
        public byte[] RawData { get; private set; }
        public bool ConversionFailed { get { return Bitmap == null; } }

        public string GetNativeFormatName()
        {
            return m_format;
        }

        internal static Bitmap ToBitmap(int w, int h, byte[] rgba)
        {
            if (w <= 0 || h <= 0 || rgba == null || rgba.Length < w * h * 4)
                return null;
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int s = (y * w + x) * 4;
                    row[x * 4] = rgba[s + 2];
                    row[x * 4 + 1] = rgba[s + 1];
                    row[x * 4 + 2] = rgba[s];
                    row[x * 4 + 3] = rgba[s + 3];
                }
                Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, row.Length);
            }
            bmp.UnlockBits(bd);
            return bmp;
        }

        /// <summary>Writes a plain DDS file (uncompressed 32-bit RGBA) of this surface.</summary>
        public void SaveAsNativeFormat(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x20534444u);       // "DDS "
                w.Write(124u);
                w.Write(0x100Fu);           // caps, height, width, pitch, pixel format
                w.Write((uint)Height);
                w.Write((uint)Width);
                w.Write((uint)Width * 4);
                w.Write(0u);
                w.Write(1u);
                for (int i = 0; i < 11; i++)
                    w.Write(0u);
                w.Write(32u);               // pixel format
                w.Write(0x41u);             // RGB | alpha pixels
                w.Write(0u);
                w.Write(32u);
                w.Write(0x000000FFu);
                w.Write(0x0000FF00u);
                w.Write(0x00FF0000u);
                w.Write(0xFF000000u);
                w.Write(0x1000u);           // caps: texture
                for (int i = 0; i < 4; i++)
                    w.Write(0u);
                w.Write(RawData);
            }
        }
    }

    /// <summary>Turns raw bytes (render-target texels, vertex positions) into channels and colours.</summary>
    public class PixelConverter
    {
        internal enum Layout { RGBA8, Float }

        public class PixelColor
        {
            public float[] channels;
            public Color color;
            public string description;
        }

        readonly Layout m_layout;
        readonly int m_components;

        internal PixelConverter(Layout layout, int components = 4)
        {
            m_layout = layout;
            m_components = components;
        }

        public int SizeInBytes()
        {
            return m_layout == Layout.RGBA8 ? 4 : 4 * m_components;
        }

        public PixelColor[] Convert(List<byte> data, int count)
        {
            var result = new PixelColor[count];
            int size = SizeInBytes();
            byte[] bytes = data.ToArray();
            for (int i = 0; i < count; i++)
            {
                var ch = new float[Math.Max(4, m_components)];
                ch[3] = 1f;
                if (m_layout == Layout.RGBA8)
                {
                    for (int c = 0; c < 4; c++)
                        ch[c] = i * size + c < bytes.Length ? bytes[i * size + c] / 255f : 0f;
                }
                else
                {
                    for (int c = 0; c < m_components; c++)
                        ch[c] = i * size + c * 4 + 4 <= bytes.Length ? BitConverter.ToSingle(bytes, i * size + c * 4) : 0f;
                }
                Func<float, int> b = f => Math.Max(0, Math.Min(255, (int)Math.Round(f * 255)));
                result[i] = new PixelColor
                {
                    channels = ch,
                    color = Color.FromArgb(b(ch[3]), b(ch[0]), b(ch[1]), b(ch[2])),
                    description = m_layout == Layout.RGBA8
                        ? string.Format(CultureInfo.InvariantCulture, "R:{0} G:{1} B:{2} A:{3}", b(ch[0]), b(ch[1]), b(ch[2]), b(ch[3]))
                        : string.Join(", ", ch.Take(Math.Max(m_components, 1)).Select(f => f.ToString("0.###", CultureInfo.InvariantCulture))),
                };
            }
            return result;
        }
    }

    /// <summary>The plain playback: what a target holds after a given erg.</summary>
    internal class Raster
    {
        internal const uint FlagHighlighted = 0x1 << 4, FlagWireframe = 0x1 << 13, FlagDontDraw = 0x1 << 8, FlagClearFirst = 0x1 << 7;

        readonly FrameDB m_db;
        readonly VERSION m_version;
        readonly Dictionary<uint, uint> m_flags;        // erg id -> playback flags
        readonly Dictionary<uint, CUSTOM_RENDERING_MODES[]> m_modes;

        public Raster(FrameDB db, VERSION version, Dictionary<uint, uint> flags = null, bool withModes = false)
        {
            m_db = db;
            m_version = version;
            m_flags = flags ?? new Dictionary<uint, uint>();
            m_modes = withModes ? db.RenderingModes() : new Dictionary<uint, CUSTOM_RENDERING_MODES[]>();
        }

        Capture Cap { get { return m_db.Capture; } }

        public static Rectangle Whole(CaptureTarget t)
        {
            return new Rectangle(0, 0, t.Width, t.Height);
        }

        /// <summary>The rectangle an erg writes on a target, after edits (empty: none).</summary>
        public Rectangle RectOf(CaptureErg e, CaptureTarget t, out bool scissored, out bool disabled)
        {
            Rectangle r = e.Rect.IsEmpty ? Whole(t) : e.Rect;
            r.Intersect(Whole(t));
            scissored = disabled = false;
            ErgEdit edit = m_db.GetErgEdit(e.Id, m_version);
            uint flags;
            m_flags.TryGetValue(e.Id, out flags);
            if ((edit != null && edit.DrawNothing) || (flags & FlagDontDraw) != 0)
            {
                disabled = true;
                return Rectangle.Empty;
            }
            if (edit != null && edit.Scissor1x1 && !r.IsEmpty)
            {
                r = new Rectangle(r.X, r.Y, 1, 1);
                scissored = true;
            }
            return r;
        }

        public bool Writes(CaptureErg e, uint target)
        {
            if (e.Kind == "COPY")
                return e.Destination == target;
            return e.RenderTargets.Contains(target) || e.DepthTarget == target;
        }

        /// <summary>Values of a target after the erg with the given index (-1: before any erg), as one
        /// int per pixel: ARGB colour, depth*1e6, stencil or draw count.</summary>
        public int[] After(uint target, int lastErg, RENDER_TARGET_TYPE type, int firstErg = 0)
        {
            CaptureTarget t;
            if (!Cap.Targets.TryGetValue(target, out t))
                return null;
            int w = t.Width, h = t.Height;
            var px = new int[w * h];
            int start = type == RENDER_TARGET_TYPE.OVERDRAW ? 0
                : type == RENDER_TARGET_TYPE.COLOR ? t.ClearColor.ToArgb()
                : type == RENDER_TARGET_TYPE.DEPTH ? (int)(t.ClearDepth * 1e6f) : t.ClearStencil;
            for (int i = 0; i < px.Length; i++)
                px[i] = start;
            for (int i = firstErg; i <= lastErg && i < Cap.Ergs.Count; i++)
            {
                CaptureErg e = Cap.Ergs[i];
                if (!Writes(e, target))
                    continue;
                // A custom depth clear keeps the erg's depth work and leaves its colour out (hidden).
                if (type == RENDER_TARGET_TYPE.COLOR && HasMode(e, CUSTOM_RENDERING_MODES.CUSTOM_DEPTH_CLEAR))
                    continue;
                uint flags;
                m_flags.TryGetValue(e.Id, out flags);
                if (e.Kind == "COPY")
                {
                    // A copy has a state block too, so a "don't draw" experiment can leave it out.
                    ErgEdit edit = m_db.GetErgEdit(e.Id, m_version);
                    if (type == RENDER_TARGET_TYPE.COLOR && (edit == null || !edit.DrawNothing))
                        Copy(e, t, px, i);
                    continue;
                }
                bool sc, dis;
                Rectangle r = RectOf(e, t, out sc, out dis);
                if (r.IsEmpty)
                    continue;
                bool outline = (flags & FlagWireframe) != 0 || HasMode(e, CUSTOM_RENDERING_MODES.WIREFRAME);
                int value;
                switch (type)
                {
                    case RENDER_TARGET_TYPE.COLOR: value = ColorOf(e, flags).ToArgb(); break;
                    case RENDER_TARGET_TYPE.DEPTH: value = (int)(e.Depth * 1e6f); break;
                    case RENDER_TARGET_TYPE.STENCIL: value = e.Stencil; break;
                    default: value = e.Kind == "DRAW" ? 1 : 0; break;
                }
                if (type == RENDER_TARGET_TYPE.OVERDRAW && e.Kind == "CLEAR")
                    continue;
                for (int y = r.Top; y < r.Bottom; y++)
                    for (int x = r.Left; x < r.Right; x++)
                    {
                        if (outline && x != r.Left && x != r.Right - 1 && y != r.Top && y != r.Bottom - 1)
                            continue;
                        if (type == RENDER_TARGET_TYPE.OVERDRAW)
                            px[y * w + x] += value;
                        else
                            px[y * w + x] = value;
                    }
            }
            return px;
        }

        bool HasMode(CaptureErg e, CUSTOM_RENDERING_MODES mode)
        {
            CUSTOM_RENDERING_MODES[] modes;
            return m_modes.TryGetValue(e.Id, out modes) && modes.Contains(mode);
        }

        public Color ColorOf(CaptureErg e, uint flags)
        {
            ErgEdit edit = m_db.GetErgEdit(e.Id, m_version);
            State s = m_db.StateOfErg(e.Id);
            if ((flags & FlagHighlighted) != 0 || HasMode(e, CUSTOM_RENDERING_MODES.HIGHLIGHTED) || HasMode(e, CUSTOM_RENDERING_MODES.SOLID_COLOR))
                return s != null && m_modes.ContainsKey(e.Id) ? s.HighlightColor : m_db.SimplePaletteColor;
            if (edit != null && edit.SimplePixelShader)
                return m_db.SimplePaletteColor;
            return e.Color;
        }

        void Copy(CaptureErg e, CaptureTarget dst, int[] px, int ergIndex)
        {
            int sw, sh;
            int[] src = SourcePixels(e.Source, ergIndex - 1, out sw, out sh);
            if (src == null)
                return;
            Rectangle from = e.SourceRect.IsEmpty ? new Rectangle(0, 0, sw, sh) : e.SourceRect;
            Rectangle to = e.Rect.IsEmpty ? Whole(dst) : e.Rect;
            to.Intersect(Whole(dst));
            for (int y = to.Top; y < to.Bottom; y++)
                for (int x = to.Left; x < to.Right; x++)
                {
                    int sx = from.X + (x - to.X) * from.Width / Math.Max(1, to.Width);
                    int sy = from.Y + (y - to.Y) * from.Height / Math.Max(1, to.Height);
                    if (sx >= 0 && sy >= 0 && sx < sw && sy < sh)
                        px[y * dst.Width + x] = src[sy * sw + sx];
                }
        }

        /// <summary>ARGB pixels of a target (after the given erg) or of a texture's first mip.</summary>
        public int[] SourcePixels(uint id, int lastErg, out int w, out int h)
        {
            w = h = 0;
            CaptureTarget t;
            if (Cap.Targets.TryGetValue(id, out t))
            {
                w = t.Width;
                h = t.Height;
                return t.IsDepth ? After(id, lastErg, RENDER_TARGET_TYPE.DEPTH) : After(id, lastErg, RENDER_TARGET_TYPE.COLOR);
            }
            CaptureTexture tex;
            if (Cap.Textures.TryGetValue(id, out tex))
            {
                w = tex.Width;
                h = tex.Height;
                var px = new int[w * h];
                for (int i = 0; i < px.Length; i++)
                    px[i] = Color.FromArgb(tex.Pixels[i * 4 + 3], tex.Pixels[i * 4], tex.Pixels[i * 4 + 1], tex.Pixels[i * 4 + 2]).ToArgb();
                return px;
            }
            return null;
        }

        /// <summary>Makes the surface for a target image of the given kind.</summary>
        public SurfaceBitmap Surface(uint target, int[] px, RENDER_TARGET_TYPE type, out int hash)
        {
            CaptureTarget t = Cap.Targets[target];
            int w = t.Width, h = t.Height;
            var rgba = new byte[w * h * 4];
            hash = 17;
            for (int i = 0; i < px.Length; i++)
            {
                hash = unchecked(hash * 31 + px[i]);
                byte r, g, b, a = 255;
                switch (type)
                {
                    case RENDER_TARGET_TYPE.COLOR:
                        Color c = Color.FromArgb(px[i]);
                        r = c.R; g = c.G; b = c.B; a = c.A;
                        break;
                    case RENDER_TARGET_TYPE.DEPTH:
                        r = g = b = (byte)Math.Max(0, Math.Min(255, px[i] * 255L / 1000000));
                        break;
                    case RENDER_TARGET_TYPE.STENCIL:
                        r = g = b = (byte)Math.Max(0, Math.Min(255, px[i]));
                        break;
                    default:
                        r = g = b = (byte)Math.Min(255, px[i]);     // the count, as the viewer reads it
                        break;
                }
                rgba[i * 4] = r;
                rgba[i * 4 + 1] = g;
                rgba[i * 4 + 2] = b;
                rgba[i * 4 + 3] = a;
            }
            string format = type == RENDER_TARGET_TYPE.OVERDRAW ? "" : type == RENDER_TARGET_TYPE.STENCIL ? "S8_UINT" : t.Format;
            return new SurfaceBitmap(w, h, rgba, format);
        }

        public int IndexOf(uint ergId)
        {
            return Cap.Ergs.FindIndex(e => e.Id == ergId);
        }
    }

    /// <summary>The render targets of a run of ergs (a render-target region) and their images.</summary>
    public class Roustabout
    {
        readonly FrameDB m_db;
        readonly List<uint> m_colors = new List<uint>();

        internal Roustabout(FrameDB db, List<ID> ergs)
        {
            m_db = db;
            ErgIds = ergs;
            foreach (ID id in ergs)
            {
                CaptureErg e = db.Capture.Ergs.FirstOrDefault(x => x.Id == id);
                if (e == null)
                    continue;
                foreach (uint rt in e.Kind == "COPY" ? new List<uint> { e.Destination } : e.RenderTargets)
                    if (db.Capture.Targets.ContainsKey(rt) && !db.Capture.Targets[rt].IsDepth && !m_colors.Contains(rt))
                        m_colors.Add(rt);
                if (DepthStencilBufferID == 0 && e.DepthTarget != 0)
                    DepthStencilBufferID = (int)e.DepthTarget;
            }
            ColorBufferIds = m_colors.Select(c => (ID)c).ToList();
            RenderTargetViewResources = m_colors.Select(c => new Resource((int)c)).ToList();
        }

        public List<ID> ErgIds { get; private set; }
        public List<ID> ColorBufferIds { get; private set; }
        public List<Resource> RenderTargetViewResources { get; private set; }
        public uint NumColorBuffers { get { return (uint)m_colors.Count; } }
        public int DepthStencilBufferID { get; private set; }

        public bool StencillingSupported
        {
            get
            {
                CaptureTarget t;
                return DepthStencilBufferID != 0 && m_db.Capture.Targets.TryGetValue((uint)DepthStencilBufferID, out t)
                    && t.Format.IndexOf("S8", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        Raster Player(VERSION version, uint[] flags, out int first, out int last)
        {
            var map = new Dictionary<uint, uint>();
            if (flags != null)
                for (int i = 0; i < flags.Length && i < ErgIds.Count; i++)
                    map[ErgIds[i]] = flags[i];
            var raster = new Raster(m_db, version, map);
            last = ErgIds.Count == 0 ? -1 : ErgIds.Max(id => raster.IndexOf(id));
            first = (flags != null && flags.Length > 0 && (flags[0] & Raster.FlagClearFirst) != 0 && ErgIds.Count > 0)
                ? raster.IndexOf(ErgIds[0]) : 0;
            return raster;
        }

        List<SurfaceBitmap> Images(IEnumerable<uint> targets, RENDER_TARGET_TYPE type, VERSION version, uint[] flags, ref int hash)
        {
            int first, last;
            Raster raster = Player(version, flags, out first, out last);
            var list = new List<SurfaceBitmap>();
            foreach (uint t in targets)
            {
                int h;
                list.Add(raster.Surface(t, raster.After(t, last, type, first), type, out h));
                hash = unchecked(hash * 31 + h);
            }
            return list;
        }

        public List<SurfaceBitmap> GetColorBuffers(VERSION version, uint[] flags, ref int hash)
        {
            return Images(m_colors, RENDER_TARGET_TYPE.COLOR, version, flags, ref hash);
        }

        public SurfaceBitmap GetDepthBuffer(VERSION version, uint[] flags, ref int hash)
        {
            return Images(new[] { (uint)DepthStencilBufferID }, RENDER_TARGET_TYPE.DEPTH, version, flags, ref hash)[0];
        }

        public SurfaceBitmap GetStencilBuffer(VERSION version, uint[] flags, ref int hash)
        {
            return Images(new[] { (uint)DepthStencilBufferID }, RENDER_TARGET_TYPE.STENCIL, version, flags, ref hash)[0];
        }

        /// <summary>Draws per pixel over the region's first colour target (else its depth target).</summary>
        public SurfaceBitmap GetOverdrawBuffer(VERSION version, uint[] flags, ref int hash)
        {
            uint t = m_colors.Count > 0 ? m_colors[0] : (uint)DepthStencilBufferID;
            return Images(new[] { t }, RENDER_TARGET_TYPE.OVERDRAW, version, flags, ref hash)[0];
        }
    }

    /// <summary>Plays the frame up to requested ergs and hands back each render target's image.</summary>
    public class IntermediateRenderTargetLoader
    {
        readonly FrameDB m_db;
        readonly VERSION m_version;
        readonly HashSet<long> m_cancelled = new HashSet<long>();

        internal IntermediateRenderTargetLoader(FrameDB db, VERSION version)
        {
            m_db = db;
            m_version = version;
        }

        public void CancelPlayback(long requestId)
        {
            lock (m_cancelled)
                m_cancelled.Add(requestId);
        }

        /// <summary>CancelPlayback(id) drops the requests made before request id; -1 drops all.</summary>
        bool IsCancelled(long requestId)
        {
            lock (m_cancelled)
                return m_cancelled.Any(c => requestId < c) || m_cancelled.Contains(-1);
        }

        public void PlaybackToGenerateRenderTargets(Database.IO.RenderTargetRequest request, RenderTargetReadyCallback ready)
        {
            // The request and the rendering modes are taken now; the images are made later.
            var raster = new Raster(m_db, m_version, null, true);
            var ergs = new List<ID>(request.Erg_IDs ?? new List<ID>());
            var rts = new List<ID>(request.RT_IDs ?? new List<ID>());
            var views = request.RT_View_IDs == null ? null : new List<ID>(request.RT_View_IDs);
            var depths = request.DepthStencil_IDs == null ? null : new List<ID>(request.DepthStencil_IDs);
            var scaledFlags = request.ErgRT_Flags == null ? null : new List<bool>(request.ErgRT_Flags);
            RENDER_TARGET_TYPE type = request.renderTargetType;
            uint sx = request.ScaledSizeX, sy = request.ScaledSizeY;
            long id = request.requestID;
            lock (m_cancelled)
                m_cancelled.Remove(-1);
            LiaisonsBase.Later(() =>
            {
                for (int i = 0; i < ergs.Count && i < rts.Count; i++)
                {
                    if (IsCancelled(id))
                        return;
                    uint target = rts[i];
                    if (type == RENDER_TARGET_TYPE.DEPTH || type == RENDER_TARGET_TYPE.STENCIL)
                    {
                        uint ds = depths != null && i < depths.Count ? (uint)depths[i] : 0u;
                        if (ds == 0)
                        {
                            State s = m_db.StateOfErg(ergs[i]);
                            ds = s == null ? 0u : s.Erg.DepthTarget;
                        }
                        if (ds == 0)
                            continue;
                        target = ds;
                    }
                    int idx = raster.IndexOf(ergs[i]);
                    int[] px = raster.After(target, idx, type);
                    if (px == null)
                        continue;
                    int hash;
                    SurfaceBitmap image = raster.Surface(target, px, type, out hash);
                    string dims = image.Width + "x" + image.Height;
                    bool scaled = scaledFlags != null && i < scaledFlags.Count && scaledFlags[i] && sx > 0 && sy > 0;
                    if (scaled)
                        image = Scale(image, (int)sx, (int)sy);
                    ready(this, rts[i], views != null && i < views.Count ? views[i] : rts[i], ergs[i], image, dims, scaled);
                }
                if (!IsCancelled(id))
                    ready(this, (ID)0u, (ID)0u, (ID)0u, null, "", false);
            });
        }

        static SurfaceBitmap Scale(SurfaceBitmap s, int w, int h)
        {
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int src = ((y * s.Height / h) * s.Width + x * s.Width / w) * 4;
                    Array.Copy(s.RawData, src, rgba, (y * w + x) * 4, 4);
                }
            return new SurfaceBitmap(w, h, rgba, s.GetNativeFormatName());
        }
    }

    /// <summary>The images of a copy call (e.g. StretchRect): source, destination before and after.</summary>
    public class NotADrawLoader
    {
        internal volatile bool Cancelled;

        internal NotADrawLoader(uint userData)
        {
            UserData = userData;
        }

        public uint UserData { get; private set; }
        public SurfaceBitmap SourceBitmap { get; private set; }
        public SurfaceBitmap DestinationBitmap { get; private set; }
        public SurfaceBitmap ResultBitmap { get; private set; }

        public void Cancel()
        {
            Cancelled = true;
        }

        internal void Load(FrameDB db, ID ergId)
        {
            var raster = new Raster(db, VERSION.MODIFIED);
            int idx = raster.IndexOf(ergId);
            if (idx < 0)
                return;
            CaptureErg e = db.Capture.Ergs[idx];
            SourceBitmap = Image(raster, e.Source, idx - 1);
            DestinationBitmap = Image(raster, e.Destination, idx - 1);
            ResultBitmap = Image(raster, e.Destination, idx);
        }

        static SurfaceBitmap Image(Raster raster, uint id, int lastErg)
        {
            int w, h;
            int[] px = raster.SourcePixels(id, lastErg, out w, out h);
            if (px == null)
                return null;
            var rgba = new byte[w * h * 4];
            for (int i = 0; i < px.Length; i++)
            {
                Color c = Color.FromArgb(px[i]);
                rgba[i * 4] = c.R;
                rgba[i * 4 + 1] = c.G;
                rgba[i * 4 + 2] = c.B;
                rgba[i * 4 + 3] = c.A;
            }
            CaptureTarget t;
            string format = LiaisonsBase.Db.Capture.Targets.TryGetValue(id, out t) ? t.Format : LiaisonsBase.Db.Capture.Textures[id].Format;
            return new SurfaceBitmap(w, h, rgba, format);
        }
    }
}

namespace Database.IO
{
    /// <summary>A request for render-target images (a struct: callers fill it without new).</summary>
    public struct RenderTargetRequest
    {
        public List<ID> Erg_IDs;
        public List<ID> RT_IDs;
        public List<ID> RT_View_IDs;
        public List<ID> DepthStencil_IDs;
        public List<bool> ErgRT_Flags;
        public RENDER_TARGET_TYPE renderTargetType;
        public bool Grayscale;
        public uint ScaledSizeX;
        public uint ScaledSizeY;
        public long requestID;
        public long requestSubID;
    }
}
