// Stand-in for the frame database's state liaison: the state one erg draws with, read from the
// capture's DRAW/CLEAR line and its STATE record. Values are editable (edits mark the erg modified
// and raise FrameDB.DirtyLiaisonsNotifications); experiments and rendering modes are kept here too.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DBCommon;
using Database.Playback.Regions;

namespace Database.Liaisons
{
    public class State : LiaisonsBase
    {
        public class ResourceSlots
        {
            public string Name { get; internal set; }
            public List<string> Slots { get; internal set; }
        }

        internal readonly FrameDB Db;
        internal readonly CaptureErg Erg;          // null for the empty template state
        internal readonly bool IsOriginal;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<ID> Shaders = new List<ID>();
        internal readonly Dictionary<uint, int> MaxMips = new Dictionary<uint, int>();
        internal RENDERING_OVERRIDES Overrides;
        internal readonly List<CUSTOM_RENDERING_MODES> Modes = new List<CUSTOM_RENDERING_MODES>();
        internal Color HighlightColor = Color.Magenta;
        StateComponent[] m_components;

        internal State(FrameDB db, CaptureErg erg, bool original)
        {
            Db = db;
            Erg = erg;
            IsOriginal = original;
            Reset();
        }

        /// <summary>Back to the values of the capture.</summary>
        internal void Reset()
        {
            Values.Clear();
            CaptureState st;
            if (Erg != null && Erg.State != 0 && Db.Capture.States.TryGetValue(Erg.State, out st))
            {
                foreach (var kv in st.Values)
                    Values[kv.Key] = kv.Value;
            }
            Shaders.Clear();
            foreach (string stage in Stages.Codes(Db.Capture))
            {
                uint id = 0;
                if (Erg != null)
                    Erg.Shaders.TryGetValue(stage, out id);
                Shaders.Add((ID)id);
            }
            MaxMips.Clear();
            Overrides = 0;
            lock (Modes)
                Modes.Clear();
            Dirty = false;
        }

