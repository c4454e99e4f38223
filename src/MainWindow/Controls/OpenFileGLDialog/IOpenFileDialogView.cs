/*
 * View contract for a file dialog: the caller pushes file rows as string arrays, device names, and
 * the current selections.
 */
using System.Collections.Generic;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    public interface IOpenFileDialogView
    {
        void SetFileList(IEnumerable<string[]> filenames);

        void SetDeviceList(IEnumerable<string> devicenames);

        void SetSelectedDevice(string selectedDevice);

        void SetSelectedFiles(IEnumerable<string> filenames);
    }
}
