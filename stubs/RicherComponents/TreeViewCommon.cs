// Stand-in for the tree-list control library: src imports this namespace but names nothing from
// it; a namespace only exists in an assembly through a type, hence this empty one.
namespace RicherComponents.ControlsV4.TreeViewCommon
{
    internal static class NamespaceAnchor
    {
    }
}
