/*
 * Sorts tree list rows by a typed value stored in the Tag of one sub item. The base class holds
 * the column index and sort direction that a caller sets, and hands itself out through Comparer.
 * Each subclass unboxes both rows' tags as one type, yields 1, -1 or 0, and negates the result for
 * descending order.
 */
using System.Collections;
using Database.Playback;
using RicherComponents.ControlsV4.Common;
using RicherComponents.ControlsV4.RichTreeListNS;

namespace Framealyzer.MainWindow
{
    /// <summary>
    /// Base class for tree list column comparers that sort on the tag of a sub item.
    /// </summary>
    public abstract class CompareByTag : IComparerHelper, IComparer
    {
        protected GSortDirectionTypes m_SortDirection;
        /// <summary>
        /// Stays -1 until a caller sets ColumnIndex. Compare indexes SubItems with it, so it must
        /// name a real column before any sort.
        /// </summary>
        protected int m_nColumnIndex = -1;

        public abstract int Compare(object x, object y);

        public int ColumnIndex
        {
            get { return m_nColumnIndex; }
            set { m_nColumnIndex = value; }
        }

        public GSortDirectionTypes SortDirection
        {
            get { return m_SortDirection; }
            set { m_SortDirection = value; }
        }

        /// <summary>
        /// Returns this same instance, so ColumnIndex and SortDirection set on the helper also
        /// steer the IComparer that the list sorts with.
        /// </summary>
        public IComparer Comparer
        {
            get { return this; }
        }
    }

    public class CompareAsMetricValue : CompareByTag
    {
        public override int Compare(object x, object y)
        {
            int column = m_nColumnIndex;
            MetricValue first = (MetricValue)((RTLTreeNode)x).SubItems[column].Tag;
            MetricValue second = (MetricValue)((RTLTreeNode)y).SubItems[column].Tag;
            // Ordering uses only the value field of each MetricValue. A tag of another type makes
            // the cast throw InvalidCastException.
            double firstValue = first.value;
            double secondValue = second.value;

            // The result starts at 0, so equal values count as equal. So does any comparison with
            // NaN, where neither > nor < holds.
            int result = 0;
            if (firstValue > secondValue)
                result = 1;
            else if (firstValue < secondValue)
                result = -1;

            // Negating flips the order for descending: values 3 and 5 give -1 ascending and 1
            // descending.
            if (m_SortDirection == GSortDirectionTypes.Descending)
                result = -result;
            return result;
        }
    }

    public class CompareAsInt : CompareByTag
    {
        public override int Compare(object x, object y)
        {
            int column = m_nColumnIndex;
            // Unboxing needs the tag to be exactly a boxed int; a boxed long or short here throws
            // InvalidCastException.
            int first = (int)((RTLTreeNode)x).SubItems[column].Tag;
            int second = (int)((RTLTreeNode)y).SubItems[column].Tag;

            int result = 0;
            if (first > second)
                result = 1;
            else if (first < second)
                result = -1;

            if (m_SortDirection == GSortDirectionTypes.Descending)
                result = -result;
            return result;
        }
    }

    public class CompareAsSingle : CompareByTag
    {
        public override int Compare(object x, object y)
        {
            int column = m_nColumnIndex;
            float first = (float)((RTLTreeNode)x).SubItems[column].Tag;
            float second = (float)((RTLTreeNode)y).SubItems[column].Tag;

            int result = 0;
            if (first > second)
                result = 1;
            else if (first < second)
                result = -1;

            if (m_SortDirection == GSortDirectionTypes.Descending)
                result = -result;
            return result;
        }
    }

    public class CompareAsDouble : CompareByTag
    {
        public override int Compare(object x, object y)
        {
            int column = m_nColumnIndex;
            double first = (double)((RTLTreeNode)x).SubItems[column].Tag;
            double second = (double)((RTLTreeNode)y).SubItems[column].Tag;

            int result = 0;
            if (first > second)
                result = 1;
            else if (first < second)
                result = -1;

            if (m_SortDirection == GSortDirectionTypes.Descending)
                result = -result;
            return result;
        }
    }
}
