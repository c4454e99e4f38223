// Stand-in for the frame database's capture reader: parses the stand-in's own plain-text capture
// format (see the README, "Capture format") into the model below. Internal to the library; every
// part of the library builds its answers from these objects. The loaded model is never edited:
// edits and experiments are kept by FrameDB next to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GT;

namespace Database
{
    /// <summary>One line of the file: a keyword, bare words and key=value fields in their order.</summary>
    internal class CaptureRecord
    {
        public string Keyword;
        public int Line;
        public List<string> Words = new List<string>();
        public List<KeyValuePair<string, string>> Pairs = new List<KeyValuePair<string, string>>();

        public bool Has(string key)
        {
            return Pairs.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Value of a field (the last one of that name), or def.</summary>
        public string Get(string key, string def = null)
        {
            for (int i = Pairs.Count - 1; i >= 0; i--)
            {
                if (string.Equals(Pairs[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return Pairs[i].Value;
            }
            return def;
        }

        public int GetInt(string key, int def = 0)
        {
            string v = Get(key);
            if (v == null)
                return def;
            int r;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r))
                throw Bad("'" + key + "' is not a number: " + v);
            return r;
        }

        public uint GetUInt(string key, uint def = 0)
        {
            return (uint)GetInt(key, (int)def);
        }

        public float GetFloat(string key, float def = 0)
        {
            string v = Get(key);
            if (v == null)
                return def;
            float r;
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                throw Bad("'" + key + "' is not a number: " + v);
            return r;
        }

        /// <summary>A comma-separated list of numbers ("10,11"); empty if the field is absent.</summary>
        public List<uint> GetUInts(string key)
        {
            var list = new List<uint>();
            string v = Get(key);
            if (string.IsNullOrEmpty(v))
                return list;
            foreach (string s in v.Split(','))
            {
                uint r;
                if (!uint.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r))
                    throw Bad("'" + key + "' is not a list of numbers: " + v);
                list.Add(r);
            }
            return list;
        }

        /// <summary>A rectangle written x,y,width,height; Rectangle.Empty if absent.</summary>
        public Rectangle GetRect(string key)
        {
            string v = Get(key);
            if (v == null)
                return Rectangle.Empty;
            List<uint> n = GetUInts(key);
            if (n.Count != 4)
                throw Bad("'" + key + "' must be x,y,width,height: " + v);
            return new Rectangle((int)n[0], (int)n[1], (int)n[2], (int)n[3]);
        }

        /// <summary>A colour written as 8 hex digits RRGGBBAA.</summary>
        public Color GetColor(string key, Color def)
        {
            string v = Get(key);
            if (v == null)
                return def;
            uint c;
            if (v.Length != 8 || !uint.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out c))
                throw Bad("'" + key + "' must be 8 hex digits RRGGBBAA: " + v);
            return Color.FromArgb((int)(c & 0xFF), (int)(c >> 24), (int)((c >> 16) & 0xFF), (int)((c >> 8) & 0xFF));
        }

        public ManagedException Bad(string what)
        {
            return Capture.FormatError(Line, what);
        }
    }

    internal class CaptureTexture : CaptureRecord
    {
        public uint Id;
        public string Name;
        public string Type;             // 2D, CUBE, 3D
        public int Width, Height, Depth, Mips, Faces;
        public string Format;
        public Color Fill;
        /// <summary>RGBA bytes of mip 0: every face (or slice) in turn, rows top to bottom.</summary>
        public byte[] Pixels;
    }

    internal class CaptureTarget : CaptureRecord
    {
        public uint Id;
        public string Name;
        public bool IsDepth;
        public int Width, Height;
        public string Format;
        public Color ClearColor;        // colour targets
        public float ClearDepth;        // depth targets
        public int ClearStencil;
    }

    internal class CaptureBuffer : CaptureRecord
    {
        public uint Id;
        public string Name;
        public string Kind;             // vertex, index, constant
        public int Stride;
        public byte[] Data;
    }

