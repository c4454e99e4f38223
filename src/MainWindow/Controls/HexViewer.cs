/*
 * Defines the element types and DisplayInfo, and ties the type list and stride spinner to
 * m_currentDisplay. A change in either control writes into the display and rebuilds the grid. Also
 * decodes raw bytes for DoWorkload: element size, the value at an offset, and a half-precision
 * float converter. The type list's selected index equals the enum's integer value, so enum order
 * and list order must match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Framealyzer.Interfaces;

namespace Framealyzer.MainWindow.Controls
{
    public partial class HexViewer : UserControl, IHexViewer
    {
        /// <summary>
        /// Declaration order matters: values 0 to 8 are used directly as list indices.
        /// </summary>
        public enum DisplayType
        {
            U8,
            S8,
            U16,
            S16,
            F16,
            U32,
            S32,
            F32,
            F64,
        }

        /// <summary>
        /// Data is required. The other fields default to 16-byte rows of 32-bit floats with the raw
        /// bytes shown.
        /// </summary>
        public class DisplayInfo
        {
            // Required
            public byte[] Data;

            // Optional
            public UInt32 Stride = 16; // aka Row length
            public DisplayType Display = DisplayType.F32;
            /// <summary>
            /// Byte offsets into Data that are masked as ## instead of shown.
            /// </summary>
            public List<Int32> HashedIndices = new List<Int32>();

            // rarely useful
            public bool ShowRawBytes = true;
            public bool ShowColumnHeadersAsXYZW = false;
            public bool UseRowNumberInsteadOfByteLocation = false;

            /// <summary>
            /// The new instance refers to the same Data array; the bytes are not copied.
            /// </summary>
            public DisplayInfo Duplicate()
            {
                DisplayInfo d = new DisplayInfo();
                d.Data = Data;
                d.Stride = Stride;
                d.Display = Display;
                d.ShowRawBytes = ShowRawBytes;
                d.ShowColumnHeadersAsXYZW = ShowColumnHeadersAsXYZW;
                return d;
            }
        }

        #region DisplayType Data

        void PopulateTypeOptions()
        {
            // must be kept in sync with the DisplayType enum
            Array enumValues = Enum.GetValues(typeof(DisplayType));
            Dictionary<DisplayType, string> stringMapper = new Dictionary<DisplayType, string>();
            stringMapper[DisplayType.U8] = "8-bit unsigned";
            stringMapper[DisplayType.S8] = "8-bit signed";
            stringMapper[DisplayType.U16] = "16-bit unsigned";
            stringMapper[DisplayType.S16] = "16-bit signed";
            stringMapper[DisplayType.F16] = "16-bit float";
            stringMapper[DisplayType.U32] = "32-bit unsigned";
            stringMapper[DisplayType.S32] = "32-bit signed";
            stringMapper[DisplayType.F32] = "32-bit float";
            stringMapper[DisplayType.F64] = "64-bit float";

            // Only the key count is checked: adding an enum value without a name makes this throw
            // when the control is built.
            if (stringMapper.Keys.Count != enumValues.Length)
            {
                throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.UiError, GT.MANAGED_RETURN.Thrown,
                    "Somebody changed the DisplayType enum without updating the string mapping.");
            }

            // Enum.GetValues returns values sorted ascending, so list item i names DisplayType
            // value i.
            foreach (DisplayType dt in enumValues)
            {
                string typeString = stringMapper[dt];
                cbViewType.Items.Add(typeString);
            }
        }

        /// <summary>
        /// Index -1 clears the selection when nothing is shown. Otherwise the change handler finds
        /// the type already matching and does nothing.
        /// </summary>
        void SelectViewOption()
        {
            if (m_currentDisplay == null)
            {
                cbViewType.SelectedIndex = -1;
            }
            else
            {
                cbViewType.SelectedIndex = (int)m_currentDisplay.Display;
            }
        }

        /// <summary>
        /// Skipping matching selections prevents SelectViewOption from causing a second rebuild.
        /// </summary>
        void ViewType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_currentDisplay == null || (int)m_currentDisplay.Display == cbViewType.SelectedIndex)
                return;

            m_currentDisplay.Display = (DisplayType)cbViewType.SelectedIndex;
            RebuildDataGrid();
        }


        /// <summary>
        /// Clamps the stride into the spinner's range first, because NumericUpDown throws on an
        /// out-of-range Value.
        /// </summary>
        void SetStrideControl()
        {
            if (m_currentDisplay == null || m_currentDisplay.Stride < nudStride.Minimum)
            {
                nudStride.Value = nudStride.Minimum;
            }
            else if (m_currentDisplay.Stride > nudStride.Maximum)
            {
                nudStride.Value = nudStride.Maximum;
            }
            else
            {
                nudStride.Value = m_currentDisplay.Stride;
            }
        }

        void Stride_ValueChanged(object sender, EventArgs e)
        {
            if (m_currentDisplay == null)
                return;

            decimal nudValue = nudStride.Value;
            UInt32 newStride = (uint)nudValue;

            // Equal values skip the rebuild, so SetStrideControl writing the current stride causes
            // none.
            if (newStride != m_currentDisplay.Stride)
            {
                m_currentDisplay.Stride = newStride;
                RebuildDataGrid();
            }
        }

        #endregion DisplayType Data

        /// <summary>
        /// Bytes per element (1, 2, 4 or 8); the divisor for elements per row.
        /// </summary>
        static int GetElementSize(DisplayType dt)
        {
            switch (dt)
            {
                case DisplayType.U8:
                case DisplayType.S8:
                    return sizeof(byte);
                case DisplayType.U16:
                case DisplayType.S16:
                case DisplayType.F16:
                    return sizeof(UInt16);
                case DisplayType.U32:
                case DisplayType.S32:
                case DisplayType.F32:
                    return sizeof(UInt32);
                case DisplayType.F64:
                    return sizeof(UInt64);
                default:
                    throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.UiError, GT.MANAGED_RETURN.InvalidOperation, "Unknown binary display type");
            }
        }

        /// <summary>
        /// Reads one element in the machine's byte order and boxes it for a grid cell. The
        /// element's full size must fit in data from offset.
        /// </summary>
        static object GetElementData(byte[] data, int offset, DisplayType dt)
        {
            switch (dt)
            {
                case DisplayType.U8:
                    return data[offset];
                case DisplayType.S8:
                    return (sbyte)data[offset];
                case DisplayType.U16:
                    return BitConverter.ToUInt16(data, offset);
                case DisplayType.S16:
                    return BitConverter.ToInt16(data, offset);
                case DisplayType.F16:
                    return ExtractFloat16(data, offset);
                case DisplayType.U32:
                    return BitConverter.ToUInt32(data, offset);
                case DisplayType.S32:
                    return BitConverter.ToInt32(data, offset);
                case DisplayType.F32:
                    return BitConverter.ToSingle(data, offset);
                case DisplayType.F64:
                    return BitConverter.ToDouble(data, offset);
                default:
                    throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.UiError, GT.MANAGED_RETURN.InvalidOperation, "Unknown binary display type");
            }
        }

        /// <summary>
        /// Converts an IEEE 754 half-precision value stored low byte first into a float by moving
        /// its fields into single-precision positions.
        /// </summary>
        static float ExtractFloat16(byte[] data, int offset)
        {
            int b0 = data[offset];
            int b1 = data[offset + 1];

            // Sign is bit 15, the exponent bits 14 to 10 and the fraction bits 9 to 0; only the
            // low 8 fraction bits come from the first byte.
            int s = (b1 & 0x80) >> 7;
            int e = (b1 & 0x7C) >> 2;
            int m = ((b1 & 0x03) << 8) | (b0 & 0xFF);

            // Denormals become zero, and the sign is dropped, so negative zero also returns 0.
            if (e == 0) // zero or denormalized
            {
                return 0.0f;
            }

            if (e == 0x1F) // Inf or NaN
            {
                if (m != 0)
                {
                    return float.NaN;
                }
                if (s == 0)
                {
                    return float.PositiveInfinity;
                }
                return float.NegativeInfinity;
            }

            // Rebias from 15 to 127: bytes 00 3C give e = 15 and m = 0, so the exponent field is
            // 127 and the result is 1.0.
            int newE = ((e - 15 + 127) & 0xFF) << 23; // remap exponent to 32-bit encoding
            int newM = m << 13; // 10-bit fraction becomes the leading 10 bits of a 23-bit fraction
            int asInt = (s << 31) | newE | newM; // move sign bit into position
            byte[] lilEndianFloat = new byte[4];

            for (int i = 0; i < 4; ++i)
            {
                // Writes the bytes least significant first, then reads them back with
                // BitConverter.ToSingle.
                lilEndianFloat[i] = (byte)(asInt >> (i * 8));
            }
            return BitConverter.ToSingle(lilEndianFloat, 0);
        }
    }
}
