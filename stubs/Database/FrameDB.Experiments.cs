// Stand-in for the frame database's experiments (rendering modes and pushed edits of the working
// view), the simple pixel shader's colour and pixel history, worked out by the plain playback.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DBCommon;
using Database.Elements;
using Database.Liaisons;

namespace Database
{
    public partial class FrameDB
    {
        readonly HashSet<uint> m_experimentErgs = new HashSet<uint>();
        int m_experimentDepth;
        Color m_simplePaletteColor = Color.Magenta;

        internal Color SimplePaletteColor { get { return m_simplePaletteColor; } }

        public void SetSimplePixelShaderColorPalette(uint[] colors)
        {
            if (colors != null && colors.Length > 0)
                m_simplePaletteColor = Color.FromArgb((int)colors[0]);
        }

        public void BeginExperiments()
        {
            lock (m_liaisonLock)
                m_experimentDepth++;
        }

        public void EndExperiments()
        {
            lock (m_liaisonLock)
                m_experimentDepth = Math.Max(0, m_experimentDepth - 1);
        }

        /// <summary>Takes the edited state blocks (and their resources) into the next playback.</summary>
        public ElementResult PushExperiment(List<ID> statesAndResources)
        {
            var result = new ElementResult();
            lock (m_liaisonLock)
            {
                foreach (StateBlock sb in GetStateBlocks())
                    if (statesAndResources.Contains(sb.Id))
                        m_experimentErgs.Add(sb.MyLiaison.ErgId);
            }
            return result;
        }

        /// <summary>Rendering modes of the ergs taken into experiments (erg id -> modes).</summary>
        internal Dictionary<uint, CUSTOM_RENDERING_MODES[]> RenderingModes()
        {
            var map = new Dictionary<uint, CUSTOM_RENDERING_MODES[]>();
            if (Capture == null)
                return map;
            foreach (StateBlock sb in GetStateBlocks())
            {
                State s = sb.MyLiaison;
                lock (s.Modes)
                    if (s.Modes.Count > 0)
                        map[s.ErgId] = s.Modes.ToArray();
            }
            return map;
        }

        /// <summary>The ergs (of the given ones) whose rectangle on the target holds the pixel, with the
        /// target's colour after each, a count of 1 and the reject reason (0 pass, 1 scissor, 5 disabled).</summary>
        public void GetPixelHistory(List<ID> ergs, ID renderTarget, VERSION version, uint x, uint y, PixelHistoryCallback done)
        {
            var ergIds = new List<ID>(ergs);
            LiaisonsBase.Later(() =>
            {
                var touched = new List<ID>();
                var colors = new List<byte>();
                var counts = new List<uint>();
                var masks = new List<byte>();
                CaptureTarget t;
                if (Capture.Targets.TryGetValue(renderTarget, out t))
                {
                    var raster = new Raster(this, version);
                    foreach (int i in ergIds.Select(id => raster.IndexOf(id)).Where(i => i >= 0).OrderBy(i => i))
                    {
                        CaptureErg e = Capture.Ergs[i];
                        if (!raster.Writes(e, renderTarget))
                            continue;
                        Rectangle whole = e.Rect.IsEmpty ? Raster.Whole(t) : e.Rect;
                        if (!whole.Contains((int)x, (int)y))
                            continue;
                        bool scissored, disabled;
                        Rectangle r = raster.RectOf(e, t, out scissored, out disabled);
                        byte mask = disabled ? (byte)5 : r.Contains((int)x, (int)y) ? (byte)0 : (byte)1;
                        int[] px = raster.After(renderTarget, i, t.IsDepth ? RENDER_TARGET_TYPE.DEPTH : RENDER_TARGET_TYPE.COLOR);
                        Color c = t.IsDepth ? Color.FromArgb(0, 0, 0) : Color.FromArgb(px[y * t.Width + x]);
                        touched.Add((ID)e.Id);
                        colors.AddRange(new[] { c.R, c.G, c.B, c.A });
                        counts.Add(1);
                        masks.Add(mask);
                    }
                }
                done(touched, colors, counts, masks);
            });
        }
    }
}