        /// <summary>True while something differs from the capture: a value, a shader, an override or a
        /// mip limit (setting a shader or value back to the capture's makes it false again).</summary>
        internal bool Modified
        {
            get
            {
                if (IsOriginal || Erg == null)
                    return false;
                if (Overrides != 0 || MaxMips.Count > 0)
                    return true;
                List<string> codes = Stages.Codes(Db.Capture);
                for (int i = 0; i < codes.Count; i++)
                {
                    uint id;
                    Erg.Shaders.TryGetValue(codes[i], out id);
                    if (Shaders[i] != id)
                        return true;
                }
                CaptureState st;
                var captured = Erg.State != 0 && Db.Capture.States.TryGetValue(Erg.State, out st)
                    ? st.Values : new List<KeyValuePair<string, string>>();
                return Values.Any(v => v.Value != captured.Where(c => string.Equals(c.Key, v.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Value).DefaultIfEmpty("").First());
            }
        }

        /// <summary>Setting it asks for the metrics to be worked out again.</summary>
        public bool Dirty
        {
            get { return m_dirty; }
            set
            {
                m_dirty = value;
                if (value)
                    Db.LiaisonsChanged();
            }
        }
        bool m_dirty;

        internal uint ErgId { get { return Erg == null ? 0u : Erg.Id; } }

        /// <summary>A change was made: tell the program (from a worker thread).</summary>
        internal void Changed()
        {
            if (IsOriginal)
                return;
            Dirty = true;
        }

        public StateComponent[] GetComponents()
        {
            if (m_components == null)
            {
                m_components = Db.StateGroups().Select(g => new StateComponent(this, g.Key, g.Value)).ToArray();
            }
            return m_components;
        }

        public void PropertyValueChanged()
        {
            Changed();
        }

        internal string ValueOf(string name)
        {
            string v;
            return Values.TryGetValue(name, out v) ? v : "";
        }

        public List<ID> GetShaders()
        {
            return new List<ID>(Shaders);
        }

        public ID GetComputeShader()
        {
            int i = Stages.Codes(Db.Capture).IndexOf("CS");
            return i < 0 ? (ID)0u : Shaders[i];
        }

        public void SetShaderAtPipelineStage(ID shader, int stage)
        {
            if (stage < 0 || stage >= Shaders.Count)
                return;
            Shaders[stage] = shader;
            Changed();
        }

        public List<ID> GetRenderTargetIds()
        {
            return Erg == null ? new List<ID>() : Erg.RenderTargets.Select(r => (ID)r).ToList();
        }

        public ID GetDepthStencilBufferId()
        {
            return Erg == null ? (ID)0u : (ID)Erg.DepthTarget;
        }

        public List<ID> GetTextureIds()
        {
            return Erg == null ? new List<ID>() : Erg.Textures.Select(t => (ID)t).ToList();
        }

        /// <summary>One entry per shader stage in slot order; textures are bound to the pixel stage
        /// (the last stage with a shader when there is none), slot = position in tex=.</summary>
        public List<ResourceSlots> GetTextureSlots(ID texture)
        {
            List<string> codes = Stages.Codes(Db.Capture);
            int bound = codes.IndexOf("PS");
            if (bound < 0 || Shaders[bound] == 0)
            {
                for (int i = 0; i < codes.Count; i++)
                    if (Shaders[i] != 0 && codes[i] != "CS")
                        bound = i;
            }
            var list = new List<ResourceSlots>();
            for (int i = 0; i < codes.Count; i++)
            {
                var slots = new List<string>();
                if (i == bound && Erg != null)
                {
                    for (int s = 0; s < Erg.Textures.Count; s++)
                        if (Erg.Textures[s] == texture)
                            slots.Add(s.ToString(CultureInfo.InvariantCulture));
                }
                list.Add(new ResourceSlots { Name = codes[i], Slots = slots });
            }
            return list;
        }

        public void SetMaxMipLevel(ID texture, int level)
        {
            MaxMips[texture] = level;
            Changed();
        }

        public List<ConstantBufferInfo> GetConstantBufferInfo(ShaderStage stage)
        {
            var list = new List<ConstantBufferInfo>();
            int i = LiaisonsBase.MisterOfficer.GetShaderStage(stage);
            if (Erg == null || i < 0 || i >= Shaders.Count || Shaders[i] == 0)
                return list;
            foreach (uint cb in Erg.ConstantBuffers)
            {
                CaptureBuffer b = Db.Capture.Buffers[cb];
                list.Add(new ConstantBufferInfo { id = cb, name = b.Name, type = Stages.BufferType(Db.Capture, b) });
            }
            return list;
        }

        public uint GetPrimitiveTopology()
        {
            string t = Erg == null ? "" : Erg.Topology.Replace("_", "");
            Database.Playback.State.D3DPRIMITIVETOPOLOGY v;
            if (t.StartsWith("PATCH"))
                return (uint)Database.Playback.State.D3DPRIMITIVETOPOLOGY.PATCH;
            return Enum.TryParse(t, true, out v) ? (uint)v : 0u;
        }

        /// <summary>Bit i set: vertex attribute i has a buffer (one attribute per vertex buffer).</summary>
        public int GetValidVertexAttributeSlots()
        {
            int mask = 0;
            if (Erg != null)
                for (int i = 0; i < Erg.VertexBuffers.Count && i < 31; i++)
                    mask |= 1 << i;
            return mask;
        }

        public uint GetOverrideFlags()
        {
            return 0u;
        }

        /// <summary>Resources the draw reads or writes: render targets, depth, textures, buffers.</summary>
        public IEnumerable<ID> GetResourceDependencies(bool includeData)
        {
            if (Erg == null)
                return new List<ID>();
            var ids = new List<uint>();
            ids.AddRange(Erg.RenderTargets);
            if (Erg.DepthTarget != 0)
                ids.Add(Erg.DepthTarget);
            ids.AddRange(Erg.Textures);
            if (includeData)
            {
                ids.AddRange(Erg.VertexBuffers);
                if (Erg.IndexBuffer != 0)
                    ids.Add(Erg.IndexBuffer);
                ids.AddRange(Erg.ConstantBuffers);
            }
            return ids.Distinct().Select(x => (ID)x).ToList();
        }

        public void SetCustomRenderingMode(CUSTOM_RENDERING_MODES mode)
        {
            // Modes add up (highlighted and wireframe) until OFF clears them.
            lock (Modes)
            {
                if (mode == CUSTOM_RENDERING_MODES.OFF)
                    Modes.Clear();
                else if (!Modes.Contains(mode))
                    Modes.Add(mode);
            }
        }

        public void SetCustomHighlightingColor(Color color)
        {
            HighlightColor = color;
        }

        public void SetOverride(RENDERING_OVERRIDES what, bool on)
        {
            if (on)
                Overrides |= what;
            else
                Overrides &= ~what;
            Changed();
        }

        public ID GetLights() { return DataBlockId(DataBlockLiaison.Kind.Lights); }
        public ID GetMatrixSet() { return DataBlockId(DataBlockLiaison.Kind.Matrices); }
        public ID GetPalettes() { return DataBlockId(DataBlockLiaison.Kind.Palettes); }
        public ID GetClipPlanes() { return DataBlockId(DataBlockLiaison.Kind.ClipPlanes); }

        ID DataBlockId(DataBlockLiaison.Kind kind)
        {
            if (Erg == null || !Values.Keys.Any(k => DataBlockLiaison.KindOf(k) == kind))
                return (ID)0u;
            return (ID)DataBlockLiaison.IdFor(Erg.Index, kind);
        }
    }

