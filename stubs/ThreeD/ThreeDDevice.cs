// Stand-in for the 3-D device library: the device and the resources made on it. There is no
// GPU; resources hold their data in memory, and only the stream-output buffer is read back.
using System;

namespace ThreeD
{
    public static class ThreeDControl
    {
        /// <summary>The replay runs in software, so every stage the Geometry tab asks for is available.</summary>
        public static ThreeDFeatureLevel DeviceSupportLevel()
        {
            return ThreeDFeatureLevel.Level11_0;
        }
    }

    public class ThreeDDevice
    {
        /// <summary>The options and the window handle are accepted; nothing is drawn to a window.</summary>
        public ThreeDDevice(RenderingOptions options, IntPtr window)
        {
            Manager = new DeviceManager();
        }

        public DeviceManager Manager { get; }

        public void Cleanup()
        {
            Manager.StreamOutput = null;
        }
    }

    /// <summary>Makes resources on a device and holds its pipeline's stream-output binding.</summary>
    public class DeviceManager
    {
        internal DeviceManager()
        {
        }

        internal StreamOutputBuffer StreamOutput;

        public ShaderConstantBuffer CreateConstantBuffer(int sizeInBytes)
        {
            return new ShaderConstantBuffer(sizeInBytes);
        }

        public StreamOutputBuffer CreateStreamOutputBuffer(int sizeInBytes)
        {
            return new StreamOutputBuffer(this, sizeInBytes);
        }
    }

    /// <summary>
    /// A constant buffer. The replay's vertex shader passes positions through unchanged, so the
    /// constants are kept but not read, and binding them changes nothing.
    /// </summary>
    public class ShaderConstantBuffer
    {
        private byte[] m_data;

        internal ShaderConstantBuffer(int sizeInBytes)
        {
            m_data = new byte[sizeInBytes];
        }

        public void UpdateBuffer(byte[] data)
        {
            Array.Copy(data, m_data, Math.Min(data.Length, m_data.Length));
        }

        public void BindToPipeline(PipelineStage stage, int slot)
        {
        }

        public void Unbind(PipelineStage stage, int slot)
        {
        }

        public void Dispose()
        {
            m_data = null;
        }
    }

    /// <summary>A texture for a shader stage. Not sampled by the replay (see ShaderConstantBuffer).</summary>
    public class Texture
    {
        public Texture(ThreeDDevice device)
        {
        }

        public void BindToPipeline(PipelineStage stage, int slot)
        {
        }

        public void Unbind(PipelineStage stage, int slot)
        {
        }

        public void Cleanup()
        {
        }
    }

    /// <summary>
    /// Receives the positions a draw streams out, whole primitives only, from its start, while
    /// they fit.
    /// </summary>
    public class StreamOutputBuffer
    {
        private readonly DeviceManager m_manager;
        private float[] m_data;
        private int m_written;

        internal StreamOutputBuffer(DeviceManager manager, int sizeInBytes)
        {
            m_manager = manager;
            m_data = new float[sizeInBytes / sizeof(float)];
        }

        /// <summary>Repeats the pattern through the whole buffer.</summary>
        public void Fill(float[] pattern)
        {
            for (int i = 0; i < m_data.Length; i++)
            {
                m_data[i] = pattern[i % pattern.Length];
            }
        }

        public void BindToPipeline()
        {
            m_manager.StreamOutput = this;
            m_written = 0;
        }

        public void ClearPipelineBindings()
        {
            if (m_manager.StreamOutput == this) m_manager.StreamOutput = null;
        }

        /// <summary>
        /// Returns the data before the first block that still holds the fill pattern, i.e. what
        /// the draw wrote.
        /// </summary>
        public float[] ReadData(float[] fillPattern)
        {
            int end = 0;
            while (end < m_data.Length && !HoldsPattern(end, fillPattern))
            {
                end += fillPattern.Length;
            }
            end = Math.Min(end, m_data.Length);

            var result = new float[end];
            Array.Copy(m_data, result, end);
            return result;
        }

        public void Dispose()
        {
            ClearPipelineBindings();
            m_data = null;
        }

        /// <summary>Appends one primitive's positions, or returns false when it does not fit.</summary>
        internal bool Append(float[] primitive)
        {
            if (m_written + primitive.Length > m_data.Length)
            {
                return false;
            }
            Array.Copy(primitive, 0, m_data, m_written, primitive.Length);
            m_written += primitive.Length;
            return true;
        }

        private bool HoldsPattern(int start, float[] pattern)
        {
            if (pattern.Length == 0 || start + pattern.Length > m_data.Length) return false;
            for (int i = 0; i < pattern.Length; i++)
            {
                if (m_data[start + i] != pattern[i]) return false;
            }
            return true;
        }
    }
}
