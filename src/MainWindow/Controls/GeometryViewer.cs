/*
 * Shows a draw call's vertex positions as a rotatable, zoomable orthographic picture.
 * SetVertexPositions turns the positions and indices into point, line and triangle primitives by
 * topology, drops any that reach outside the vertex array, computes bounds, and publishes the
 * result as one Scene under a lock. Render takes that reference under the same lock and then works
 * only from it, so a paint on the UI thread never sees a half-built scene. It centres and scales
 * the bounds, rotates vertices by the orientation matrix, culls triangles by their screen winding,
 * and draws the farthest first. Mouse drags and the wheel change orientation and zoom, and the
 * setters end in Redraw, which brings Invalidate onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ThreeD;

namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// Which triangles are left out, by their winding as seen on the screen. The values follow the
    /// order of the Geometry tab's Cull combo.
    /// </summary>
    public enum CullMode
    {
        /// <summary>
        /// Zero keeps every triangle; lines and points are never culled, since IsCulled is only
        /// asked about three-vertex primitives.
        /// </summary>
        None = 0,
        Clockwise,
        CounterClockwise,
    };

    /// <summary>
    /// Draws the vertex positions of a draw call as points, lines or triangles by their topology,
    /// in an orthographic view fitted to the control. Dragging with the mouse rotates the geometry
    /// and the wheel zooms. Positions may be set from any thread.
    /// </summary>
    public class GeometryViewer : UserControl, IGeometryViewer
    {
        /// <summary>
        /// What one paint needs, swapped whole so a worker thread never changes it under a paint.
        /// </summary>
        class Scene
        {
            /// <summary>
            /// Four floats per vertex (x, y, z, w), so vertex v starts at v * 4. Null in an empty
            /// scene.
            /// </summary>
            public float[] Positions;
            // Each primitive lists one, two or three vertex numbers.
            public List<int[]> Primitives = new List<int[]>();
            /// <summary>
            /// Stays null unless ComputeBounds saw at least one in-range vertex; Render reads a
            /// null Minimum as nothing to draw, which also keeps it from touching a null Positions.
            /// </summary>
            public Vector Minimum;
            public Vector Maximum;
        }

        /// <summary>
        /// StripColoring picks from these by the primitive's position in the scene's list, cycling
        /// every eight.
        /// </summary>
        static readonly Color[] s_stripColors =
        {
            Color.IndianRed, Color.SeaGreen, Color.SteelBlue, Color.Goldenrod,
            Color.MediumPurple, Color.Teal, Color.Coral, Color.OliveDrab,
        };

        /// <summary>
        /// Guards only the m_scene reference; a Scene is filled before it is published and is not
        /// changed afterwards.
        /// </summary>
        readonly object m_lock = new object();
        Scene m_scene = new Scene();
        /// <summary>
        /// RightHanded makes Render mirror z before rotating.
        /// </summary>
        CoordinateSystem m_hand = CoordinateSystem.LeftHanded;
        GeometryVisualization m_mode = GeometryVisualization.Wireframe;
        CullMode m_cull = CullMode.None;
        // Row-major 3x3 rotation, applied in view space.
        double[] m_orientation = Identity();
        /// <summary>
        /// Scales the fitted view: 1 fits the bounds to 90% of the smaller side, and each wheel
        /// notch multiplies it by 1.1.
        /// </summary>
        double m_zoom = 1.0;
        /// <summary>
        /// Last mouse position during a left-button drag, so each move rotates by the step since
        /// the previous one.
        /// </summary>
        Point m_lastMouse;
        bool m_dragging;

        /// <summary>
        /// Double buffering keeps a repaint from flickering, and ResizeRedraw repaints on resize
        /// because the fit depends on the client size.
        /// </summary>
        public GeometryViewer()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.Black;
            ForeColor = Color.LightGreen;
        }

        #region IGeometryViewer

        /// <summary>
        /// Null positions clear the view. Null indices mean the vertices in order. Called from
        /// worker threads; the bounds are ready for GetMinimumBounds when this returns.
        /// </summary>
        public void SetVertexPositions(float[] float4Coords, int[] indices, int[] uniqueIndices, Topology topology)
        {
            // Built completely before the lock is taken, so a paint keeps using the old scene
            // until the swap.
            Scene scene = new Scene();
            if (float4Coords != null)
            {
                // A trailing partial group of fewer than four floats is ignored.
                int vertexCount = float4Coords.Length / 4;
                // Without indices, vertex order is used: 3 vertices give indices 0, 1, 2.
                if (indices == null)
                    indices = Enumerable.Range(0, vertexCount).ToArray();
                // Without unique indices, the distinct indices are used for the bounds; negative
                // strip restarts and out-of-range values are filtered out on the next lines.
                if (uniqueIndices == null)
                    uniqueIndices = indices.Distinct().ToArray();

                scene.Positions = float4Coords;
                BuildPrimitives(scene.Primitives, indices, topology, vertexCount);
                // Bounds cover only the vertices that are referenced and in range, so unused
                // vertices do not change the fit.
                ComputeBounds(scene, uniqueIndices.Where(i => i >= 0 && i < vertexCount));
            }

            lock (m_lock)
            {
                m_scene = scene;
            }
            // Also runs on a null-position call, so the cleared view is repainted.
            Redraw();
        }

        public void SetCoordinateSystem(CoordinateSystem hand)
        {
            m_hand = hand;
            Redraw();
        }

        public void SetVisualizationMode(GeometryVisualization vis)
        {
            m_mode = vis;
            Redraw();
        }

        /// <summary>
        /// Zoom always returns to 1; the rotation is kept unless asked for.
        /// </summary>
        public void ResetTransform(bool resetOrientation)
        {
            m_zoom = 1.0;
            if (resetOrientation)
                m_orientation = Identity();
            Redraw();
        }

        /// <summary>
        /// Null when nothing is shown.
        /// </summary>
        public Vector GetMinimumBounds()
        {
            lock (m_lock)
            {
                // The w component is kept in the bounds as well.
                return m_scene.Minimum;
            }
        }

        public Vector GetMaximumBounds()
        {
            lock (m_lock)
            {
                return m_scene.Maximum;
            }
        }

        /// <summary>
        /// Writes one PNG per visualization mode, named basefilename_Mode.png.
        /// </summary>
        public void WriteVisualizationImages(string basefilename)
        {
            // One image per visualization value, each rendered from the current scene, orientation
            // and zoom at the control's size; the enum name becomes the file suffix.
            foreach (GeometryVisualization mode in Enum.GetValues(typeof(GeometryVisualization)))
            {
                using (Bitmap bitmap = RenderToBitmap(mode))
                {
                    bitmap.Save(basefilename + "_" + mode + ".png", ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Angles in radians about the view's x, y and z axes.
        /// </summary>
        public void Rotate(float x, float y, float z)
        {
            // Row-major product Rz·Ry·Rx·old, so the new turn is applied after the existing
            // orientation, about the view's axes rather than the model's.
            m_orientation = Multiply(Multiply(Multiply(RotationZ(z), RotationY(y)), RotationX(x)), m_orientation);
            Redraw();
        }

        #endregion

        public void SetCullMode(CullMode mode)
        {
            m_cull = mode;
            Redraw();
        }

        /// <summary>
        /// Saves the current view. A relative name is put in the documents folder.
        /// </summary>
        public void DumpScreenshot(string file, ImageFormat format)
        {
            // Path.Combine returns file unchanged when it is already rooted.
            string path = Path.Combine(GT.Utility.GetIGPADocsPath(true), file);
            using (Bitmap bitmap = RenderToBitmap(m_mode))
            {
                bitmap.Save(path, format);
            }
        }

        /// <summary>
        /// Drops the geometry and disposes the control.
        /// </summary>
        public void Cleanup()
        {
            lock (m_lock)
            {
                // The empty scene has a null Minimum, so a late paint draws only the background.
                m_scene = new Scene();
            }
            Dispose();
        }

        #region Primitives and bounds

        static void BuildPrimitives(List<int[]> primitives, int[] indices, Topology topology, int vertexCount)
        {
            switch (topology)
            {
                case Topology.LineList:
                    // Each pair of indices is one line; a leftover odd index is dropped by
                    // AddList.
                    AddList(primitives, indices, 2, 2, new[] { 0, 1 });
                    break;
                case Topology.LineListAdjacency:
                    // Groups of four where the outer two are adjacency, so only offsets 1 and 2
                    // are drawn.
                    AddList(primitives, indices, 4, 4, new[] { 1, 2 });
                    break;
                case Topology.TriangleList:
                    AddList(primitives, indices, 3, 3, new[] { 0, 1, 2 });
                    break;
                case Topology.TriangleListAdjacency:
                    // Of each six indices the even offsets are the triangle and the odd ones
                    // adjacency: indices 0..5 give triangle (0, 2, 4).
                    AddList(primitives, indices, 6, 6, new[] { 0, 2, 4 });
                    break;
                case Topology.QuadList:
                    // Each quad a, b, c, d is split into (a, b, c) and (a, c, d), keeping its
                    // winding.
                    AddList(primitives, indices, 4, 4, new[] { 0, 1, 2 });
                    AddList(primitives, indices, 4, 4, new[] { 0, 2, 3 });
                    break;
                case Topology.LineStrip:
                case Topology.LineStripAdjacency:
                case Topology.TriangleStrip:
                case Topology.TriangleStripAdjacency:
                    // A negative index restarts the strip.
                    int start = 0;
                    // Runs one past the end so the last strip is flushed: indices 0, 1, 2, -1, 3,
                    // 4, 5 give strips {0, 1, 2} and {3, 4, 5}. Two negatives in a row give an
                    // empty strip that adds nothing.
                    for (int i = 0; i <= indices.Length; i++)
                    {
                        if (i == indices.Length || indices[i] < 0)
                        {
                            AddStrip(primitives, indices.Skip(start).Take(i - start).ToArray(), topology);
                            start = i + 1;
                        }
                    }
                    break;
                default:
                    // Points, patch control points, and anything not known.
                    AddList(primitives, indices, 1, 1, new[] { 0 });
                    break;
            }
            // Drops any primitive that names a negative or out-of-range vertex, so Render may
            // index the position arrays without checks.
            primitives.RemoveAll(p => p.Any(v => v < 0 || v >= vertexCount));
        }

        /// <summary>
        /// Takes the vertices at the given offsets of each group of groupSize indices.
        /// </summary>
        static void AddList(List<int[]> primitives, int[] indices, int groupSize, int step, int[] offsets)
        {
            // Incomplete trailing groups are skipped: seven indices as triangles give two
            // triangles, and the seventh index is left out.
            for (int i = 0; i + groupSize <= indices.Length; i += step)
            {
                primitives.Add(offsets.Select(o => indices[i + o]).ToArray());
            }
        }

        static void AddStrip(List<int[]> primitives, int[] strip, Topology topology)
        {
            switch (topology)
            {
                case Topology.LineStrip:
                    // Each neighbouring pair is a line: four vertices give three lines.
                    for (int i = 0; i + 1 < strip.Length; i++)
                        primitives.Add(new[] { strip[i], strip[i + 1] });
                    break;
                case Topology.LineStripAdjacency:
                    // The first and last vertices are adjacency only.
                    for (int i = 1; i + 2 < strip.Length; i++)
                        primitives.Add(new[] { strip[i], strip[i + 1] });
                    break;
                case Topology.TriangleStrip:
                    // Every other triangle is flipped so all keep the winding of the first.
                    for (int i = 0; i + 2 < strip.Length; i++)
                        primitives.Add(i % 2 == 0 ? new[] { strip[i], strip[i + 1], strip[i + 2] }
                                                  : new[] { strip[i + 1], strip[i], strip[i + 2] });
                    break;
                case Topology.TriangleStripAdjacency:
                    // The even vertices form the strip; the odd ones are adjacency.
                    for (int i = 0, n = 0; i + 4 < strip.Length; i += 2, n++)
                        primitives.Add(n % 2 == 0 ? new[] { strip[i], strip[i + 2], strip[i + 4] }
                                                  : new[] { strip[i + 2], strip[i], strip[i + 4] });
                    break;
            }
        }

        static void ComputeBounds(Scene scene, IEnumerable<int> vertices)
        {
            // Seeded with the extreme floats so the first vertex replaces them in every component.
            float[] min = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
            float[] max = { float.MinValue, float.MinValue, float.MinValue, float.MinValue };
            bool any = false;
            foreach (int v in vertices)
            {
                any = true;
                for (int c = 0; c < 4; c++)
                {
                    float value = scene.Positions[v * 4 + c];
                    min[c] = Math.Min(min[c], value);
                    max[c] = Math.Max(max[c], value);
                }
            }
            // With no vertices the bounds stay null rather than keeping the seed values.
            if (any)
            {
                scene.Minimum = new Vector(min[0], min[1], min[2], min[3]);
                scene.Maximum = new Vector(max[0], max[1], max[2], max[3]);
            }
        }

        #endregion

        #region Drawing

        void Redraw()
        {
            // Setters can arrive from a worker thread after Cleanup has disposed the control.
            if (IsDisposed)
                return;
            // Invalidate must run on the UI thread; BeginInvoke queues it without making the
            // worker wait.
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(Invalidate));
            else
                Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Render(e.Graphics, ClientSize, m_mode);
        }

        Bitmap RenderToBitmap(GeometryVisualization mode)
        {
            // A control that has not been sized yet still renders to a 512 by 512 image. The
            // caller owns and disposes the bitmap.
            Size size = ClientSize;
            if (size.Width <= 0 || size.Height <= 0)
                size = new Size(512, 512);
            Bitmap bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Render(g, size, mode);
            }
            return bitmap;
        }

        /// <summary>
        /// Projects the scene and draws it back to front (painter's order) in the given mode.
        /// </summary>
        void Render(Graphics g, Size size, GeometryVisualization mode)
        {
            g.Clear(BackColor);
            Scene scene;
            lock (m_lock)
            {
                // The reference is copied under the lock and everything below reads that copy.
                scene = m_scene;
            }
            if (scene.Minimum == null || size.Width <= 0 || size.Height <= 0)
                return;

            // Centre of the bounds at the middle of the control; the bounding box fills 90%.
            double cx = (scene.Minimum.X + scene.Maximum.X) / 2.0;
            double cy = (scene.Minimum.Y + scene.Maximum.Y) / 2.0;
            double cz = (scene.Minimum.Z + scene.Maximum.Z) / 2.0;
            double dx = scene.Maximum.X - scene.Minimum.X;
            double dy = scene.Maximum.Y - scene.Minimum.Y;
            double dz = scene.Maximum.Z - scene.Minimum.Z;
            // Radius is half the bounding box diagonal, so rotation never pushes the box out of
            // view.
            double radius = Math.Sqrt(dx * dx + dy * dy + dz * dz) / 2.0;
            // Covers bounds of a single point, and bounds made of infinite or NaN values, which
            // would otherwise give a zero or meaningless scale.
            if (radius <= 0 || double.IsNaN(radius) || double.IsInfinity(radius))
                radius = 1.0;
            // With a 400 by 300 client, a diagonal of 10 (radius 5) and zoom 1, scale is 0.45 *
            // 300 / 5 = 27 pixels per unit, so the diagonal spans 270 pixels, 90% of the height.
            double scale = 0.45 * Math.Min(size.Width, size.Height) / radius * m_zoom;
            // A right-handed system looks down -z; mirroring z shows it the same way.
            double zSign = m_hand == CoordinateSystem.RightHanded ? -1.0 : 1.0;
            double[] r = m_orientation;

            // Every vertex is projected, even those no primitive uses, so indices from the
            // primitives can address these arrays directly.
            int vertexCount = scene.Positions.Length / 4;
            PointF[] screen = new PointF[vertexCount];
            double[] depth = new double[vertexCount];
            double[][] view = new double[vertexCount][];
            for (int v = 0; v < vertexCount; v++)
            {
                double x = scene.Positions[v * 4] - cx;
                double y = scene.Positions[v * 4 + 1] - cy;
                double z = (scene.Positions[v * 4 + 2] - cz) * zSign;
                double vx = r[0] * x + r[1] * y + r[2] * z;
                double vy = r[3] * x + r[4] * y + r[5] * z;
                double vz = r[6] * x + r[7] * y + r[8] * z;
                view[v] = new[] { vx, vy, vz };
                // Screen y runs down, hence the minus on vy.
                screen[v] = new PointF((float)(size.Width / 2.0 + vx * scale), (float)(size.Height / 2.0 - vy * scale));
                depth[v] = vz;
            }

            // Culling, then the farthest primitives first so nearer ones cover them.
            var visible = new List<KeyValuePair<int, int[]>>();
            for (int p = 0; p < scene.Primitives.Count; p++)
            {
                int[] prim = scene.Primitives[p];
                if (prim.Length == 3 && IsCulled(screen[prim[0]], screen[prim[1]], screen[prim[2]]))
                    continue;
                visible.Add(new KeyValuePair<int, int[]>(p, prim));
            }
            // Descending by the average depth of each primitive's vertices: a larger view z counts
            // as farther and is drawn first.
            visible.Sort((a, b) => -a.Value.Average(v => depth[v]).CompareTo(b.Value.Average(v => depth[v])));

            // Filled faces are drawn without smoothing, which would show seams between them.
            bool filled = mode == GeometryVisualization.Solid || mode == GeometryVisualization.StripColoring;
            g.SmoothingMode = filled ? SmoothingMode.None : SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(ForeColor))
            using (SolidBrush brush = new SolidBrush(ForeColor))
            {
                if (mode == GeometryVisualization.PointCloud)
                {
                    // Each vertex used by a visible primitive is drawn once, whatever the
                    // primitive's shape.
                    foreach (int v in visible.SelectMany(kv => kv.Value).Distinct())
                        g.FillRectangle(brush, screen[v].X - 1, screen[v].Y - 1, 2, 2);
                    return;
                }

                foreach (var kv in visible)
                {
                    int[] prim = kv.Value;
                    PointF[] points = prim.Select(v => screen[v]).ToArray();
                    if (prim.Length == 1)
                    {
                        g.FillRectangle(brush, points[0].X - 1, points[0].Y - 1, 2, 2);
                    }
                    else if (prim.Length == 2)
                    {
                        g.DrawLine(pen, points[0], points[1]);
                    }
                    else
                    {
                        switch (mode)
                        {
                            case GeometryVisualization.Wireframe:
                                g.DrawPolygon(pen, points);
                                break;
                            case GeometryVisualization.HiddenLine:
                                // Filling with the background first hides edges of farther faces
                                // already drawn behind this one.
                                using (SolidBrush fill = new SolidBrush(BackColor))
                                    g.FillPolygon(fill, points);
                                g.DrawPolygon(pen, points);
                                break;
                            case GeometryVisualization.Solid:
                                using (SolidBrush fill = new SolidBrush(Shade(Color.LightGray, view[prim[0]], view[prim[1]], view[prim[2]])))
                                    g.FillPolygon(fill, points);
                                break;
                            case GeometryVisualization.StripColoring:
                                Color color = s_stripColors[kv.Key % s_stripColors.Length];
                                using (SolidBrush fill = new SolidBrush(Shade(color, view[prim[0]], view[prim[1]], view[prim[2]])))
                                    g.FillPolygon(fill, points);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Screen y runs down, so a positive signed area is clockwise as seen.
        /// </summary>
        bool IsCulled(PointF a, PointF b, PointF c)
        {
            // With a = (0, 0), b = (10, 0) and c = (0, 10), area = 10 * 10 - 0 * 0 = 100, a turn
            // to the right then down, which appears clockwise.
            double area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
            return (m_cull == CullMode.Clockwise && area > 0) || (m_cull == CullMode.CounterClockwise && area < 0);
        }

        /// <summary>
        /// Lights a face by how squarely it faces the viewer.
        /// </summary>
        static Color Shade(Color color, double[] a, double[] b, double[] c)
        {
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
            double wx = c[0] - a[0], wy = c[1] - a[1], wz = c[2] - a[2];
            double nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Brightness runs from 0.3 for an edge-on face to 1.0 for one facing the viewer
            // squarely: light gray at 211 stays 211 face-on and becomes 63 edge-on. A degenerate
            // face gets 0.3.
            double light = length > 0 ? 0.3 + 0.7 * Math.Abs(nz) / length : 0.3;
            return Color.FromArgb((int)(color.R * light), (int)(color.G * light), (int)(color.B * light));
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The focus brings the wheel to this control.
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                m_dragging = true;
                m_lastMouse = e.Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_dragging)
            {
                // Horizontal drags turn about the view's y axis, vertical ones about its x axis.
                Rotate((e.Y - m_lastMouse.Y) * 0.01f, (m_lastMouse.X - e.X) * 0.01f, 0);
                m_lastMouse = e.Location;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            m_dragging = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch (delta 120) zooms in by 1.1; two notches back (delta -240) divide by 1.21.
            m_zoom *= Math.Pow(1.1, e.Delta / 120.0);
            Redraw();
        }

        #endregion

        #region Rotation matrices

        static double[] Identity()
        {
            return new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }

        static double[] RotationX(double a)
        {
            double c = Math.Cos(a), s = Math.Sin(a);
            return new[] { 1, 0, 0, 0, c, -s, 0, s, c };
        }

        static double[] RotationY(double a)
        {
            double c = Math.Cos(a), s = Math.Sin(a);
            return new[] { c, 0, s, 0, 1, 0, -s, 0, c };
        }

        static double[] RotationZ(double a)
        {
            double c = Math.Cos(a), s = Math.Sin(a);
            return new[] { c, -s, 0, s, c, 0, 0, 0, 1 };
        }

        static double[] Multiply(double[] a, double[] b)
        {
            // Row-major product a·b, used in Rotate to put the newest turn on the left.
            double[] m = new double[9];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    m[row * 3 + col] = a[row * 3] * b[col] + a[row * 3 + 1] * b[3 + col] + a[row * 3 + 2] * b[6 + col];
            return m;
        }

        #endregion
    }
}
