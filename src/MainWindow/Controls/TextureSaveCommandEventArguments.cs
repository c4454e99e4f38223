/*
 * Immutable event data for a texture save request: the chosen extension, the destination path and
 * the bitmap to save, all fixed at construction.
 */
using System;
using System.Drawing;

namespace Framealyzer.MainWindow.Controls
{
    public class TextureSaveCommandEventArguments : EventArgs
    {
        private readonly string m_extension;
        private readonly string m_filePath;
        private readonly Bitmap m_currentImage;

        public TextureSaveCommandEventArguments(string extension, string filePath, Bitmap currentImage)
        {
            m_extension = extension;
            m_filePath = filePath;
            // The bitmap reference is stored as given, so handlers work with the caller's
            // instance.
            m_currentImage = currentImage;
        }

        public Bitmap CurrentImage
        {
            get { return m_currentImage; }
        }

        public string FilePath
        {
            get { return m_filePath; }
        }

        public string Extension
        {
            get { return m_extension; }
        }
    }
}
