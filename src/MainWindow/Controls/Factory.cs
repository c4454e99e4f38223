/*
 * Creates the tree list control, passing a fixed key string to its constructor.
 */
namespace Framealyzer.MainWindow.Controls
{
    public static class Factory
    {
        public static RichTreeListEx SudoMakeMeATreeList()
        {
            return new RichTreeListEx("YOUR_RICHTREELIST_LICENSE_KEY");
        }
    }
}
