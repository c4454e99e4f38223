/*
 * Shows per-buffer shader constant data for the currently selected ergs, tying a view's buffer
 * list to a formatter that renders the chosen buffer. SetErgSelection builds a task chain: it
 * clears the formatter on the UI thread, builds _constantDictionary on the thread pool, refreshes
 * the view's list on the UI thread, then raises ErgSelectionComplete. A buffer pick in the view
 * queues UpdateView behind the latest chain, so data is read only after the dictionary is rebuilt.
 * Each new request cancels the previous one through its own CancellationTokenSource.
 */
namespace Framealyzer.MainWindow.Tabs.ShaderConstantsControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Database;
    using static Database.Liaisons.State;
    using DBCommon;


    /// <summary>
    /// A presenter for a StageView.
    /// </summary>
    public class StagePresenter : IDisposable
    {
        #region Construction and Destruction

        public StagePresenter(IStageView view, IStageModel model, IBufferFormatterFactory formatterFactory)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            if (model == null)
                throw new ArgumentNullException("model");

            if (formatterFactory == null)
                throw new ArgumentNullException("formatterFactory");

            _view = view;
            _model = model;
            _view.BufferSelected += ViewBufferSelected;
            // Captures the constructing thread's synchronization context, so the presenter must be
            // created on the UI thread; later UI steps are marshalled back through this scheduler.
            _uiThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            _view.ConstantsName = _model.ConstantsName;

            // The formatter type comes from the first buffer of the first erg entry in the model;
            // with an empty or null list _formatter stays null and UpdateView does nothing.
            if (_model.ConstantsList != null && _model.ConstantsList.Any())
            {
                object view2;
                _formatter = formatterFactory.CreateFormatterAndView(_model.ConstantsList.First().Item2[0].type, out view2);
                _view.SetDataView(view2);
            }

            // Starts an empty selection so _ergSelectionTask exists before any BufferSelected
            // continuation is chained onto it.
            SetErgSelection(Enumerable.Empty<ID>());
        }

        #endregion


        #region Event Handlers

        private void ViewBufferSelected(object sender, EventArgs e)
        {
            _currentConstantID = _view.CurrentConstantID;
            // Once set this stays true, so UpdateConstantsList keeps restoring the user's choice
            // instead of jumping to the first buffer.
            _bufferSelectionChanged = true;
            // Cancelling the previous source drops an update that has not started yet, so only the
            // latest pick is rendered.
            _bufferSelectionCancellationTokenSource.Cancel();
            _bufferSelectionCancellationTokenSource = new CancellationTokenSource();

            var token = _bufferSelectionCancellationTokenSource.Token;
            // Chained on the erg task so the lookup waits for any dictionary rebuild in progress;
            // it runs on the thread pool, not the UI thread.
            _ergSelectionTask.ContinueWith(task => UpdateView(token), token, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        #endregion




        /// <summary>
        /// Updates the view to display the data for the currently selected buffer.
        /// </summary>
        public void UpdateView(CancellationToken token)
        {
            // Read once into a local because a background rebuild may replace the field or set it
            // to null at any time.
            var constantDictionary = _constantDictionary;
            Tuple<ConstantBufferType, List<ID>, List<ID>> constantData;
            // A null selection, a dictionary left null by a cancelled build, or a name absent from
            // the dictionary all fall through to clearing the formatter.
            if (_currentConstantID != null && constantDictionary != null && constantDictionary.TryGetValue(_currentConstantID, out constantData))
            {
                var selectedErgs = constantData.Item3;
                var selectedBuffers = constantData.Item2;
                var constantBufferType = constantData.Item1;
                if (_formatter != null)
                {
                    var data = _model.GetConstantData(selectedBuffers, selectedErgs, constantBufferType, token);
                    _formatter.SetData(data, constantBufferType, token);
                }
            }
            else
                if (_formatter != null)
                    _formatter.Clear();
        }


        /// <summary>
        /// Gives the presenter a new set of erg IDs to display constant data for. This causes it
        /// to rebuild the constant dictionary.
        /// </summary>
        public void SetErgSelection(IEnumerable<ID> ergs)
        {
            // Cancels any build still running; that build's finally then stores null as the
            // dictionary.
            _ergSelectionCancellationTokenSource.Cancel();
            _ergSelectionCancellationTokenSource = new CancellationTokenSource();
            var token = _ergSelectionCancellationTokenSource.Token;

            // If the token is cancelled, the build step is cancelled and UpdateConstantsList is
            // skipped (OnlyOnRanToCompletion), but the last continuation has no condition, so
            // ErgSelectionComplete is still raised.
            _ergSelectionTask = Task.Factory.StartNew(() =>
            {
                if (_formatter != null)
                    _formatter.Clear();
            }, CancellationToken.None, TaskCreationOptions.None, _uiThreadScheduler)
                .ContinueWith(task => BuildConstantDictionary(ergs, token),
                token, TaskContinuationOptions.None, TaskScheduler.Default)
                .ContinueWith(task => UpdateConstantsList(),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, _uiThreadScheduler).ContinueWith(task => InvokeErgSelectionComplete(new ErgSelectionArgs(ergs)));
        }


        /// <summary>
        /// Updates the view to display a list of constant buffers. 
        /// </summary>
        private void UpdateConstantsList()
        {
            var constantDictionary = _constantDictionary;

            // The view lists the dictionary's keys, which are buffer names.
            _view.ConstantsList = constantDictionary.Keys;
            var constantBufferID = _currentConstantID;
            if (_model.ConstantsList != null && constantDictionary.Keys.Count > 0)
            {
                _currentConstantID = constantDictionary.Keys.First();
            }
            // Example: with keys {"CB0","CB1"} and the user having earlier picked "CB1", "CB1" is
            // reselected; before any pick, "CB0" is selected. Selecting an item in the view raises
            // BufferSelected, which is how UpdateView gets queued.
            _view.CurrentConstantID = _bufferSelectionChanged ? constantBufferID : _currentConstantID;
        }


        /// <summary>
        /// Builds a dictionary from constant buffer names to a Tuple of the buffer type,
        /// constant buffer IDs and erg IDs.
        /// </summary>
        private void BuildConstantDictionary(IEnumerable<ID> ergIDs, CancellationToken token)
        {
            // Item2 and Item3 grow in step, so index i pairs a buffer ID with its erg. Example:
            // ergs 5 and 7 bind "CB0" as buffers 12 and 13, giving (type, [12,13], [5,7]); the
            // type comes from the first occurrence.
            var dict = new Dictionary<string, Tuple<ConstantBufferType, List<ID>, List<ID>>>();
            // This early return comes before the try, so _constantDictionary keeps its previous
            // value.
            if (_model.ConstantsList == null)
                return;
            var constantBufferStateList = _model.ConstantsList.ToList();
            try
            {
                foreach (var ergID in ergIDs)
                {
                    // Cancellation is checked once per erg, not per buffer.
                    token.ThrowIfCancellationRequested();
                    var ergID1 = ergID;
                    // Linear search of the snapshot per erg; ergs the model does not know are
                    // skipped.
                    var ergCBList = constantBufferStateList.FirstOrDefault(erg => ergID1 == erg.Item1);
                    if (ergCBList == null)
                        continue;
                    foreach (var constantBufferInfo in ergCBList.Item2)
                    {
                        // Entries with ID 0 are treated as unbound slots and left out.
                        if (constantBufferInfo.id == (ID)0u)
                            continue;
                        Tuple<ConstantBufferType, List<ID>, List<ID>> tuple;
                        if (!dict.ContainsKey(constantBufferInfo.name))
                        {
                           
                            tuple = new Tuple<ConstantBufferType, List<ID>, List<ID>>(constantBufferInfo.type, new List<ID>(), new List<ID>());
                            dict.Add(constantBufferInfo.name, tuple);
                        }
                        else
                        {
                            tuple = dict[constantBufferInfo.name];
                        }
                        tuple.Item2.Add(constantBufferInfo.id);
                        tuple.Item3.Add(ergID);
                    }
                }
            }
            finally
            {
                // Publishes in finally, so a cancelled build, including one stopped by the
                // exception above, leaves null and UpdateView clears the formatter.
                _constantDictionary = token.IsCancellationRequested ? null : dict;
            }
        }



        /// <summary>
        /// Returned when the selection of ids is complete.
        /// </summary>
        public event EventHandler<ErgSelectionArgs> ErgSelectionComplete;


        /// <summary>
        /// Invokes the ErgSelectionComplete event.
        /// </summary>
        public void InvokeErgSelectionComplete(ErgSelectionArgs e)
        {
            // Copying the delegate first avoids a race with a handler being removed between the
            // check and the call.
            var handler = ErgSelectionComplete;
            if (handler != null)
                handler(this, e);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only cancels pending work; continuations with these tokens that have not
                    // started are dropped, and the view subscription stays in place.
                    _ergSelectionCancellationTokenSource.Cancel();
                    _bufferSelectionCancellationTokenSource.Cancel();
                }
                _disposed = true;
            }
        }

        #endregion
        #region Private instance variables

        private readonly IStageView _view;
        private readonly IStageModel _model;
        /// <summary>
        /// Holds a buffer name used as the dictionary key, not a numeric ID.
        /// </summary>
        private string _currentConstantID;
        private readonly IBufferFormatter _formatter;
        private bool _bufferSelectionChanged;
        /// <summary>
        /// The tail of the most recent SetErgSelection chain; buffer updates continue from it.
        /// </summary>
        private Task _ergSelectionTask;
        private readonly TaskScheduler _uiThreadScheduler;
        private bool _disposed;
        private CancellationTokenSource _ergSelectionCancellationTokenSource = new CancellationTokenSource();
        private CancellationTokenSource _bufferSelectionCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Starts empty rather than null, so a lookup before the first build finds nothing and
        /// clears.
        /// </summary>
        private Dictionary<string, Tuple<ConstantBufferType, List<ID>, List<ID>>> _constantDictionary = new Dictionary<string, Tuple<ConstantBufferType, List<ID>, List<ID>>>();

        #endregion
    }



    /// <summary>
    /// Arguments for the event raised once a new erg selection has been processed.
    /// </summary>
    public class ErgSelectionArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the ErgSelectionArgs class.
        /// </summary>
        public ErgSelectionArgs(IEnumerable<ID> ergIDs)
        {
            ErgIDs = ergIDs;
        }


        /// <summary>
        /// The erg IDs passed to the presenter via SetErgSelection.
        /// </summary>
        public IEnumerable<ID> ErgIDs { get; private set; }
    }
}
