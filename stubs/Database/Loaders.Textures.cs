// Stand-in for the frame database's texture loader: the capture's texture pixels (mip 0 of every
// face or slice) with smaller mips box-filtered from it; buffers come back as binary data; render
// targets as their image at the end of the frame.
using System;
using System.Collections.Generic;
using DBCommon;

namespace Database.Liaisons
{
    public partial class TextureLoader
    {
        public enum TextureType
        {
            TEX_2D,
            CUBE_MAP,
            VOLUME_MAP,
            VOLUME_ARRAY,
        }

        public ID m_elementId;

        internal TextureLoader(ID texture)
        {
            m_elementId = texture;
        }

        public SurfaceBitmap[][] Surfaces { get; private set; }
        public TextureType TypeOfTexture { get; private set; }
        public byte[] BinaryData { get; private set; }
        public uint Stride { get; private set; }
        public bool Cancelled { get; private set; }
        public bool Abandoned { get; private set; }

        /// <summary>Fills the loader; false (and Cancelled, Abandoned) when the id is unknown.</summary>
        internal bool Load(FrameDB db)
        {
            Capture cap = db.Capture;
            CaptureTexture tex;
            CaptureBuffer buf;
            CaptureTarget target;
            if (cap.Textures.TryGetValue(m_elementId, out tex))
            {
                TypeOfTexture = tex.Type == "CUBE" ? TextureType.CUBE_MAP : tex.Type == "3D" ? TextureType.VOLUME_MAP : TextureType.TEX_2D;
                int images = tex.Type == "3D" ? tex.Depth : tex.Faces;
                int size = tex.Width * tex.Height * 4;
                Surfaces = new SurfaceBitmap[images][];
                for (int i = 0; i < images; i++)
                {
                    var mip0 = new byte[size];
                    Array.Copy(tex.Pixels, i * size, mip0, 0, size);
                    Surfaces[i] = MipChain(mip0, tex.Width, tex.Height, tex.Mips, tex.Format);
                }
                return true;
            }
            if (cap.Buffers.TryGetValue(m_elementId, out buf))
            {
                TypeOfTexture = TextureType.VOLUME_ARRAY;
                BinaryData = (byte[])buf.Data.Clone();
                Stride = (uint)buf.Stride;
                return true;
            }
            if (cap.Targets.TryGetValue(m_elementId, out target))
            {
                var raster = new Raster(db, VERSION.MODIFIED);
                RENDER_TARGET_TYPE type = target.IsDepth ? RENDER_TARGET_TYPE.DEPTH : RENDER_TARGET_TYPE.COLOR;
                int hash;
                TypeOfTexture = TextureType.TEX_2D;
                Surfaces = new[] { new[] { raster.Surface(target.Id, raster.After(target.Id, cap.Ergs.Count - 1, type), type, out hash) } };
                return true;
            }
            Cancelled = Abandoned = true;
            return false;
        }

        /// <summary>Mip 0 and each smaller mip, every texel the mean of the 2x2 texels above it.</summary>
        internal static SurfaceBitmap[] MipChain(byte[] mip0, int w, int h, int mips, string format)
        {
            var list = new List<SurfaceBitmap>();
            byte[] cur = mip0;
            for (int m = 0; m < mips; m++)
            {
                list.Add(new SurfaceBitmap(w, h, cur, format));
                if (w == 1 && h == 1)
                    break;
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                var next = new byte[nw * nh * 4];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                        for (int c = 0; c < 4; c++)
                        {
                            int sum = 0, n = 0;
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    int sx = Math.Min(w - 1, x * 2 + dx), sy = Math.Min(h - 1, y * 2 + dy);
                                    sum += cur[(sy * w + sx) * 4 + c];
                                    n++;
                                }
                            next[(y * nw + x) * 4 + c] = (byte)(sum / n);
                        }
                cur = next;
                w = nw;
                h = nh;
            }
            return list.ToArray();
        }
    }
}
