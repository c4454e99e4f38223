/*
 * Builds the list of geometry pipeline stage entries for a frame and keeps its selection in step
 * with a PipelineManager in both directions. The input-assembler entry is always added, and
 * vertex, tessellation and geometry entries are added only when pipeline stages are supported.
 * Setting Selected writes the stage to the manager, and the manager's StageChanged event writes
 * back into Selected, where the equality check ends the round trip. UpdateForErg replaces the
 * shared shader metrics, passes them to every entry, then repairs the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Tabs.ShadersControls.Model;
using DBCommon;
using Database.Elements;
using Database.Liaisons;

namespace Framealyzer.MainWindow.Pipeline
{
    public class StagesViewModel : ViewModelBase
    {
        private StageViewModel _selected;
        private readonly PipelineManager _pipelineManager;
        private readonly IEnumerable<ShaderStage> _stages;
        private readonly bool _pipelineStagesSupported;
        private readonly bool _clientDXsupport;
        private IShaderMetrics _metrics;

        public ObservableCollection<StageViewModel> Stages { get; private set; }
        public StageViewModel Selected
        {
            get { return _selected; }
            set
            {
                if (_selected == value)
                    return;
                _selected = value;
                // A null selection is sent to the manager as GeometryPipelineStage.None, so the
                // manager never keeps a stage that is no longer selected.
                _pipelineManager.Stage = _selected == null ? GeometryPipelineStage.None : _selected.Stage;
                InvokePropertyChanged("Selected");
            }
        }

        public StagesViewModel(PipelineManager pm, IEnumerable<ShaderStage> stages, bool pipelineStagesSupported, bool clientDXsupport)
        {
            _pipelineManager = pm;
            _pipelineStagesSupported = pipelineStagesSupported;
            _stages = stages;
            _clientDXsupport = clientDXsupport;
            Stages = new ObservableCollection<StageViewModel>();
            PopulateStages();
            // Runs after the list is filled, so the first selection falls back to the IA entry if
            // any entry is enabled.
            CorrectSelection();
            _pipelineManager.StageChanged += PipelineManagerStageChanged;
        }

        void PipelineManagerStageChanged(object sender, SelectionChangedEventArgs<GeometryPipelineStage> e)
        {
            // If no entry has the new stage, for example None, Selected becomes null, and the
            // setter then sends None back to the manager.
            Selected = Stages.Where(stage => stage.Stage == e.NewSelection).FirstOrDefault();
        }

        private void PopulateStages()
        {
            Stages.Add(new StageViewModel(GeometryPipelineStage.IA, null, true));
            // Without pipeline stage support the list holds only the IA entry.
            if (!_pipelineStagesSupported)
                return;

            foreach(ShaderStage st in _stages)
            {
                ShaderStage[] stages = null;
                var stage = GeometryPipelineStage.None;
                switch (st)
                {
                    // A single HSDS entry covers both the domain and hull shaders. Hull on its own
                    // reaches the default case and adds nothing, so tessellation is listed once
                    // for each Domain in the input.
                    case ShaderStage.Domain:
                        {
                            stages = new[] { ShaderStage.Domain, ShaderStage.Hull };
                            stage = GeometryPipelineStage.HSDS;
                            break;
                        }
                    case ShaderStage.Vertex:
                        {
                            stages = new[] { ShaderStage.Vertex };
                            stage = GeometryPipelineStage.VS;
                            break;
                        }
                    case ShaderStage.Geometry:
                        {
                            stages = new[] { ShaderStage.Geometry };
                            stage = GeometryPipelineStage.GS;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
                // Any shader stage not mapped above adds no entry.
                if (stage == GeometryPipelineStage.None)
                    continue;

                var svm = new StageViewModel(stage, stages, _clientDXsupport);
                Stages.Add(svm);
            }
        }

        public void UpdateForErg(ID ergId, StateBlock sb)
        {
            // The old metrics are disposed when they implement IDisposable, then dropped before
            // new ones are made.
            if(_metrics != null)
            {
                var d = _metrics as IDisposable;
                if (d != null)
                    d.Dispose();
                _metrics = null;
            }
            // A default ID means there is no erg, so every entry gets null metrics.
            if (ergId != default(ID))
                _metrics = new ShaderMetrics(new[] { ergId });

            foreach(StageViewModel svm in Stages)
                svm.UpdateForErg(ergId, sb, _metrics);

            CorrectSelection();
        }

        private void CorrectSelection()
        {
            // If no entry is enabled the selection is cleared. Otherwise a missing or disabled
            // selection moves to the IA entry, which is always first in the list.
            if (Stages.All(stage => !stage.Enabled))
            {
                Selected = null;
            }
            else if (Selected == null || !Selected.Enabled)
            {
                Selected = Stages.Where(stage => stage.Stage == GeometryPipelineStage.IA).FirstOrDefault();
            }
        }
    }
}
