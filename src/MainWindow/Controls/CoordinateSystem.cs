/*
 * Defines coordinate handedness and the styles in which geometry can be drawn, from wireframe to
 * colored strips.
 */
using System.Windows.Forms;

using Framealyzer.MainWindow.Helpers;

namespace Framealyzer.MainWindow.Controls
{
    public enum CoordinateSystem
    {
        LeftHanded = 0,
        RightHanded,
    };

    public enum GeometryVisualization
    {
        Wireframe = 0,
        HiddenLine,
        Solid,
        PointCloud,
        StripColoring
    };

}
