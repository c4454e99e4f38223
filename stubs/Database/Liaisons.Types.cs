// Stand-in for the frame database's liaison-side small types: enums, delegates, data-block shapes,
// property interfaces and the namespaces the program imports. Values come from the loaded capture.
using System;
using System.Collections.Generic;
using System.Drawing;
using DBCommon;
using Database.Elements;

namespace Database.Liaisons
{
    /// <summary>Shader stages; several spellings of one stage share a value.</summary>
    public enum ShaderStage
    {
        Vertex = 0, VertexShader = Vertex, STAGE_VS = Vertex,
        Hull = 1, STAGE_TESS_CONTROL = Hull, STAGE_HS = Hull,
        Domain = 2, STAGE_DS = Domain,
        Geometry = 3, STAGE_GS = Geometry,
        Pixel = 4, STAGE_PS = Pixel,
        Compute = 5, STAGE_CS = Compute,
    }

    public delegate void DataBlocksCallback(List<DataBlock> dataBlocks);
    public delegate void TextureLoaderCallback(TextureLoader loader);
    public delegate void RenderTargetReadyCallback(IntermediateRenderTargetLoader loader, ID rtId, ID rtViewId, ID ergId,
        SurfaceBitmap image, string dimensions, bool scaled);

    public interface INamedProperty
    {
        IEnumerable<string> GetNames();
        object GetProperty(string name);
    }

    public interface IGroupedNamedProperty : INamedProperty
    {
        string GetGroupDisplayString();
        uint GetGroupID();
        string GetGroupContributionString();
    }

    public class CaptureFileSystemInfo
    {
        internal CaptureFileSystemInfo(string date, string system)
        {
            CaptureDate = date ?? "";
            SystemInfo = system ?? "";
        }

        public string CaptureDate { get; private set; }
        public string SystemInfo { get; private set; }
    }

    public class ConstantBufferInfo
    {
        public ID id;
        public string name;
        public ConstantBufferType type;
    }

    public class ShaderDefine
    {
        public string DefineName { get; internal set; }
        public string DefineValue { get; internal set; }
    }

    /// <summary>The handle of a pushed experiment: Cancel stops the work it started.</summary>
    public class ElementResult
    {
        internal volatile bool Cancelled;
        public void Cancel() { Cancelled = true; }
    }

    /// <summary>The handle of a running shader profile.</summary>
    public class ProfileResult
    {
        internal volatile bool Cancelled;
        public void Cancel() { Cancelled = true; }
    }

    /// <summary>Sampler states shown in a property grid (D3D sampler slots of a state).</summary>
    public class SamplerStates
    {
    }

    public class ClipPlaneData
    {
        public class ClipPlane
        {
            public int index;
            public float[] plane = new float[4];
        }

        public List<ClipPlane> planes = new List<ClipPlane>();
    }

    public class Matrix
    {
        public int index;
        public float[][] data;
    }

    public class MatrixSet
    {
        public List<Matrix> matrices = new List<Matrix>();
    }

    public class PaletteData
    {
        public class Palette
        {
            public int index;
            /// <summary>Colours packed R in the lowest byte, then G, B, A.</summary>
            public uint[] colors;
        }

        public List<Palette> palettes = new List<Palette>();
    }
}

namespace Database.Liaisons.OpenGL.Structures
{
    public interface IGLNamedProperty
    {
        string GetKeyName();
        string[] GetNames();
        object GetProperty(string name);
    }
}

namespace Database.Liaisons.DX1x.Structures { }
namespace Database.Liaisons.DX9.Structures { }
namespace Database.Liaisons.OGL.Structures { }
namespace Database.Liaisons.XmlDataFormats { }
namespace Database.RenderTargetLogic.FlowAnalyzers { }
namespace Database.RenderTargetLogic.ResourceAnalyzers { }
namespace Database.RenderTargetLogic.ShaderAnalyzers { }

namespace Database.RenderTargetLogic
{
    public static class IDUtil
    {
        public static readonly ID NULL_ID = (ID)0u;
    }
}

namespace Database.Playback.State
{
    public enum D3DPRIMITIVETOPOLOGY : uint
    {
        POINTLIST = 1,
        LINELIST = 2,
        LINESTRIP = 3,
        TRIANGLELIST = 4,
        TRIANGLESTRIP = 5,
        TRIANGLEFAN = 6,
        LINELOOP = 7,
        PATCH = 33,
    }
}

namespace Database.Playback.Regions
{
    public enum RENDERING_OVERRIDES
    {
        DRAW_NOTHING = 1,
        MODIFIED_SCISSOR = 2,
        REPLACED_PIXEL_SHADER = 4,
        REPLACED_TEXTURE = 8,
    }
}

namespace Database
{
    public enum RENDER_TARGET_TYPE
    {
        COLOR,
        DEPTH,
        STENCIL,
        OVERDRAW,
    }
}

namespace DBCommon
{
    public enum CUSTOM_RENDERING_MODES
    {
        OFF,
        SOLID_COLOR,
        WIREFRAME,
        HIGHLIGHTED,
        DEPTH_BUFFER,
        OVERDRAW,
        CUSTOM_DEPTH_CLEAR,
    }

    [Flags]
    public enum FLAGS_OVERRIDE : uint
    {
        FLAGS_OVERRIDE_NONE = 0,
        FLAGS_OVERRIDE_DOMAIN_DS = 1,
        FLAGS_OVERRIDE_INSTANCE_GS = 2,
    }

    public delegate void PixelHistoryCallback(List<ID> ergs, List<byte> colors, List<uint> counts, List<byte> rejectMasks);
}

namespace Database
{
    /// <summary>Kind of a constant buffer: the D3D9 register files (float, int, bool: the program
    /// names them both ways) or COMPUTE for the raw buffers of D3D10+ and GL.</summary>
    public enum ConstantBufferType
    {
        VERTEX,
        PIXEL,
        INTERPOLANT,
        COMPUTE,
        ConstantF = VERTEX,
        ConstantI = PIXEL,
        ConstantB = INTERPOLANT,
    }
}
