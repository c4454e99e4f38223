/*
 * Connects an open-file view to a file model. The constructor shows the model's GL capture files
 * as rows of name, date and size, lists the devices and picks a default one. It also subscribes to
 * the model's FileListChanged, which refreshes the rows and resends the current selection.
 * SelectedFiles and SelectedDevice push a new value to the view only when it differs from the
 * stored one, and DeleteSelectedFiles hands the selection to the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{
    public class OpenFileDialogPresenter
    {
        private readonly IOpenFileDialogView m_view;
        private readonly IOpenFileModel m_model;
        private IEnumerable<string> m_selectedFiles = Enumerable.Empty<string>();
        private string m_selectedDevice;
        
        public IEnumerable<string> SelectedFiles
        {
            get { return m_selectedFiles;}
            set
            {
                // Order is ignored in the comparison; assigning null throws here because of
                // ToArray.
                if (AreEqual(value.ToArray(), m_selectedFiles.ToArray())) 
                    return;

                m_selectedFiles = value;
                m_view.SetSelectedFiles(m_selectedFiles);
            }
        }

        /// <summary>
        /// Equal when the counts match and every entry of s2 occurs in s1, so {a, b} and {b, a}
        /// compare equal.
        /// </summary>
        private static bool AreEqual(string[] s1, string[] s2)
        {
            if (s1.Count() != s2.Count())
            {
                return false;
            }

            for (int i = 0; i < s1.Count(); i++)
            {
                if (!s1.Contains(s2.ToList()[i]))
                {
                    return false;
                }
            }
            return true;
        }
        
        public string SelectedDevice
        {
            get { return m_selectedDevice; }
            set
            {
                if (value == m_selectedDevice)
                    return;

                m_selectedDevice = value;
                m_view.SetSelectedDevice(m_selectedDevice);
            }
        }
        
        /// <summary>
        /// A null deviceNames makes the presenter ask the model for the device names.
        /// </summary>
        public OpenFileDialogPresenter(IOpenFileDialogView view, IOpenFileModel model, IEnumerable<string> deviceNames = null)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            m_view = view;
            m_model = model;

            m_model.FileListChanged += FileListChanged;

            InitializeView(deviceNames);
        }

        private void InitializeView(IEnumerable<string> deviceNames)
        {
            // A null file list from the model is shown as empty.
            var glFiles = m_model.GetGLFiles() ?? Enumerable.Empty<FrameFileInfo>();
            var glFileRows = ConvertFrameFileInfoToRow(glFiles);
            m_view.SetFileList(glFileRows);
            
            var names = deviceNames ?? m_model.GetDeviceNames();
            m_view.SetDeviceList(names);

            //Default to the first device, or to the first non-local device when there are several
            if (names != null && names.Any())
            {
                // For example, Local player and Tablet give Tablet, Local player alone stays
                // selected, and A and B give A.
                string selectedDevice = names.ToList()[0];
                if (names.Count() > 1)
                {
                    foreach (string device in names)
                    {
                        if (!device.Equals("Local player"))
                        {
                            selectedDevice = device;
                            break;
                        }
                    }
                }
                // Set through the property so the view is told of the choice.
                SelectedDevice = selectedDevice;
            }
        }
        
        private void FileListChanged(object sender, FileListChangedArgs e)
        {
            
            m_view.SetFileList(ConvertFrameFileInfoToRow(e.NewFileList));

            // The stored selection is sent again unchanged, even if some of its names are no
            // longer in the new list.
            m_view.SetSelectedFiles(SelectedFiles);


        }

        private static IEnumerable<string[]> ConvertFrameFileInfoToRow(IEnumerable<FrameFileInfo> frameFiles)
        {
            // Each file becomes a row of name, date in the current culture's default format, and
            // size text; the nested anonymous types only carry those values along.
            return frameFiles.Select(frameFileInfo => new { frameFileInfo, frameFileInfo.Name }).Select(@t => new { @t, Date = 
                @t.frameFileInfo.Date.ToString() 
            }).Select(@t => new { @t, Size = SizeInMetricUnits(@t.t.frameFileInfo.Size) }).Select(@t => new string[]
            {
                @t.t.t.Name,
                @t.t.Date,
                @t.Size
            });
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024: 1536 gives 1.5 in KB, shown as 1.50 KB,
        /// and 500 stays 500.00 bytes. The format puts no digit before the point, so 0 shows as .00
        /// bytes.
        /// </summary>
        private static string SizeInMetricUnits(long size)
        {
            string[] sizes = { " bytes", " KB", " MB", " GB", " TB" };
            string newSize = string.Empty;
            double fileSize = size;
            foreach (string par in sizes)
            {
                newSize = par;
                if (fileSize < 1024.0)
                {
                    break;
                }
                fileSize /= 1024.0;
            }
            return String.Format("{0:.00}", fileSize) + newSize;

        }
        
        public void DeleteSelectedFiles()
        {
            m_model.DeleteFiles(SelectedFiles);
        }
    }
}