    internal class CaptureShader : CaptureRecord
    {
        public uint Id;
        public string Stage;            // VS, HS, DS, GS, PS, CS
        public string Name, Entry, Profile;
        /// <summary>Code text by section: "HLSL", "IL", "ASM" (those the file has).</summary>
        public Dictionary<string, string> Code = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Hlsl { get { return Section("HLSL"); } }
        public string Il { get { return Section("IL"); } }

        public string Section(string name)
        {
            string s;
            return Code.TryGetValue(name, out s) ? s : "";
        }

        /// <summary>Instruction count: non-blank, non-comment lines of the IL (else of the HLSL).</summary>
        public int Length
        {
            get
            {
                string text = Il.Length > 0 ? Il : Hlsl;
                return text.Split('\n').Count(l => l.Trim().Length > 0 && !l.Trim().StartsWith("//"));
            }
        }
    }

    internal class CaptureState : CaptureRecord
    {
        public uint Id;
        public string Name;
        /// <summary>The state values in file order (every field but id and name).</summary>
        public List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
    }

    internal class CaptureCall : CaptureRecord
    {
        public uint Id;
        public int Index;               // position in the frame's call list
        public string Name;
        public string Result;
        public uint ReturnValue;        // the HRESULT-like code of result= (bit 31 set: failed)
        public bool Failed;
        public List<KeyValuePair<string, string>> Params = new List<KeyValuePair<string, string>>();
        public CaptureErg Erg;          // the erg this call is (DRAW/CLEAR/COPY), else null
        public CaptureMarker Marker;    // the marker this call begins or ends, else null
        public bool IsMarkerBegin, IsMarkerEnd;
        public int ErgIndex = -1;       // the erg that closes this call (-1: calls after the last erg)

        /// <summary>The call as text: Name(value, value, ...).</summary>
        public string Text
        {
            get { return Name + "(" + string.Join(", ", Params.Select(p => p.Value)) + ")"; }
        }
    }

    internal class CaptureErg
    {
        public uint Id;                 // the id of its call
        public int Index;               // position among the ergs
        public string Kind;             // DRAW, CLEAR, COPY
        public CaptureCall Call;
        public List<CaptureCall> Calls = new List<CaptureCall>();   // the calls it closes, its own last
        public List<uint> RenderTargets = new List<uint>();         // rt=
        public uint DepthTarget;        // dsv= (0: none)
        public Rectangle Rect;          // rect= (x,y,w,h); empty: the whole target
        public Color Color;             // color= the colour it writes
        public float Depth;             // depth= the depth it writes
        public int Stencil;             // stencil=
        public Dictionary<string, uint> Shaders = new Dictionary<string, uint>();   // stage (VS..CS) -> id
        public uint State;              // state=
        public List<uint> VertexBuffers = new List<uint>();
        public uint IndexBuffer;
        public List<uint> Textures = new List<uint>();
        public List<uint> ConstantBuffers = new List<uint>();
        public string Topology;
        public int Vertices, Indices, Instances;
        public uint Source, Destination;    // COPY src=, dst=
        public Rectangle SourceRect;        // COPY srcrect=
    }

    internal class CaptureMarker
    {
        public uint Id;                 // the id of its begin call (markers sort among ergs by id)
        public string Name;
        public CaptureCall Begin, End;
        public CaptureMarker Parent;
        public int Depth;
        public int FirstErg = -1, LastErg = -1;     // erg indices inside the pair (-1: none)
    }

    /// <summary>A parsed capture file.</summary>
    internal class Capture
    {
        public const int SupportedFormatVersion = 1;

        public string Path;
        public CaptureRecord Header;
        public string Api;              // D3D9, D3D10, D3D11, D3D12, GL, GLES
        public string ApiVersion;       // version=
        public string FeatureLevel;     // featurelevel= (D3D10+)
        public int FormatVersion;       // format= (the capture format's own version)
        public string Process, Date, SystemInfo, Target, Product;
        public int Frame;

