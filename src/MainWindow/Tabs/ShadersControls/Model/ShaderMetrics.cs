using System;
using System.Collections.Generic;
using System.Linq;
using Database;
using Database.Liaisons;
using Database.Playback;
using Database.Playback.Metrics;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model
{
    /// <summary>
    /// Per stage and erg shader times of some ergs, asked of the frame database once when made.
    /// Each stage's time is the database's duration metric of that stage ("PsDuration"); a stage
    /// without one has no value. The percentage is that time out of the summed timing metric of
    /// every erg in the frame.
    /// Values arrive later, on the database's thread; MetricsAreReady then fires with this object
    /// as the sender. Dispose drops late results, so a replaced object never reports.
    /// </summary>
    public class ShaderMetrics : IShaderMetrics, IDisposable
    {
        private readonly object m_lock = new object();
        private readonly List<ID> m_ergs;
        private readonly Dictionary<ShaderStage, ID> m_stageMetrics = new Dictionary<ShaderStage, ID>();
        private Dictionary<ID, Dictionary<ID, double>> m_values;   // metric -> erg -> value
        private double m_frameTime = -1;
        private bool m_ready;
        private bool m_disposed;
        private EventHandler m_metricsAreReady;

        public ShaderMetrics(IEnumerable<ID> ergIds)
        {
            m_ergs = ergIds == null ? new List<ID>() : ergIds.ToList();

            FrameDB cutie = FrameDB.MrsCutie;
            if (cutie == null || m_ergs.Count == 0)
            {
                return;
            }

            foreach (ShaderStage stage in LiaisonsBase.MisterOfficer.GetShaderStageList())
            {
                string symbol = DurationMetricOf(stage);
                MetricInfo info = cutie.MetricInfoAll.Find(mi => mi.SymbolicName == symbol);
                if (info != null)
                {
                    m_stageMetrics[stage] = info.Id;
                }
            }
            if (m_stageMetrics.Count == 0)
            {
                return;
            }

            // Edits and experiments show in the times once anything differs from the capture.
            VERSION version = cutie.EverythingIsTheOriginalVersion ? VERSION.ORIGINAL : VERSION.MODIFIED;
            List<ID> timing = new List<ID>() { cutie.TimingMetricID };
            cutie.GetErgMetrics(m_ergs, m_stageMetrics.Values.Distinct().ToList(), (values) => GotErgValues(values), version, false);
            cutie.GetAllErgMetrics(timing, (values) => GotFrameValues(values), version);
        }

        /// <summary>
        /// The symbolic name of the metric that times the given stage.
        /// </summary>
        private static string DurationMetricOf(ShaderStage stage)
        {
            switch (stage)
            {
                case ShaderStage.Vertex: return "VsDuration";
                case ShaderStage.Hull: return "HsDuration";
                case ShaderStage.Domain: return "DsDuration";
                case ShaderStage.Geometry: return "GsDuration";
                case ShaderStage.Pixel: return "PsDuration";
                case ShaderStage.STAGE_CS: return "CsDuration";
                default: return null;
            }
        }

        public bool GetMetricValue(ShaderStage stage, ID ergID, out double metricValue, out double metricPercent)
        {
            metricValue = 0;
            metricPercent = 0;
            lock (m_lock)
            {
                ID metric;
                Dictionary<ID, double> perErg;
                double value;
                if (!m_ready || !m_stageMetrics.TryGetValue(stage, out metric) ||
                    !m_values.TryGetValue(metric, out perErg) || !perErg.TryGetValue(ergID, out value))
                {
                    return false;
                }

                metricValue = value;
                metricPercent = m_frameTime > 0 ? 100.0 * value / m_frameTime : 0;
                return true;
            }
        }

        /// <summary>
        /// A handler added after the values are in is called at once, so a late subscriber is
        /// still told.
        /// </summary>
        public event EventHandler MetricsAreReady
        {
            add
            {
                bool ready;
                lock (m_lock)
                {
                    m_metricsAreReady += value;
                    ready = m_ready;
                }
                if (ready && value != null)
                {
                    value(this, EventArgs.Empty);
                }
            }
            remove
            {
                lock (m_lock)
                {
                    m_metricsAreReady -= value;
                }
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_disposed = true;
                m_metricsAreReady = null;
            }
        }

        private void GotErgValues(MetricValueSet values)
        {
            var byMetric = new Dictionary<ID, Dictionary<ID, double>>();
            if (values != null)
            {
                foreach (MetricValues metric in values.ValueList)
                {
                    var perErg = new Dictionary<ID, double>();
                    // Values follow the order of the set's IDs.
                    for (int i = 0; i < metric.Values.Count && i < values.IDs.Count; ++i)
                    {
                        perErg[values.IDs[i]] = metric.Values[i].value;
                    }
                    byMetric[metric.MetricID] = perErg;
                }
            }

            lock (m_lock)
            {
                m_values = byMetric;
            }
            ReportIfComplete();
        }

        private void GotFrameValues(MetricValueSet values)
        {
            double total = 0;
            if (values != null && values.ValueList.Count > 0)
            {
                total = values.ValueList[0].Values.Sum(v => v.value);
            }

            lock (m_lock)
            {
                m_frameTime = total;
            }
            ReportIfComplete();
        }

        /// <summary>
        /// Fires once, when both the erg values and the frame time have come back.
        /// </summary>
        private void ReportIfComplete()
        {
            EventHandler handler;
            lock (m_lock)
            {
                if (m_disposed || m_ready || m_values == null || m_frameTime < 0)
                {
                    return;
                }
                m_ready = true;
                handler = m_metricsAreReady;
            }
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
