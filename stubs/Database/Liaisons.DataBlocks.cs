// Stand-in for the frame database's fixed-function data blocks (D3D9 clip planes, matrices,
// palettes, lights), read from an erg's STATE values named clipplane<i>, matrix<i>, palette<i>
// and light<i>.<property>, and for resources (textures and render targets of the capture).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DBCommon;

namespace Database.Liaisons
{
    public class DataBlockLiaison : LiaisonsBase, INamedProperty
    {
        internal enum Kind { None = -1, ClipPlanes = 0, Matrices = 1, Palettes = 2, Lights = 3 }

        const uint IdBase = 0x50000000;
        static readonly Regex s_name = new Regex(@"^(clipplane|matrix|palette|light)(\d+)(\..+)?$", RegexOptions.IgnoreCase);

        readonly State m_state;
        readonly Kind m_kind;

        internal DataBlockLiaison(State state, Kind kind)
        {
            m_state = state;
            m_kind = kind;
        }

        internal static uint IdFor(int ergIndex, Kind kind)
        {
            return IdBase + (uint)ergIndex * 4 + (uint)kind;
        }

        internal static bool Decode(uint id, out int ergIndex, out Kind kind)
        {
            ergIndex = -1;
            kind = Kind.None;
            if (id < IdBase || id >= 0x60000000)
                return false;
            ergIndex = (int)((id - IdBase) / 4);
            kind = (Kind)((id - IdBase) % 4);
            return true;
        }

        internal static Kind KindOf(string name)
        {
            Match m = s_name.Match(name);
            if (!m.Success)
                return Kind.None;
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "clipplane": return Kind.ClipPlanes;
                case "matrix": return Kind.Matrices;
                case "palette": return Kind.Palettes;
                default: return Kind.Lights;
            }
        }

        /// <summary>(index, property, value) of this block's values, in index order.</summary>
        IEnumerable<Tuple<int, string, string>> Entries()
        {
            foreach (var kv in m_state.Values)
            {
                Match m = s_name.Match(kv.Key);
                if (m.Success && KindOf(kv.Key) == m_kind)
                    yield return Tuple.Create(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), m.Groups[3].Value.TrimStart('.'), kv.Value);
            }
        }

        static float[] Floats(string s)
        {
            return s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => { float f; float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out f); return f; }).ToArray();
        }

        public ClipPlaneData ConvertToClipPlaneData()
        {
            var data = new ClipPlaneData();
            foreach (var e in Entries().OrderBy(e => e.Item1))
            {
                var cp = new ClipPlaneData.ClipPlane { index = e.Item1 };
                float[] f = Floats(e.Item3);
                Array.Copy(f, cp.plane, Math.Min(4, f.Length));
                data.planes.Add(cp);
            }
            return data;
        }

        public MatrixSet ConvertToMatrixSet()
        {
            var set = new MatrixSet();
            foreach (var e in Entries().OrderBy(e => e.Item1))
            {
                float[] f = Floats(e.Item3);
                float[][] rows = new float[4][];
                for (int r = 0; r < 4; r++)
                {
                    rows[r] = new float[4];
                    for (int c = 0; c < 4; c++)
                        rows[r][c] = r * 4 + c < f.Length ? f[r * 4 + c] : (r == c ? 1f : 0f);
                }
                set.matrices.Add(new Matrix { index = e.Item1, data = rows });
            }
            return set;
        }

        /// <summary>Palette values are RRGGBBAA hex colours, packed R lowest.</summary>
        public PaletteData ConvertToPaletteData()
        {
            var data = new PaletteData();
            foreach (var e in Entries().OrderBy(e => e.Item1))
            {
                var colors = e.Item3.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h =>
                {
                    uint v;
                    uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
                    return ((v >> 24) & 0xFF) | (((v >> 16) & 0xFF) << 8) | (((v >> 8) & 0xFF) << 16) | ((v & 0xFF) << 24);
                }).ToArray();
                data.palettes.Add(new PaletteData.Palette { index = e.Item1, colors = colors });
            }
            return data;
        }

        /// <summary>Lights: one name per light ("Light 0"), its properties as a property bag.</summary>
        public IEnumerable<string> GetNames()
        {
            return Entries().Select(e => e.Item1).Distinct().OrderBy(i => i).Select(i => "Light " + i).ToList();
        }

        public object GetProperty(string name)
        {
            var bag = new Dictionary<string, string>();
            foreach (var e in Entries())
            {
                if (name == "" || name == "Light " + e.Item1)
                    bag[e.Item2.Length == 0 ? "Value" : e.Item2] = e.Item3;
            }
            return new PropertyBag(bag);
        }

        /// <summary>Read-only named values for a property grid.</summary>
        internal class PropertyBag : CustomTypeDescriptor
        {
            readonly Dictionary<string, string> m_values;

            public PropertyBag(Dictionary<string, string> values)
            {
                m_values = values;
            }

            class Value : PropertyDescriptor
            {
                public Value(string name) : base(name, null) { }
                public override Type ComponentType { get { return typeof(PropertyBag); } }
                public override bool IsReadOnly { get { return true; } }
                public override Type PropertyType { get { return typeof(string); } }
                public override bool CanResetValue(object c) { return false; }
                public override void ResetValue(object c) { }
                public override bool ShouldSerializeValue(object c) { return false; }
                public override void SetValue(object c, object v) { }
                public override object GetValue(object c) { return ((PropertyBag)c).m_values[Name]; }
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                return new PropertyDescriptorCollection(m_values.Keys.Select(k => (PropertyDescriptor)new Value(k)).ToArray());
            }

            public override PropertyDescriptorCollection GetProperties() { return GetProperties(null); }
            public override object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        }
    }

    /// <summary>A texture, render target or buffer of the capture.</summary>
    public class Resource
    {
        readonly LiaisonsBase m_liaison = new LiaisonsBase();

        public Resource(int id)
        {
            Id = (ID)(uint)id;
            m_liaison.ResourceId = (uint)id;
        }

        public ID Id { get; private set; }
        public LiaisonsBase MyLiaison { get { return m_liaison; } }
    }
}
