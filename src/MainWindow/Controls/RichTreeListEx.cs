using RicherComponents.ControlsV4.RichTreeListNS;

namespace Framealyzer.MainWindow.Controls
{
    /// <summary>
    /// The program's tree list: the tree-list control made with the key string it is given.
    /// </summary>
    public class RichTreeListEx : RichTreeList
    {
        public RichTreeListEx(string licenseKey)
            : base(licenseKey)
        {
        }
    }
}
