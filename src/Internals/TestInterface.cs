/*
 * Drives a FrameDB session as blocking commands that print results to a TextWriter and append
 * timestamped managed-memory readings to a log file shared by all instances. Most commands start
 * an asynchronous FrameDB or loader request and then wait on the static s_initialized event. The
 * matching callback stores its result in a field and sets that event, so only one such request may
 * be outstanding at a time. A constructor binds the database, then Connect and Open, which calls
 * Prepare, build the erg, state block and metric tables that the selection, override, texture,
 * render target and metric commands index into.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Linq;

using GT;
using DBCommon;
using ARD = Database.Playback;
using System.Threading;
using System.Diagnostics;
using Database;
using Database.Playback;
using Database.Playback.Metrics;
using Database.Playback.Regions;
using Database.Liaisons;
using Database.Elements;
using Database.IO.Generated.Data;
using Database.RenderTargetLogic;
using Database.RenderTargetLogic.ResourceAnalyzers;
using Database.RenderTargetLogic.ShaderAnalyzers;
using Database.RenderTargetLogic.FlowAnalyzers;

namespace Framealyzer.Internals {
    public partial class TestInterface : IProgress {
        /// <summary>
        /// Timing values per render target region, stored by GotTheRTMetrics;
        /// GotRenderTargetDependencies reads ValueList[0], the single metric RTDependenciesShow
        /// requests.
        /// </summary>
        Database.Playback.MetricValueSet m_rtTimings;
        /// <summary>
        /// Erg IDs in the order GetErgs returned them; a position in this list is the erg index
        /// used by the ByIndex methods, GetSelectedErgs, PrintSelectedErgs and the per-erg value
        /// lists in GotErgMetrics.
        /// </summary>
        List<ID> m_ergIDs;
        /// <summary>
        /// The same ergs keyed by ID, used to reach each erg's state block association.
        /// </summary>
        Dictionary<ID, Erg> m_ergs;

        /// <summary>
        /// Every metric ID from MetricInfoAll in list order, filled by Prepare; MetricSelectAll and
        /// the final AddRange in Prepare draw on these.
        /// </summary>
        List<ID> m_metricIDs;
        /// <summary>
        /// Metric info by ID; URI matching, name lookup and printing all resolve through this
        /// table, so a selected ID missing from it throws KeyNotFoundException.
        /// </summary>
        Dictionary<ID, MetricInfo> m_metricInfo;

        /// <summary>
        /// State blocks by ID, filled once by Prepare and looked up through
        /// GetStateBlockAssociation.
        /// </summary>
        Dictionary<ID, StateBlock> m_stateBlocks;

        /// <summary>
        /// Loader handed back by IntermediateRenderTargetLoaderCallback; SaveIrts starts playback
        /// on it.
        /// </summary>
        IntermediateRenderTargetLoader m_IRTLoader;

        /// <summary>
        /// Resource headers from GotRTResources; SaveIrts keeps entry i aligned with Erg_IDs[i] of
        /// the request.
        /// </summary>
        List<Resource> m_renderTargetResources;
        /// <summary>
        /// Request whose RT_IDs, Erg_IDs and ErgRT_Flags lists SaveIrts rebuilds on each call and
        /// keeps parallel by position.
        /// </summary>
        Database.IO.RenderTargetRequest m_renderTargetRequestInfo;

        /// <summary>
        /// Synchronized wrapper over the shared stream writer, so rows written from callbacks and
        /// from commands do not interleave.
        /// </summary>
        TextWriter m_logWriter;
        /// <summary>
        /// Tick count taken at initialization; logged times are milliseconds since this value.
        /// </summary>
        int m_startTime;
        TextWriter m_writer;
        /// <summary>
        /// Database every command goes through; the independent constructor also publishes it as
        /// FrameDB.MrsCutie.
        /// </summary>
        FrameDB m_cutie;
        /// <summary>
        /// Number of metric notifications received since construction.
        /// </summary>
        int m_metricsReceived;

        /// <summary>
        /// Starts a three-step chain: fetch the timing metric for every render target region, then
        /// in GotTheRTMetrics query dependencies, then print them in GotRenderTargetDependencies.
        /// It waits on no event itself, so the results appear whenever the callbacks run.
        /// </summary>
        public void RTDependenciesShow()
        {
            m_writer.WriteLine( "Calculating Render Target Dependencies..." );

            // Uses the timing metric's ID from the full metric list, whether or not the user
            // selected it.
            ID timingsMID = Main.Cutie.MetricInfoAll[Main.Cutie.TimingMetricIndexAllAvailable].Id;
            List<Region> renderTargetRegions = Main.Cutie.GetRenderTargetRegions();
            // Region IDs keep region order; GotRenderTargetDependencies reads timing value i for
            // dependency entry i, so this order and the dependency numbering are expected to line
            // up.
            List<ID> rtIDs = renderTargetRegions.Select( ( Region rt ) => rt.Id ).ToList();

            // Only ORIGINAL-version values are requested.
            Main.Cutie.GetRegionMetrics( rtIDs, new List<ID>() { timingsMID }, GotTheRTMetrics, VERSION.ORIGINAL, false );
        }

        private void GotTheRTMetrics( Database.Playback.MetricValueSet mvs )
        {
            // Stored before the dependency query because GotRenderTargetDependencies reads it.
            m_rtTimings = mvs;
            // The calculator is given the same writer, so its own output joins the command output.
            RenderTargetDependencyCalculator dep = new RenderTargetDependencyCalculator( m_writer );
            dep.QueryRenderTargetDependencies( GotRenderTargetDependencies );
        }

        /// <summary>
        /// Builds three reports from per-render-target dependency sets indexed by render target
        /// number; dependsOnAll must be at least as long as dependsOnDirect. Example:
        /// dependsOnDirect[2] = {1, 0} with timing 0.5 gives " RT 2 depends on RTs: 0 1 " in the
        /// direct report and "2 (0.5): 0 1 " in the machine-readable one.
        /// </summary>
        private void GotRenderTargetDependencies( HashSet<int>[] dependsOnDirect, HashSet<int>[] dependsOnAll )
        {
            int numFBs = dependsOnDirect.Length;

            System.Text.StringBuilder directDeps = new System.Text.StringBuilder( "Direct Dependencies:" + Environment.NewLine );
            System.Text.StringBuilder allDeps = new System.Text.StringBuilder( "All Dependencies:" + Environment.NewLine );
            System.Text.StringBuilder fancyDeps = new System.Text.StringBuilder( "Machine Readable:" + Environment.NewLine );
            for( int i = 0; i < numFBs; i++ )
            {
                // HashSet has no defined order, so both lists are sorted to print ascending,
                // stable output.
                List<int> directList = dependsOnDirect[i].ToList();
                List<int> allList = dependsOnAll[i].ToList();
                directList.Sort();
                allList.Sort();

                // Requires the timing set to hold at least numFBs values, or the indexer throws.
                double timing = m_rtTimings.ValueList[0].Values[i].value;
                String rtInfo = String.Format( " RT {0} depends on RTs: ", i );
                directDeps.Append( rtInfo );
                allDeps.Append( rtInfo );
                // The machine-readable line carries the index, the timing in parentheses and only
                // the direct dependencies.
                fancyDeps.AppendFormat( "{0} ({1}): ", i, timing );

                foreach( int dep in directList )
                {
                    directDeps.AppendFormat( "{0} ", dep );
                    fancyDeps.AppendFormat( "{0} ", dep );
                }
                foreach( int dep in allList )
                {
                    allDeps.AppendFormat( "{0} ", dep );
                }
                directDeps.Append( Environment.NewLine );
                allDeps.Append( Environment.NewLine );
                fancyDeps.Append( Environment.NewLine );
            }

            // All three reports are printed after the loop, each as one block.
            m_writer.WriteLine( Environment.NewLine + Environment.NewLine + "--- Render Target Dependency Results:" + Environment.NewLine );
            m_writer.WriteLine( directDeps );
            m_writer.WriteLine( allDeps );
            m_writer.WriteLine( fancyDeps );
        }

        /// <summary>
        /// Manual-reset event, initially signaled; DirtyCallback sets it and SetRenderingOverride
        /// resets it before applying an override.
        /// </summary>
        EventWaitHandle m_dirtyEvent = new EventWaitHandle( true, EventResetMode.ManualReset);

        /// <summary>
        /// Selected erg IDs in insertion order until GetSelectedErgs or PrintSelectedErgs sorts the
        /// list in place by ID.
        /// </summary>
        List<ID> m_selectedErgs = new List<ID>();
        /// <summary>
        /// Selected metric IDs; SynchMetrics pushes them to the server, CollectMetrics requests
        /// them and ShowMetrics prints in this order.
        /// </summary>
        List<ID> m_selectedMetrics = new List<ID>();
        /// <summary>
        /// One group of API log entries per draw, built by LogEntriesCallback and indexed by
        /// GetApi.
        /// </summary>
        List<List<ApiLogEntry>> m_apiNodes = new List<List<ApiLogEntry>>();
        /// <summary>
        /// Ergs that have state, keyed by ID; SaveIrts skips any erg not found here. Prepare fills
        /// it with Add, so Prepare must run once per instance or a repeated ID throws
        /// ArgumentException.
        /// </summary>
        Dictionary<ID, Erg> m_ergsWithState = new Dictionary<ID,Erg>();
        /// <summary>
        /// Gates CreateMemoryLogEntry; it starts true.
        /// </summary>
        bool m_log = true;

        /// <summary>
        /// Relative path, so the log lands in the process working directory.
        /// </summary>
        const string s_logName = "memory.txt";
        /// <summary>
        /// Prefix for render target bitmaps saved by RenderTargetReady.
        /// </summary>
        string m_rtFileName = "fb";

        /// <summary>
        /// Static, so every instance in the process writes through the same file.
        /// </summary>
        static StreamWriter s_streamWriter = null;

        /// <summary>
        /// Gets an existing stream writer object or creates a new one.
        /// </summary>
        /// <returns>StreamWriter object</returns>
        private StreamWriter GetStreamWriter()
        {
            // There is one log file for the whole process, shared by every instance. After Close
            // closes the writer, the next instance opens a new one.
            if ( s_streamWriter == null )
            {
                // The StreamWriter(string) constructor truncates an existing file, so each new
                // writer starts the log afresh.
                s_streamWriter = new StreamWriter( s_logName );
            }

            return s_streamWriter;
        }

        /// <summary>
        /// The database arrives as object and is cast; a non-FrameDB throws InvalidCastException,
        /// and null reaches InitDependent and fails when it subscribes to
        /// DirtyLiaisonsNotifications.
        /// </summary>
        public TestInterface( TextWriter writer, object frameDB )
        {
            InitDependent( writer, ( FrameDB )frameDB );
        }

        public TestInterface( TextWriter writer, FrameDB frameDB )
        {
            InitDependent( writer, frameDB );
        }

        /// <summary>
        /// Builds its own FrameDB instead of receiving one.
        /// </summary>
        public TestInterface( TextWriter writer )
        {
            InitIndependent( writer );
        }
        /// <summary>
        /// Creates a new FrameDB and makes it the process-wide FrameDB.MrsCutie, which
        /// GotErgMetrics reads, then wires the log, global error callbacks, dirty notifications and
        /// SynchMetrics. Only this path installs a synch callback, so instances from the other
        /// constructors skip the synch-and-wait step of metric selection until
        /// SetSynchMetricCallback is called.
        /// </summary>
        private void InitIndependent( TextWriter writer )
        {
            m_cutie = FrameDB.MrsCutie = new FrameDB();
            m_writer = writer;

            //Set up log file
            m_logWriter = TextWriter.Synchronized( GetStreamWriter() ); 

            //Log initial memory usage
            m_logWriter.WriteLine( "#time\tmemory\tevent" );

            // Taken after the header row so the first logged time starts near zero.
            m_startTime = Environment.TickCount;

            // Sets the overriden error reporting functions.
            GlobalExceptionCatcher.Instance.ErrorCallback = ErrorCallback;
            // Routes global error reports to this writer; the yes/no variant prints and answers
            // yes without asking.
            GlobalExceptionCatcher.Instance.YesNoErrorCallback = YNErrorCallback;
            // Registers a function used to determine when metrics are dirty.
            m_cutie.DirtyLiaisonsNotifications += DirtyCallback;

            // SynchAndWaitForMetrics does nothing while this callback is unset.
            SetSynchMetricCallback( SynchMetrics );
        }

        /// <summary>
        /// Binds a caller-supplied FrameDB and sets up logging and dirty notifications only; unlike
        /// InitIndependent it leaves FrameDB.MrsCutie, the global error callbacks and the synch
        /// callback untouched.
        /// </summary>
        private void InitDependent( TextWriter writer, FrameDB frameDB )
        {
            m_cutie = frameDB;
            m_writer = writer;

            //Set up log file
            m_logWriter = TextWriter.Synchronized( GetStreamWriter() );

            //Log initial memory usage
            m_logWriter.WriteLine( "#time\tmemory\tevent" );

            // Log times for this instance count from here.
            m_startTime = Environment.TickCount;

            // Registers a function used to determine when metrics are dirty.
            m_cutie.DirtyLiaisonsNotifications += DirtyCallback;
        }

        /// <summary>
        /// The select and deselect hooks receive only the ergs named in that call, while the set
        /// hook receives the m_selectedErgs list itself.
        /// </summary>
        public delegate void ErgsSelectedCallback( List<ID> selected );
        ErgsSelectedCallback m_ergSelectCallback;
        public void SetErgSelectedCallback( ErgsSelectedCallback del )
        {
            m_ergSelectCallback = del;
        }

        public delegate void ErgsDeselectedCallback( List<ID> deselected );
        ErgsDeselectedCallback m_ergDeselectCallback;
        public void SetErgDeselectedCallback( ErgsDeselectedCallback del )
        {
            m_ergDeselectCallback = del;
        }

        public delegate void ErgsSetCallback( List<ID> set );
        ErgsSetCallback m_ergsSetCallback;
        public void SetErgSetCallback( ErgsSetCallback del )
        {
            m_ergsSetCallback = del;
        }

        /// <summary>
        /// Invoked by SynchAndWaitForMetrics before it waits; it has to push the selection to the
        /// server in a way that later sets m_metricsEvent, or the wait that follows never returns.
        /// </summary>
        public delegate void SynchMetricsCallback();
        SynchMetricsCallback m_synchMetricsCallback;
        public void SetSynchMetricCallback( SynchMetricsCallback del )
        {
            m_synchMetricsCallback = del; 
        }

        /// <summary>
        /// Invoked as the last step of Close.
        /// </summary>
        public delegate void CloseCallback();
        CloseCallback m_closeCallback;
        public void SetCloseCallback( CloseCallback del )
        {
            m_closeCallback = del; 
        }

        private delegate void VoidFunction();

        /// <summary>
        /// Pairs a log entry with its indent: 0 for entries without a parent and 1 for those with
        /// one, which GetApi prints with two leading spaces.
        /// </summary>
        private struct ApiLogEntry
        {
            public uint indentLevel;
            public LogEntry logEntry;

            public ApiLogEntry( uint level, LogEntry entry )
            {
                indentLevel = level;
                logEntry = entry;
            }
        }

        /// <summary>
        /// Registered by Prepare for user-metric-set changes; after re-subscribing, it replaces the
        /// local selection with the server's user metrics, so local selection follows server-side
        /// changes.
        /// </summary>
        public void UserMetricsChanged()
        {
            SubscribeToMetricNotifications();

            m_selectedMetrics.Clear();
            foreach ( MetricInfo mi in m_cutie.MetricInfoUser )
            {
                m_selectedMetrics.Add( mi.Id );
            }
        }

        /// <summary>
        /// Writes one tab-separated row: milliseconds since init, managed heap size after a forced
        /// collection, and the label. Example: 1500 ms after init with 20 MB in use, "start" logs
        /// "1500\t20971520\tstart". GetTotalMemory(true) waits for a collection, so every call
        /// costs a full GC.
        /// </summary>
        public void CreateMemoryLogEntry( string ev )
        {
            if ( m_log )
            {
                int eventTime = Environment.TickCount - m_startTime;
                m_logWriter.WriteLine( "{0:d}\t{1}\t{2}", eventTime, GC.GetTotalMemory( true ), ev ); 
            }
        }

        /// <summary>
        /// Disposal falls between the "closing" and "closed" rows so their difference shows what
        /// disposing freed. The log is then closed and the static writer cleared, so the next
        /// instance opens a fresh file; m_writer stays open.
        /// </summary>
        public void Close()
        {
            m_writer.WriteLine( "closing" );
            CreateMemoryLogEntry( "closing" );
            m_cutie.Dispose();
            CreateMemoryLogEntry( "closed" );
            m_logWriter.Close();
            s_streamWriter = null;
            if ( m_closeCallback != null )
            {
                m_closeCallback();
            }
        }


        /// <summary>
        /// Exceptions from Connect and RemoteFileList propagate, and the shutdown and timeout
        /// handlers passed here throw when invoked. Only the device check is caught.
        /// </summary>
        public void Connect( string address )
        {
            CreateMemoryLogEntry( "start" );
            m_cutie.Connect( address, ServerShutdownHandler, ConnectionTimeoutHandler );
            CreateMemoryLogEntry( "connected" );
            m_cutie.RemoteFileList();
            CreateMemoryLogEntry( "got_files" );

            try
            {
                m_cutie.IsSupportedDevice();
            }
            catch( ManagedException ex )
            {
                // Codes 46 and 47 print a message; any other ManagedException from the check is
                // swallowed without output.
                if ( ex.GetErrCode() == 46 || ex.GetErrCode() == 47 )
                {
                    m_writer.WriteLine( "GPU not supported, continuing anyway." );
                }
            }
        }

        /// <summary>
        /// Builds the local folder "GPA_13.3" under the user's Personal folder, creating it if
        /// needed, and opens the capture with a local path of that folder plus fileName. fileName
        /// is appended as-is, so it should be a bare name. Open blocks until
        /// CompleteInitialization, prints elapsed time and memory delta, then runs Prepare.
        /// </summary>
        public void Open( string fileName )
        {
            string localDownloads = Environment.GetFolderPath( Environment.SpecialFolder.Personal );
            localDownloads += "\\GPA_";
            localDownloads += 13.ToString();
            localDownloads += ".";
            localDownloads += 3.ToString();
            localDownloads += "\\";
            DirectoryInfo downloadsDir = new DirectoryInfo( localDownloads );
            if ( !downloadsDir.Exists )
            {
                downloadsDir.Create();
            }
            
            CreateMemoryLogEntry( "before_open" );

            GC.Collect();
            long beforeSize = GC.GetTotalMemory( true );
            int beforeTime  = Environment.TickCount;


            // Clears any stale signal on the shared event so the wait below ends on this open's
            // completion rather than an earlier Set.
            s_initialized.Reset();
            m_cutie.OpenCaptureFile( fileName, localDownloads + fileName, false, CompleteInitialization, Warning, this );
            // No timeout: if CompleteInitialization never runs, Open blocks indefinitely.
            s_initialized.WaitOne();

            int openTime = Environment.TickCount - beforeTime;
            // A difference of two forced-GC readings; it can be negative if the open freed more
            // than it kept.
            long openSize = GC.GetTotalMemory( true ) - beforeSize;
            m_writer.WriteLine( "Opened {0} in {1}ms using ~{2}bytes.", fileName, openTime, openSize );

            CreateMemoryLogEntry( "opened" );

            m_writer.WriteLine( "API: {0}", m_cutie.GraphicsApi );
            // Open returns only after Prepare has filled the tables and the initial metric synch
            // finished.
            Prepare();
        }
        /// <summary>
        /// foreach over the two-dimensional array visits every cell in row-major order, so each
        /// cell of each row is printed on its own line.
        /// </summary>
        public void ListAvailableCaptures()
        {
            m_writer.WriteLine( "Available capture files:" );
            string[,] files = m_cutie.RemoteFileList();
            foreach ( string file in files )
            {
                m_writer.WriteLine( "\t" + file );
            }
        }

        /// <summary>
        /// Four subscriptions, erg and region metrics in both MODIFIED and ORIGINAL versions, all
        /// delivered to NewMetricsAvailable.
        /// </summary>
        public void SubscribeToMetricNotifications()
        {
            List<ID> metricList = m_selectedMetrics;
            m_cutie.SubscribeToErgMetricNotifications( metricList, NewMetricsAvailable, VERSION.MODIFIED );
            m_cutie.SubscribeToErgMetricNotifications( metricList, NewMetricsAvailable, VERSION.ORIGINAL );
            m_cutie.SubscribeToRegionMetricNotifications( metricList, NewMetricsAvailable, VERSION.MODIFIED );
            m_cutie.SubscribeToRegionMetricNotifications( metricList, NewMetricsAvailable, VERSION.ORIGINAL );
        }
        /// <summary>
        /// Counts deliveries and signals m_metricsEvent once the remaining metric work is one pass
        /// or less. Example: at 3 passes remaining nothing is signaled; at 1 or 0 a waiting
        /// WaitForMetrics is released, and the auto-reset event clears again.
        /// </summary>
        private void NewMetricsAvailable( VERSION version )
        {
            CreateMemoryLogEntry( "" );
            ++m_metricsReceived;

            int remainingPasses = m_cutie.GetMetricWorkRemaining();

            // remainingPasses should be zero, but we cancel other passes at the end, so we may not be zero.
            if( remainingPasses <= 1 )
            {
                // Because the event is auto-reset, each Set releases at most one waiter.
                m_metricsEvent.Set();
            }
        }

        /// <summary>
        /// Raised through DirtyLiaisonsNotifications, subscribed in both init paths.
        /// </summary>
        private void DirtyCallback()
        {
            m_dirtyEvent.Set();
        }

        /// <summary>
        /// Raw server count, without the one-pass tolerance NewMetricsAvailable applies.
        /// </summary>
        public int RemainingPasses()
        {
            return m_cutie.GetMetricWorkRemaining();
        }

        /// <summary>
        /// Loads what later commands index into, in a fixed order: log entries, state blocks, ergs,
        /// all metric info, the user-metric change hook, ergs with state, metric subscriptions,
        /// then selection of every metric with a synch and wait. GetErgs' order here fixes every
        /// erg index.
        /// </summary>
        public void Prepare() 
        {
            m_cutie.RegisterOnRevertHandler( OnRevertHandler );

            GC.Collect();
            long beforeSize = GC.GetTotalMemory( true );
            int beforeTime  = Environment.TickCount;

            // LogEntriesCallback sets s_initialized, which this WaitOne consumes.
            m_cutie.GetLogEntries( LogEntriesCallback );
            s_initialized.WaitOne();
            int logTime = Environment.TickCount - beforeTime;
            long logSize = GC.GetTotalMemory( true ) - beforeSize;
            m_writer.WriteLine( "got logentries in {0}ms using ~{1}bytes.", logTime, logSize );

            CreateMemoryLogEntry( "got_log_entries" );

            // Filled before ergs are read so state block associations can be resolved.
            List<StateBlock> stateBlocks = m_cutie.GetStateBlocks();
            m_stateBlocks = new Dictionary<ID, StateBlock>();
            foreach ( StateBlock stateBlock in stateBlocks )
            {
                m_stateBlocks.Add( stateBlock.Id, stateBlock );
            }
        


            List<Erg> ergs = m_cutie.GetErgs();


            m_ergIDs = new List<ID>();
            m_ergs   = new Dictionary<ID, Erg>();


            foreach ( Erg erg in ergs )
            {
                m_ergIDs.Add( erg.Id );
                m_ergs.Add( erg.Id, erg );
            }

            m_metricIDs = new List<ID>();
            m_metricInfo = new Dictionary<ID, MetricInfo>();


            foreach ( MetricInfo mi in m_cutie.MetricInfoAll )
            {
                m_metricIDs.Add( mi.Id );
                m_metricInfo.Add( mi.Id, mi );
            }
            // From here on, server-side user metric changes replace the local selection through
            // UserMetricsChanged.
            m_cutie.RequestUserMetricSetChangeNotification( UserMetricsChanged );


            List<Erg> ergsWithState = m_cutie.GetErgsWithState();
            foreach ( Erg erg in ergsWithState )
            {
                m_ergsWithState.Add( erg.Id, erg );
            }


            // Subscribed before the synch so notifications produced by the first collection are
            // delivered.
            SubscribeToMetricNotifications();
                
                // All metric IDs are appended to the current selection without a duplicate check,
                // then pushed and, if a synch callback is set, waited on.
                m_selectedMetrics.AddRange( m_metricIDs );
                SynchAndWaitForMetrics();
        }

        /// <summary>
        /// Sorts the selection in place by ID, then maps each ID to its position in m_ergIDs. The
        /// result therefore follows ID order, and an ID missing from m_ergIDs yields -1.
        /// </summary>
        public List<int> GetSelectedErgs()
        {
            List<int> toReturn = new List<int>();
            if ( m_selectedErgs.Count == 0 )
            {
                return toReturn;
            }
            m_selectedErgs.Sort();
            for ( int i = 0; i < m_selectedErgs.Count; i++ )
            {
                toReturn.Add( m_ergIDs.IndexOf( m_selectedErgs[i] ) );
            }

            return toReturn;
        }

        public void PrintCurrentFile()
        {
            m_writer.WriteLine( m_cutie.CaptureFileName );
        }

        /// <summary>
        /// The printed number counts ergs as m_ergs enumerates them; it is not looked up in
        /// m_ergIDs.
        /// </summary>
        public void PrintErgs()
        {
            int i = 0;
            foreach ( Erg erg in m_ergs.Values )
            {
                m_writer.WriteLine( "{0}: {1}", i++, erg.MyLiaison.GetCall() );
            }
        }

        /// <summary>
        /// A ManagedException while enumerating stops the listing and prints its message instead.
        /// </summary>
        public void PrintAvailableMetrics()
        {
            try
            {
                foreach ( MetricInfo mi in m_cutie.MetricInfoAll )
                {
                    m_writer.WriteLine( mi.Name + "(" + mi.Units + "): " + mi.Uri );
                }
            }
            catch ( ManagedException ex )
            {
                m_writer.WriteLine( ex.Message );
            }
        }

        /// <summary>
        /// Prints URIs in selection order and throws on an empty selection.
        /// </summary>
        public void PrintSelectedMetrics()
        {
            if ( m_selectedMetrics.Count == 0 )
            {
                throw new Exception( "No selected metrics." );
            }
            foreach ( ID mId in m_selectedMetrics )
            {
                m_writer.WriteLine( m_metricInfo[mId].Uri );
            }
        }

        /// <summary>
        /// Prints the selected erg indices compressed into ranges after sorting the selection by
        /// ID; it throws on an empty selection.
        /// </summary>
        public void PrintSelectedErgs()
        {
            if ( m_selectedErgs.Count == 0 )
            {
                throw new Exception( "No selected ergs." );
            }

            // It is assumed that the selected ergs are sorted
            m_selectedErgs.Sort();

            int beginRange = m_ergIDs.IndexOf( m_selectedErgs.First() );
            m_writer.Write( beginRange );
            bool inRange = false;
            // Example: indices 2, 3, 4, 7 print "2", then "-4" when 7 breaks the run, then ", 7",
            // giving "2-4, 7"; indices 2, 3 give "2-3" because the last-element branch closes the
            // run.
            for ( int i = 1; i < m_selectedErgs.Count; i++ )
            {
                int index = m_ergIDs.IndexOf( m_selectedErgs[i] );
                if ( index == beginRange + 1 )
                {
                    inRange = true;
                    if ( i == m_selectedErgs.Count - 1 )
                    {
                        m_writer.Write( "-{0}", index );
                    }
                }
                else
                {
                    if ( inRange )
                    {
                        m_writer.Write( "-{0}", beginRange );
                    }
                    m_writer.Write( ", {0}", index );
                    inRange = false;
                }
                beginRange = index;
            }
            m_writer.Write( "\n" );
        }

        /// <summary>
        /// Indices in current selection order without sorting; an ID not in m_ergIDs gives IndexOf
        /// -1, which the cast turns into 4294967295.
        /// </summary>
        public List<uint> GetSelectedErgIndices()
        {
            List<uint> indices = new List<uint>();

            for ( int i = 0; i < m_selectedErgs.Count; i++ )
            {
                indices.Add((uint)m_ergIDs.IndexOf( m_selectedErgs[i] ));
            }

            return indices;
        }

        /// <summary>
        /// Resource headers returned by TextureResourceCallback.
        /// </summary>
        List<Resource> m_textureResources;
        /// <summary>
        /// Shared by textures and render targets; set by each command before its loads begin.
        /// </summary>
        bool m_saveImagery;
        /// <summary>
        /// Collects the distinct texture IDs bound to the selected ergs' state blocks, fetches
        /// their headers, starts one load per texture, then polls until every load has called back
        /// or progress stalls. Throws when no erg is selected.
        /// </summary>
        public void GetTextures( bool save )
        {
            CreateMemoryLogEntry( "tex_start" );
            m_saveImagery = save;

            if ( m_selectedErgs.Count < 1 )
            {
                throw new Exception( "No ergs selected." );
            }

            List<ID> texIds = new List<ID>();

            foreach ( ID ergId in m_selectedErgs )
            {
                ID sbId = m_ergs[ergId].MyLiaison.GetStateBlockAssociation();
                // Ergs without a state block association contribute no textures.
                if ( sbId != IDUtil.NULL_ID )
                {
                    StateBlock sb = m_stateBlocks[sbId];
                    List<ID> textureIds = sb.MyLiaison.GetTextureIds();
                    foreach ( ID texId in textureIds )
                    {
                        // The Contains check keeps each texture once across ergs at the cost of a
                        // linear scan per ID.
                        if ( !texIds.Contains( texId ) )
                        {
                            texIds.Add( texId );
                        }
                    }
                }
            }

            
            m_cutie.GetResources( texIds, TextureResourceCallback );
            s_initialized.WaitOne();
            // Set after the headers arrive and before any load starts, so each load callback
            // decrements from the full count.
            m_remainingTextureCount = texIds.Count;
            m_writer.WriteLine( "expecting {0:d} textures", m_remainingTextureCount );

            foreach ( ID texId in texIds )
            {
                LiaisonsBase.MisterOfficer.SudoLoadMeATexture( IDUtil.NULL_ID, texId, TextureLoadCallback );
            }

            // Returns once all loads reported or after about 4 seconds without one.
            WaitTillZero( ref m_remainingTextureCount, 4000 );
            
            m_writer.Write( "\n" );

            CreateMemoryLogEntry( "tex_end" );
        }

        void TextureResourceCallback( List<Resource> resources )
        {
            m_textureResources = resources;
            s_initialized.Set();
        }

        /// <summary>
        /// Manual-reset and initially signaled; TextureLoadCallback sets it after each texture.
        /// </summary>
        EventWaitHandle m_textureEvent = new EventWaitHandle( true, EventResetMode.ManualReset );
        long m_remainingTextureCount = 0;

        /// <summary>
        /// Polls m_remainingTextureCount every 75 ms and gives up after the count stays unchanged
        /// for the timeout; each change restores the full timeout. Example: timeout 4000 with the
        /// count stuck at 5, the first poll counts as a change from 0, then 54 unchanged polls
        /// drive timeRemaining from 4000 to -50, so it returns after roughly 4.1 seconds.
        /// </summary>
        private void WaitTillZero( ref long counter, int timeout )
        { 
            int timeRemaining = timeout;
            const int delta = 75;

            int lastCount = 0;
            int curCount = 0;

            while ( ( curCount = ( int )Interlocked.Read( ref m_remainingTextureCount ) ) > 0 && timeRemaining > 0 )
            {
                if( curCount == lastCount )
                {
                    timeRemaining -= delta;
                }
                else
                {
                    lastCount = curCount;
                    timeRemaining = timeout;
                }
                
                Thread.Sleep( delta );
            }
        }

        /// <summary>
        /// Decrements the pending count, logs memory and, when saving, writes every surface bitmap
        /// under "textures". The count printed first is the value before the decrement.
        /// </summary>
        private void TextureLoadCallback( TextureLoader loader )
        {
            m_writer.WriteLine( "{0} more textures", m_remainingTextureCount );
            Interlocked.Decrement( ref m_remainingTextureCount );

            CreateMemoryLogEntry( "" );

            SurfaceBitmap[][] bitmaps = loader.Surfaces;

            m_writer.WriteLine( "texID: {0}", loader.m_elementId.value );
            if ( !m_saveImagery )
            {
                m_textureEvent.Set();
                return;
            }

            DirectoryInfo d = new DirectoryInfo( "textures" );
            if ( !d.Exists )
            {
                d.Create();
            }

            for( int i = 0; i < bitmaps.Length; i++ )
            {
                for( int j = 0; j < bitmaps[i].Length; j++ )
                {
                    // Element ID and level index are joined without a separator: ID 12, level 3,
                    // surface 0 saves as "textures\123-0.bmp".
                    bitmaps[i][j].Bitmap.Save( "textures\\" + loader.m_elementId.value + i + "-" + j + ".bmp" );
                }
            }
            m_textureEvent.Set();
        }

        /// <summary>
        /// Resets both events first so a notification from before the change cannot end the wait,
        /// then sets the override on the state block of every selected erg that has one, and waits
        /// for the recomputed metrics.
        /// </summary>
        private void SetRenderingOverride( RENDERING_OVERRIDES ovr )
        {
            m_dirtyEvent.Reset();
            m_metricsEvent.Reset();

            CreateMemoryLogEntry( ovr.ToString() );

            ID sbId;
            foreach ( ID ergId in m_selectedErgs )
            {
                sbId = m_ergs[ergId].MyLiaison.GetStateBlockAssociation();
                if ( sbId != IDUtil.NULL_ID )
                {
                    m_stateBlocks[sbId].MyLiaison.SetOverride( ovr, true );
                }
            }
            
            WaitForMetrics();
        }

        /// <summary>
        /// Waits only while the server has user metrics, since with none there is nothing to
        /// collect; the wait has no timeout.
        /// </summary>
        private void WaitForMetrics()
        {   
            if ( m_cutie.MetricInfoUser.Count != 0 )
            {
                m_writer.WriteLine( "waiting for metrics!" );
                m_metricsEvent.WaitOne();
                m_writer.WriteLine( "not anymore!" );
            }
        }

        /// <summary>
        /// The four override commands differ only in the RENDERING_OVERRIDES value passed.
        /// </summary>
        public void DontDraw()
        {
            SetRenderingOverride( RENDERING_OVERRIDES.DRAW_NOTHING );
        }

        public void TrivialPS()
        {
            SetRenderingOverride( RENDERING_OVERRIDES.REPLACED_PIXEL_SHADER );
        }

        public void TrivialTexture()
        {
            SetRenderingOverride( RENDERING_OVERRIDES.REPLACED_TEXTURE );
        }
 
        public void Scissor()
        {
            SetRenderingOverride( RENDERING_OVERRIDES.MODIFIED_SCISSOR );
        }

        /// <summary>
        /// Reverts on the server side; the handler Prepare registers for reverts does nothing.
        /// </summary>
        public void Revert()
        {
            m_cutie.RevertAllModifications();
        }

        private void OnRevertHandler( object source, EventArgs args )
        {
        }

        /// <summary>
        /// Bytes of render targets received during the current SaveIrts run, reset at its start and
        /// added to from callbacks with Interlocked.
        /// </summary>
        private int rtSize = 0;


        /// <summary>
        /// Covers every erg in index order; both render target commands request the MODIFIED
        /// version.
        /// </summary>
        public void GetAllRenderTargets( bool save )
        {
            m_saveImagery = save;
            SaveIrts( VERSION.MODIFIED, m_ergIDs );
        }

        public void GetSelectedRenderTargets( bool save )
        {
            m_saveImagery = save;
            SaveIrts( VERSION.MODIFIED, m_selectedErgs );
        }

        /// <summary>
        /// Maps ergs to render targets and plays back to generate them. m_renderTargetRequestInfo's
        /// Erg_IDs, RT_IDs and ErgRT_Flags lists and m_renderTargetResources stay aligned by
        /// position, so entry i of each describes the same erg. The method waits on three
        /// handshakes: resource headers, loader setup and the render target countdown.
        /// </summary>
        private void SaveIrts( VERSION version, List<ID> ergs )
        {
            CreateMemoryLogEntry( "saving" );

            List<ID> renderTargetIds = new List<ID>();

            List<Erg> ergsWithState = new List<Erg>();
            Erg winner = null;
            foreach ( ID ergId in ergs )
            {
                // Ergs with no state are skipped.
                if ( m_ergsWithState.TryGetValue( ergId, out winner ) )
                {
                    // Keeps the stateful ergs in the order of the given list.
                    ergsWithState.Add( winner );
                }
            }

            m_renderTargetRequestInfo.Erg_IDs = new List<ID>();
            foreach( Erg erg in ergsWithState )
            {
                // Get each RT from the Erg
                ID stateBlockId = erg.MyLiaison.GetStateBlockAssociation();
                // Each erg with state needs a state block association present in m_stateBlocks, or
                // this lookup throws KeyNotFoundException.
                StateBlock sb = m_stateBlocks[stateBlockId];

                List<ID> rts = sb.MyLiaison.GetRenderTargetIds();
                if( rts.Count != 0 )
                {
                    // Only the first render target of each state block is requested, and the erg
                    // is recorded in the same step so both lists keep equal length.
                    renderTargetIds.Add( rts[0] );
                    m_renderTargetRequestInfo.Erg_IDs.Add( erg.Id );
                }
            }

            // Get all resource headers for all the RT ErgIDs
            m_cutie.GetResources( renderTargetIds, GotRTResources );
            // The loop below pairs resource i with Erg_IDs[i], so the returned list must keep the
            // requested order.
            s_initialized.WaitOne();

            // Create the full list of IntermediateRenderTargets from the Resource headers
            m_renderTargetRequestInfo.RT_IDs = new List<ID>();
            // ErgRT_Flags gets one false entry per render target ID, keeping it parallel to
            // RT_IDs.
            m_renderTargetRequestInfo.ErgRT_Flags = new List<bool>();
            
            for ( int i = 0; i < m_renderTargetResources.Count; i++  )
            {
                List<ID> dependencies = m_renderTargetResources[i].MyLiaison.GetDataDependencies();
                // The assert fires only in Debug builds; the if below guards the index in every
                // build.
                System.Diagnostics.Debug.Assert(dependencies.Count > 0);

                if (dependencies.Count > 0)
                {
                    ID firstDependency = dependencies[0];
                    // A first dependency of value 0 drops the resource and its erg, and i-- makes
                    // the element shifted into slot i be examined next. Example: for resources A,
                    // B, C where B's is 0, B is removed at i = 1 and C is checked at i = 1 again.
                    if ( firstDependency.value != 0 )
                    {
                        m_renderTargetRequestInfo.RT_IDs.Add( firstDependency );
                        m_renderTargetRequestInfo.ErgRT_Flags.Add( false );
                    }
                    else
                    {
                        m_renderTargetResources.RemoveAt( i );
                        m_renderTargetRequestInfo.Erg_IDs.RemoveAt( i );
                        i--;
                    }
                }
            }

            // Set up IRT Loader, goes out to server if not cached
            LiaisonsBase.MisterOfficer.SudoLoadMeIntermediateRenderTargets( m_renderTargetRequestInfo.RT_IDs, m_renderTargetResources, version, IntermediateRenderTargetLoaderCallback );
            // IntermediateRenderTargetLoaderCallback stores the loader in m_IRTLoader before
            // signaling.
            s_initialized.WaitOne();

            // Removes duplicate RenderTargetIds, which is possible due to ResourceViews, while 
            // keeping the order of the ergIds and RenderTargetIds consistent.
            ID prevId = (ID)0;
            // prevId actually holds the next entry's ID. A run of equal adjacent IDs keeps only
            // its last entry with that entry's erg. Example: RT_IDs 5, 5, 7 with ergs a, b, c
            // become 5, 7 with b, c. Only adjacent duplicates are collapsed.
            ID currId = (ID)0;
            bool lastIndex = false;
            for (int i = 0; i < m_renderTargetRequestInfo.RT_IDs.Count; )
            {
                currId = m_renderTargetRequestInfo.RT_IDs[i];
                if (i + 1 < m_renderTargetRequestInfo.RT_IDs.Count)
                {
                    prevId = m_renderTargetRequestInfo.RT_IDs[i + 1];
                }
                else
                {
                    lastIndex = true;
                }

                if( currId == prevId && !lastIndex )
                {
                    m_renderTargetRequestInfo.RT_IDs.RemoveAt( i );
                    m_renderTargetRequestInfo.ErgRT_Flags.RemoveAt( i );
                    m_renderTargetRequestInfo.Erg_IDs.RemoveAt( i );
                    // don't increment index
                }
                else
                {
                    i++;
                }
            }

            // Get Intermediate RTs
            Interlocked.Exchange( ref rtSize, 0 );
            // The countdown starts from the deduplicated count, the number of RenderTargetReady
            // calls expected to carry a render target.
            Interlocked.Exchange( ref m_rtRemaining, m_renderTargetRequestInfo.RT_IDs.Count );

            m_writer.WriteLine( "expecting {0:d} render targets", m_renderTargetRequestInfo.RT_IDs.Count );
            m_IRTLoader.PlaybackToGenerateRenderTargets( m_renderTargetRequestInfo, RenderTargetReady );
            // m_rtEvent is only set once m_rtRemaining drops below 1. A callback with a null
            // bitmap still decrements before returning early, but the end-of-playback mark does not.
            m_rtEvent.WaitOne();

            // Sum of GetElementSize over every render target received in this run.
            m_writer.WriteLine( "size of RTs: {0}", rtSize );
        }

        /// <summary>
        /// Auto-reset, so the single Set from RenderTargetReady releases the one waiting SaveIrts
        /// call.
        /// </summary>
        AutoResetEvent m_rtEvent = new AutoResetEvent( false );
        int m_rtRemaining;
        /// <summary>
        /// Playback callback for each generated render target: counts down m_rtRemaining and wakes
        /// SaveIrts when it falls below 1. For a non-null bitmap it also adds the element size to
        /// rtSize, logs, and saves the image when m_saveImagery is set.
        /// </summary>
        private void RenderTargetReady( IntermediateRenderTargetLoader loaderObject, ID rtID, ID rtViewID, ID ergID, SurfaceBitmap bmp, String dimensions, bool bIsScaled )
        {
            // scaled image is null for default losses; both IDs 0 marks the end of the playback,
            // which is no render target and is not counted
            if ( bmp == null )
            {
                if ( ( rtID.value != 0 || ergID.value != 0 ) && Interlocked.Decrement( ref m_rtRemaining ) < 1 )
                {
                    m_rtEvent.Set();
                }
                return;
            }

            uint size = 0;
            size = m_cutie.GetElementSize(rtID);
            Interlocked.Add( ref rtSize, ( int )size );
            
            CreateMemoryLogEntry( "rt_ready" );

            m_writer.WriteLine( "rtID: " + rtID.value + "; ergID: " + ergID.value + ";" );

            // Decrement and check are separate steps here, while the null-bitmap branch uses the
            // decremented value directly.
            Interlocked.Decrement( ref m_rtRemaining );
            if ( m_rtRemaining < 1 )
            {
                m_rtEvent.Set();
            }

            if ( m_saveImagery )
            {
                // Named from the count after the decrement: with 3 expected, the first saved is
                // "fb2.bmp" and the last "fb0.bmp"; ChangeExtension appends ".bmp" because the
                // name has no extension.
                String filename = m_rtFileName + m_rtRemaining;
                filename = Path.ChangeExtension( filename, ".bmp" );
                bmp.Bitmap.Save( filename );
            }
        }

        /// <summary>
        /// Rebuilds the selection from every known metric, then synchs and waits.
        /// </summary>
        public void MetricSelectAll()
        {
            m_selectedMetrics.Clear();
            foreach ( MetricInfo mi in m_metricInfo.Values )
            {
                if ( !m_selectedMetrics.Contains( mi.Id ) )
                {
                    m_selectedMetrics.Add( mi.Id );
                }
            }
            SynchAndWaitForMetrics();
        }

        /// <summary>
        /// Each URI must equal some metric's Uri exactly, using case-sensitive ordinal comparison.
        /// The first unknown URI throws, leaving URIs before it selected and skipping the synch.
        /// Already selected metrics are not added twice.
        /// </summary>
        public void MetricsSelect( List<string> metricURIs )
        {
            foreach ( string uri in metricURIs )
            {
                // Assume that the uri does not exist
                bool exists = false;

                foreach ( MetricInfo mi in m_metricInfo.Values )
                {
                    // If the uri does exist, then check whether its already selected
                    if ( mi.Uri.Equals( uri ) )
                    {
                        exists = true;
                        if ( m_selectedMetrics.Contains( mi.Id ) )
                        {
                            break;
                        }
                        m_selectedMetrics.Add( mi.Id );
                        break;
                    }
                }
                if ( !exists )
                {
                    throw new Exception( "Metric " + uri + " is not available." );
                }
            }
            SynchAndWaitForMetrics();
        }

        /// <summary>
        /// Counts differences in both directions between the server's user metrics and the local
        /// selection. With none it sets m_metricsEvent itself so the following wait returns without
        /// a collection; otherwise it replaces the server list with the selection in selection
        /// order. Example: server {A, B} and selection {B, C} count 2 and send [B, C].
        /// </summary>
        public void SynchMetrics()
        {
            List<MetricInfo> metricInfos = new List<MetricInfo>();
            
            int wereChanged = 0;
            // Check if any metric on the server is not selected
            foreach ( MetricInfo mi in m_cutie.MetricInfoUser )
            {
                // A server metric missing locally counts as one change.
                if ( !m_selectedMetrics.Contains( mi.Id ) )
                {
                    ++wereChanged;
                }
            }

            // Check if any of the selected metrics is not on the server, add it
            foreach ( ID id in m_selectedMetrics )
            {
                // A selected metric missing on the server counts as one change; every selected
                // metric goes into the outgoing list either way.
                if ( !m_cutie.MetricInfoUser.Contains( m_metricInfo[id] ) )
                {
                    ++wereChanged;
                }
                metricInfos.Add( m_metricInfo[id] );
            }

            if ( wereChanged == 0 )
            {
                m_writer.WriteLine( "No metrics changed, so no collections!" );
                m_metricsEvent.Set();
                return;
            }

            m_cutie.MetricInfoUser = metricInfos;
        }

        /// <summary>
        /// Syncs the selected metrics on the GPA side, to the server side, and then waits for
        /// the new metrics to arrive
        /// </summary>
        private void SynchAndWaitForMetrics()
        {
            // Without a synch callback the selection stays local and nothing is waited on.
            if ( m_synchMetricsCallback != null )
            {
                m_synchMetricsCallback();
                WaitForMetrics();
            }
        }


        /// <summary>
        /// Same exact URI matching as MetricsSelect; removing a known but unselected metric is a
        /// no-op, and an unknown URI throws after earlier removals took effect.
        /// </summary>
        public void MetricsUnselect( List<string> metricURIs )
        {
            foreach ( string uri in metricURIs )
            {
                bool exists = false;
                foreach ( MetricInfo mi in m_metricInfo.Values )
                {
                    if ( mi.Uri.Equals( uri ) )
                    {
                        exists = true;
                        m_selectedMetrics.Remove( mi.Id );
                        break;
                    }
                }
                if ( !exists )
                {
                    throw new Exception( "Metric " + uri + " is not available." );
                }
            }
            SynchAndWaitForMetrics();
        }

        /// <summary>
        /// Single-URI form of MetricsSelect with the same matching and no-duplicate rules.
        /// </summary>
        public void MetricSelect( String metricUri )
        {
            bool exists = false;
            foreach ( MetricInfo mi in m_metricInfo.Values )
            {
                if ( mi.Uri.Equals( metricUri ) )
                {
                    exists = true;
                    if ( !this.m_selectedMetrics.Contains( mi.Id ) )
                    {
                        this.m_selectedMetrics.Add( mi.Id );
                    }
                    break;
                }
            }
            if ( !exists )
            {
                throw new Exception( "Metric " + metricUri + " is not available." );
            }
            SynchAndWaitForMetrics();
        }

        /// <summary>
        /// After this, CollectMetrics and PrintSelectedMetrics throw until metrics are selected
        /// again.
        /// </summary>
        public void MetricsUnselectAll()
        {
            m_selectedMetrics.Clear();
            SynchAndWaitForMetrics();
        }

        /// <summary>
        /// Replaces the selection with the given IDs minus duplicates; the IDs are not checked
        /// against m_ergIDs and no callback runs.
        /// </summary>
        public void ErgsUpdateSelectionById( List<ID> ergIds )
        {
            m_selectedErgs.Clear();
            foreach ( ID i in ergIds )
            {
                if ( !m_selectedErgs.Contains( i ) )
                {
                    m_selectedErgs.Add( i );
                }
            }
        }

        /// <summary>
        /// Each uint index is converted to int by the foreach, so values above int.MaxValue become
        /// negative and hit the range check: 4294967295 becomes -1 and throws. Only newly added
        /// ergs reach the select callback, and an exception leaves earlier additions in place with
        /// no callback.
        /// </summary>
        public void ErgsSelectByIndex( List<uint> ergIndices )
        {
            List<ID> ergs = new List<ID>();
            foreach ( int ergIndex in ergIndices )
            {
                if( ergIndex >= m_ergIDs.Count || ergIndex < 0 )
                {
                    throw new Exception( "Erg index " + ergIndex + " does not exist" );
                }
                if ( m_ergIDs.Contains( m_ergIDs[ergIndex] ) )
                {
                    if ( !m_selectedErgs.Contains( m_ergIDs[ergIndex] ) )
                    {
                        m_selectedErgs.Add( m_ergIDs[ergIndex] );
                        ergs.Add( m_ergIDs[ergIndex] );
                    }
                }
                else
                {
                    throw new Exception( "Erg index " + ergIndex + " does not exist" );

                }
            }
            if ( m_ergSelectCallback != null )
            {
                m_ergSelectCallback( ergs );
            }
        }

        /// <summary>
        /// Indices are not range-checked, so an out-of-range index throws
        /// ArgumentOutOfRangeException from the list indexer. Every listed erg reaches the deselect
        /// callback, including ones that were not selected.
        /// </summary>
        public void ErgsUnselectByIndex( List<uint> ergIndices )
        {
            List<ID> ergs = new List<ID>();
            foreach ( int ergIndex in ergIndices )
            {
                if ( m_ergIDs.Contains( m_ergIDs[ergIndex] ) )
                {
                    m_selectedErgs.Remove( m_ergIDs[ergIndex] );
                    ergs.Add( m_ergIDs[ergIndex] );
                }
                else
                {
                    throw new Exception( "Erg index" + ergIndex + "does not exist" );
                }
            }
            if ( m_ergDeselectCallback != null )
            {
                m_ergDeselectCallback( ergs );
            }
        }

        /// <summary>
        /// Selection becomes every erg in index order; the set callback receives the m_selectedErgs
        /// list itself, so later changes to the selection are visible through that reference.
        /// </summary>
        public void ErgSelectAll()
        {
            m_selectedErgs.Clear();
            m_selectedErgs.AddRange( m_ergIDs );
            if ( m_ergsSetCallback != null )
            {
                m_ergsSetCallback( m_selectedErgs );
            }
        }

        /// <summary>
        /// Only the upper bound is checked here; a negative index throws
        /// ArgumentOutOfRangeException from the indexer. The select callback runs even with an
        /// empty list when the erg was already selected.
        /// </summary>
        public void ErgSelectbyIndex(int ergIndex)
        {
            List<ID> ergs = new List<ID>();
            if ( m_ergIDs.Count > ergIndex )
            {
                if ( !m_selectedErgs.Contains( m_ergIDs[ergIndex] ) )
                {
                    m_selectedErgs.Add( m_ergIDs[ergIndex] );
                    ergs.Add( m_ergIDs[ergIndex] );
                }
            }
            else
            {
                throw new Exception( "Erg index" + ergIndex + "does not exist" );
            }
            if ( m_ergSelectCallback != null )
            {
                m_ergSelectCallback( ergs );
            }
        }

        /// <summary>
        /// The set callback receives the same, now empty, list object.
        /// </summary>
        public void ErgsUnselectAll()
        {
            m_selectedErgs.Clear();
            if ( m_ergsSetCallback != null )
            {
                m_ergsSetCallback( m_selectedErgs );
            }
        }

        #region irts

        /// <summary>
        /// SaveIrts waits on s_initialized for this loader before starting playback.
        /// </summary>
        private void IntermediateRenderTargetLoaderCallback( IntermediateRenderTargetLoader loaderObject )
        {
            m_IRTLoader = loaderObject;
            s_initialized.Set();
        }

        /// <summary>
        /// Starts playback with the current request, then nulls its three lists; SaveIrts recreates
        /// them on its next run.
        /// </summary>
        private void RenderTargetLoaderReady( IntermediateRenderTargetLoader loaderObject )
        {
            loaderObject.PlaybackToGenerateRenderTargets( m_renderTargetRequestInfo, RenderTargetReady );
            m_renderTargetRequestInfo.RT_IDs = null;
            m_renderTargetRequestInfo.Erg_IDs = null;
            m_renderTargetRequestInfo.ErgRT_Flags = null;
        }

        #endregion

        #region metrics

        /// <summary>
        /// Forces a recollection by marking the state block of the first erg with state dirty,
        /// waits, collects both versions, then returns the original all-ergs value of the first
        /// selected metric whose Name equals metric_name exactly, or -1 if none matches. Needs at
        /// least one erg with state or the [0] index throws.
        /// </summary>
        public double GetMetricsByName( string metric_name )
        {
            // Reset before marking dirty so only a notification raised after it releases the wait.
            m_metricsEvent.Reset();
            List<Erg> ergsWithState = m_cutie.GetErgsWithState();
            StateBlock stateBlock = m_stateBlocks[ergsWithState[0].MyLiaison.GetStateBlockAssociation()];
            stateBlock.MyLiaison.Dirty = true;
            WaitForMetrics();
            CollectMetrics();

            foreach ( ID metricID in m_selectedMetrics )
            {
                var mdata = m_metricContainer[metricID];
                var mInfo = m_metricInfo[metricID];
                if ( mInfo.Name.Equals( metric_name ) )
                {
                    return mdata.original.allErgs.value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same forced recollection as GetMetricsByName, followed by printing every selected
        /// metric.
        /// </summary>
        public void MetricCollectAndShow()
        {
            m_metricsEvent.Reset();
            List<Erg> ergsWithState = m_cutie.GetErgsWithState();
            StateBlock stateBlock = m_stateBlocks[ergsWithState[0].MyLiaison.GetStateBlockAssociation()];
            stateBlock.MyLiaison.Dirty = true;
            WaitForMetrics();
            CollectMetrics();
            ShowMetrics();
        }

        /// <summary>
        /// Reads current values without marking anything dirty, so no recollection is triggered.
        /// </summary>
        public void MetricShow()
        {
            CollectMetrics();
            ShowMetrics();
        }

        /// <summary>
        /// Collects without forcing a recollection, then writes through MetricSaveCsv.
        /// </summary>
        public void MetricCollectAndSave( String filename )
        {
            CollectMetrics();
            MetricSaveCsv( filename );
        }


        /// <summary>
        /// Creates one empty container per selected metric, then requests ORIGINAL and then
        /// MODIFIED values, waiting for each before the next so GotErgMetrics fills one half at a
        /// time. A repeated ID in the selection makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void CollectMetrics()
        {
            if ( m_selectedMetrics.Count < 1 )
            {
                throw new Exception( "No metrics selected." );
            }

            m_metricContainer = new Dictionary<ID, MetricContainerRoot>();

            foreach ( ID id in m_selectedMetrics )
            {
                MetricContainerRoot m = new MetricContainerRoot();
                m.metric = id;
                m_metricContainer.Add( id, m );
            }

            m_cutie.GetAllErgMetrics( m_selectedMetrics, GotErgMetrics, VERSION.ORIGINAL );
            s_initialized.WaitOne();
            m_cutie.GetAllErgMetrics( m_selectedMetrics, GotErgMetrics, VERSION.MODIFIED );
            s_initialized.WaitOne();
        }

        void ShowMetrics()
        {
            // Indexes the selection with TimingMetricIndexUserSelected, so the selection must be
            // longer than that index or this throws.
            MetricContainerRoot timer = m_metricContainer[m_selectedMetrics[Main.Cutie.TimingMetricIndexUserSelected]];
            

            foreach ( ID id in m_selectedMetrics )
            {
                MetricContainerRoot mData = m_metricContainer[id];
                m_writer.WriteLine( m_metricInfo[id].Name + "(" + m_metricInfo[id].Units + ")" );
                m_writer.WriteLine( "Original All: {0:0.00}", mData.original.allErgs.value );
                m_writer.WriteLine( "Modified All: {0:0.00}", mData.modified.allErgs.value );
                m_writer.WriteLine( "Original Selected: {0:0.00}", mData.original.selectedErgs.value  );
                m_writer.WriteLine( "Modified Selected: {0:0.00}", mData.modified.selectedErgs.value  );

                // Example: original total 10 with min 4 and max 6, modified total 10 with min 3
                // and max 7, gives range 13 - 7 = 6 over sum 20, printed as 30.00%.
                double valSum    = mData.original.allErgs.value + mData.modified.allErgs.value;
                double valRange  = mData.original.allErgs.max + mData.modified.allErgs.max - mData.original.allErgs.min - mData.modified.allErgs.min;
				// Double division, so a zero sum prints NaN or Infinity instead of throwing.
				double percentDelta = 100 * valRange / valSum;
				// count is the sample count stored by the last GotErgMetrics call for this metric.
				m_writer.WriteLine("Variance: {0:0.00}% ({1:d} samples)", percentDelta, mData.count);
            }
        }

        /// <summary>
        /// Value type stored in a dictionary, so GotErgMetrics must copy it out, change the copy
        /// and write it back.
        /// </summary>
        public struct MetricContainerRoot
        {
            public ID metric;
            public int count;
            public MetricContainerVersion original;
            public MetricContainerVersion modified;
        }
        public struct MetricContainerVersion
        {
            public MetricValue selectedErgs;
            public MetricValue allErgs;
        }
        Dictionary<ID, MetricContainerRoot> m_metricContainer;
        /// <summary>
        /// Fills one version of every metric's container. Values[i] is taken to belong to
        /// m_ergIDs[i]; each metric is summed over all ergs and over selected ergs, and percentage
        /// and ratio metrics are instead averaged with timing weights. Those weights are local to
        /// this call and are only filled and normalized when the timing metric is processed, so
        /// metrics after it in ValueList get time-weighted averages and metrics before it see empty
        /// weight lists.
        /// </summary>
        void GotErgMetrics( MetricValueSet metricValueSet )
        {
            // Reads metric info from FrameDB.MrsCutie, the instance InitIndependent sets to
            // m_cutie.
            List<MetricInfo> metricInfos = FrameDB.MrsCutie.MetricInfoAll;
            MetricInfo timing = metricInfos[FrameDB.MrsCutie.TimingMetricIndexAllAvailable];

            List<double> normalization = new List<double>();
            List<double> normalizationSelected = new List<double>();
            


            foreach ( MetricValues values in metricValueSet.ValueList )
            {
                bool isTiming = values.MetricID == timing.Id;

                int samples = 0;
                List<MetricValue> selectedMetrics = new List<MetricValue>();
                for( int i = 0; i < values.Values.Count; i++ )
                {
                    MetricValue mv = values.Values[i];
                    // Overwritten for every erg, so the stored count is the last erg's
                    // sampleCount.
                    samples = mv.sampleCount;
                    // Throws ArgumentOutOfRangeException if a value list is longer than m_ergIDs.
                    if ( m_selectedErgs.Contains( m_ergIDs[i] ) )
                    {
                        selectedMetrics.Add( mv );
                        if ( isTiming )
                        {
                            normalizationSelected.Add( mv.value );
                        }
                    }
                    if ( isTiming )
                    {
                        normalization.Add( mv.value );
                    }
                }
                
                // Sums are the default for every metric type; only the percentage and ratio case
                // below replaces them.
                MetricValue all      = MetricValue.SumMetrics( values.Values );
                MetricValue selected = MetricValue.SumMetrics( selectedMetrics );

                foreach( MetricInfo mi in metricInfos )
                {
                    if ( mi.Id == values.MetricID )
                    {
                        switch ( mi.Type )
                        {
                            case GT_METRIC_TYPE.GMT_PERCENTAGE:
                            case GT_METRIC_TYPE.GMT_RATIO:
                                all      = MetricValue.AverageMetrics( values.Values, normalization );
                                selected = MetricValue.AverageMetrics( selectedMetrics, normalizationSelected );
                                break;
                            case GT_METRIC_TYPE.GMT_TIMER:
                            case GT_METRIC_TYPE.GMT_VALUE:
                            case GT_METRIC_TYPE.GMT_CYCLE:
                            case GT_METRIC_TYPE.GMT_BYTES:
                            case GT_METRIC_TYPE.GMT_SEMI_ENUM:
                        	// These types keep the plain sums computed above.
                        	break;
                        }
                        break;
                    }
                }

                // Copy of the struct; the write-back below is what stores the change.
                var mContainer = m_metricContainer[values.MetricID];
                mContainer.count = samples;
                switch ( metricValueSet.Version )
                {
                    case VERSION.MODIFIED:
                        mContainer.modified.allErgs = all;
                        mContainer.modified.selectedErgs = selected;
                        break;
                    case VERSION.ORIGINAL:
                        mContainer.original.allErgs = all;
                        mContainer.original.selectedErgs = selected;
                        break;
                    default:
                        break;
                }
                m_metricContainer[values.MetricID] = mContainer;

                // Normalize the list of values
                if ( isTiming )
                {
                    // Turns the timing weights into fractions of their totals. Example: timings 2
                    // and 6 with only erg 1 selected give weights 0.25, 0.75 for all ergs and 1.0
                    // for the selection; a zero total leaves the weights unscaled.
                    double totalTime = 0.0;
                    double totalSelectedTime = 0.0;
                    for ( int i = 0; i < normalization.Count; i++ )
                    {
                        totalTime += normalization[i];
                    }
                    for ( int i = 0; i < normalizationSelected.Count; i++ )
                    {
                        totalSelectedTime += normalizationSelected[i];
                    }
                    if ( totalTime != 0.0 )
                    {
                        for ( int i = 0; i < normalization.Count; i++ )
                        {
                            normalization[i] /= totalTime;
                        }
                    }
                    if ( totalSelectedTime != 0.0 )
                    {
                        for ( int i = 0; i < normalizationSelected.Count; i++ )
                        {
                            normalizationSelected[i] /= totalSelectedTime;
                        }
                    }
                }
            }

            // One Set per delivered version, matching the WaitOne after each request in
            // CollectMetrics.
            s_initialized.Set();
        }

        #endregion

        /// <summary>
        /// SaveIrts waits on s_initialized for this list.
        /// </summary>
        private void GotRTResources( List<Resource> resources )
        {
            m_renderTargetResources = resources;
            s_initialized.Set();
        }

        /// <summary>
        /// Always answers yes, so prompts raised during a scripted run never block.
        /// </summary>
        private bool YNErrorCallback(ManagedException ex)
        {
            m_writer.WriteLine( ex.Message );
            m_writer.WriteLine("Automatically defaulting to Yes");
            return true;
        }

        private void ErrorCallback( ManagedException ex )
        {
            m_writer.WriteLine( ex.Message );
        }

        /// <summary>
        /// Splits the entries into consecutive groups, each ending with and including an entry of
        /// type CT_DP, and appends them to m_apiNodes; entries after the last CT_DP are dropped.
        /// Example: A, B, DP1, C, DP2, D give groups [A, B, DP1] and [C, DP2], and D is lost.
        /// </summary>
        private void LogEntriesCallback( List<LogEntry> logEntries )
        {
            m_writer.WriteLine( "Received log entries!" );

            // Construction of api tree
            const uint topApiIndent = 0;
            // Entries with a parent are indented by one level only, however deep they nest.
            const uint childIndent  = 1;


            List<ApiLogEntry> nodes = new List<ApiLogEntry>();
            uint indentLevel = 0;
            foreach ( LogEntry le in logEntries )
            {
                if ( le.MyLiaison.GetParentId() == IDUtil.NULL_ID )
                {
                    indentLevel = topApiIndent;
                }
                else
                {
                    indentLevel = childIndent;
                }
                ApiLogEntry ap = new ApiLogEntry( indentLevel, le );
                nodes.Add( ap );
                if ( CALL_TYPE.CT_DP == le.Type	)
                {
                    m_apiNodes.Add( nodes );
                    nodes = new List<ApiLogEntry>();
                }
            }
            
            s_initialized.Set();
        }

        /// <summary>
        /// Called by OpenCaptureFile as its warning callback; it only prints.
        /// </summary>
        private void Warning()
        {
            m_writer.WriteLine( "potential out-of-memory and/or performance issues with this file" );
        }

        /// <summary>
        /// Completion callback for OpenCaptureFile; its Set ends the wait in Open.
        /// </summary>
        private void CompleteInitialization()
        {
            m_writer.WriteLine( "Initialization Completed" );

            s_initialized.Set();
        }

        /// <summary>
        /// Static auto-reset handshake shared by all instances: every request that a callback
        /// answers with Set must be matched by exactly one WaitOne, and two requests outstanding at
        /// once could release each other's waits.
        /// </summary>
        private static AutoResetEvent s_initialized = new AutoResetEvent( false );
        /// <summary>
        /// Static and auto-reset; set by NewMetricsAvailable or by SynchMetrics when nothing
        /// changed, and consumed by WaitForMetrics.
        /// </summary>
        private static AutoResetEvent m_metricsEvent = new AutoResetEvent( false );

        #region Signal Handlers

        /// <summary>
        /// Passed to Connect; the exception is raised on whatever thread FrameDB invokes the
        /// handler from.
        /// </summary>
        private void ServerShutdownHandler()
        {
            throw new Exception( "monitor Shutdown!" );
        }

        private void ConnectionTimeoutHandler()
        {
            throw new Exception( "Timeout!" );
        }
        #endregion

        /// <summary>
        /// Joins only the values, in key order. Example: a = 1, b = 2 gives "( 1, 2 )", and an
        /// empty collection gives "(  )". The NameValueCollection indexer comma-joins multiple
        /// values for one key.
        /// </summary>
        string BuildParameterString( NameValueCollection callParams )
        {
            string paramString = "( ";

            int counter = 0;
            foreach ( string key in callParams.AllKeys )
            {
                if ( counter != 0 )
                {
                    paramString += ", ";
                }

                paramString += callParams[key];
                counter++;
            }
            paramString += " )";
            return paramString;
        }
        /// <summary>
        /// ergId is a group index into m_apiNodes, not an erg ID, and an out-of-range value throws.
        /// A non-zero output value is appended as eight hex digits, so 255 prints " =&gt;
        /// 0x000000ff".
        /// </summary>
        public void GetApi( int ergId, bool bSave )
        {
            List<ApiLogEntry> api = m_apiNodes[ergId];

            foreach ( ApiLogEntry a in api )
            {
                string le;
                if ( a.indentLevel == 0 )
                {
                    le = "";
                }
                else
                {
                    le = "  ";
                }
                le += a.logEntry.MyLiaison.GetCall( false );

                uint outVal;
                string param = BuildParameterString( a.logEntry.MyLiaison.GetParams( out outVal ) );

                if ( outVal == 0 )
                {
                    le += param;
                }
                else
                {
                    le += param + String.Format( " => 0x{0:x8}", outVal );
                }

                m_writer.WriteLine( le );
            }
        }

        /// <summary>
        /// LINQ Count over the dictionary gives the same number as its Count property.
        /// </summary>
        public int GetErgsCount()
        {
            return m_ergs.Count();
        }

        #region progress
        /// <summary>
        /// IProgress members are empty, and Canceled returns false, so operations reporting
        /// progress to this instance, such as OpenCaptureFile, run without display and are never
        /// cancelled.
        /// </summary>
        public void SetRange( int lo, int hi )
        { }
        public void SetMainText( string text )
        {}
        public void SetStatusText( string text )
        {}
        public bool Canceled()
        {
            return false;
        }

        public void Increment( int value )
        {}

        public void Show()
        {}

        public void Hide()
        { }
        #endregion
    }
}
