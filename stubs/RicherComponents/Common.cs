// Stand-in for the tree-list control library: the sorting helpers that the tree list's columns use.
using System.Collections;

namespace RicherComponents.ControlsV4.Common
{
    public enum GSortDirectionTypes
    {
        Ascending,
        Descending
    }

    /// <summary>How a column without a comparer helper compares its cells' text.</summary>
    public enum ItemComparerTypes
    {
        AnyType,
        Integer,
        Object
    }

    /// <summary>Whether clicking a column's header sorts the list; Default sorts like Sortable.</summary>
    public enum SortTypes
    {
        Default,
        None,
        Sortable
    }

    /// <summary>
    /// A column's sort strategy. Before a sort the list sets ColumnIndex (the sub-item index of the
    /// column) and SortDirection, then orders the nodes of every level with Comparer.
    /// </summary>
    public interface IComparerHelper
    {
        int ColumnIndex { get; set; }

        GSortDirectionTypes SortDirection { get; set; }

        IComparer Comparer { get; }
    }
}
