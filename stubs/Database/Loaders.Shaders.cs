// Stand-in for the frame database's shader side: a shader's code (HLSL, IL, ASM text of the capture),
// "compile" and "assemble" of edited text into a new shader (a plain check: balanced brackets and,
// for compile, the entry point; else an error text), and shader profiles worked out from the text:
// each line costs its token count times the erg's work (pixels for pixel shaders, vertices else).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DBCommon;

namespace Database.Liaisons
{
    public partial class ShaderLoader
    {
        /// <summary>The shader's entry point and its byte code (the IL text as bytes here).</summary>
        public class Code
        {
            public string EntryPoint { get; internal set; }
            public byte[] ByteCode { get; internal set; }
        }

        readonly ID m_id;
        ID m_lastMade;

        /// <summary>A loader for a shader of the open capture (or one made by an edit).</summary>
        public ShaderLoader(ID shader)
        {
            m_id = shader;
            FrameDB.ShaderInfo info = LiaisonsBase.Db.ShaderText(shader);
            ShaderData = new Code
            {
                EntryPoint = info == null ? "main" : info.Entry,
                ByteCode = Encoding.UTF8.GetBytes(info == null ? "" : info.Il),
            };
            ShaderDefines = info == null ? new List<ShaderDefine>() : info.Defines;
        }

        public Code ShaderData { get; private set; }
        public List<ShaderDefine> ShaderDefines { get; private set; }

        /// <summary>The capture's HLSL lines (null when it has none) and IL lines of the shader.</summary>
        public void GetShaderILAndHLSLText(out string[] hlsl, out string[] il)
        {
            FrameDB.ShaderInfo info = LiaisonsBase.Db.ShaderText(m_id);
            hlsl = info == null || info.Hlsl.Length == 0 ? null : Lines(info.Hlsl);
            il = info == null ? new string[0] : Lines(info.Il.Length > 0 ? info.Il : info.Hlsl);
        }

        internal static string[] Lines(string text)
        {
            return text.Replace("\r", "").TrimEnd('\n').Split('\n');
        }

        static string CheckBrackets(string text)
        {
            var open = new Stack<char>();
            int line = 1;
            foreach (char c in text)
            {
                if (c == '\n')
                    line++;
                else if (c == '(' || c == '{' || c == '[')
                    open.Push(c);
                else if (c == ')' || c == '}' || c == ']')
                {
                    char want = c == ')' ? '(' : c == '}' ? '{' : '[';
                    if (open.Count == 0 || open.Pop() != want)
                        return string.Format(CultureInfo.InvariantCulture, "line {0}: error X3000: unexpected '{1}'", line, c);
                }
            }
            return open.Count > 0 ? string.Format(CultureInfo.InvariantCulture, "line {0}: error X3000: '{1}' is not closed", line, open.Peek()) : null;
        }

        public ID CompileAndMakeShader(List<ID> ergs, string source, string defines, string includePath, string entryPoint, ref string errors)
        {
            errors = CheckBrackets(source ?? "");
            if (errors == null && !Regex.IsMatch(source, @"\b" + Regex.Escape(entryPoint ?? "") + @"\s*\("))
                errors = "error X3501: '" + entryPoint + "': entrypoint not found";
            if (errors != null)
                return (ID)0u;
            return m_lastMade = LiaisonsBase.Db.MakeShader(m_id, entryPoint, source, "", defines);
        }

        public ID AssembleAndMakeShader(string source, string defines, string entryPoint, ref string errors)
        {
            string text = source ?? "";
            errors = CheckBrackets(text);
            if (errors == null && text.Split('\n').All(l => l.Trim().Length == 0 || l.Trim().StartsWith("//")))
                errors = "error X2000: no instructions";
            if (errors != null)
                return (ID)0u;
            return m_lastMade = LiaisonsBase.Db.MakeShader(m_id, entryPoint, "", text, defines);
        }

        /// <summary>The plain compile keeps every constant where it was.</summary>
        public bool DetectConstantRegisterReassignments(ref List<string> originalMappings)
        {
            return false;
        }

        public ID RemapConstants()
        {
            return m_lastMade;
        }

        /// <summary>Finds the output written with a position semantic in the shader's text.</summary>
        public bool BestGuessAtPositionOutputRegister(ref string semantic, ref uint register, ref uint mask)
        {
            FrameDB.ShaderInfo info = LiaisonsBase.Db.ShaderText(m_id);
            string text = info == null ? "" : info.Hlsl + "\n" + info.Il;
            Match m = Regex.Match(text, @"\b(SV_Position|POSITION\d*|gl_Position)\b", RegexOptions.IgnoreCase);
            if (!m.Success)
                return false;
            semantic = m.Value;
            register = 0;
            mask = 0xF;
            return true;
        }
    }

    /// <summary>A profiled shader: its code blocks (IL and, when the capture has it, ASM) and per-line clocks.</summary>
    public class ShaderProfile
    {
        public class CodeBlock
        {
            public string Code { get; internal set; }
        }

        public Dictionary<int, CodeBlock> ILCodeBlocks { get; internal set; }
        public Dictionary<int, CodeBlock> GenASMCodeBlocks { get; internal set; }
        internal double Work;
    }

    /// <summary>Turns a profile into per-line timings.</summary>
    public class ProfileProcessor
    {
        readonly ShaderProfile m_profile;
        Dictionary<int, double> m_il = new Dictionary<int, double>();
        Dictionary<int, double> m_asm = new Dictionary<int, double>();

        public ProfileProcessor(ShaderProfile profile)
        {
            m_profile = profile;
            FilteredILShaderText = profile.ILCodeBlocks.Count > 0 ? profile.ILCodeBlocks.First().Value.Code : "";
        }

        public string FilteredILShaderText { get; private set; }

        public void ComputeLineTimingInfo()
        {
            m_il = Timings(FilteredILShaderText);
            m_asm = m_profile.GenASMCodeBlocks.Count > 0 ? Timings(m_profile.GenASMCodeBlocks.First().Value.Code) : new Dictionary<int, double>();
        }

        Dictionary<int, double> Timings(string text)
        {
            var map = new Dictionary<int, double>();
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int tokens = Tokens(lines[i]);
                if (tokens > 0)
                    map[i] = tokens * m_profile.Work;
            }
            return map;
        }

        /// <summary>Tokens of a code line: words, numbers and operators, without comments.</summary>
        internal static int Tokens(string line)
        {
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0)
                line = line.Substring(0, c);
            return Regex.Matches(line, @"[A-Za-z_][\w\.]*|\d[\w\.]*|[^\s\w,;]").Count;
        }

        public IEnumerable<KeyValuePair<int, double>> GetILLineTraces()
        {
            return m_il.ToList();
        }

        public IEnumerable<KeyValuePair<int, double>> GetGenAsmLineTraces()
        {
            return m_asm.ToList();
        }
    }
}
