/*
 * Carries a replacement list of frame files to event handlers; the constructor copies the input
 * into a read-only snapshot.
 */
using System.Collections.Generic;
using System.Linq;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    public class FileListChangedArgs : System.EventArgs
    {
        public FileListChangedArgs(IEnumerable<FrameFileInfo> newFileList)
        {
            NewFileList = newFileList.ToList().AsReadOnly();
        }

        public IList<FrameFileInfo> NewFileList { get; private set; }
    }
}
