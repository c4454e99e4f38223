// Stand-in for the 3-D device library: the enums and small value types that the Geometry tab
// and the frame database share with the replay device.
namespace ThreeD
{
    /// <summary>
    /// Primitive topologies. The upper-case names are aliases of the same values. A patch list
    /// with k control points is Patch1 + (k - 1).
    /// </summary>
    public enum Topology
    {
        InvalidOrUnspecified = 0,
        UNDEFINED = InvalidOrUnspecified,
        PointList = 1,
        POINT_LIST = PointList,
        LineList = 2,
        LINE_LIST = LineList,
        LineStrip = 3,
        TriangleList = 4,
        TRIANGLE_LIST = TriangleList,
        TriangleStrip = 5,
        LineListAdjacency = 10,
        LineStripAdjacency = 11,
        TriangleListAdjacency = 12,
        TriangleStripAdjacency = 13,
        QuadList = 14,
        Patch1 = 33,
        PATCH_LIST_1_CP = Patch1,
    }

    /// <summary>Shader stages in pipeline order.</summary>
    public enum PipelineStage
    {
        VertexShader,
        HullShader,
        DomainShader,
        GeometryShader,
    }

    /// <summary>Device capability levels, ordered so that a higher level compares greater.</summary>
    public enum ThreeDFeatureLevel
    {
        Level10_0,
        Level11_0,
    }

    public class Vector
    {
        public Vector(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float W { get; }
    }

    /// <summary>Where the position lies in each vertex: a byte offset and a count of 32-bit floats (1 to 4).</summary>
    public class VertexInputLayout
    {
        public VertexInputLayout(int positionOffset, int positionComponents)
        {
            PositionOffset = positionOffset;
            PositionComponents = positionComponents;
        }

        internal int PositionOffset { get; }
        internal int PositionComponents { get; }
    }

    /// <summary>A captured constant buffer and the slot it was bound to.</summary>
    public class ConstantBufferBindings
    {
        public byte[] constantBuffer;
        public uint slot;
    }

    /// <summary>Shaders for a replay: captured bytecode per stage, generated source, and entry points in it.</summary>
    public class ShaderSet
    {
        public byte[] bytecodeVS;
        public byte[] bytecodeHS;
        public byte[] bytecodeDS;
        public byte[] bytecodeGS;
        public string Code { get; set; }
        public string HS { get; set; }
        public string DS { get; set; }
        public string GS { get; set; }
    }

    public class RenderingOptions
    {
        public float FeatureLevel { get; set; }
        public float[] FeatureLevelFallback { get; set; }
    }
}
