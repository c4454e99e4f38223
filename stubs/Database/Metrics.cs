// Stand-in for the frame database's metric containers: a metric's description, one value, and the
// values of several metrics over several ergs or regions.
using System;
using System.Collections.Generic;
using System.Linq;
using DBCommon;
using Database.Playback;

namespace Database.Playback
{
    /// <summary>One metric value; over several ergs also the smallest and largest and how many were combined.</summary>
    public class MetricValue
    {
        public double value;
        public float min;
        public float max;
        public int sampleCount;

        public MetricValue(double v)
        {
            value = v;
            min = (float)v;
            max = (float)v;
            sampleCount = 1;
        }

        public MetricValue(int v) : this((double)v)
        {
        }

        public MetricValue(MetricValue other)
        {
            value = other.value;
            min = other.min;
            max = other.max;
            sampleCount = other.sampleCount;
        }

        public static implicit operator MetricValue(double v) { return new MetricValue(v); }
        public static implicit operator MetricValue(int v) { return new MetricValue(v); }
        public static explicit operator double(MetricValue v) { return v.value; }
        public static explicit operator float(MetricValue v) { return (float)v.value; }
        public static explicit operator int(MetricValue v) { return (int)v.value; }

        public override string ToString() { return value.ToString(); }

        /// <summary>The sum of the values; min and max of the parts.</summary>
        public static MetricValue SumMetrics(List<MetricValue> values)
        {
            var r = new MetricValue(values.Sum(v => v.value));
            Span(r, values);
            return r;
        }

        /// <summary>The weighted average (plain average when the weights are missing or add up to 0).</summary>
        public static MetricValue AverageMetrics(List<MetricValue> values, List<double> weights = null)
        {
            double total = 0, weight = 0;
            for (int i = 0; i < values.Count; i++)
            {
                double w = weights != null && i < weights.Count ? weights[i] : 1.0;
                total += values[i].value * w;
                weight += w;
            }
            if (weight == 0)
            {
                total = values.Sum(v => v.value);
                weight = values.Count;
            }
            var r = new MetricValue(weight == 0 ? 0.0 : total / weight);
            Span(r, values);
            return r;
        }

        static void Span(MetricValue r, List<MetricValue> values)
        {
            r.sampleCount = values.Sum(v => v.sampleCount);
            if (values.Count > 0)
            {
                r.min = values.Min(v => v.min);
                r.max = values.Max(v => v.max);
            }
        }
    }

    /// <summary>Values of some metrics (ValueList, one per metric) for some ergs or regions (IDs), for one version.</summary>
    public class MetricValueSet
    {
        public List<ID> IDs { get; private set; }
        public List<ID> Metrics { get; private set; }
        public List<MetricValues> ValueList { get; private set; }
        public VERSION Version { get; private set; }

        /// <summary>A set of zeros, one per element and metric.</summary>
        public MetricValueSet(List<ID> ids, List<ID> metrics, VERSION version)
        {
            IDs = new List<ID>(ids ?? new List<ID>());
            Metrics = new List<ID>(metrics ?? new List<ID>());
            Version = version;
            ValueList = Metrics.Select(m => new MetricValues(m, IDs.Select(i => new MetricValue(0.0)).ToList())).ToList();
        }
    }
}

namespace Database.Playback.Metrics
{
    /// <summary>Description of one metric the library measures; sorts by name.</summary>
    public class MetricInfo : IComparable<MetricInfo>
    {
        public ID Id { get; internal set; }
        public string Name { get; internal set; }
        public string SymbolicName { get; internal set; }
        public string Description { get; internal set; }
        public string Category { get; internal set; }
        public string MetricGroup { get; internal set; }
        public string Units { get; internal set; }
        public string Uri { get; internal set; }
        public GT_METRIC_TYPE Type { get; internal set; }

        public int CompareTo(MetricInfo other) { return string.Compare(Name, other == null ? null : other.Name, StringComparison.CurrentCulture); }

        public override string ToString() { return Name; }
    }
}

namespace Database
{
    /// <summary>The values of one metric, one per element of the set.</summary>
    public class MetricValues
    {
        public ID MetricID { get; private set; }
        public List<MetricValue> Values { get; private set; }

        internal MetricValues(ID metric, List<MetricValue> values)
        {
            MetricID = metric;
            Values = values;
        }
    }
}

namespace Database.Elements
{
    public delegate void MetricCallback(MetricValueSet values);

    /// <summary>What the render-target bar graph needs: region metrics (FrameDB provides them).</summary>
    public interface IRegionMetricProvider
    {
        List<Region> GetRenderTargetRegions();
        void GetRegionMetrics(List<ID> regions, List<ID> metrics, MetricCallback callback, VERSION version, bool unused);
        void SubscribeToRegionMetricNotifications(List<ID> metrics, Action<VERSION> callback, VERSION version);
        void UnSubscribeToMyRegionMetricNotifications(Action<VERSION> callback, VERSION version);
    }
}
