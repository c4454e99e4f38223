/*
 * Turns compiled shader text and per-line timings into a ShaderCodeBody of HLSL, IL and GenAsm
 * lines. CollateTimingsWithSource treats each "#line N path" directive in the full IL text as the
 * start of an IL block. It attaches that block's lines, with their timings, to HLSL line N, and it
 * also produces a flat IL listing. When a "Level9 shader bytecode:" section is present, lines up
 * to the "// approximately" marker are skipped or left untimed. GetIlTimingsAndHLSL pairs timings
 * with the abridged IL instead and gives the HLSL lines no IL. In both paths, the GenAsm timings
 * are discarded, so each GenAsm line gets 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter
{
    public class ShaderCollator
    {
        /// <summary>
        /// HLSL and IL are built from the same full IL text with the same running timing counter.
        /// As a result, the k-th timed IL line in each output reads ilTimings[k].
        /// </summary>
        public static ShaderCodeBody CollateTimingsWithSource(string[] abridgedILText, Dictionary<int, double> ilTimings,
            string[] fullILText, string[] fullHLSLText, string[] genAsmText, Dictionary<int, double> asmTimings)
        {
            // With the dictionary cleared, the loop below falls through to a timing of 0 for every
            // GenAsm line.
            asmTimings = null; // GenAsm timings are not used.
            List<HLSLLine> hlslCodeLines = GetHlslCodeLines(ilTimings, fullILText, fullHLSLText);
            List<ILLine> ilCodeLines = GetIlCodeLines(abridgedILText, ilTimings, fullILText);
            List<GenAsmLine> genAsms = null;

            // A null GenAsm text gives an empty list rather than null.
            if (genAsmText == null)
            {
                genAsms = new List<GenAsmLine>(0);
            }
            else
            {
                genAsms = new List<GenAsmLine>(genAsmText.Length);
                for (int i = 0; i < genAsmText.Length; i++)
                {
                    double asmTiming = 0;
                    if (asmTimings != null && asmTimings.TryGetValue(i, out asmTiming))
                    {
                        genAsms.Add(new GenAsmLine(genAsmText[i], asmTiming));
                    }
                    else
                    {
                        genAsms.Add(new GenAsmLine(genAsmText[i], 0));
                    }
                }
            }

            return new ShaderCodeBody(hlslCodeLines, ilCodeLines, genAsms);
        }
        
        // Check if #line strings are present which indicates that High-level source code was compiled with /Zi
        public static bool IsDebugInfoAvailableForCollating(string[] fullILText)
        {
            // Stops at the first match, and returns false for an empty array.
            bool isHlslDebugInfoAvailable = false;
            foreach (string line in fullILText)
            { 
                if (line.Contains("#line"))
                {
                    isHlslDebugInfoAvailable = true;
                    break;
                }
            }

            return isHlslDebugInfoAvailable;
        }

        /// <summary>
        /// Returns one HLSLLine per HLSL source line. A line's IL is the list gathered for its
        /// zero-based line number, or null if none was recorded. A null HLSL text gives an empty
        /// list.
        /// </summary>
        private static List<HLSLLine> GetHlslCodeLines(Dictionary<int, double> ilTimings, string[] fullILText, string[] fullHLSLText)
        {
            if (fullHLSLText == null) 
                return new List<HLSLLine>();

            // Keyed by zero-based HLSL line number. Repeated #line directives for the same number
            // add to that number's existing list.
            Dictionary<int, IEnumerable<ILLine>> hlslLineNumberAndIlLines = new Dictionary<int, IEnumerable<ILLine>>();
            bool isDx9CodeFound = IsDx9CodeFound(fullILText);
            int dx11CodeStartLine = 0;
            if (isDx9CodeFound)
            {
                dx11CodeStartLine = GetDx11CodeStartLine(fullILText);
            }
            int ilTimingsCount = 0;

            List<string> includeDirectories = GetIncludeFilenames(fullHLSLText);
            string firstHlslSourceDirectory = null;
            string currentHlslSourceDirectory = null;
            for (int ilIndex = 0; ilIndex < fullILText.Length; ilIndex++)
            {
                int hlslCodeLineTimingsCount = 0;
                string currentLine = fullILText[ilIndex];
                // Lines before the index returned by GetDx11CodeStartLine belong to the Level9
                // section and are ignored here.
                if (isDx9CodeFound && ilIndex < dx11CodeStartLine)
                {
#region ' Step.1 skip Dx9IL code '
                    continue;
#endregion
                }

                if (-1 != currentLine.IndexOf("#line"))
                {
#region ' Step.2 Split #line '
                    // Splits on single spaces. The first token is the directive, the second is the
                    // line number, and the rest is the path.
                    string[] tokens = currentLine.Split(' ');
                    if (tokens.Length >= 2)
                    {
#region ' Step.3 Split path'
                        int currentHlslLineNumber = Convert.ToInt32(tokens[1]) - 1;
                        if (tokens.Length >= 3)
                        {
                            string path = "";
                            // Rejoins the remaining tokens so that a path containing spaces stays
                            // whole.
                            path = string.Join(" ", tokens, 2, tokens.Length - 2);
                            // The first path that is not an #include target is fixed as the main
                            // source file. Only IL from that file is stored further down. The
                            // comparison uses the exact text, including any quotes.
                            if (firstHlslSourceDirectory == null && !includeDirectories.Contains(path))
                            {
                                firstHlslSourceDirectory = currentHlslSourceDirectory = path;
                            }
                            // A #line directive without a path keeps the previous file, so its
                            // block is attributed to the last file named.
                            if (path != "")
                            {
                                currentHlslSourceDirectory = path;
                            }
                        }
#endregion

                        hlslCodeLineTimingsCount = 0;
                        IEnumerable<ILLine> timingsInBetweenTheLines;
                        List<ILLine> existingILLines;
                        if(hlslLineNumberAndIlLines.TryGetValue(currentHlslLineNumber, out timingsInBetweenTheLines))
                        {
                            existingILLines = timingsInBetweenTheLines.ToList();
                        }
                        else
                        {
                            existingILLines = new List<ILLine>();
                        }
                        // The block runs until the next empty line or the end of the text. Every
                        // line in it consumes one timing slot, even when the block is later
                        // dropped because it belongs to an include file.
                        for (int ilIndexInner = ilIndex + 1; ilIndexInner < fullILText.Length; ilIndexInner++)
                        {
                            string currentLineOfTimeStamp = fullILText[ilIndexInner];
                            // An empty line ends the block, and the outer loop then resumes on
                            // that empty line.
                            if (currentLineOfTimeStamp.Equals(""))
                            {
                                break;
                            }
                            double timing = 0;
                            // A missing timing key leaves timing at 0.
                            ilTimings.TryGetValue(ilTimingsCount, out timing);
                            ILLine currentILLine = new ILLine(currentLineOfTimeStamp, timing);
                            existingILLines.Add(currentILLine);
                            ilTimingsCount++;
                            hlslCodeLineTimingsCount++;
                        }
                        // Conditional addition of ILLines to pertaining HLSLLines ref to IncludeDirectories.
                        if (firstHlslSourceDirectory != null && currentHlslSourceDirectory == firstHlslSourceDirectory)
                        {
                            // Blocks from include files, and blocks seen before any main file has
                            // been named, are not stored.
                            hlslLineNumberAndIlLines[currentHlslLineNumber] = existingILLines;
                        }
                        // Skips the consumed block lines. After the loop's increment, the scan
                        // lands on the empty line that ended the block.
                        ilIndex += hlslCodeLineTimingsCount;
#endregion
                    }
                }
            }

            // Proceed to Construct TimedHLSLCodeLines.
            List<HLSLLine> hlslCodeLines = new List<HLSLLine>();
            for (int codeLine = 0; codeLine < fullHLSLText.Length; codeLine++)
            {
                string hlslCode = fullHLSLText[codeLine];
                IEnumerable<ILLine> ilLines = null;
                // HLSL lines that received no IL get null rather than an empty list.
                hlslLineNumberAndIlLines.TryGetValue(codeLine, out ilLines);
                
                hlslCodeLines.Add(new HLSLLine(hlslCode, ilLines));
            }
            
            return hlslCodeLines;
        }
        
        /// <summary>
        /// Returns every line of the full IL text in order. Only the lines inside #line blocks in
        /// the DX11 part carry timings, which are taken from the same running counter as
        /// GetHlslCodeLines.
        /// </summary>
        private static List<ILLine> GetIlCodeLines(string[] abridgedILText, Dictionary<int, double> ilTimings, string[] fullILText)
        {
            List<ILLine> iLLines = new List<ILLine>();

            bool isDx9CodeFound = IsDx9CodeFound(fullILText);
            int dx11CodeStartLine = 0;
            if (isDx9CodeFound)
            {
                dx11CodeStartLine = GetDx11CodeStartLine(fullILText);
            }

            int ilTimingsCount = 0;
            for (int ilIndex = 0; ilIndex < fullILText.Length; ilIndex++)
            {
#region ' Step.1 Aggregate DX9 and DX11 ILLines into ILLineList '
                string currentLine = fullILText[ilIndex];
                // The current line is added untimed before any checks, so Level9 lines, #line
                // directives and separator lines all appear with a timing of 0.
                iLLines.Add(new ILLine(currentLine, 0));
                if (isDx9CodeFound && ilIndex < dx11CodeStartLine)
                {
                    continue;
                }
#endregion

#region ' Step.2 Decorate ILLines with respective runtimes '
                // The block lines are appended here with their timings. Advancing ilIndex past
                // them stops them from being added a second time by the outer loop.
                if (-1 != currentLine.IndexOf("#line"))
                {
#region ' Step.3 Split #line '
                    int hlslCodeLinesCount = 0;

                    List<ILLine> existingILLines = new List<ILLine>();

                    for (int ilIndex1 = ilIndex + 1; ilIndex1 < fullILText.Length; ilIndex1++)
                    {
#region ' Step.4 Collect the IL lines following the #line '
                        string currentLine1 = fullILText[ilIndex1];
                        if (currentLine1.Equals(""))
                        {
                            break;
                        }
                        double timingOfCurrentNonEmptyLine = 0;
                        ilTimings.TryGetValue(ilTimingsCount, out timingOfCurrentNonEmptyLine);
                        ILLine currentILLine = new ILLine(currentLine1, timingOfCurrentNonEmptyLine);
                        existingILLines.Add(currentILLine);
                        ilTimingsCount++;
                        hlslCodeLinesCount++;
#endregion
                        iLLines.Add(new ILLine(currentLine1, timingOfCurrentNonEmptyLine));
                    }
                    // Same skip as in GetHlslCodeLines, so the ending empty line is added untimed
                    // on the next pass.
                    ilIndex += hlslCodeLinesCount;
#endregion
                }
#endregion
            }

            return iLLines;
        }
        
        /// <summary>
        /// Returns the index just after the first line that contains "// approximately". For
        /// example, a marker at index 3 returns 4. If there is no marker, it returns the array
        /// length, so every line is treated as Level9.
        /// </summary>
        private static int GetDx11CodeStartLine(string[] fullILText)
        {
            int dx11ILStartLine = 0;
            foreach (string line in fullILText)
            {
                if (line.Contains("// approximately"))
                {  
                    dx11ILStartLine++;
                    break;
                }
                dx11ILStartLine++;
            }

            return dx11ILStartLine; 
        }

        /// <summary>
        /// True once any line contains the Level9 heading. Only then do the two methods above look
        /// for the DX11 start.
        /// </summary>
        private static bool IsDx9CodeFound(string[] fullILText)
        {
            bool isDx9CodeFound = false;
            foreach (string currentLine in fullILText)
            {
                if (currentLine.Contains("Level9 shader bytecode:"))
                {
                    isDx9CodeFound = true;
                    break;
                }
            }
            return isDx9CodeFound;
        }

        /// <summary>
        /// False for empty lines, comment or directive lines (those starting with '/' or '#'), and
        /// lines mentioning a shader-model prefix, "decl_" or "dcl_". True for anything else.
        /// </summary>
        private static bool HasTimings(string line)
        {
            if (line.Equals(""))
            {
                return false;
            }
            else if (line.IndexOf('/') == 0)
            {
                return false;
            }
            else if (line.IndexOf('#') == 0)
            {
                return false;
            }
            else if (line.Contains("ps_") || line.Contains("vs_") || line.Contains("gs_") || line.Contains("cs_") || line.Contains("ds_") || line.Contains("hs_"))
            {
                return false;
            }
            else if (line.Contains("decl_"))
            {
                return false;
            }
            else if (line.Contains("dcl_"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the text after "#include" with spaces trimmed. For example, `#include
        /// "common.hlsli"` yields `"common.hlsli"` with its quotes, which is the form compared
        /// against #line paths.
        /// </summary>
        private static List<string> GetIncludeFilenames(string[] fullHLSLText)
        {
            List<string> includeDirectories = new List<string>();
            foreach (string hlslCodeLine in fullHLSLText) 
            {
                if (hlslCodeLine.Trim().StartsWith("#include"))
                {
                    includeDirectories.Add(hlslCodeLine.Trim().Remove(0, "#include".Length).Trim());
                }
            }

            return includeDirectories;
        }
        
        /// <summary>
        /// Builds a body without collating IL to HLSL. Each HLSL line gets null IL, and the IL
        /// lines are timed by their own index.
        /// </summary>
        public static ShaderCodeBody GetIlTimingsAndHLSL(string[] abridgedILText, Dictionary<int, double> ilTimings, string[] currentIlText, string[] fullHLSLText, string[] genAsmText, Dictionary<int, double> asmTimings)
        {
            // As in CollateTimingsWithSource, the GenAsm timings are dropped, so every GenAsm line
            // is given 0.
            asmTimings = null;
            
            IEnumerable<HLSLLine> hlslLines = null;
            if (fullHLSLText != null)
            {
                // Select is lazy, so the HLSL and IL lines are only created when ShaderCodeBody
                // enumerates them. A null HLSL text leaves hlslLines null.
                hlslLines = fullHLSLText.Select(line => new HLSLLine(line, null));
            }

            IEnumerable<ILLine> ilLines = null;
            if (abridgedILText == null)
            {
                ilLines = currentIlText.Select(line => new ILLine(line, 0));
            }
            else
            {
                // Timings are looked up by index in the abridged text, and missing keys give 0.
                // When there is no abridged text, the current IL is shown with no timings.
                ilLines = abridgedILText.Select((line, index) => {
                    double timing = 0;
                    ilTimings.TryGetValue(index, out timing);
                    return new ILLine(line, timing);
                });
            }

            List<GenAsmLine> genAsms = null;
            if (genAsmText == null)
            {
                genAsms = new List<GenAsmLine>(0);
            }
            else
            {
                genAsms = new List<GenAsmLine>(genAsmText.Length);
                for(int i=0; i<genAsmText.Length; i++)
                {
                    double asmTiming = 0;
                    if(asmTimings != null && asmTimings.TryGetValue(i, out asmTiming))
                    {
                        genAsms.Add(new GenAsmLine(genAsmText[i], asmTiming));
                    }
                    else
                    {
                        genAsms.Add(new GenAsmLine(genAsmText[i], 0));
                    }
                }
            }

            return new ShaderCodeBody(hlslLines, ilLines, genAsms);
        }
    }
}