    /// <summary>One group of named state values ("Rasterizer.CullMode" is CullMode in group
    /// Rasterizer), shown in a property grid; edits write the owning state's values.</summary>
    public class StateComponent : ICustomTypeDescriptor
    {
        readonly State m_state;
        readonly string m_name;
        readonly List<string> m_keys;

        internal StateComponent(State state, string name, List<string> keys)
        {
            m_state = state;
            m_name = name;
            m_keys = keys;
        }

        public string GetComponentName()
        {
            return m_name;
        }

        public override string ToString()
        {
            return m_name;
        }

        class ValueDescriptor : PropertyDescriptor
        {
            readonly string m_key;

            public ValueDescriptor(string key, string shown, string category)
                : base(shown, new Attribute[] { new CategoryAttribute(category) })
            {
                m_key = key;
            }

            public override Type ComponentType { get { return typeof(StateComponent); } }
            public override bool IsReadOnly { get { return false; } }
            public override Type PropertyType { get { return typeof(string); } }
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }

            public override object GetValue(object component)
            {
                return ((StateComponent)component).m_state.ValueOf(m_key);
            }

            public override void SetValue(object component, object value)
            {
                State s = ((StateComponent)component).m_state;
                if (s.IsOriginal)
                    return;
                s.Values[m_key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                OnValueChanged(component, EventArgs.Empty);
            }
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var list = m_keys.Select(k =>
            {
                int dot = k.IndexOf('.');
                return (PropertyDescriptor)new ValueDescriptor(k, dot < 0 ? k : k.Substring(dot + 1), m_name);
            }).ToArray();
            return new PropertyDescriptorCollection(list);
        }

        public PropertyDescriptorCollection GetProperties() { return GetProperties(null); }
        public AttributeCollection GetAttributes() { return AttributeCollection.Empty; }
        public string GetClassName() { return m_name; }
        string ICustomTypeDescriptor.GetComponentName() { return m_name; }
        public TypeConverter GetConverter() { return new TypeConverter(); }
        public EventDescriptor GetDefaultEvent() { return null; }
        public PropertyDescriptor GetDefaultProperty() { return null; }
        public object GetEditor(Type editorBaseType) { return null; }
        public EventDescriptorCollection GetEvents(Attribute[] attributes) { return EventDescriptorCollection.Empty; }
        public EventDescriptorCollection GetEvents() { return EventDescriptorCollection.Empty; }
        public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
    }
}
