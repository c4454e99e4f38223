// Stand-in for the frame database's geometry loaders: an erg's vertex and index buffers as the
// capture gives them (position = the first attribute of each vertex, float2/3/4 by the stride),
// its shaders, constant buffers and textures per stage, and the constant-buffer loader.
using System;
using System.Collections.Generic;
using System.Linq;
using DBCommon;
using Database.Elements;
using ThreeD;

namespace Database.Liaisons
{
    public class GeometryLoadingInfo
    {
        public ID ergId;
        public StateBlock stateBlock;
        public uint positionIndex;
    }

    public class GeometryLoader
    {
        public struct SummaryDataStruct
        {
            public string vertexFormat;
            public uint indexBufferOffset;
            public string DrawCallString { get; internal set; }
            public Topology Topology { get; internal set; }
            public uint NumberOfIndices { get; internal set; }
            public uint InputPrimitiveCount { get; internal set; }
            public uint OutputPrimitiveCount { get; internal set; }
        }

        internal GeometryLoader(FrameDB db, GeometryLoadingInfo info)
        {
            State s = db.StateOfErg(info.ergId);
            CaptureErg e = s == null ? null : s.Erg;
            if (e == null || e.VertexBuffers.Count == 0)
            {
                ErrorString = "The draw call has no vertex buffer.";
                return;
            }
            int slot = (int)Math.Min(info.positionIndex, (uint)e.VertexBuffers.Count - 1);
            CaptureBuffer vb = db.Capture.Buffers[e.VertexBuffers[slot]];
            VertexData = (byte[])vb.Data.Clone();
            VertexStride = (uint)Math.Max(4, vb.Stride);
            PositionOffset = 0;
            int components = (int)Math.Min(4, VertexStride / 4);
            PositionConverter = new PixelConverter(PixelConverter.Layout.Float, components);
            int vertexCount = VertexData.Length / (int)VertexStride;
            if (e.IndexBuffer != 0)
            {
                byte[] ib = db.Capture.Buffers[e.IndexBuffer].Data;
                IndexData = Enumerable.Range(0, ib.Length / 4).Select(i => (int)BitConverter.ToUInt32(ib, i * 4)).ToArray();
                if (e.Indices > 0 && e.Indices < IndexData.Length)
                    IndexData = IndexData.Take(e.Indices).ToArray();
            }
            else
            {
                IndexData = Enumerable.Range(0, e.Vertices > 0 ? Math.Min(e.Vertices, vertexCount) : vertexCount).ToArray();
            }
            VertexIndicesReferenced = IndexData.Where(i => i >= 0 && i < vertexCount).Distinct().OrderBy(i => i).ToArray();
            Topology = TopologyOf(e.Topology);
            uint n = (uint)IndexData.Length;
            uint prims = Topology == Topology.PointList ? n : Topology == Topology.LineList ? n / 2 : Topology == Topology.LineStrip ? Math.Max(1, n) - 1
                : Topology == Topology.TriangleStrip ? (n >= 2 ? n - 2 : 0) : n / 3;
            SummaryData = new SummaryDataStruct
            {
                DrawCallString = e.Call.Text,
                Topology = Topology,
                NumberOfIndices = n,
                InputPrimitiveCount = prims,
                OutputPrimitiveCount = prims * (uint)Math.Max(1, e.Instances),
                vertexFormat = components == 4 ? "R32G32B32A32_FLOAT" : components == 3 ? "R32G32B32_FLOAT" : components == 2 ? "R32G32_FLOAT" : "R32_FLOAT",
                indexBufferOffset = 0,
            };
        }

        internal static Topology TopologyOf(string name)
        {
            switch ((name ?? "").Replace("_", "").ToUpperInvariant())
            {
                case "POINTLIST": return Topology.PointList;
                case "LINELIST": return Topology.LineList;
                case "LINESTRIP": return Topology.LineStrip;
                case "TRIANGLESTRIP": return Topology.TriangleStrip;
                case "TRIANGLELIST": return Topology.TriangleList;
                default: return Topology.InvalidOrUnspecified;
            }
        }

        public byte[] VertexData { get; private set; }
        public uint VertexStride { get; private set; }
        public uint PositionOffset { get; private set; }
        public PixelConverter PositionConverter { get; private set; }
        public int[] IndexData { get; private set; }
        public int[] VertexIndicesReferenced { get; private set; }
        public Topology Topology { get; private set; }
        public string ErrorString { get; private set; }
        public SummaryDataStruct SummaryData { get; private set; }

        /// <summary>One element: the position at offset 0 with as many floats as the stride holds.</summary>
        public VertexInputLayout GenerateFlatInputLayout(DeviceManager manager, byte[] vertexShaderByteCode)
        {
            return new VertexInputLayout((int)PositionOffset, (int)Math.Min(4, VertexStride / 4));
        }
    }

