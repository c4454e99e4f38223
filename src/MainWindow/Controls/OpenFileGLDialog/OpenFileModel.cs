/*
 * Supplies the open-file dialog with the GL capture files in the data directory and the names of
 * active playback devices, and deletes files there on request. A watcher on that directory's
 * .gpa_frame files rescans the whole directory and raises FileListChanged with the new list
 * whenever such a file is created, deleted or renamed. Dispose stops and releases the watcher, and
 * the finalizer takes the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using GT;

using Database;
using Database.IO;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    public class OpenFileModel : IOpenFileModel, IDisposable
    {
        /// <summary>
        /// Only filters the watcher's events; GetGLFiles lists every file in the directory and
        /// keeps those that FrameDB.CaptureFileHeaderIsGL accepts.
        /// </summary>
        private const string GpaFrame = "*.gpa_frame";
        private readonly string m_localPath;
        private FileSystemWatcher m_fileSystemWatcher;
        private bool m_disposed;

        public OpenFileModel()
        {
            CommonSettings settings = new CommonSettings();
            m_localPath = settings.GetDataDirectory();
            m_fileSystemWatcher = new FileSystemWatcher(m_localPath, GpaFrame) {IncludeSubdirectories = false};
            
            m_fileSystemWatcher.Created += new FileSystemEventHandler(FolderUpdateCallback);
            m_fileSystemWatcher.Deleted += new FileSystemEventHandler(FolderUpdateCallback);
            m_fileSystemWatcher.Renamed += new RenamedEventHandler(FolderFileRenamedCallback);

            // Changed events are not subscribed, so a file rewritten in place raises no refresh.
            m_fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void FolderFileRenamedCallback(object sender, System.IO.RenamedEventArgs e)
        {
            InvokeFileListChanged(GetGLFiles());
        }

        /// <summary>
        /// With no SynchronizingObject set, the watcher raises this on a thread-pool thread, so
        /// FileListChanged handlers may run off the UI thread.
        /// </summary>
        private void FolderUpdateCallback(object sender, System.IO.FileSystemEventArgs e)
        {
            InvokeFileListChanged(GetGLFiles());
        }

        public IEnumerable<FrameFileInfo> GetGLFiles()
        {
            var frameFileNames = Directory.GetFiles(m_localPath);
            var glFiles = frameFileNames.Where(file => FrameDB.CaptureFileHeaderIsGL(file));
            var frameFileInfo = new List<FrameFileInfo>();

            foreach (var file in glFiles)
            {
                DateTime date = File.GetCreationTime(file);
                var size = new FileInfo(file).Length;
                // Only the bare file name is kept, and DeleteFiles later joins it back onto the
                // directory.
                frameFileInfo.Add(new FrameFileInfo(Path.GetFileName(file), date, size));
            }

            return frameFileInfo;
        }

        public IEnumerable<string> GetDeviceNames()
        {
            var activeDevices = RemoteFileManager_GL.GetActivePlaybackDevices();
            // Deferred: each enumeration by the caller reads the device names again from the same
            // device collection.
            var deviceNames = activeDevices.Select(droid => droid.DeviceName);
            return deviceNames;
        }
        
        public void DeleteFiles(IEnumerable<string> filenames)
        {
            foreach(var filename in filenames)
            {
                try
                {
                    File.Delete(m_localPath + "\\" + filename);
                }
                catch (Exception e)
                {
                        // Each failure is reported on its own, and the loop goes on with the
                        // remaining names.
                        MessageBox.Show(null, Utility.FormatString(10002, new object[]{ e.Message }), "Error", MessageBoxButtons.OK);
                }
            }
        }

        #region Event Handling
        public event EventHandler<FileListChangedArgs> FileListChanged;

        private void InvokeFileListChanged(IEnumerable<FrameFileInfo> newGLFileNames)
        {
            var args = new FileListChangedArgs(newGLFileNames);
            // Copying the handler first means an unsubscribe between the check and the call cannot
            // leave it null.
            var handler = FileListChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }
        #endregion

        #region Finalizer/Dispose
        ~OpenFileModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Later calls find m_disposed set and do nothing.
            if (!m_disposed)
            {
                if (m_fileSystemWatcher != null)
                {
                    // Events are turned off before disposal so the watcher raises no more
                    // callbacks.
                    m_fileSystemWatcher.EnableRaisingEvents = false;
                    m_fileSystemWatcher.Dispose();
                    m_fileSystemWatcher = null;
                }

                m_disposed = true;
            }
        }
        #endregion
    }
}
