/*
 * Builds the view model for one stage of a pipeline display. It reads the stage's display name
 * from the enum member's DescriptionAttribute and decides, for a given erg, whether the stage is
 * enabled from the state block's shaders. It then sums per-shader-stage metrics into formatted
 * time and percent strings. UpdateForErg must run first, because it stores the erg id that
 * UpdateMetricValues reads and subscribes to MetricsAreReady so values refresh when metrics
 * arrive. MetricsPresent derives from Time and Enabled, so their setters also raise its change
 * notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Database.Elements;
using Database.Liaisons;
using DBCommon;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;

namespace Framealyzer.MainWindow.Pipeline
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected void InvokePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// The view model for a single stage in the pipeline display.
    /// </summary>
    public class StageViewModel : ViewModelBase
    {
        private string _name;
        private string _time;
        private string _percent;
        private bool _enabled;
        private readonly IEnumerable<int> _shaderIndexesICareAbout;
        private ID _ergId;
        private IEnumerable<ShaderStage> _stages;
        private readonly bool _clientDXsupport;

        public GeometryPipelineStage Stage { get; private set; }

        public string Name
        {
            get
            {
                // Computed once and cached: finds the enum member named after Stage and takes its
                // first DescriptionAttribute; a member without one makes attributes[0] throw
                // IndexOutOfRangeException.
                if(_name == null)
                {
                    var stageType = typeof(GeometryPipelineStage);
                    var memInfo = stageType.GetMember(Stage.ToString());
                    var attributes = memInfo.First().GetCustomAttributes(typeof(DescriptionAttribute), false);
                    _name = ((DescriptionAttribute) attributes[0]).Description;
                }

                return _name;
            }
        }

        public string Time
        {
            get { return _time; }
            private set
            {
                // Captured before assignment so MetricsPresent is announced only on the change
                // from empty to a value: null to "1.5" raises both notifications, "1.5" to "2.0"
                // raises only Time.
                var oldWasEmpty = string.IsNullOrEmpty(_time);
                if(value == _time)
                {
                    return;
                }
                _time = value;
                InvokePropertyChanged("Time");
                if(oldWasEmpty)
                {
                    InvokePropertyChanged("MetricsPresent");
                }
            }
        }

        public string Percent
        {
            get { return _percent; }
            private set
            {
                if(value == _percent)
                {
                    return;
                }
                _percent = value;
                InvokePropertyChanged("Percent");
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            private set
            {
                if(value == _enabled)
                {
                    return;
                }
                _enabled = value;
                InvokePropertyChanged("Enabled");
                InvokePropertyChanged("MetricsPresent");
            }
        }

        public bool MetricsPresent
        {
            get { return Enabled && !string.IsNullOrEmpty(Time); }
        }

        public StageViewModel(GeometryPipelineStage stage, IEnumerable<ShaderStage> requiredStages, bool clientDXsupport)
        {
            Stage = stage;
            Enabled = false;
            _stages = requiredStages;
            _clientDXsupport = clientDXsupport;
            if(requiredStages != null)
            {
                // Select is deferred, so this mapping from shader stage to shader-array index runs
                // again every time the sequence is enumerated.
                _shaderIndexesICareAbout = requiredStages.Select(curStage => LiaisonsBase.MisterOfficer.GetShaderStage(curStage));
            }
        }

        /// <summary>
        /// Updates the stage's enabled status and metrics for the given erg and state block.
        /// </summary>
        public void UpdateForErg(ID ergId, StateBlock sb, IShaderMetrics metrics)
        {
            _ergId = ergId;
            if(sb == null)
            {
                Enabled = false;
                return;
            }

            // With no required stages the stage is enabled regardless of client DX support.
            if(_shaderIndexesICareAbout == null || !_shaderIndexesICareAbout.Any())
            {
                Enabled = true;
            }
            else
            {
                var shaders = sb.MyLiaison.GetShaders();
                var wantedShaders = _shaderIndexesICareAbout.Select(index => shaders[index]);
                // Enabled only when every required index holds an entry other than (ID)0u and
                // client support is set.
                var allEnabled = wantedShaders.All(shader => (ID) 0u != shader);
                Enabled = allEnabled && _clientDXsupport;
            }

            if(Enabled && _shaderIndexesICareAbout != null && metrics != null)
            {
                // Subscribing and then reading immediately shows the values available now, and
                // later readiness refreshes them.
                metrics.MetricsAreReady += MetricsAreReady;
                UpdateMetricValues(metrics);
            }
        }

        private void MetricsAreReady(object sender, EventArgs e)
        {
            // The handler relies on the raising object being the IShaderMetrics itself and rejects
            // any other sender.
            var metrics = sender as IShaderMetrics;
            if(metrics == null)
            {
                throw new ArgumentException("sender");
            }

            UpdateMetricValues(metrics);
        }

        private void UpdateMetricValues(IShaderMetrics metrics)
        {
            // Totals time and percent across all required stages for the stored erg; for example,
            // 1.25 plus 0.5 gives 1.75, shown as "1.8" by the culture-dependent N1 format.
            var time = 0.0;
            var percent = 0.0;
            foreach(var stage in _stages)
            {
                double curTime;
                double curPercent;
                metrics.GetMetricValue(stage, _ergId, out curTime, out curPercent);
                time += curTime;
                percent += curPercent;
            }

            Time = time.ToString("N1");
            Percent = percent.ToString("N1");
        }
    }
}