    /// <summary>The geometry of an erg with what each geometry stage (VS, HS, DS, GS) binds.</summary>
    public class PipelineGeometryLoader
    {
        internal volatile bool Cancelled;
        readonly Dictionary<ShaderStage, List<uint>> m_textures = new Dictionary<ShaderStage, List<uint>>();

        internal PipelineGeometryLoader(GeometryLoadingInfo info)
        {
            LoadingInfo = info;
        }

        public GeometryLoadingInfo LoadingInfo { get; private set; }
        public GeometryLoader GeometryLoader { get; private set; }
        public ShaderLoader VertexShaderLoader { get; private set; }
        public ShaderLoader HullShaderLoader { get; private set; }
        public ShaderLoader DomainShaderLoader { get; private set; }
        public ShaderLoader GeometryShaderLoader { get; private set; }
        public List<ConstantBufferBindings> VertexShaderConstantBufferBindingList { get; private set; }
        public List<ConstantBufferBindings> HullShaderConstantBufferBindingList { get; private set; }
        public List<ConstantBufferBindings> DomainShaderConstantBufferBindingList { get; private set; }
        public List<ConstantBufferBindings> GeometryShaderConstantBufferBindingList { get; private set; }
        public List<TextureLoader> VertexShaderTextureLoaders { get; private set; }
        public List<TextureLoader> HullShaderTextureLoaders { get; private set; }
        public List<TextureLoader> DomainShaderTextureLoaders { get; private set; }
        public List<TextureLoader> GeometryShaderTextureLoaders { get; private set; }

        public void Cancel()
        {
            Cancelled = true;
        }

        public int GetTextureSlot(ID texture, ShaderStage stage)
        {
            List<uint> list;
            return m_textures.TryGetValue(stage, out list) ? list.IndexOf(texture) : -1;
        }

        internal void Load(FrameDB db)
        {
            GeometryLoader = new GeometryLoader(db, LoadingInfo);
            State s = db.StateOfErg(LoadingInfo.ergId);
            if (s == null)
                return;
            List<string> codes = Stages.Codes(db.Capture);
            Func<string, ShaderLoader> shader = c =>
            {
                int i = codes.IndexOf(c);
                return i < 0 || s.Shaders[i] == 0 ? null : new ShaderLoader(s.Shaders[i]);
            };
            VertexShaderLoader = shader("VS");
            HullShaderLoader = shader("HS");
            DomainShaderLoader = shader("DS");
            GeometryShaderLoader = shader("GS");
            Func<ShaderLoader, List<ConstantBufferBindings>> buffers = l => l == null ? null
                : s.Erg.ConstantBuffers.Select((b, i) => new ConstantBufferBindings { constantBuffer = (byte[])db.Capture.Buffers[b].Data.Clone(), slot = (uint)i }).ToList();
            VertexShaderConstantBufferBindingList = buffers(VertexShaderLoader);
            HullShaderConstantBufferBindingList = buffers(HullShaderLoader);
            DomainShaderConstantBufferBindingList = buffers(DomainShaderLoader);
            GeometryShaderConstantBufferBindingList = buffers(GeometryShaderLoader);
            // Textures of the capture are read by the pixel stage; geometry stages bind none.
            VertexShaderTextureLoaders = new List<TextureLoader>();
            HullShaderTextureLoaders = new List<TextureLoader>();
            DomainShaderTextureLoaders = new List<TextureLoader>();
            GeometryShaderTextureLoaders = new List<TextureLoader>();
        }
    }

    public partial class ShaderLoader
    {
        /// <summary>The output topology the shader's text declares (e.g. triangle_cw, TriangleStream).</summary>
        public Topology DetectOutputTopology()
        {
            FrameDB.ShaderInfo info = LiaisonsBase.Db.ShaderText(m_id);
            string text = info == null ? "" : (info.Hlsl + "\n" + info.Il).ToLowerInvariant();
            if (text.Contains("pointstream") || text.Contains("output_point") || text.Contains("outputtopology(\"point\")"))
                return Topology.PointList;
            if (text.Contains("linestream") || text.Contains("output_line") || text.Contains("outputtopology(\"line\")"))
                return Topology.LineList;
            return Topology.TriangleList;
        }
    }

    public partial class TextureLoader
    {
        public ThreeD.Texture CreateTexture(ThreeDDevice device)
        {
            return Surfaces == null ? null : new ThreeD.Texture(device);
        }
    }

    /// <summary>The bytes of one constant buffer as an erg sees it.</summary>
    public class ConstantBufferLoader
    {
        internal volatile bool Cancelled;
        internal byte[] Data;

        public byte[] BinaryData { get { return Data ?? new byte[0]; } }

        public Action Cancel { get { return () => Cancelled = true; } }
    }
}
