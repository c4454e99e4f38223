using Database;
using ThreeD;

namespace Framealyzer.MainWindow.Controls
{
    public interface IGeometryViewer
    {
        /// <summary>
        /// Positions are packed four floats per vertex, so float4Coords holds four times the vertex
        /// count; indices and uniqueIndices refer to those vertices and topology says how indices
        /// form primitives.
        /// </summary>
        void SetVertexPositions(float[] float4Coords, int[] indices, int[] uniqueIndices, Topology topology);

        /// <summary>
        /// Selects the handedness used to interpret the vertex positions.
        /// </summary>
        void SetCoordinateSystem(CoordinateSystem hand);

        void SetVisualizationMode(GeometryVisualization vis);

        /// <summary>
        /// When resetOrientation is false the orientation can be kept while the other parts of the
        /// transform are reset.
        /// </summary>
        void ResetTransform(bool resetOrientation);

        /// <summary>
        /// This gets the minimum bounds of the x, y, and z coords of all geometry in a single scene.
        /// </summary>
        ThreeD.Vector GetMinimumBounds();

        /// <summary>
        /// This get the maximum bounds of the x, y, and z coords of all geometry in a single scene.
        /// </summary>
        ThreeD.Vector GetMaximumBounds();

        /// <summary>
        /// basefilename is a base name, so several image files may be written from it.
        /// </summary>
        void WriteVisualizationImages(string basefilename);

        /// <summary>
        /// Rotation amounts are given separately for the x, y and z axes.
        /// </summary>
        void Rotate(float x, float y, float z);
    }
}
