/*
 * Shows one shader's code in a syntax editor placed inside a given panel, in the HLSL, IL or
 * GenAsm form chosen by Format, and paints per-line GPU timings in the editor's user margin.
 * Initialize must run first, because it creates the editor and keeps the highlighting definitions.
 * SetShaderCode stores the shader that redraws, format switches, margin painting and
 * RevertShaderEdits all read. PasteShaderCode only displays text and does not store it.
 * ChangeShaderCodeViewState sets read-only mode, margin visibility and whether timings are drawn,
 * and DisplayCode re-queues itself on the panel's UI thread when it is called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ActiproSoftware.SyntaxEditor;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using Framealyzer.MainWindow.Tabs.ShadersControls.Presenter;

namespace Framealyzer.MainWindow.Tabs.ShadersControls
{
    public class CodeView : IShaderCodeView
    {
        public CodeView(System.Windows.Forms.Panel panel)
        {
            m_panel = panel;
        }

        /// <summary>
        /// Subscribers are attached to the editor's DocumentTextChanging event, so the editor must
        /// already exist; Initialize has to run before anyone subscribes.
        /// </summary>
        public event ActiproSoftware.SyntaxEditor.DocumentModificationEventHandler TextChanged
        {
            add { m_syntaxEditor.DocumentTextChanging += value; }
            remove { m_syntaxEditor.DocumentTextChanging -= value; }
        }

        public void SetShaderCode(ShaderCodeBody value)
        {
            // Setting an equal value returns early, so repeating a set does not overwrite text the
            // user is editing.
            if (value == m_ShaderCode) return;
            
            m_ShaderCode = value;
            DisplayCode(m_ShaderCode); 
        }

        public void PasteShaderCode(ShaderCodeBody value)
        {
            // Displays the given code without replacing the stored shader, so RevertShaderEdits
            // can go back to it. No text appears unless a shader was stored before.
            DisplayCode(value);
        }

        public void RevertShaderEdits()
        {
            DisplayCode(m_ShaderCode);
        }

        public string GetShaderCode()
        {
            return m_syntaxEditor.Document.Text;
        }

        public void ChangeShaderCodeViewState(ViewState viewState, bool profilingSupported)
        {
            // Empty leaves the margin's visibility as it was, and OverrideApplied hides the
            // margin. Editing turns timings off and refreshes the editor, so the margin repaints
            // without stale timings.
            switch (viewState)
            {
                case ViewState.Empty:
                    m_syntaxEditor.Document.ReadOnly = true;
                    m_drawTimingsInMargin = profilingSupported;
                    break;
                case ViewState.Normal:
                case ViewState.Profiled:
                case ViewState.EditsApplied:
                case ViewState.EditsProfiled:
                    m_syntaxEditor.Document.ReadOnly = false;
                    m_syntaxEditor.UserMarginVisible = profilingSupported;
                    m_drawTimingsInMargin = profilingSupported;
                    break;
                case ViewState.OverrideApplied:
                    m_syntaxEditor.UserMarginVisible = false;
                    m_syntaxEditor.Document.ReadOnly = true;
                    m_drawTimingsInMargin = profilingSupported;
                    break;
                case ViewState.Editing:
                    m_syntaxEditor.Document.ReadOnly = false;
                    m_drawTimingsInMargin = false;
                    m_syntaxEditor.Refresh();
                    break;
            }
        }

        public void Initialize(byte[] asmHighlighting, byte[] slHighlighting)
        {
            // The byte arrays are kept as streams so SetSyntaxEditorColoring can reload them
            // later. A null array leaves that stream unset.
            if (asmHighlighting != null)   m_asmHighlighting   = new MemoryStream(asmHighlighting);
            if (slHighlighting != null)    m_hlslHighlighting = new MemoryStream(slHighlighting);

            // The editor starts with the HLSL highlighting definition loaded.
            m_syntaxEditor = CreateSyntaxEditor(m_hlslHighlighting);
            m_syntaxEditor.Parent = m_panel;
        }

        public ShaderCodeFormat Format
        {
            get { return m_ShaderCodeFormat; }
            set
            {
                // When the value changes, the highlighting is reloaded before the text is
                // redisplayed, so the new text is coloured with the matching language.
                if (value == m_ShaderCodeFormat) return;
                
                SetSyntaxEditorColoring(value);
                m_ShaderCodeFormat = value;
                DisplayCode(m_ShaderCode);
            }
        }

        private void DisplayCode(ShaderCodeBody codeToDisplay)
        {
            // When called from a thread other than the panel's UI thread, the call is queued on
            // that thread with the same argument and this call returns at once.
            if (m_panel.InvokeRequired)
            {
                m_panel.BeginInvoke(new Action<ShaderCodeBody>(DisplayCode), codeToDisplay);
                return;
            }
            
            // The branch depends on the stored shader, not on the argument. With a stored shader
            // but a null argument, or a format whose line list is null, the editor shows the
            // not-available string.
            if (m_ShaderCode != null)
            {
                // The handler is removed before it is added, so it stays subscribed at most once.
                m_syntaxEditor.UserMarginPaint -= m_SyntaxEditor_UserMarginPaint;
                m_syntaxEditor.UserMarginPaint += m_SyntaxEditor_UserMarginPaint;

                IEnumerable<CodeLine> displayableCode = null;
                if (codeToDisplay != null)
                {
                    switch (Format)
                    {
                        case ShaderCodeFormat.ShaderCodeFormat_HLSL:
                            displayableCode = codeToDisplay.HLSLLines;
                            break;

                        case ShaderCodeFormat.ShaderCodeFormat_ILAssembly:
                            displayableCode = codeToDisplay.ILLines;
                            break;

                        case ShaderCodeFormat.ShaderCodeFormat_GenAsm:
                            displayableCode = codeToDisplay.GenAsmLines;
                            break;
                    }
                }
                
                var shaderCode = LocalizationStrings.Shader_HLSLNotAvailable;
                if (displayableCode != null)
                {
                    var builder = new StringBuilder();
                    foreach(var codeLine in displayableCode)
                    {
                        // AppendLine ends every line with a newline, so the document ends with an
                        // empty line.
                        builder.AppendLine(codeLine.Text);
                    }
                    shaderCode = builder.ToString();
                }

                m_syntaxEditor.Text = shaderCode;
                
            }
            else // Or display empty panel:
            {
                // With no shader stored, the subscription added above is removed.
                m_syntaxEditor.UserMarginPaint -= m_SyntaxEditor_UserMarginPaint;
                m_syntaxEditor.Text = string.Empty;
            }
        }

        private static SyntaxEditor CreateSyntaxEditor(Stream highlighting)
        {
            var editor = new SyntaxEditor
                                    {
                                        Dock = System.Windows.Forms.DockStyle.Fill,
                                        Document = new Document(),
                                        Name = "source",
                                        UserMarginVisible = true
                                    };

            editor.Document.ReadOnly = true;
            // Loads the language definition from the XML stream. The editor starts read-only with
            // the margin visible.
            editor.Document.LoadLanguageFromXml(highlighting, 0);

            return editor;
        }

        private void SetSyntaxEditorColoring(ShaderCodeFormat format)
        {
            // Only HLSL uses the HLSL definition; IL and GenAsm share the asm one.
            var highligting = format == ShaderCodeFormat.ShaderCodeFormat_HLSL ? m_hlslHighlighting : m_asmHighlighting;
            // The same stream is read again on every format switch, so it is rewound to read the
            // definition from its start.
            highligting.Seek(0, SeekOrigin.Begin);
            m_syntaxEditor.Document.LoadLanguageFromXml(highligting, 0);
        }

        /// <summary>
        /// Paints the margin for one document line. It uses the profiled brush and writes the
        /// timing text only when that line has a positive timing and timings are enabled.
        /// </summary>
        void m_SyntaxEditor_UserMarginPaint(object sender, UserMarginPaintEventArgs e)
        {
            if (m_ShaderCode == null)
                return;

            var marginBrush = m_marginBrushNotProfiled;
            var cliprect = e.Graphics.VisibleClipBounds;

            if (m_drawTimingsInMargin)
            {
                var timing = 0.0;
                var docLineIndex = e.DocumentLineIndex;

                // For HLSL, a line's time is the sum of the Timing values of its associated IL
                // lines; for example, IL timings 1.5 and 2.25 give 3.75.
                if (Format == ShaderCodeFormat.ShaderCodeFormat_HLSL)
                {
                    if (m_ShaderCode.HLSLLines == null)
                        return;

                    var hlslLines = m_ShaderCode.HLSLLines.ToList();
                    
                    // A document line beyond the end of the list keeps a timing of 0, so it is
                    // painted with the not-profiled brush and gets no text.
                    if (docLineIndex < hlslLines.Count)
                    {
                        var associatedIL = hlslLines[docLineIndex].AssociatedIL;

                        if (associatedIL != null)
                        {
                            foreach (var assocLine in associatedIL)
                            {
                                timing += assocLine.Timing;
                            }
                        }
                    }
                }
                else if (Format == ShaderCodeFormat.ShaderCodeFormat_ILAssembly)
                {
                    if (m_ShaderCode.ILLines == null)
                        return;
                 
                    var ilLines = m_ShaderCode.ILLines.ToList();

                    if (docLineIndex < ilLines.Count)
                    {
                        timing = ilLines[docLineIndex].Timing;
                    }
                }
                else
                {
                    if (m_ShaderCode.GenAsmLines == null)
                        return;
                    
                    var genAsmLines = m_ShaderCode.GenAsmLines.ToList();

                    if (docLineIndex < genAsmLines.Count)
                    {
                        timing = genAsmLines[docLineIndex].Timing;
                    }

                }

                if (timing > 0)
                {
                    marginBrush = m_marginBrushProfiled;
                    // The timing is right-aligned in seven characters with two decimals: 3.75
                    // becomes "   3.75" and 1234.5 becomes "1234.50".
                    e.Text = String.Format("{0,7:0.00}", timing);
                }
            }

            e.Graphics.FillRectangle(marginBrush, cliprect);
        }

        private readonly System.Windows.Forms.Panel m_panel;
        private SyntaxEditor m_syntaxEditor;
        private ShaderCodeBody m_ShaderCode;
        private ShaderCodeFormat m_ShaderCodeFormat;
        private MemoryStream m_asmHighlighting;
        private MemoryStream m_hlslHighlighting;
        private readonly System.Drawing.Brush m_marginBrushNotProfiled = new SolidBrush(Color.LightGray);
        private readonly System.Drawing.Brush m_marginBrushProfiled = new SolidBrush(Color.LightSteelBlue);
        private readonly string m_timeMicrosecondsHeader = Program.ResourceManager.GetString("TimeInMicroseconds_Header", Program.CultureInfo); 
        /// <summary>
        /// Starts true, and each view state then sets it again.
        /// </summary>
        private bool m_drawTimingsInMargin = true;
    }
}
