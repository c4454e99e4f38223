// Stand-in for the frame database's elements: log entries (the captured calls), ergs (draws, clears,
// copies), markers and regions, each with the "liaison" object that answers API-specific questions.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using DBCommon;

namespace Database.Elements
{
    /// <summary>One captured call.</summary>
    public class LogEntry
    {
        internal LogEntry(uint id, LogEntryLiaison liaison)
        {
            Id = id;
            MyLiaison = liaison;
        }

        public ID Id { get; private set; }
        public LogEntryLiaison MyLiaison { get; private set; }

        /// <summary>DEVICE for an erg's own call, CALL for the others.</summary>
        public CALL_TYPE Type
        {
            get { return MyLiaison.Call != null && MyLiaison.Call.Erg != null ? CALL_TYPE.DEVICE : CALL_TYPE.CALL; }
        }
    }

    /// <summary>A log entry as the lists show it: a call, an erg, a marker or a region.</summary>
    public class Element : LogEntry
    {
        internal Element(uint id, LogEntryLiaison liaison) : base(id, liaison)
        {
        }
    }

    public class Erg : Element
    {
        internal Erg(uint id, LogEntryLiaison liaison) : base(id, liaison)
        {
        }
    }

    /// <summary>The begin call of a marker pair.</summary>
    public class Marker : Element
    {
        internal Marker(uint id, LogEntryLiaison liaison, string name) : base(id, liaison)
        {
            Name = name;
        }

        public new uint Id { get { return base.Id; } }
        public string Name { get; private set; }
    }

    /// <summary>A run of ergs: the whole frame, a marker pair, or the ergs drawing into one render target.</summary>
    public class Region : Element
    {
        internal Region(uint id, string name, CaptureErg first, CaptureErg last)
            : base(id, new LogEntryLiaison(name))
        {
            ErgStart = first.Id;
            ErgEnd = last.Id;
            FirstIndex = first.Index;
            LastIndex = last.Index;
        }

        internal int FirstIndex, LastIndex;

        public ID ErgStart { get; private set; }
        public ID ErgEnd { get; private set; }
        public int ErgCount { get { return LastIndex - FirstIndex + 1; } }
    }

    /// <summary>The state an erg draws with (the liaisons are the state code's, see State.cs).</summary>
    public class StateBlock
    {
        internal StateBlock(ID id, Liaisons.State liaison, Liaisons.State original)
        {
            Id = id;
            MyLiaison = liaison;
            MyOriginalLiaison = original;
        }

        public ID Id { get; private set; }
        public Liaisons.State MyLiaison { get; private set; }
        public Liaisons.State MyOriginalLiaison { get; private set; }
    }

    /// <summary>Clip planes, matrices, palettes or lights of a state (see Liaisons.DataBlocks.cs).</summary>
    public class DataBlock
    {
        internal DataBlock(ID id, Liaisons.DataBlockLiaison liaison)
        {
            Id = id;
            MyLiaison = liaison;
        }

        public ID Id { get; private set; }
        public Liaisons.DataBlockLiaison MyLiaison { get; private set; }
    }

    public enum DEVICE_SPECIFIC_INFO : uint
    {
        MASTER_AVAILABLE = 1,
        EVENTS_USED = 2,
        DEPTH_STENCIL_AVAILABLE = 4,
    }

    /// <summary>Bar types of the per-stage parts of an erg's bar: the VS, PS, GS, HS, DS and CS entries of the bar graphs' type lists.</summary>
    public enum GraphSubCallTypes
    {
        RenderTVertex_CUSTOM = 3,
        RenderTGeometry_Hull_CUSTOM = 6,
        RenderTGeometry_Domain_CUSTOM = 7,
        RenderTGeometry_CUSTOM = 5,
        RenderTPixel_CUSTOM = 4,
        RenderTCompute_CUSTOM = 9,
    }

    /// <summary>The API-specific side of a call (or the name of a region).</summary>
    public class LogEntryLiaison
    {
        readonly FrameDB m_db;
        readonly Capture m_cap;
        readonly string m_name;
        internal readonly CaptureCall Call;

        internal LogEntryLiaison(FrameDB db, Capture cap, CaptureCall call)
        {
            m_db = db;
            m_cap = cap;
            Call = call;
            m_name = call.Marker != null ? call.Marker.Name : null;
        }

        internal LogEntryLiaison(string regionName)
        {
            m_name = regionName;
        }

        /// <summary>The call's name; with its parameter values too when full.</summary>
        public string GetCall(bool full = false)
        {
            if (Call == null)
                return m_name ?? "";
            return full ? Call.Text : Call.Name;
        }

        /// <summary>The parameters by name; returnValue: the call's result code (bit 31: failed).</summary>
        public NameValueCollection GetParams(out uint returnValue)
        {
            var nv = new NameValueCollection();
            returnValue = Call == null ? 0 : Call.ReturnValue;
            if (Call != null)
            {
                foreach (var p in Call.Params)
                    nv.Add(p.Key, p.Value);
            }
            return nv;
        }