        public List<CaptureCall> Calls = new List<CaptureCall>();
        public List<CaptureErg> Ergs = new List<CaptureErg>();
        public List<CaptureMarker> Markers = new List<CaptureMarker>();
        public Dictionary<uint, CaptureTexture> Textures = new Dictionary<uint, CaptureTexture>();
        public Dictionary<uint, CaptureTarget> Targets = new Dictionary<uint, CaptureTarget>();
        public Dictionary<uint, CaptureBuffer> Buffers = new Dictionary<uint, CaptureBuffer>();
        public Dictionary<uint, CaptureShader> Shaders = new Dictionary<uint, CaptureShader>();
        public Dictionary<uint, CaptureState> States = new Dictionary<uint, CaptureState>();
        /// <summary>Every object of the file (texture, target, buffer, shader, state) by id.</summary>
        public Dictionary<uint, CaptureRecord> Objects = new Dictionary<uint, CaptureRecord>();
        /// <summary>The id of the device the calls are made on (the object of calls without object=).</summary>
        public uint DeviceId;
        /// <summary>The first id above every id of the file, its calls and device: free for the library.</summary>
        public uint FirstFreeId;

        public bool IsGL { get { return Api == "GL" || Api == "GLES"; } }

        static readonly string[] s_apis = { "D3D9", "D3D10", "D3D11", "D3D12", "GL", "GLES" };
        static readonly string[] s_stages = { "VS", "HS", "DS", "GS", "PS", "CS" };
        static readonly Dictionary<string, uint> s_results = new Dictionary<string, uint>
        {
            { "S_OK", 0 }, { "S_FALSE", 1 }, { "E_FAIL", 0x80004005 }, { "E_INVALIDARG", 0x80070057 },
            { "E_OUTOFMEMORY", 0x8007000E }, { "E_NOTIMPL", 0x80004001 }, { "DXGI_ERROR_INVALID_CALL", 0x887A0001 },
            { "D3DERR_INVALIDCALL", 0x8876086C },
        };

        public static ManagedException FormatError(int line, string what)
        {
            return new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_UI, MANAGED_RETURN.MANAGED_RET_ERR_BAD_FILE_FORMAT,
                "Bad capture file, line " + line + ": " + what);
        }

