// Stand-in for the 3-D device library: a draw call replayed without a GPU. The vertex, hull and
// domain shaders pass positions through unchanged; the geometry shader streams out each
// primitive's positions as a list, as the generated pass-through shader in the code declares.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ThreeD
{
    public class RigidObject
    {
        private readonly DeviceManager m_manager;
        private Topology m_topology;
        private byte[] m_vertexData;
        private VertexInputLayout m_layout;
        private int m_stride;
        private int m_vertexCount;
        private int[] m_indices;
        private ShaderSet m_shaders;

        public RigidObject(DeviceManager manager)
        {
            m_manager = manager;
        }

        public void SetTopology(Topology topology)
        {
            m_topology = topology;
        }

        /// <summary>A draw without vertex buffers: each vertex reads as zeros.</summary>
        public void SetVertexCount(int count)
        {
            m_vertexCount = count;
        }

        public void SetVertexData(byte[] data, VertexInputLayout layout, int stride)
        {
            m_vertexData = data;
            m_layout = layout;
            m_stride = stride;
            m_vertexCount = stride > 0 ? data.Length / stride : 0;
        }

        /// <summary>Null or empty draws the vertices in order.</summary>
        public void SetIndices(int[] indices)
        {
            m_indices = indices;
        }

        /// <summary>The position semantic and component mask name what is streamed out: all four components are written.</summary>
        public void SetShaders(ShaderSet shaders, string positionSemantic, uint componentMask)
        {
            m_shaders = shaders;
        }

        /// <summary>Streams the draw's primitives into the bound stream-output buffer, whole primitives while they fit.</summary>
        public void Render()
        {
            var target = m_manager.StreamOutput;
            if (target == null)
            {
                return;
            }

            bool indexed = m_indices != null && m_indices.Length > 0;
            int count = indexed ? m_indices.Length : m_vertexCount;
            int size = OutputPrimitiveSize();
            foreach (var primitive in Assemble(count))
            {
                // A primitive with more vertices than the output primitive gives as many whole
                // output primitives as it holds (patches).
                for (int first = 0; first + size <= primitive.Length; first += size)
                {
                    var positions = new float[size * 4];
                    for (int v = 0; v < size; v++)
                    {
                        int n = primitive[first + v];
                        ReadPosition(indexed ? m_indices[n] : n, positions, v * 4);
                    }
                    if (!target.Append(positions))
                    {
                        return;
                    }
                }
            }
        }

        public void Cleanup()
        {
            m_vertexData = null;
            m_indices = null;
            m_shaders = null;
        }

        /// <summary>The input layout's floats, with missing components 0 and w 1; a vertex outside the data reads as zeros.</summary>
        private void ReadPosition(int vertex, float[] into, int at)
        {
            if (m_vertexData == null || m_layout == null || vertex < 0)
            {
                return;
            }
            int offset = vertex * m_stride + m_layout.PositionOffset;
            int components = Math.Min(4, m_layout.PositionComponents);
            if (offset + components * 4 > m_vertexData.Length)
            {
                return;
            }
            into[at + 3] = 1f;
            for (int c = 0; c < components; c++)
            {
                into[at + c] = BitConverter.ToSingle(m_vertexData, offset + c * 4);
            }
        }

        /// <summary>Vertices per streamed primitive: from the generated geometry shader's input declaration, else from the topology.</summary>
        private int OutputPrimitiveSize()
        {
            var match = m_shaders == null || m_shaders.Code == null
                ? Match.Empty
                : Regex.Match(m_shaders.Code, @"GSStreamPosition\s*\(\s*(\w+)");
            switch (match.Success ? match.Groups[1].Value : "")
            {
                case "point":
                    return 1;
                case "line":
                case "lineadj":
                    return 2;
                case "triangle":
                case "triangleadj":
                    return 3;
            }
            switch (m_topology)
            {
                case Topology.PointList:
                    return 1;
                case Topology.LineList:
                case Topology.LineStrip:
                case Topology.LineListAdjacency:
                case Topology.LineStripAdjacency:
                    return 2;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// The primitives of the topology as positions in draw order, adjacency vertices left out
        /// and strips turned into lists; a patch is its control points.
        /// </summary>
        private IEnumerable<int[]> Assemble(int count)
        {
            switch (m_topology)
            {
                case Topology.PointList:
                    for (int i = 0; i < count; i++) yield return new[] { i };
                    break;
                case Topology.LineList:
                    for (int i = 0; i + 1 < count; i += 2) yield return new[] { i, i + 1 };
                    break;
                case Topology.LineStrip:
                    for (int i = 0; i + 1 < count; i++) yield return new[] { i, i + 1 };
                    break;
                case Topology.TriangleList:
                    for (int i = 0; i + 2 < count; i += 3) yield return new[] { i, i + 1, i + 2 };
                    break;
                case Topology.TriangleStrip:
                    // Every other triangle is flipped to keep the winding.
                    for (int i = 0; i + 2 < count; i++)
                        yield return i % 2 == 0 ? new[] { i, i + 1, i + 2 } : new[] { i + 1, i, i + 2 };
                    break;
                case Topology.QuadList:
                    for (int i = 0; i + 3 < count; i += 4)
                    {
                        yield return new[] { i, i + 1, i + 2 };
                        yield return new[] { i, i + 2, i + 3 };
                    }
                    break;
                case Topology.LineListAdjacency:
                    for (int i = 0; i + 3 < count; i += 4) yield return new[] { i + 1, i + 2 };
                    break;
                case Topology.LineStripAdjacency:
                    for (int i = 0; i + 3 < count; i++) yield return new[] { i + 1, i + 2 };
                    break;
                case Topology.TriangleListAdjacency:
                    for (int i = 0; i + 5 < count; i += 6) yield return new[] { i, i + 2, i + 4 };
                    break;
                case Topology.TriangleStripAdjacency:
                    for (int i = 0; 2 * i + 5 < count; i++)
                        yield return i % 2 == 0 ? new[] { 2 * i, 2 * i + 2, 2 * i + 4 } : new[] { 2 * i + 2, 2 * i, 2 * i + 4 };
                    break;
                default:
                    int points = m_topology - Topology.Patch1 + 1;
                    if (points < 1)
                    {
                        break;
                    }
                    for (int i = 0; i + points <= count; i += points)
                    {
                        var patch = new int[points];
                        for (int p = 0; p < points; p++) patch[p] = i + p;
                        yield return patch;
                    }
                    break;
            }
        }
    }
}