        /// <summary>Every captured call is made by the application itself (none is nested in another).</summary>
        public uint GetParentId()
        {
            return 0;
        }

        /// <summary>The object the call is made on: object= of the call, else the device.</summary>
        public uint GetObjectId()
        {
            if (Call == null)
                return 0;
            uint obj = Call.GetUInt("object");
            return obj != 0 ? obj : m_cap.DeviceId;
        }

        public CALL_SUB_TYPE GetCallSubType()
        {
            if (Call == null)
                return CALL_SUB_TYPE.NONE;
            string n = Call.Name;
            if (Call.Erg != null)
            {
                switch (Call.Erg.Kind)
                {
                    case "CLEAR": return CALL_SUB_TYPE.CLEAR;
                    // Of the copies, only D3D9's StretchRect has a sub type (the not-a-draw tab's).
                    case "COPY": return n.Equals("StretchRect", StringComparison.OrdinalIgnoreCase) ? CALL_SUB_TYPE.ERG_StretchRect : CALL_SUB_TYPE.NONE;
                }
                if (n.IndexOf("Dispatch", StringComparison.OrdinalIgnoreCase) >= 0)
                    return CALL_SUB_TYPE.COMPUTE;
                if (n.IndexOf("Indirect", StringComparison.OrdinalIgnoreCase) >= 0)
                    return CALL_SUB_TYPE.DRAW_INDIRECT;
                return CALL_SUB_TYPE.DRAW;
            }
            if (n.IndexOf("Present", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("SwapBuffers", StringComparison.OrdinalIgnoreCase) >= 0)
                return CALL_SUB_TYPE.PRESENT;
            if (n.IndexOf("SetRenderTarget", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("BindFramebuffer", StringComparison.OrdinalIgnoreCase) >= 0)
                return CALL_SUB_TYPE.SET_RENDER_TARGET;
            if (n.EndsWith("SetShader", StringComparison.OrdinalIgnoreCase) || n.IndexOf("UseProgram", StringComparison.OrdinalIgnoreCase) >= 0)
                return CALL_SUB_TYPE.SHADER_MANIPULATION;
            return CALL_SUB_TYPE.NONE;
        }

        /// <summary>
        /// The resource the call refers to: for a present, the colour target the last erg before it wrote;
        /// otherwise its first parameter that names a resource of the capture (0: none).
        /// </summary>
        public ID GetResourceReference(bool unused)
        {
            if (Call == null)
                return 0;
            if (GetCallSubType() == CALL_SUB_TYPE.PRESENT)
            {
                CaptureErg last = m_cap.Ergs.LastOrDefault(e => e.Call.Index < Call.Index && (e.RenderTargets.Count > 0 || e.Kind == "COPY"));
                return last == null ? 0u : (last.Kind == "COPY" ? last.Destination : last.RenderTargets[0]);
            }
            foreach (var p in Call.Params)
            {
                uint id;
                if (uint.TryParse(p.Value, out id) && (m_cap.Targets.ContainsKey(id) || m_cap.Textures.ContainsKey(id)))
                    return id;
            }
            return 0;
        }

        /// <summary>
        /// What the erg grid turns into primitives: for D3D9 the primitives of one instance (the grid
        /// multiplies by the instances it finds in the log); otherwise the vertices or indices of all
        /// instances (the grid divides by the state block's topology).
        /// </summary>
        public uint GetPrimitiveCount()
        {
            CaptureErg e = Call == null ? null : Call.Erg;
            if (e == null || e.Kind != "DRAW")
                return 0;
            if (m_cap.Api == "D3D9")
                return (uint)Primitives(e, 1);
            return (uint)((e.Indices > 0 ? e.Indices : e.Vertices) * Math.Max(e.Instances, 1));
        }

        /// <summary>Primitives a draw makes over the given instances, from its topology and vertex or index count.</summary>
        internal static int Primitives(CaptureErg e, int instances)
        {
            int n = e.Indices > 0 ? e.Indices : e.Vertices;
            int p;
            switch (e.Topology)
            {
                case "POINTLIST": p = n; break;
                case "LINELIST": p = n / 2; break;
                case "LINESTRIP": p = n - 1; break;
                case "TRIANGLESTRIP":
                case "TRIANGLEFAN": p = n - 2; break;
                default: p = n / 3; break;
            }
            return Math.Max(p, 0) * instances;
        }

        public string GetPrimitiveType()
        {
            CaptureErg e = Call == null ? null : Call.Erg;
            return e == null || e.Kind != "DRAW" ? "" : e.Topology;
        }

        /// <summary>The state block the erg draws with (0: none).</summary>
        public ID GetStateBlockAssociation()
        {
            if (Call == null || Call.Erg == null)
                return 0;
            Liaisons.State s = m_db.StateOfErg(Call.Id);
            if (s == null)
                return 0;
            StateBlock sb = m_db.GetStateBlocks().FirstOrDefault(b => b.MyLiaison == s);
            return sb == null ? 0 : sb.Id;
        }

        /// <summary>The marker's or region's name (null for other calls).</summary>
        public string GetNameIfAvailable()
        {
            return m_name;
        }
    }
}
