// Stand-in for the bar-graph control library: a Windows Forms control drawn with System.Drawing.
// Bars lie left to right, as wide as their X values and as tall as their Y values.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace gpaBarGraph
{
    public class BarGraphControl : UserControl, IBarGraphView
    {
        const int DragSlop = 3;

        List<GraphDataPoint> m_seriesX = new List<GraphDataPoint>();
        List<List<GraphDataPoint>> m_seriesY = new List<List<GraphDataPoint>>();
        double[] m_start = new double[0];   // left edge of each bar, in X units
        double[] m_width = new double[0];
        double m_totalWidth;
        string m_xLabel = "";
        string m_yLabel = "";
        List<BarTypeProperties> m_types = new List<BarTypeProperties>();
        List<GraphRegion> m_regions = new List<GraphRegion>();
        List<Brush> m_regionBrushes = new List<Brush>();
        List<GraphMarker> m_markers = new List<GraphMarker>();
        int m_varianceThreshold = -1;

        HashSet<int> m_selected = new HashSet<int>();
        HashSet<int> m_partial = new HashSet<int>();
        HashSet<GraphRegion> m_selectedRegions = new HashSet<GraphRegion>();
        int m_anchor = -1;
        Action<List<int>> m_selectionCallback;
        Action<List<int>, List<int>> m_partialSelectionCallback;
        VoidCallback m_clickHandler;

        Func<int, float, int, float[], int[], float, string> m_barString;
        Func<int, string> m_markerString;
        Func<int, string> m_regionString;

        double m_zoomX = 1;
        double m_zoomY = 1;
        double m_offset;                    // X units hidden left of the view
        bool m_zoomMode;

        int m_downX = -1;
        int m_dragX = -1;
        readonly HScrollBar m_scroll = new HScrollBar();
        bool m_scrollShown;
        readonly ToolTip m_tip = new ToolTip();
        string m_tipKey;

        public bool EmptyClicksResetSelection { get; set; } = true;

        public BarGraphControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            m_scroll.Dock = DockStyle.Bottom;
            m_scroll.Visible = false;
            m_scroll.Maximum = 10000;
            m_scroll.Scroll += (s, e) =>
            {
                m_offset = (double)m_scroll.Value / m_scroll.Maximum * m_totalWidth;
                Invalidate();
            };
            Controls.Add(m_scroll);
            // Hidden until its controller activates it (several graphs share one place).
            Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_tip.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Data

        public void SetSeriesX(List<GraphDataPoint> widths)
        {
            m_seriesX = new List<GraphDataPoint>(widths ?? new List<GraphDataPoint>());
            Relayout();
        }

        public void SetSeriesY(List<GraphDataPoint> heights)
        {
            m_seriesY = new List<List<GraphDataPoint>> { new List<GraphDataPoint>(heights ?? new List<GraphDataPoint>()) };
            Relayout();
        }

        public void SetSeriesY(List<List<GraphDataPoint>> heights)
        {
            m_seriesY = (heights ?? new List<List<GraphDataPoint>>()).Select(l => new List<GraphDataPoint>(l)).ToList();
            Relayout();
        }

        public void SetSeriesXLabel(string label)
        {
            m_xLabel = label ?? "";
            Invalidate();
        }

        public void SetSeriesYLabel(string label)
        {
            m_yLabel = label ?? "";
            Invalidate();
        }

        public void SetBarTypes(List<BarTypeProperties> types)
        {
            m_types = new List<BarTypeProperties>(types);
            Invalidate();
        }

        public void SetRegions(List<GraphRegion> regions)
        {
            m_regions = new List<GraphRegion>(regions);
            m_selectedRegions.IntersectWith(m_regions);
            Invalidate();
        }

        public void SetRegionBrushes(List<Brush> brushes)
        {
            m_regionBrushes = new List<Brush>(brushes);
            Invalidate();
        }

        public void SetMarkers(List<GraphMarker> markers)
        {
            m_markers = new List<GraphMarker>(markers);
            Invalidate();
        }

        public void DrawVarianceBarsThreshold(int threshold)
        {
            m_varianceThreshold = threshold;
            Invalidate();
        }

        int BarCount
        {
            get { return m_seriesY.Count > 0 ? m_seriesY[0].Count : 0; }
        }

        static float Finite(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? 0 : v;
        }

        void Relayout()
        {
            int n = BarCount;
            m_start = new double[n];
            m_width = new double[n];
            double x = 0;
            for (int i = 0; i < n; i++)
            {
                m_start[i] = x;
                m_width[i] = i < m_seriesX.Count ? Math.Max(0, Finite(m_seriesX[i].dataValue)) : 1;
                x += m_width[i];
            }
            m_totalWidth = x;
            ClampOffset();
            Invalidate();
        }

        /// <summary>Segment values, bottom first: the stacked lists, then the rest of the total.</summary>
        void Segments(int i, out float[] values, out int[] types, out float total)
        {
            var totalPoint = m_seriesY[0][i];
            total = Finite(totalPoint.dataValue);
            int n = m_seriesY.Count;
            values = new float[n];
            types = new int[n];
            types[0] = totalPoint.type;
            float sum = 0;
            for (int k = 1; k < n; k++)
            {
                var p = i < m_seriesY[k].Count ? m_seriesY[k][i] : null;
                values[k] = p == null ? 0 : Math.Max(0, Finite(p.dataValue));
                types[k] = p == null ? 0 : p.type;
                sum += values[k];
            }
            values[0] = n == 1 ? total : Math.Max(0, total - sum);
        }

        #endregion

        #region Selection

        public void SetSelection(List<int> selected)
        {
            SetSelection(selected, new List<int>());
        }

        public void SetSelection(List<int> selected, List<int> partiallySelected)
        {
            m_selected = new HashSet<int>(selected ?? new List<int>());
            m_partial = new HashSet<int>(partiallySelected ?? new List<int>());
            m_partial.ExceptWith(m_selected);
            Invalidate();
        }

        public void SetRegionSelection(IEnumerable<GraphRegion> regions)
        {
            m_selectedRegions = new HashSet<GraphRegion>(regions);
            Invalidate();
        }

        public void SetSelectionListCallback(Action<List<int>> callback)
        {
            m_selectionCallback = callback;
        }

        public void SetSelectionListCallback(Action<List<int>, List<int>> callback)
        {
            m_partialSelectionCallback = callback;
        }

        public void SetClickHandler(VoidCallback handler)
        {
            m_clickHandler = handler;
        }

        /// <summary>A user selection of bars first..last (empty when first is -1).</summary>
        void UserSelect(int first, int last, bool toggle)
        {
            if (m_clickHandler != null)
            {
                m_clickHandler();
                return;
            }
            if (first < 0)
            {
                if (!EmptyClicksResetSelection || toggle)
                    return;
                m_selected.Clear();
                m_partial.Clear();
            }
            else if (toggle && first == last && m_selected.Contains(first))
            {
                m_selected.Remove(first);
            }
            else
            {
                if (!toggle)
                {
                    m_selected.Clear();
                    m_partial.Clear();
                }
                for (int i = first; i <= last; i++)
                {
                    m_selected.Add(i);
                    m_partial.Remove(i);
                }
            }
            Invalidate();
            var full = m_selected.OrderBy(i => i).ToList();
            var partial = m_partial.OrderBy(i => i).ToList();
            m_selectionCallback?.Invoke(full);
            m_partialSelectionCallback?.Invoke(full, partial);
        }

        #endregion

        #region Zoom

        double VisibleWidth
        {
            get { return m_totalWidth / m_zoomX; }
        }

        void ClampOffset()
        {
            m_offset = Math.Max(0, Math.Min(m_offset, m_totalWidth - VisibleWidth));
            m_scrollShown = m_zoomX > 1 && m_totalWidth > 0;
            m_scroll.Visible = m_scrollShown;
            if (m_totalWidth > 0)
            {
                m_scroll.LargeChange = Math.Max(1, (int)(m_scroll.Maximum / m_zoomX));
                m_scroll.SmallChange = Math.Max(1, m_scroll.LargeChange / 10);
                m_scroll.Value = Math.Min(m_scroll.Maximum, (int)(m_offset / m_totalWidth * m_scroll.Maximum));
            }
        }

        /// <summary>Shows the X range [from, from + width).</summary>
        void ShowRange(double from, double width)
        {
            if (m_totalWidth <= 0)
                return;
            m_zoomX = Math.Max(1, Math.Min(1e6, m_totalWidth / Math.Max(width, m_totalWidth / 1e6)));
            m_offset = from + (width - VisibleWidth) / 2;
            ClampOffset();
            Invalidate();
        }

        void ZoomXAt(double center, double factor)
        {
            double width = VisibleWidth / factor;
            ShowRange(center - width / 2, width);
        }

        public void ZoomInX()
        {
            ZoomXAt(m_offset + VisibleWidth / 2, 2);
        }

        public void ZoomOutX()
        {
            ZoomXAt(m_offset + VisibleWidth / 2, 0.5);
        }

        public void ZoomY(float factor)
        {
            m_zoomY = Math.Max(1, Math.Min(1e6, m_zoomY * factor));
            Invalidate();
        }

        public void SetZoomY(int zoom, bool resetX)
        {
            m_zoomY = Math.Max(1, zoom);
            if (resetX)
                ShowRange(0, m_totalWidth);
            Invalidate();
        }

        public void SelectionModeZoom(bool zoomMode)
        {
            m_zoomMode = zoomMode;
        }

        #endregion

        #region Geometry

        Rectangle PlotArea
        {
            get
            {
                int bottom = ClientSize.Height - (m_scrollShown ? m_scroll.Height : 0) - 2 * Font.Height - 4;
                int top = Font.Height + 6;
                return new Rectangle(56, top, Math.Max(1, ClientSize.Width - 56 - 8), Math.Max(1, bottom - top));
            }
        }

        float ToPx(double x, Rectangle plot)
        {
            double visible = VisibleWidth > 0 ? VisibleWidth : 1;
            return (float)(plot.Left + (x - m_offset) / visible * plot.Width);
        }

        double FromPx(int px, Rectangle plot)
        {
            return m_offset + (double)(px - plot.Left) / plot.Width * VisibleWidth;
        }

        void BarPx(int i, Rectangle plot, out float x0, out float x1)
        {
            x0 = ToPx(m_start[i], plot);
            x1 = ToPx(m_start[i] + m_width[i], plot);
            if (x1 - x0 < 1)
                x1 = x0 + 1;
        }

        bool VarianceShown(Rectangle plot)
        {
            if (m_varianceThreshold < 0)
                return false;
            int inView = 0;
            for (int i = 0; i < BarCount; i++)
            {
                BarPx(i, plot, out float x0, out float x1);
                if (x1 > plot.Left && x0 < plot.Right)
                    inView++;
            }
            return inView <= m_varianceThreshold;
        }

        /// <summary>The value at the top of the plot.</summary>
        float TopValue(bool variance)
        {
            float max = 0;
            for (int i = 0; i < BarCount; i++)
            {
                Segments(i, out float[] values, out int[] types, out float total);
                max = Math.Max(max, Math.Max(total, values.Sum()));
                if (variance)
                    max = Math.Max(max, Finite(m_seriesY[0][i].dataMax));
            }
            return (float)((max > 0 ? max : 1) / m_zoomY);
        }

        float ToPy(double v, Rectangle plot, float top)
        {
            double y = plot.Bottom - v / top * plot.Height;
            return (float)Math.Max(plot.Top - 1, Math.Min(plot.Bottom, y));
        }

        /// <summary>Bar whose column holds px, or -1.</summary>
        int BarAt(int px, Rectangle plot)
        {
            for (int i = BarCount - 1; i >= 0; i--)
            {
                BarPx(i, plot, out float x0, out float x1);
                if (px >= Math.Floor(x0) && px < Math.Ceiling(x1))
                    return i;
            }
            return -1;
        }

        /// <summary>Bars that meet the pixel span [a, b].</summary>
        void BarsIn(int a, int b, Rectangle plot, out int first, out int last)
        {
            first = -1;
            last = -1;
            for (int i = 0; i < BarCount; i++)
            {
                BarPx(i, plot, out float x0, out float x1);
                if (x1 > Math.Min(a, b) && x0 <= Math.Max(a, b))
                {
                    if (first < 0)
                        first = i;
                    last = i;
                }
            }
        }

        bool RegionPx(GraphRegion r, Rectangle plot, out float x0, out float x1)
        {
            x0 = x1 = 0;
            int n = BarCount;
            if (r.m_firstErgIndex < 0 || r.m_lastErgIndex >= n || r.m_firstErgIndex > r.m_lastErgIndex)
                return false;
            x0 = ToPx(m_start[r.m_firstErgIndex], plot);
            x1 = ToPx(m_start[r.m_lastErgIndex] + m_width[r.m_lastErgIndex], plot);
            return true;
        }

        float MarkerPx(GraphMarker m, Rectangle plot)
        {
            int i = Math.Min(m.indexBefore, BarCount - 1);
            return i < 0 ? ToPx(0, plot) : ToPx(m_start[i] + m_width[i], plot);
        }

        #endregion

        #region Painting

        Color BarColor(int type, bool selected, bool partial)
        {
            var p = type >= 0 && type < m_types.Count ? m_types[type] : null;
            if (p == null)
                return selected ? Color.Gold : partial ? Color.DarkGoldenrod : Color.SteelBlue;
            return selected ? p.selected : partial ? p.partialSelected : p.normal;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle plot = PlotArea;
            bool variance = VarianceShown(plot);
            float top = TopValue(variance);

            g.SetClip(plot);
            // Regions: shallow bands first, so nested ones lie on top.
            foreach (var r in m_regions.OrderBy(r => r.m_depth))
            {
                if (!RegionPx(r, plot, out float x0, out float x1))
                    continue;
                Brush b = m_regionBrushes.Count == 0 ? Brushes.Gainsboro
                    : m_regionBrushes[Math.Max(0, Math.Min(r.m_depth, m_regionBrushes.Count - 1))];
                g.FillRectangle(b, x0, plot.Top, x1 - x0, plot.Height);
                if (m_selectedRegions.Contains(r))
                {
                    using (var fill = new SolidBrush(Color.FromArgb(70, Color.Orange)))
                        g.FillRectangle(fill, x0, plot.Top, x1 - x0, plot.Height);
                    g.DrawRectangle(Pens.DarkOrange, x0, plot.Top, x1 - x0 - 1, plot.Height - 1);
                }
            }

            // Grid lines every quarter of the value range.
            using (var grid = new Pen(Color.FromArgb(60, Color.Black)) { DashStyle = DashStyle.Dot })
            {
                for (int k = 1; k <= 4; k++)
                {
                    float y = ToPy(top * k / 4, plot, top);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                }
            }

            for (int i = 0; i < BarCount; i++)
            {
                BarPx(i, plot, out float x0, out float x1);
                if (x1 < plot.Left || x0 > plot.Right)
                    continue;
                Segments(i, out float[] values, out int[] types, out float total);
                bool sel = m_selected.Contains(i);
                bool part = !sel && m_partial.Contains(i);
                double bottom = 0;
                bool seen = false;                  // a type without colours is not drawn
                for (int s = 1; s <= values.Length; s++)
                {
                    int k = s % values.Length;      // stacked lists first, the rest of the total last
                    float y0 = ToPy(bottom, plot, top);
                    bottom += Math.Max(0, values[k]);
                    float y1 = ToPy(bottom, plot, top);
                    Color c = BarColor(types[k], sel, part);
                    if (y0 - y1 <= 0 || c.A == 0)
                        continue;
                    seen = true;
                    using (var b = new SolidBrush(c))
                        g.FillRectangle(b, x0, y1, x1 - x0, y0 - y1);
                }
                if (x1 - x0 >= 6 && seen)
                {
                    g.DrawRectangle(Pens.DimGray, x0, ToPy(bottom, plot, top), x1 - x0 - 1, ToPy(0, plot, top) - ToPy(bottom, plot, top));
                }
                if (variance)
                {
                    var p = m_seriesY[0][i];
                    if (p.dataMax > p.dataMin)
                    {
                        float cx = (x0 + x1) / 2, w = Math.Min(6, (x1 - x0) / 2);
                        float ya = ToPy(Finite(p.dataMin), plot, top), yb = ToPy(Finite(p.dataMax), plot, top);
                        g.DrawLine(Pens.DarkRed, cx, ya, cx, yb);
                        g.DrawLine(Pens.DarkRed, cx - w, ya, cx + w, ya);
                        g.DrawLine(Pens.DarkRed, cx - w, yb, cx + w, yb);
                    }
                }
            }

            using (var pen = new Pen(Color.DarkGreen) { DashStyle = DashStyle.Dash })
            {
                foreach (var m in m_markers)
                {
                    float x = MarkerPx(m, plot);
                    g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
                }
            }

            if (m_downX >= 0 && m_dragX >= 0)
            {
                using (var band = new SolidBrush(Color.FromArgb(60, Color.RoyalBlue)))
                    g.FillRectangle(band, Math.Min(m_downX, m_dragX), plot.Top, Math.Abs(m_dragX - m_downX), plot.Height);
            }
            g.ResetClip();

            // Axes, value labels and axis names.
            g.DrawLine(Pens.Black, plot.Left, plot.Top, plot.Left, plot.Bottom);
            g.DrawLine(Pens.Black, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            for (int k = 0; k <= 4; k++)
            {
                float y = ToPy(top * k / 4, plot, top);
                g.DrawString((top * k / 4).ToString("G4"), Font, Brushes.Black, plot.Left - 3, y, right);
            }
            g.DrawString(m_yLabel, Font, Brushes.Black, 4, 2);
            var centre = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(m_xLabel, Font, Brushes.Black, plot.Left + plot.Width / 2f, plot.Bottom + Font.Height + 2, centre);
            if (BarCount > 0)
            {
                BarsIn(plot.Left, plot.Right, plot, out int first, out int last);
                g.DrawString(first.ToString(), Font, Brushes.Black, plot.Left, plot.Bottom + 2);
                g.DrawString(last.ToString(), Font, Brushes.Black, plot.Right, plot.Bottom + 2, new StringFormat { Alignment = StringAlignment.Far });
            }
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            m_tip.Hide(this);
            m_tipKey = null;
            if (e.Button == MouseButtons.Left)
            {
                m_downX = e.X;
                m_dragX = -1;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_downX >= 0)
            {
                if (m_dragX >= 0 || Math.Abs(e.X - m_downX) > DragSlop)
                {
                    m_dragX = e.X;
                    Invalidate();
                }
                return;
            }
            UpdateTip(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || m_downX < 0)
                return;
            Rectangle plot = PlotArea;
            int down = m_downX;
            bool dragged = m_dragX >= 0;
            m_downX = m_dragX = -1;
            Invalidate();
            bool ctrl = (ModifierKeys & Keys.Control) != 0;
            if (m_zoomMode)
            {
                if (dragged)
                {
                    double a = FromPx(Math.Min(down, e.X), plot), b = FromPx(Math.Max(down, e.X), plot);
                    ShowRange(a, b - a);
                }
                else
                {
                    ZoomXAt(FromPx(e.X, plot), 2);
                }
            }
            else if (dragged)
            {
                BarsIn(down, e.X, plot, out int first, out int last);
                UserSelect(first, last, ctrl);
            }
            else
            {
                int bar = plot.Contains(e.Location) ? BarAt(e.X, plot) : -1;
                if (bar >= 0 && (ModifierKeys & Keys.Shift) != 0 && m_anchor >= 0 && m_anchor < BarCount)
                {
                    UserSelect(Math.Min(m_anchor, bar), Math.Max(m_anchor, bar), ctrl);
                    return;
                }
                if (bar >= 0)
                    m_anchor = bar;
                UserSelect(bar, bar, ctrl);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            m_tip.Hide(this);
            m_tipKey = null;
        }

        void UpdateTip(Point pt)
        {
            string key = null, text = null;
            Rectangle plot = PlotArea;
            if (plot.Contains(pt))
                TipAt(pt, plot, out key, out text);
            if (key == m_tipKey)
                return;
            m_tipKey = key;
            if (text == null)
                m_tip.Hide(this);
            else
                m_tip.Show(text, this, pt.X + 12, pt.Y + 18);
        }

        /// <summary>What is under pt: a marker line, a bar, a region band, in that order.</summary>
        void TipAt(Point pt, Rectangle plot, out string key, out string text)
        {
            key = text = null;
            for (int k = 0; k < m_markers.Count; k++)
            {
                if (Math.Abs(MarkerPx(m_markers[k], plot) - pt.X) <= 2)
                {
                    key = "m" + k;
                    text = m_markerString != null ? m_markerString(k) : m_markers[k].markertext;
                    return;
                }
            }
            int bar = BarAt(pt.X, plot);
            int level = -1;
            float top = TopValue(VarianceShown(plot));
            float[] values = null;
            int[] types = null;
            float total = 0;
            if (bar >= 0)
            {
                Segments(bar, out values, out types, out total);
                double bottom = 0;
                for (int s = 1; s <= values.Length && level < 0; s++)
                {
                    int k = s % values.Length;
                    float y0 = ToPy(bottom, plot, top);
                    bottom += values[k];
                    if (pt.Y <= y0 + 1 && pt.Y >= Math.Min(ToPy(bottom, plot, top), y0 - 4))
                        level = k;
                }
            }
            if (level < 0)
            {
                float x = pt.X;
                int best = -1;
                for (int r = 0; r < m_regions.Count; r++)
                {
                    if (RegionPx(m_regions[r], plot, out float x0, out float x1) && x >= x0 && x < x1
                        && (best < 0 || m_regions[r].m_depth >= m_regions[best].m_depth))
                        best = r;
                }
                if (best >= 0)
                {
                    var region = m_regions[best];
                    key = "r" + best;
                    text = m_regionString != null ? m_regionString(best)
                        : string.Format("{0}\n{1} - {2}", region.Name, region.m_firstErgIndex, region.m_lastErgIndex);
                    return;
                }
            }
            if (bar < 0)
                return;
            float xValue = bar < m_seriesX.Count ? m_seriesX[bar].dataValue : 1;
            key = "b" + bar + ":" + level;
            text = m_barString != null ? m_barString(bar, total, level, values, types, xValue)
                : string.Format("{0}\nY: {1:G4}\nX: {2:G4}", bar, total, xValue);
        }

        public void SetBarStringCallback(Func<int, float, int, float[], int[], float, string> callback)
        {
            m_barString = callback;
        }

        public void SetMarkerStringCallback(Func<int, string> callback)
        {
            m_markerString = callback;
        }

        public void SetRegionStringCallback(Func<int, string> callback)
        {
            m_regionString = callback;
        }

        #endregion
    }
}
