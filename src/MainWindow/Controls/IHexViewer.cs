/*
 * View contract that shows byte arrays, optionally with hashedIndices, and toggles its visibility.
 */
using System.Collections.Generic;

namespace Framealyzer.MainWindow.Controls
{
    public interface IHexViewer
    {
        void ShowNewData(byte[] data);

        void ShowNewData(byte[] data, IEnumerable<int> hashedIndices);

        bool Visible { get; set; }
    }
}
