// Stand-in for the code-editor control: a plain text box with a left margin that the caller
// paints line by line (the shader tab draws per-line timings there). Language definitions are
// read and accepted, but the text is shown without colouring.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ActiproSoftware.SyntaxEditor
{
    public delegate void DocumentModificationEventHandler(object sender, DocumentModificationEventArgs e);

    public class DocumentModificationEventArgs : EventArgs
    {
        internal DocumentModificationEventArgs(bool programmatic)
        {
            IsProgrammaticTextReplacement = programmatic;
        }

        /// <summary>True when the text was set through the editor's Text, false when the user typed.</summary>
        public bool IsProgrammaticTextReplacement { get; }
    }

    /// <summary>
    /// One margin row: Graphics is clipped to the row of the document line, so its
    /// VisibleClipBounds are the row's bounds. Text set here is drawn in the row afterwards.
    /// </summary>
    public class UserMarginPaintEventArgs : EventArgs
    {
        internal UserMarginPaintEventArgs(Graphics graphics, int documentLineIndex)
        {
            Graphics = graphics;
            DocumentLineIndex = documentLineIndex;
        }

        public Graphics Graphics { get; }
        public int DocumentLineIndex { get; }
        public string Text { get; set; }
    }

    /// <summary>The text and read-only state of the editor it is attached to.</summary>
    public class Document
    {
        internal RichTextBox Box;
        private bool m_readOnly;

        public bool ReadOnly
        {
            get { return m_readOnly; }
            set
            {
                m_readOnly = value;
                if (Box != null) Box.ReadOnly = value;
            }
        }

        public string Text
        {
            get { return Box == null ? string.Empty : Box.Text; }
        }

        /// <summary>Reads the definition to the end of the stream (left open); no colouring is applied.</summary>
        public void LoadLanguageFromXml(Stream stream, int flags)
        {
            stream.CopyTo(Stream.Null);
        }
    }

    public class SyntaxEditor : Control
    {
        private readonly RichTextBox m_box = new RichTextBox();
        private readonly MarginPanel m_margin = new MarginPanel();
        private Document m_document;
        private bool m_userMarginVisible = true;
        private bool m_settingText;

        public SyntaxEditor()
        {
            m_box.Dock = DockStyle.Fill;
            m_box.BorderStyle = BorderStyle.None;
            m_box.Font = new Font(FontFamily.GenericMonospace, 9f);
            m_box.WordWrap = false;
            m_box.ScrollBars = RichTextBoxScrollBars.Both;
            m_box.DetectUrls = false;
            m_box.AcceptsTab = true;
            m_box.HideSelection = false;
            m_box.TextChanged += BoxTextChanged;
            m_box.VScroll += (s, e) => m_margin.Invalidate();

            m_margin.Dock = DockStyle.Left;
            m_margin.Width = TextRenderer.MeasureText("0000.00", m_box.Font).Width + 8;
            m_margin.BackColor = SystemColors.Control;
            m_margin.Paint += (s, e) => PaintMargin(e.Graphics);

            // The last control added docks first, so the margin takes the left edge.
            Controls.Add(m_box);
            Controls.Add(m_margin);
            Document = new Document();
        }

        /// <summary>Raised for every change of the text: before it when set through Text, after it when typed.</summary>
        public event DocumentModificationEventHandler DocumentTextChanging;

        /// <summary>Raised once per visible document line each time the margin paints.</summary>
        public event EventHandler<UserMarginPaintEventArgs> UserMarginPaint;

        public Document Document
        {
            get { return m_document; }
            set
            {
                if (m_document != null) m_document.Box = null;
                m_document = value;
                if (value != null)
                {
                    value.Box = m_box;
                    m_box.ReadOnly = value.ReadOnly;
                }
            }
        }

        public bool UserMarginVisible
        {
            get { return m_userMarginVisible; }
            set
            {
                m_userMarginVisible = value;
                m_margin.Visible = value;
            }
        }

        public override string Text
        {
            get { return m_box.Text; }
            set
            {
                DocumentTextChanging?.Invoke(this, new DocumentModificationEventArgs(true));
                m_settingText = true;
                try
                {
                    m_box.Text = value;
                }
                finally
                {
                    m_settingText = false;
                }
            }
        }

        private void BoxTextChanged(object sender, EventArgs e)
        {
            if (!m_settingText)
            {
                DocumentTextChanging?.Invoke(this, new DocumentModificationEventArgs(false));
            }
            m_margin.Invalidate();
        }

        private void PaintMargin(Graphics g)
        {
            int lineHeight = m_box.Font.Height;
            int lineCount = m_box.GetLineFromCharIndex(m_box.TextLength) + 1;
            int line = m_box.GetLineFromCharIndex(m_box.GetCharIndexFromPosition(new Point(1, 1)));
            int previousTop = int.MinValue;
            for (; line < lineCount; line++)
            {
                int top = m_box.GetPositionFromCharIndex(m_box.GetFirstCharIndexFromLine(line)).Y;
                // The empty last line may report no position of its own: it follows the line before.
                if (top <= previousTop) top = previousTop + lineHeight;
                if (top >= m_margin.Height) break;
                previousTop = top;

                var bounds = new Rectangle(0, top, m_margin.Width, lineHeight);
                var state = g.Save();
                g.SetClip(bounds);
                var args = new UserMarginPaintEventArgs(g, line);
                UserMarginPaint?.Invoke(this, args);
                if (!string.IsNullOrEmpty(args.Text))
                {
                    TextRenderer.DrawText(g, args.Text, m_box.Font, bounds, ForeColor,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                g.Restore(state);
            }
        }

        private class MarginPanel : Panel
        {
            public MarginPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }
}
