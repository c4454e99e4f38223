/*
 * Holds the code of one shader in three views: HLSL source, IL and Gen assembly. Each line is a
 * CodeLine carrying its text. ILLine and GenAsmLine add a timing value, and HLSLLine can carry the
 * IL lines it maps to. ShaderCodeBody bundles the three sequences, and when no Gen assembly is
 * supplied it fills that view with a single placeholder line asking the user to profile.
 */
using System.Collections.Generic;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter
{
    public class ShaderCodeBody
    {
        public IEnumerable<HLSLLine> HLSLLines { get; private set; }
        public IEnumerable<ILLine> ILLines { get; private set; }
        public IEnumerable<GenAsmLine> GenAsmLines { get; private set; }

        public ShaderCodeBody(IEnumerable<HLSLLine> hlslLines,
            IEnumerable<ILLine> ilLines,
            IEnumerable<GenAsmLine> genAsmLines = null)
        {
            HLSLLines = hlslLines;
            ILLines = ilLines;
            if (genAsmLines != null)
            {
                GenAsmLines = genAsmLines;
            }
            else
            {
                // The placeholder has timing 0 and ensures GenAsmLines is never null, although
                // HLSLLines and ILLines are stored as given and may be null.
                GenAsmLines = new List<GenAsmLine>
                {
                    new GenAsmLine("Please click 'profile' to view Gen Asm shader.", 0)
                };
            }
        }
    }

    public class CodeLine
    {
        public CodeLine(string text)
        {
            Text = text;
        }
        public string Text { get; private set; }
    }

    public class HLSLLine : CodeLine
    {
        private readonly IEnumerable<ILLine> m_associatedIL;

        /// <summary>
        /// When associatedIL is omitted, AssociatedIL returns null rather than an empty sequence.
        /// </summary>
        public HLSLLine(string text, IEnumerable<ILLine> associatedIL = null) : base(text)
        {
            m_associatedIL = associatedIL;
        }

        public IEnumerable<ILLine> AssociatedIL
        {
            get { return m_associatedIL; }
        }
    }

    public class ILLine : CodeLine
    {
        /// <summary>
        /// The timing is fixed at construction and has no unit or range check here.
        /// </summary>
        private readonly double m_timing;
        public ILLine(string text, double timing) : base(text)
        {
            m_timing = timing;
        }

        public double Timing
        {
            get { return m_timing; }
        }
    }

    public class GenAsmLine : CodeLine
    {
        private readonly double m_timing;
        public GenAsmLine(string text, double timing) : base(text)
        {
            m_timing = timing;
        }

        public double Timing
        {
            get { return m_timing; }
        }
    }
}