        /// <summary>
        /// Reads only the header record. Throws ManagedException: missing file (FILE_NOT_FOUND),
        /// empty file (EMPTY_FILE), not a capture (INVALID_FILE).
        /// </summary>
        public static CaptureRecord ReadHeader(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR, MANAGED_RETURN.MANAGED_RET_ERR_FILE_NOT_FOUND,
                    "Capture file not found: " + path);
            using (var reader = new StreamReader(path, Encoding.UTF8))
            {
                int lineNo = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNo++;
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#"))
                        continue;
                    CaptureRecord header = null;
                    try
                    {
                        header = Parse(t, lineNo, new CaptureRecord());
                    }
                    catch (ManagedException)
                    {
                    }
                    if (header == null || header.Keyword != "CAPTURE")
                        throw NotACapture(path);
                    return header;
                }
            }
            throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FILE_IO, MANAGED_RETURN.MANAGED_RET_ERR_EMPTY_FILE,
                "The capture file is empty: " + path);
        }

        static ManagedException NotACapture(string path)
        {
            return new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR, MANAGED_RETURN.MANAGED_RET_ERR_INVALID_FILE,
                "Not a capture file: " + path);
        }

        /// <summary>Parses the whole file; throws as ReadHeader, and BAD_FILE_FORMAT for a bad record.</summary>
        public static Capture Load(string path)
        {
            CaptureRecord header = ReadHeader(path);
            var cap = new Capture { Path = System.IO.Path.GetFullPath(path), Header = header };
            cap.ReadHeaderFields();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            var pending = new List<CaptureCall>();
            var open = new Stack<CaptureMarker>();
            bool seenHeader = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0 || t.StartsWith("#"))
                    continue;
                int lineNo = i + 1;
                if (!seenHeader)
                {
                    seenHeader = true;
                    continue;
                }
                string keyword = t.Split(' ', '\t')[0];
                switch (keyword)
                {
                    case "TEXTURE":
                        cap.AddObject(cap.Textures, cap.ReadTexture(Parse(t, lineNo, new CaptureTexture())));
                        break;
                    case "RENDERTARGET":
                    case "DEPTHTARGET":
                        cap.AddObject(cap.Targets, ReadTarget(Parse(t, lineNo, new CaptureTarget())));
                        break;
                    case "BUFFER":
                        cap.AddObject(cap.Buffers, ReadBuffer(Parse(t, lineNo, new CaptureBuffer())));
                        break;
                    case "STATE":
                        cap.AddObject(cap.States, ReadState(Parse(t, lineNo, new CaptureState())));
                        break;
                    case "SHADER":
                        cap.AddObject(cap.Shaders, ReadShader(Parse(t, lineNo, new CaptureShader()), lines, ref i));
                        break;
                    case "CALL":
                    case "DRAW":
                    case "CLEAR":
                    case "COPY":
                    case "MARKER":
                        {
                            var call = ReadCall(Parse(t, lineNo, new CaptureCall()));
                            call.Index = cap.Calls.Count;
                            cap.Calls.Add(call);
                            pending.Add(call);
                            if (keyword == "MARKER")
                                cap.ReadMarker(call, open);
                            else if (keyword != "CALL")
                            {
                                cap.ReadErg(call, pending);
                                pending.Clear();
                            }
                            break;
                        }
                    default:
                        throw FormatError(lineNo, "unknown record " + keyword);
                }
            }
            if (open.Count > 0)
                throw FormatError(open.Peek().Begin.Line, "MARKER begin without MARKER end");
            cap.AssignIds();
            cap.Check();
            return cap;
        }

        void ReadHeaderFields()
        {
            Api = (Header.Get("api") ?? "").ToUpperInvariant();
            if (Api == "OPENGL")
                Api = "GL";
            if (!s_apis.Contains(Api))
                throw Header.Bad("unknown api '" + Header.Get("api") + "'");
            ApiVersion = Header.Get("version", "");
            FeatureLevel = Header.Get("featurelevel", ApiVersion);
            FormatVersion = Header.GetInt("format", 1);
            Process = Header.Get("process", "");
            Frame = Header.GetInt("frame", 0);
            Date = Header.Get("date", "");
            SystemInfo = Header.Get("system", "");
            Target = Header.Get("target", "");
            Product = Header.Get("product", "");
            if (FormatVersion > SupportedFormatVersion)
                throw new ManagedException(MANAGED_ERROR_CLASS.MANAGED_ERR_CLASS_FRAMEWORK_ERROR, MANAGED_RETURN.MANAGED_RET_ERR_UNSUPPORTED_FILE_VERSION,
                    "Capture format version " + FormatVersion + " is newer than this library reads (" + SupportedFormatVersion + ").");
        }

        void AddObject<T>(Dictionary<uint, T> table, T rec) where T : CaptureRecord
        {
            uint id = rec.GetUInt("id");
            if (id == 0)
                throw rec.Bad(rec.Keyword + " needs an id above 0");
            if (Objects.ContainsKey(id))
                throw rec.Bad("id " + id + " is used twice");
            Objects[id] = rec;
            table[id] = rec;
        }

        CaptureTexture ReadTexture(CaptureTexture t)
        {
            t.Id = t.GetUInt("id");
            t.Name = t.Get("name", "Texture" + t.Id);
            t.Type = t.Get("type", "2D").ToUpperInvariant();
            t.Width = t.GetInt("w", 1);
            t.Height = t.GetInt("h", 1);
            t.Depth = t.GetInt("depth", 1);
            t.Mips = t.GetInt("mips", 1);
            t.Faces = t.GetInt("faces", t.Type == "CUBE" ? 6 : 1);
            t.Format = t.Get("format", "R8G8B8A8_UNORM");
            t.Fill = t.GetColor("fill", Color.Black);
            if (t.Width <= 0 || t.Height <= 0 || t.Depth <= 0 || t.Mips <= 0 || t.Faces <= 0)
                throw t.Bad("texture sizes must be above 0");
            int size = t.Width * t.Height * 4 * t.Depth * t.Faces;
            t.Pixels = new byte[size];
            byte[] given = Hex(t, t.Get("pixels", ""));
            if (given.Length > size || given.Length % 4 != 0)
                throw t.Bad("pixels: " + given.Length + " bytes, expected up to " + size + " (RGBA)");
            Array.Copy(given, t.Pixels, given.Length);
            for (int i = given.Length; i < size; i += 4)
            {
                t.Pixels[i] = t.Fill.R;
                t.Pixels[i + 1] = t.Fill.G;
                t.Pixels[i + 2] = t.Fill.B;
                t.Pixels[i + 3] = t.Fill.A;
            }
            return t;
        }

        static CaptureTarget ReadTarget(CaptureTarget t)
        {
            t.Id = t.GetUInt("id");
            t.IsDepth = t.Keyword == "DEPTHTARGET";
            t.Name = t.Get("name", (t.IsDepth ? "Depth" : "RenderTarget") + t.Id);
            t.Width = t.GetInt("w", 1);
            t.Height = t.GetInt("h", 1);
            t.Format = t.Get("format", t.IsDepth ? "D24_UNORM_S8_UINT" : "R8G8B8A8_UNORM");
            if (t.Width <= 0 || t.Height <= 0)
                throw t.Bad("target sizes must be above 0");
            if (t.IsDepth)
            {
                t.ClearDepth = t.GetFloat("clear", 1.0f);
                t.ClearStencil = t.GetInt("stencil", 0);
            }
            else
            {
                t.ClearColor = t.GetColor("clear", Color.Black);
            }
            return t;
        }

        static CaptureBuffer ReadBuffer(CaptureBuffer b)
        {
            b.Id = b.GetUInt("id");
            b.Name = b.Get("name", "Buffer" + b.Id);
            b.Kind = b.Get("kind", "vertex").ToLowerInvariant();
            if (b.Kind != "vertex" && b.Kind != "index" && b.Kind != "constant")
                throw b.Bad("buffer kind must be vertex, index or constant");
            b.Stride = b.GetInt("stride", b.Kind == "index" ? 4 : 16);
            string data = b.Get("data", "");
            var bytes = new List<byte>();
            if (data.Length > 0)
            {
                if (data.Length < 2 || data[1] != ':')
                    throw b.Bad("data must start with f:, u: or x:");
                string body = data.Substring(2);
                switch (data[0])
                {
                    case 'f':
                        foreach (string s in body.Split(','))
                        {
                            float f;
                            if (!float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                                throw b.Bad("not a float: " + s);
                            bytes.AddRange(BitConverter.GetBytes(f));
                        }
                        break;
                    case 'u':
                        foreach (string s in body.Split(','))
                        {
                            uint u;
                            if (!uint.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out u))
                                throw b.Bad("not an unsigned number: " + s);
                            bytes.AddRange(BitConverter.GetBytes(u));
                        }
                        break;
                    case 'x':
                        bytes.AddRange(Hex(b, body));
                        break;
                    default:
                        throw b.Bad("data must start with f:, u: or x:");
                }
            }
            b.Data = bytes.ToArray();
            return b;
        }

        static CaptureState ReadState(CaptureState s)
        {
            s.Id = s.GetUInt("id");
            s.Name = s.Get("name", "State" + s.Id);
            foreach (var p in s.Pairs)
            {
                if (!string.Equals(p.Key, "id", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.Key, "name", StringComparison.OrdinalIgnoreCase))
                    s.Values.Add(p);
            }
            return s;
        }

        static CaptureShader ReadShader(CaptureShader s, string[] lines, ref int i)
        {
            s.Id = s.GetUInt("id");
            s.Stage = s.Get("stage", "").ToUpperInvariant();
            if (!s_stages.Contains(s.Stage))
                throw s.Bad("shader stage must be one of " + string.Join(", ", s_stages));
            s.Name = s.Get("name", s.Stage + s.Id);
            s.Entry = s.Get("entry", "main");
            s.Profile = s.Get("profile", "");
            string section = "HLSL";
            var text = new StringBuilder();
            for (i = i + 1; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t == "ENDSHADER" || t == "HLSL" || t == "IL" || t == "ASM")
                {
                    if (text.Length > 0)
                        s.Code[section] = text.ToString();
                    text.Clear();
                    if (t == "ENDSHADER")
                        return s;
                    section = t;
                    continue;
                }
                text.Append(lines[i].TrimEnd('\r')).Append('\n');
            }
            throw s.Bad("SHADER without ENDSHADER");
        }

        static CaptureCall ReadCall(CaptureCall c)
        {
            c.Name = c.Get("name", c.Keyword == "MARKER" ? (c.Words.Contains("end") ? "EndEvent" : "BeginEvent") : null);
            if (string.IsNullOrEmpty(c.Name))
                throw c.Bad(c.Keyword + " needs a name");
            c.Result = c.Get("result", "S_OK");
            uint code;
            if (c.Result.StartsWith("0x") && uint.TryParse(c.Result.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                c.ReturnValue = code;
            else if (!s_results.TryGetValue(c.Result, out c.ReturnValue))
                c.ReturnValue = c.Result.StartsWith("S_") || c.Result == "GL_NO_ERROR" ? 0 : 0x80004005u;
            c.Failed = (c.ReturnValue & 0x80000000u) != 0;
            string p = c.Get("params", "");
            if (p.Length > 0)
                c.Params = Parse("P " + p, c.Line, new CaptureRecord()).Pairs;
            return c;
        }

        void ReadMarker(CaptureCall call, Stack<CaptureMarker> open)
        {
            if (call.Words.Contains("begin"))
            {
                string label = call.Get("label", call.Params.Count > 0 ? call.Params[call.Params.Count - 1].Value : "Marker");
                if (call.Params.Count == 0)
                    call.Params.Add(new KeyValuePair<string, string>("Name", label));
                var m = new CaptureMarker
                {
                    Name = label,
                    Begin = call,
                    Parent = open.Count > 0 ? open.Peek() : null,
                    Depth = open.Count,
                };
                Markers.Add(m);
                open.Push(m);
                call.Marker = m;
                call.IsMarkerBegin = true;
            }
            else if (call.Words.Contains("end"))
            {
                if (open.Count == 0)
                    throw call.Bad("MARKER end without MARKER begin");
                CaptureMarker m = open.Pop();
                m.End = call;
                call.Marker = m;
                call.IsMarkerEnd = true;
            }
            else
            {
                throw call.Bad("MARKER must be MARKER begin or MARKER end");
            }
        }

        void ReadErg(CaptureCall call, List<CaptureCall> pending)
        {
            var e = new CaptureErg { Index = Ergs.Count, Kind = call.Keyword, Call = call };
            e.Calls.AddRange(pending);
            foreach (var c in pending)
                c.ErgIndex = e.Index;
            call.Erg = e;
            e.RenderTargets = call.GetUInts("rt");
            e.DepthTarget = call.GetUInt("dsv");
            e.Rect = call.GetRect("rect");
            e.Color = call.GetColor("color", Color.White);
            e.Depth = call.GetFloat("depth", 0.5f);
            e.Stencil = call.GetInt("stencil", 0);
            foreach (string st in s_stages)
            {
                uint id = call.GetUInt(st.ToLowerInvariant());
                if (id != 0)
                    e.Shaders[st] = id;
            }
            e.State = call.GetUInt("state");
            e.VertexBuffers = call.GetUInts("vb");
            e.IndexBuffer = call.GetUInt("ib");
            e.Textures = call.GetUInts("tex");
            e.ConstantBuffers = call.GetUInts("cb");
            e.Topology = call.Get("topology", e.Kind == "DRAW" ? "TRIANGLELIST" : "").ToUpperInvariant();
            e.Vertices = call.GetInt("vertices", 0);
            e.Indices = call.GetInt("indices", 0);
            e.Instances = call.GetInt("instances", 1);
            e.Source = call.GetUInt("src");
            e.Destination = call.GetUInt("dst");
            e.SourceRect = call.GetRect("srcrect");
            foreach (CaptureMarker m in Markers)
            {
                if (m.End == null)
                {
                    if (m.FirstErg < 0)
                        m.FirstErg = e.Index;
                    m.LastErg = e.Index;
                }
            }
            Ergs.Add(e);
        }

        void AssignIds()
        {
            uint max = Objects.Keys.DefaultIfEmpty(0u).Max();
            uint next = (max / 1000 + 1) * 1000;
            foreach (CaptureCall c in Calls)
            {
                c.Id = next++;
                if (c.Erg != null)
                    c.Erg.Id = c.Id;
            }
            foreach (CaptureMarker m in Markers)
                m.Id = m.Begin.Id;
            DeviceId = next++;
            FirstFreeId = next;
        }

        /// <summary>Every id an erg refers to must be an object of the right kind.</summary>
        void Check()
        {
            foreach (CaptureErg e in Ergs)
            {
                CaptureCall c = e.Call;
                foreach (uint rt in e.RenderTargets)
                    Need(c, Targets, rt, "rt", t => !t.IsDepth);
                if (e.DepthTarget != 0)
                    Need(c, Targets, e.DepthTarget, "dsv", t => t.IsDepth);
                foreach (var s in e.Shaders)
                    Need(c, Shaders, s.Value, s.Key.ToLowerInvariant(), sh => sh.Stage == s.Key);
                if (e.State != 0)
                    Need(c, States, e.State, "state", st => true);
                foreach (uint b in e.VertexBuffers)
                    Need(c, Buffers, b, "vb", x => x.Kind == "vertex");
                if (e.IndexBuffer != 0)
                    Need(c, Buffers, e.IndexBuffer, "ib", x => x.Kind == "index");
                foreach (uint b in e.ConstantBuffers)
                    Need(c, Buffers, b, "cb", x => x.Kind == "constant");
                foreach (uint t in e.Textures)
                    Need(c, Textures, t, "tex", x => true);
                if (e.Kind == "COPY")
                {
                    if (!Objects.ContainsKey(e.Source) || !Objects.ContainsKey(e.Destination))
                        throw c.Bad("COPY needs src= and dst= of a texture or target");
                }
                else if (e.RenderTargets.Count == 0 && e.DepthTarget == 0)
                {
                    throw c.Bad(e.Kind + " needs rt= or dsv=");
                }
            }
        }

        static void Need<T>(CaptureCall c, Dictionary<uint, T> table, uint id, string key, Func<T, bool> ok)
        {
            T o;
            if (!table.TryGetValue(id, out o) || !ok(o))
                throw c.Bad(key + "=" + id + " is not an object of the right kind");
        }

        static byte[] Hex(CaptureRecord r, string s)
        {
            s = s.Replace(" ", "").Replace(",", "");
            if (s.Length % 2 != 0)
                throw r.Bad("hex data needs an even number of digits");
            var bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                    throw r.Bad("not hex: " + s.Substring(i * 2, 2));
            }
            return bytes;
        }

        /// <summary>Splits a record line: keyword, then bare words and key=value (value "quoted", \" and \\ escaped).</summary>
        static T Parse<T>(string line, int lineNo, T rec) where T : CaptureRecord
        {
            rec.Line = lineNo;
            int i = 0;
            var sb = new StringBuilder();
            bool first = true;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i]))
                    i++;
                if (i >= line.Length)
                    break;
                int start = i;
                while (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != '=')
                    i++;
                string key = line.Substring(start, i - start);
                if (first)
                {
                    rec.Keyword = key;
                    first = false;
                    continue;
                }
                if (i >= line.Length || line[i] != '=')
                {
                    rec.Words.Add(key);
                    continue;
                }
                i++;
                sb.Clear();
                if (i < line.Length && line[i] == '"')
                {
                    i++;
                    while (true)
                    {
                        if (i >= line.Length)
                            throw FormatError(lineNo, "unterminated quote after " + key + "=");
                        char ch = line[i++];
                        if (ch == '"')
                            break;
                        if (ch == '\\' && i < line.Length)
                            ch = line[i++];
                        sb.Append(ch);
                    }
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                        sb.Append(line[i++]);
                }
                if (key.Length == 0)
                    throw FormatError(lineNo, "'=' without a name");
                rec.Pairs.Add(new KeyValuePair<string, string>(key, sb.ToString()));
            }
            return rec;
        }
    }
}
