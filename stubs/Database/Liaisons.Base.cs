// Stand-in for the frame database's liaison base and its loader factory ("MisterOfficer"): API facts
// (shader stages of the capture's API) and the asynchronous loaders for textures, render targets,
// geometry, constant buffers and not-a-draw images, all answered from the loaded capture.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DBCommon;
using Database.Elements;
using Database.IO;

namespace Database.Liaisons
{
    public class LiaisonsBase
    {
        static readonly Officer s_officer = new Officer();

        public static Officer MisterOfficer { get { return s_officer; } }

        internal uint ResourceId;

        /// <summary>The resource whose data this one shows (itself in this stand-in).</summary>
        public ID GetResourceDependencyID()
        {
            return (ID)ResourceId;
        }

        /// <summary>The data a resource view shows: the resource itself.</summary>
        public List<ID> GetDataDependencies()
        {
            return ResourceId == 0 ? new List<ID>() : new List<ID> { (ID)ResourceId };
        }

        public PixelConverter CreatePixelConverter()
        {
            return new PixelConverter(PixelConverter.Layout.RGBA8);
        }

        internal static FrameDB Db
        {
            get
            {
                FrameDB db = FrameDB.MrsCutie;
                if (db == null || db.Capture == null)
                    throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.FRAMEDB_LIAISON_TYPE_EXCEPTIONS, GT.MANAGED_RETURN.INVALID_LIAISON_OPERATION, "No capture is open.");
                return db;
            }
        }

