// Stand-in for the bar-graph control library: the data classes and the view interface the
// bar-graph controllers talk to. BarGraphControl is the working implementation.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace gpaBarGraph
{
    public delegate void VoidCallback();

    /// <summary>One value of a series: a bar width (X) or a bar height / segment (Y).</summary>
    public class GraphDataPoint
    {
        public float dataValue;
        public float dataMin;
        public float dataMax;
        /// <summary>Index into the list given to SetBarTypes.</summary>
        public int type;
    }

    /// <summary>Colours of one bar type.</summary>
    public class BarTypeProperties
    {
        public string name;
        public Color normal;
        public Color selected;
        public Color partialSelected;
    }

    /// <summary>A run of bars drawn as a band behind them; deeper regions use later brushes.</summary>
    public class GraphRegion
    {
        public string Name { get; set; }
        public uint m_firstErgId;
        public uint m_lastErgId;
        public int m_firstErgIndex;
        public int m_lastErgIndex;
        public int m_depth;
    }

    /// <summary>A vertical line drawn after bar indexBefore (-1: before the first bar).</summary>
    public class GraphMarker
    {
        public int indexBefore;
        public string markertext;
    }

    public interface IBarGraphView
    {
        bool Visible { get; set; }
        Cursor Cursor { get; set; }
        bool InvokeRequired { get; }
        event MouseEventHandler MouseClick;
        IAsyncResult BeginInvoke(Delegate method, params object[] args);
        object Invoke(Delegate method);

        /// <summary>Whether a click away from every bar clears the selection.</summary>
        bool EmptyClicksResetSelection { get; set; }

        void SetSeriesX(List<GraphDataPoint> widths);
        void SetSeriesY(List<GraphDataPoint> heights);
        /// <summary>List 0 holds the bar totals, the others the stacked segments, bottom first.</summary>
        void SetSeriesY(List<List<GraphDataPoint>> heights);
        void SetSeriesXLabel(string label);
        void SetSeriesYLabel(string label);
        void SetBarTypes(List<BarTypeProperties> types);
        void SetRegions(List<GraphRegion> regions);
        void SetRegionBrushes(List<Brush> brushes);
        void SetMarkers(List<GraphMarker> markers);
        /// <summary>Range bars are drawn when at most this many bars are in view; -1 turns them off.</summary>
        void DrawVarianceBarsThreshold(int threshold);

        void SetSelection(List<int> selected);
        void SetSelection(List<int> selected, List<int> partiallySelected);
        void SetRegionSelection(IEnumerable<GraphRegion> regions);
        void SetSelectionListCallback(Action<List<int>> callback);
        void SetSelectionListCallback(Action<List<int>, List<int>> callback);
        /// <summary>While set, a user selection is not made; the handler is called instead.</summary>
        void SetClickHandler(VoidCallback handler);

        void ZoomInX();
        void ZoomOutX();
        void ZoomY(float factor);
        /// <summary>Sets the Y zoom; resetX also shows every bar again.</summary>
        void SetZoomY(int zoom, bool resetX);
        /// <summary>In zoom mode a drag zooms to the dragged bars and a click zooms in there.</summary>
        void SelectionModeZoom(bool zoomMode);

        /// <summary>(index, total, segment under mouse, segment values, segment types, x value) → tooltip.</summary>
        void SetBarStringCallback(Func<int, float, int, float[], int[], float, string> callback);
        void SetMarkerStringCallback(Func<int, string> callback);
        void SetRegionStringCallback(Func<int, string> callback);
    }
}
