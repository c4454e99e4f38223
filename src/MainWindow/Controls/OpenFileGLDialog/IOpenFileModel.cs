/*
 * Model contract that lists frame files and device names, deletes files by name, and raises
 * FileListChanged.
 */
using System;
using System.Collections.Generic;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    public interface IOpenFileModel
    {
        IEnumerable<FrameFileInfo> GetGLFiles();

        IEnumerable<string> GetDeviceNames();

        void DeleteFiles(IEnumerable<string> filenames);

        event EventHandler<FileListChangedArgs> FileListChanged;
    }
}
