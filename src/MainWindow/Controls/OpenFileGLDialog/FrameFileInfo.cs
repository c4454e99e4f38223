/*
 * Describes a frame file by name, date and size. Equality and hashing use only Name.
 */
using System;

namespace Framealyzer.MainWindow.Controls.OpenFileGLDialog
{

    public class FrameFileInfo
    {
        /// <summary>
        /// The name-only form sets Date to today's date at midnight and Size to 0.
        /// </summary>
        public FrameFileInfo(string name) : this(name, DateTime.Today, 0) {}
        public FrameFileInfo(string name, DateTime date, long size)
        {
            Name = name;
            Date = date;
            Size = size;
        }

        public string Name { get; private set; }
        public DateTime Date { get; private set; }
        public long Size { get; private set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as FrameFileInfo;
            if (other == null)
                return false;

            // Two entries with the same Name but a different Date or Size count as equal, and the
            // name comparison is case-sensitive.
            return Name.Equals(other.Name);
        }
        
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
