using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Framealyzer
{
    /// <summary>
    /// The list of recently opened capture files, newest first, kept in a file in the data
    /// directory beside the captures. The File menu shows four entries, so four are kept.
    /// </summary>
    public class RecentlyUsedFiles
    {
        private const int MaxFiles = 4;

        private static string ListPath
        {
            get { return Path.Combine(new GT.CommonSettings().GetDataDirectory(), "RecentlyUsedFiles.txt"); }
        }

        public List<string> GetFileList()
        {
            if (!File.Exists(ListPath))
                return new List<string>();
            return File.ReadAllLines(ListPath).Where(line => line.Length > 0).Take(MaxFiles).ToList();
        }

        /// <summary>
        /// Puts the file at the top of the list; a file already listed moves up.
        /// </summary>
        public void AddFile(string fullPath)
        {
            List<string> files = GetFileList();
            files.RemoveAll(f => string.Equals(f, fullPath, StringComparison.OrdinalIgnoreCase));
            files.Insert(0, fullPath);
            File.WriteAllLines(ListPath, files.Take(MaxFiles).ToArray());
        }
    }
}
