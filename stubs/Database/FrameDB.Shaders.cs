// Stand-in for the frame database's shader queries: shader text of the capture and of shaders made
// by edits, shader profiles (delivered later on a worker thread with progress; cancellable) and the
// support checks of the profiler.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using DBCommon;
using Database.Liaisons;

namespace Database
{
    public partial class FrameDB
    {
        internal class ShaderInfo
        {
            public string Stage, Entry, Hlsl, Il, Asm;
            public List<ShaderDefine> Defines = new List<ShaderDefine>();
        }

        const uint MadeShaderIdBase = 0x60000000;
        readonly Dictionary<uint, ShaderInfo> m_madeShaders = new Dictionary<uint, ShaderInfo>();

        /// <summary>Code of a shader of the capture or of one made by an edit; null if unknown.</summary>
        internal ShaderInfo ShaderText(uint id)
        {
            lock (m_madeShaders)
            {
                ShaderInfo made;
                if (m_madeShaders.TryGetValue(id, out made))
                    return made;
            }
            CaptureShader s;
            if (Capture == null || !Capture.Shaders.TryGetValue(id, out s))
                return null;
            return new ShaderInfo
            {
                Stage = s.Stage, Entry = s.Entry, Hlsl = s.Hlsl, Il = s.Il, Asm = s.Section("ASM"),
                Defines = Defines(s.Get("defines", "")),
            };
        }

        static List<ShaderDefine> Defines(string text)
        {
            return (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(d =>
            {
                int eq = d.IndexOf('=');
                return new ShaderDefine { DefineName = (eq < 0 ? d : d.Substring(0, eq)).Trim(), DefineValue = eq < 0 ? "" : d.Substring(eq + 1).Trim() };
            }).ToList();
        }

        /// <summary>Instruction count: non-blank, non-comment lines of the IL (else of the HLSL).</summary>
        internal int ShaderLength(uint id)
        {
            ShaderInfo s = ShaderText(id);
            if (s == null)
                return 0;
            string text = s.Il.Length > 0 ? s.Il : s.Hlsl;
            return text.Split('\n').Count(l => l.Trim().Length > 0 && !l.Trim().StartsWith("//"));
        }

        internal ID MakeShader(uint from, string entry, string hlsl, string il, string defines)
        {
            ShaderInfo old = ShaderText(from);
            lock (m_madeShaders)
            {
                uint id = MadeShaderIdBase + (uint)m_madeShaders.Count;
                m_madeShaders[id] = new ShaderInfo
                {
                    Stage = old == null ? "PS" : old.Stage,
                    Entry = string.IsNullOrEmpty(entry) ? (old == null ? "main" : old.Entry) : entry,
                    Hlsl = hlsl ?? "", Il = il ?? "", Asm = "", Defines = Defines(defines),
                };
                return (ID)id;
            }
        }

        public void DestroyCreatedResourceAndDataDependencies(ID id)
        {
            lock (m_madeShaders)
                m_madeShaders.Remove(id);
        }

        public bool CheckShaderProfileSupport()
        {
            return Capture != null;
        }

        public bool CheckIsaSupport()
        {
            return Capture != null && Capture.Shaders.Values.Any(s => s.Section("ASM").Length > 0);
        }

        /// <summary>Profiles the shader bound at the stage of an erg: per-line clocks from the text.</summary>
        public ProfileResult GetShaderProfile(ID erg, List<ID> allErgs, VERSION version, ShaderStage stage,
            Action<ShaderProfile> done, Action<uint, uint> progress)
        {
            var result = new ProfileResult();
            State state = StateOfErg(erg);
            int slot = Stages.Codes(Capture).IndexOf(Stages.Code(stage));
            ShaderInfo info = state == null || slot < 0 ? null : ShaderText(state.Shaders[slot]);
            CaptureErg e = state == null ? null : state.Erg;
            LiaisonsBase.Later(() =>
            {
                string il = info == null ? "" : (info.Il.Length > 0 ? info.Il : info.Hlsl);
                string[] lines = ShaderLoader.Lines(il);
                uint total = (uint)Math.Max(1, lines.Length);
                for (uint i = 0; i < total; i += 8)
                {
                    if (result.Cancelled)
                        return;
                    if (progress != null)
                        progress(i, total);
                    Thread.Sleep(5);
                }
                if (result.Cancelled)
                    return;
                double work = 1;
                if (e != null)
                {
                    Rectangle r = e.Rect;
                    if (r.IsEmpty && e.RenderTargets.Count > 0)
                    {
                        CaptureTarget t = Capture.Targets[e.RenderTargets[0]];
                        r = new Rectangle(0, 0, t.Width, t.Height);
                    }
                    work = stage == ShaderStage.Pixel ? r.Width * (double)r.Height
                        : Math.Max(e.Vertices, e.Indices) * (double)Math.Max(1, e.Instances);
                }
                var profile = new ShaderProfile
                {
                    ILCodeBlocks = new Dictionary<int, ShaderProfile.CodeBlock> { { 0, new ShaderProfile.CodeBlock { Code = il } } },
                    GenASMCodeBlocks = new Dictionary<int, ShaderProfile.CodeBlock>(),
                    Work = Math.Max(1, work) / 1000.0,
                };
                if (info != null && info.Asm.Length > 0)
                    profile.GenASMCodeBlocks[0] = new ShaderProfile.CodeBlock { Code = info.Asm };
                if (progress != null)
                    progress(total, total);
                done(profile);
            });
            return result;
        }
    }
}