        /// <summary>Runs work later on the thread pool, as the real library delivers its callbacks.</summary>
        internal static void Later(Action work)
        {
            ThreadPool.QueueUserWorkItem(_ => work());
        }
    }

    /// <summary>The loader factory and API facts.</summary>
    public class Officer
    {
        public List<ShaderStage> GetShaderStageList()
        {
            return Stages.Codes(LiaisonsBase.Db.Capture).Select(Stages.FromCode).ToList();
        }

        public int GetShaderStage(ShaderStage stage)
        {
            return Stages.Codes(LiaisonsBase.Db.Capture).IndexOf(Stages.Code(stage));
        }

        /// <summary>The stage's short name ("VS"): lower-cased, it starts the stage's assembly text.</summary>
        public string GetShaderStageString(ShaderStage stage)
        {
            return Stages.Code(stage);
        }

        public IEnumerable<string> GetShaderPipelineStages()
        {
            Capture cap = LiaisonsBase.Db.Capture;
            return Stages.Codes(cap).Select(c => Stages.Name(cap, c)).ToList();
        }

        public string GetShaderConstantsName()
        {
            Capture cap = LiaisonsBase.Db.Capture;
            return cap.IsGL ? "Uniforms" : cap.Api == "D3D9" ? "Shader Constants" : "Constant Buffers";
        }

        public string[] GetShaderPipelineStageFileExtensionFilters()
        {
            Capture cap = LiaisonsBase.Db.Capture;
            return Stages.Codes(cap).Select(c =>
            {
                string ext = "*." + c.ToLowerInvariant() + (cap.IsGL ? ";*.glsl" : ";*.hlsl") + ";*.txt";
                return Stages.Name(cap, c) + " (" + ext + ")|" + ext;
            }).ToArray();
        }

        public State SudoMakeMeAState(ID stateBlock)
        {
            FrameDB db = LiaisonsBase.Db;
            StateBlock sb = db.GetStateBlocks().FirstOrDefault(b => b.Id == stateBlock);
            return sb != null ? sb.MyLiaison : new State(db, null, false);
        }

        public TextureLoader SudoLoadMeATexture(ID unused, ID texture, TextureLoaderCallback done)
        {
            var loader = new TextureLoader(texture);
            FrameDB db = LiaisonsBase.Db;
            LiaisonsBase.Later(() =>
            {
                if (loader.Load(db))
                    done(loader);
            });
            return loader;
        }

        public Roustabout SudoRoustMe(List<ID> ergs)
        {
            return new Roustabout(LiaisonsBase.Db, ergs);
        }

        public void SudoLoadMeIntermediateRenderTargets(List<ID> renderTargets, List<Resource> resources, VERSION version,
            Action<IntermediateRenderTargetLoader> done)
        {
            var loader = new IntermediateRenderTargetLoader(LiaisonsBase.Db, version);
            LiaisonsBase.Later(() => done(loader));
        }

        public NotADrawLoader SudoLoadMeNotADraw(ID erg, List<LogEntry> calls, uint userData, Action<NotADrawLoader> done)
        {
            var loader = new NotADrawLoader(userData);
            FrameDB db = LiaisonsBase.Db;
            LiaisonsBase.Later(() =>
            {
                loader.Load(db, erg);
                if (!loader.Cancelled)
                    done(loader);
            });
            return loader;
        }

        public ConstantBufferLoader SudoLoadMeAConstantBuffer(ID erg, ID buffer, ConstantBufferType type, Action<object> done)
        {
            FrameDB db = LiaisonsBase.Db;
            CaptureBuffer b;
            if (!db.Capture.Buffers.TryGetValue(buffer, out b))
                return null;
            var loader = new ConstantBufferLoader();
            LiaisonsBase.Later(() =>
            {
                if (!loader.Cancelled)
                    loader.Data = (byte[])b.Data.Clone();
                done(loader);
            });
            return loader;
        }

        public void SudoLoadMeGeometry(GeometryLoadingInfo info, Action<GeometryLoader> done)
        {
            FrameDB db = LiaisonsBase.Db;
            // A draw without vertex data loads nothing: the caller gets no loader.
            LiaisonsBase.Later(() => { var loader = new GeometryLoader(db, info); done(loader.VertexData == null ? null : loader); });
        }

        public PipelineGeometryLoader SudoLoadMePipelineGeometry(GeometryLoadingInfo info, Action<PipelineGeometryLoader> done)
        {
            var loader = new PipelineGeometryLoader(info);
            FrameDB db = LiaisonsBase.Db;
            LiaisonsBase.Later(() =>
            {
                loader.Load(db);
                if (!loader.Cancelled)
                    done(loader);
            });
            return loader;
        }
    }

    /// <summary>Shader stages of each API in its slot order (GetShaders, GetShaderStage), by the capture's
    /// stage codes (VS, HS, DS, GS, PS, CS).</summary>
    internal static class Stages
    {
        static readonly string[] s_all = { "VS", "HS", "DS", "GS", "PS", "CS" };

        public static List<string> Codes(Capture cap)
        {
            switch (cap.Api)
            {
                case "D3D9": return new List<string> { "VS", "PS" };
                case "D3D10": return new List<string> { "VS", "GS", "PS" };
                // D3D11: D3D10's slots, then its own stages (the geometry code reads slot 1 as GS).
                case "D3D11": return new List<string> { "VS", "GS", "PS", "HS", "DS", "CS" };
                case "GLES": return new List<string> { "VS", "PS" };
                default: return s_all.ToList();
            }
        }

        public static string Code(ShaderStage stage)
        {
            return s_all[(int)stage];
        }

        public static ShaderStage FromCode(string code)
        {
            return (ShaderStage)Array.IndexOf(s_all, code);
        }

        public static string Name(Capture cap, string code)
        {
            string[] dx = { "Vertex Shader", "Hull Shader", "Domain Shader", "Geometry Shader", "Pixel Shader", "Compute Shader" };
            string[] gl = { "Vertex Shader", "Tessellation Control Shader", "Tessellation Evaluation Shader", "Geometry Shader", "Fragment Shader", "Compute Shader" };
            return (cap.IsGL ? gl : dx)[Array.IndexOf(s_all, code)];
        }

        /// <summary>D3D9: float registers, int registers for a buffer of u: data; else raw bytes.</summary>
        public static ConstantBufferType BufferType(Capture cap, CaptureBuffer buffer)
        {
            if (cap.Api != "D3D9")
                return ConstantBufferType.COMPUTE;
            return buffer.Get("data", "").StartsWith("u:") ? ConstantBufferType.ConstantI : ConstantBufferType.ConstantF;
        }
    }
}
