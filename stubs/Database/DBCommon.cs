// Stand-in for the frame database's common types: the id that addresses everything in a capture,
// call types, metric types and the device description.
using System;
using System.Collections.Generic;

namespace DBCommon
{
    /// <summary>Id of anything in a capture (call, erg, region, marker, resource, shader, state, metric). 0 = none.</summary>
    public struct ID : IEquatable<ID>, IComparable<ID>, IComparable
    {
        public uint value;

        public ID(uint v)
        {
            value = v;
        }

        public static ID Invalid { get { return new ID(0); } }
        public static ID NOID { get { return new ID(0); } }
        public static ID ZERO { get { return new ID(0); } }

        public static implicit operator ID(uint v) { return new ID(v); }
        public static implicit operator ID(int v) { return new ID((uint)v); }
        public static implicit operator uint(ID id) { return id.value; }
        public static implicit operator int(ID id) { return (int)id.value; }

        public static bool operator ==(ID a, ID b) { return a.value == b.value; }
        public static bool operator !=(ID a, ID b) { return a.value != b.value; }

        public bool Equals(ID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is ID && ((ID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(ID other) { return value.CompareTo(other.value); }
        public int CompareTo(object obj) { return obj is ID ? CompareTo((ID)obj) : 1; }
        public override string ToString() { return value.ToString(); }
    }

    public delegate void IDsCallback(List<ID> ids);

    /// <summary>Kind of a log entry: an erg's own call (the spellings are one value) or another call.</summary>
    public enum CALL_TYPE
    {
        CALL = 0,
        DEVICE = 1,
        DRAW_RAW = DEVICE,
        CT_DP = DEVICE,
        GLERG = DEVICE,
        Type_CallLogMarker = 2,
    }

    /// <summary>An erg's bar type too: numbered as the bar graphs' type lists are (Other, Draw, Clear, ..., Dispatch 8, StretchRect 10).</summary>
    public enum CALL_SUB_TYPE
    {
        NONE = 0,
        DRAW,
        Draw = DRAW,
        ClientDraw = DRAW,
        CLEAR,
        COMPUTE = 8,
        CALL_SUB_COMPUTE = COMPUTE,
        ERG_StretchRect = 10,
        DRAW_INDIRECT,
        PRESENT,
        SET_RENDER_TARGET,
        SHADER_MANIPULATION,
        OUTPUT_RENDER_TARGET,
        END_TRANSMISION,
    }

    /// <summary>How a metric's values combine: the spellings that never meet in one switch share a value.</summary>
    public enum GT_METRIC_TYPE
    {
        GT_METRIC_TYPE_VALUE = 0,
        GT_METRIC_TYPE_COUNTER,
        GT_METRIC_TYPE_DURATION,
        GT_METRIC_TYPE_RATIO,
        GT_METRIC_TYPE_USAGE,
        GT_METRIC_TYPE_MAXIMUM,
        GT_METRIC_TYPE_OTHER,
        GMT_BYTES,
        GMT_SEMI_ENUM,
        GT_METRIC_TYPE_TIMING = GT_METRIC_TYPE_DURATION,
        GMT_TIMER = GT_METRIC_TYPE_DURATION,
        GMT_VALUE = GT_METRIC_TYPE_VALUE,
        GMT_CYCLE = GT_METRIC_TYPE_COUNTER,
        GMT_RATIO = GT_METRIC_TYPE_RATIO,
        GMT_PERCENTAGE = GT_METRIC_TYPE_USAGE,
        METRIC_TYPE_RATE = GT_METRIC_TYPE_RATIO,
        METRIC_TYPE_PERCENT = GT_METRIC_TYPE_USAGE,
    }

    public enum GT_HW_RENDER_ARCH
    {
        IMR = 0,
        TBDR,
    }

    /// <summary>The playback device (this machine: no GPU; the figures describe the stand-in server).</summary>
    public class GT_DEVICE_CONFIG
    {
        public uint vendorId;
        public uint deviceId;
        public float coreClkFreq;
        public GT_HW_RENDER_ARCH renderArch;
    }
}
