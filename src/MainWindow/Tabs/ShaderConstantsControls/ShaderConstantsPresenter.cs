/*
 * Presents shader constants as one tab per shader stage, each tab driven by its own
 * StagePresenter. The constructor checks its arguments. When a Main instance exists, it also hooks
 * Initializing and CleaningUp and registers the view with the erg manager. On Initializing the
 * model's stage dictionary becomes tabs and sub-presenters, erg selection changes are forwarded to
 * each sub-presenter, and CleaningUp disposes them. The parameterless IControl methods do nothing,
 * since the work is driven by these events.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Database.Liaisons;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Tabs.ShaderConstantsControls;

namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    public class ShaderConstantsPresenter : IControl
    {
        #region Fields

        private readonly IShaderConstantsView _view;
        private readonly IShaderConstantsModel _model;
        /// <summary>
        /// One entry per stage, added in DisplayTabs and disposed in CleanUpThreads.
        /// </summary>
        private readonly List<StagePresenter> _subPresenters = new List<StagePresenter>();
        /// <summary>
        /// May be null. DisplayTabs then creates a default BufferFormatterFactory for each stage.
        /// </summary>
        private readonly IBufferFormatterFactory _formatterFactory;

        #endregion //Fields

        #region Constructors

        /// <summary> Constructor. </summary>
        public ShaderConstantsPresenter(IShaderConstantsView view, IShaderConstantsModel model) : this(view, model, null) { }

        public ShaderConstantsPresenter(IShaderConstantsView view, IShaderConstantsModel model, IBufferFormatterFactory formatterFactory)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (model == null) throw new ArgumentNullException("model");

            _view = view;
            _model = model;
            _formatterFactory = formatterFactory;

            // Without a Main instance no events are hooked, so tabs are built only if
            // InitializeContents(sender, eventArgs) is called directly.
            if (Main.Instance == null) return;

            Main.Instance.Initializing += InitializeContents;
            Main.Instance.CleaningUp += CleaningUp;
            // The view must also be a UserControl, or this cast throws InvalidCastException.
            Main.ErgManager.RegisterControl((UserControl)_view, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);
        }

        private void DisplayTabs()
        {
            var stages = _model.GetShaderStagesDictionary();

            // A null dictionary produces no tabs and no sub-presenters.
            if (stages == null) return;

            foreach (var pair in stages)
            {
                // The dictionary value labels the tab, and the key selects that stage's model.
                var stageView = _view.AddTab(pair.Value);

                //Create Presenter
                var stageModel = _model.GetStageModel(pair.Key);
                // When no factory was injected, each stage gets its own new
                // BufferFormatterFactory.
                var stagePresenter = new StagePresenter(stageView, stageModel, _formatterFactory ?? new BufferFormatterFactory());

                _subPresenters.Add(stagePresenter);
            }
        }

        private void CleanUpThreads()
        {
            // Disposes each sub-presenter. The list itself is not cleared.
            foreach (var sub in _subPresenters) sub.Dispose();
        }

        #endregion //Constructors

        #region EventHandlers

        public void InitializeContents(object sender, EventArgs eventArgs)
        {
            DisplayTabs();
        }

        private void CleaningUp(object sender, EventArgs e)
        {
            CleanUpThreads();
        }

        #endregion //EventHandlers

        #region IControl Members

        /// <summary> IControl Members. </summary>
        public void InitializeContents()
        {
        }

        /// <summary> DeleteContents : This is a cleanup routine, called on document close. </summary>
        public void DeleteContents()
        {
        }

        /// <summary> ErgSelectionChanged. </summary>
        /// <param name="currentlyActive">Currently active.</param>
        /// <param name="newlyActive">Newly active.</param>
        /// <param name="newlyInactive">Newly inactive.</param>
        public void ErgSelectionChanged(List<DBCommon.ID> currentlyActive, List<DBCommon.ID> newlyActive,
                                        List<DBCommon.ID> newlyInactive)
        {
            // Only the current active set is forwarded. Before DisplayTabs runs, the list is empty
            // and the change has no effect.
            foreach (var sub in _subPresenters)
                sub.SetErgSelection(currentlyActive);
        }

        #endregion
    }
}
