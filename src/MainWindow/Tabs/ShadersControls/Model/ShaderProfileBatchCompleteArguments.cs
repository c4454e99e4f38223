/*
 * Carries the result of a finished shader profile batch to BatchComplete handlers: summed per-line
 * timings for IL and generated assembly, keyed by line number, and the shader texts split into
 * lines. The constructor sets every property, and outside code can only read them.
 * ShaderProfileErgBatch builds one with every value null when the batch is cancelled, so handlers
 * must check for null.
 */
using System;
using System.Collections.Generic;
namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model
{
    public class ShaderProfileBatchCompleteArguments : EventArgs
    {
        public Dictionary<int, double> ILTimings
        {
            get;
            private set;
        }
        public Dictionary<int, double> GenAsmTimings
        {
            get;
            private set;
        }
        public string[] FilteredShaderText
        {
            get;
            private set;
        }
        public string[] GenAsmShaderText
        {
            get;
            private set;
        }
        public string[] RawProfiledILShaderText
        {
            get;
            private set;
        }
        /// <summary>
        /// The arguments interleave timings and text (IL timings, filtered text, gen-asm timings,
        /// gen-asm text, raw IL text), so callers must keep to this order.
        /// </summary>
        public ShaderProfileBatchCompleteArguments(Dictionary<int, double> ilTimingMap, string[] filteredShaderText, Dictionary<int, double> genAsmTimingMap, 
                                                   string[] genAsmShaderText, string[] rawProfiledShaderText)
        {
            ILTimings = ilTimingMap;
            GenAsmTimings = genAsmTimingMap;
            FilteredShaderText = filteredShaderText;
            GenAsmShaderText = genAsmShaderText;
            RawProfiledILShaderText = rawProfiledShaderText;
        }
    }
}
