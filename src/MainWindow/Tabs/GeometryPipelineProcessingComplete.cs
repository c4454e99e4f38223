/*
 * Event data for a completed geometry pipeline pass: a parameterless constructor and settable
 * properties for transformed floats, raw coordinate bytes, index arrays, topology and a register
 * number, all at their defaults until the sender assigns them.
 */
using System;
using ThreeD;
using melteRen;
using System.Windows.Forms;
using melteRen.Dialogs;
using Database.Elements;
using Database.Tapes;
using Database.Morphs;
using quadabex;
using Framealyzer.Internals;
using DBCommon;
using Database.Common;
using ModelConversion;
using MAPIIntermediateForm;
using Database.Skeleton;
using IMFModel;

namespace Framealyzer.MainWindow.Tabs
{
    public class GeometryPipelineProcessingComplete : EventArgs
    {
        public GeometryPipelineProcessingComplete()
        {
        }
        public float[] TransformedData { get; set; }
        public byte[] CoordsRaw { get; set; }
        public int[] Indices { get; set; }
        public int[] UniqueIndices { get; set; }
        public Topology Topology { get; set; }
        public uint Register { get; set; }
    }
}
