/*
 * Reads the sample capture as text to derive the expected vertex and index data, then compares
 * that data with what GeometryGrabber returns for the IA and VS stages. The second test writes a
 * copy of the capture with GS, HS and DS shader records attached to its first two draws, opens
 * that copy, and checks which stages each draw lists. It reopens the standard sample afterwards.
 * Buffer and Field parse the capture's space-separated key=value records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Framealyzer.Internals;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Geometry tab's data path (the tab itself needs WPF): a draw's geometry as the scripting
    /// path grabs it, checked against the capture file.
    /// </summary>
    [Collection("App")]
    public class GeometryTests
    {
        private readonly App m_app;

        public GeometryTests(App app)
        {
            m_app = app;
        }

        [Fact]
        public void GrabbedGeometryIsTheDrawsVertexAndIndexBuffers()
        {
            string[] lines = File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame"));
            // The position of an erg among these record lines is the erg index passed to the
            // grabber.
            List<string> ergs = lines.Where(l => l.StartsWith("DRAW ") || l.StartsWith("CLEAR ") || l.StartsWith("COPY ")).ToList();
            // Picks the first indexed erg, so both a vertex buffer and an index buffer exist to
            // check.
            int erg = ergs.FindIndex(l => l.Contains(" ib="));
            string vbLine = Buffer(lines, Field(ergs[erg], "vb"));
            // Drops a two-character prefix from the data value, then parses the comma-separated
            // floats culture-invariantly.
            float[] vertices = Field(vbLine, "data").Substring(2).Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            int[] indices = Field(Buffer(lines, Field(ergs[erg], "ib")), "data").Substring(2).Split(',').Select(int.Parse).ToArray();
            // Floats per vertex: for example, a stride of 12 bytes gives 3 components.
            int components = int.Parse(Field(vbLine, "stride")) / 4;

            GeometryGrabber grabber = new GeometryGrabber();
            Assert.Equal(vertices, grabber.GetGeometryVertexData(erg, GeometryPipelineStage.IA));

            // The vertex stage streams out one xyzw position per index, in index order.
            float[] expected = indices.SelectMany(i => vertices.Skip(i * components).Take(components).Concat(new[] { 1f })).ToArray();
            Assert.Equal(expected, grabber.GetGeometryVertexData(erg, GeometryPipelineStage.VS));
        }

        [Fact]
        public void D3D11ErgWithAGeometryShaderListsVertexAndGeometryStages()
        {
            // The sample with a geometry shader bound to its first draw, hull and domain shaders to its second.
            string[] lines = File.ReadAllLines(App.Sample("sample.d3d11.gpa_frame"));
            List<string> ergs = lines.Where(l => l.StartsWith("DRAW ") || l.StartsWith("CLEAR ") || l.StartsWith("COPY ")).ToList();
            int first = ergs.FindIndex(l => l.StartsWith("DRAW "));
            int second = ergs.FindIndex(first + 1, l => l.StartsWith("DRAW "));
            int calls = Array.FindIndex(lines, l => l.StartsWith("CALL "));
            // The SelectMany index gives ids 90, 91 and 92 for GS, HS and DS, for example "SHADER
            // id=90 stage=GS name=MainGS entry=main profile=gs_5_0".
            IEnumerable<string> shaders = new[] { "GS", "HS", "DS" }.SelectMany((stage, i) => new[]
            {
                "SHADER id=" + (90 + i) + " stage=" + stage + " name=Main" + stage + " entry=main profile=" + stage.ToLowerInvariant() + "_5_0",
                "void main() { }",
                "ENDSHADER",
            });
            string capture = Path.Combine(App.DataDirectory, "geometry_shader.gpa_frame");
            // Inserts the shader records just before the first CALL line and tags the two draw
            // lines by whole-line equality, so any identical duplicate line is tagged too.
            File.WriteAllLines(capture, lines.Take(calls).Concat(shaders).Concat(lines.Skip(calls)
                .Select(l => l == ergs[first] ? l + " gs=90" : l == ergs[second] ? l + " hs=91 ds=92" : l)));
            try
            {
                m_app.Open(capture);
                GeometryGrabber grabber = new GeometryGrabber();
                Assert.Equal(new List<GeometryPipelineStage> { GeometryPipelineStage.IA, GeometryPipelineStage.VS, GeometryPipelineStage.GS }, grabber.GetAvailableStages(first));
                // Hull and domain shaders alone add no stage, so the second draw lists only IA and
                // VS.
                Assert.Equal(new List<GeometryPipelineStage> { GeometryPipelineStage.IA, GeometryPipelineStage.VS }, grabber.GetAvailableStages(second));
            }
            finally
            {
                // Restores the sample, so other tests in the collection see the usual capture.
                m_app.Open(App.Sample("sample.d3d11.gpa_frame"));
            }
        }

        static string Buffer(string[] lines, string id)
        {
            // First throws if no BUFFER record has that id.
            return lines.First(l => l.StartsWith("BUFFER ") && Field(l, "id") == id);
        }

        static string Field(string line, string key)
        {
            // Unlike RenderTargetTests.Field, this throws when the key is absent; Substring
            // removes the "key=" prefix.
            return line.Split(' ').First(w => w.StartsWith(key + "=")).Substring(key.Length + 1);
        }
    }
}
