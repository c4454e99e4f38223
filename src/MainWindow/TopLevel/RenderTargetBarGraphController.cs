/*
 * Drives the render target bar graph: one bar per render target region, with bar values from
 * region metrics and a selection kept in step with the global erg selection. Regions come from the
 * provider in InitializeElements, and their IDs come from it in OnInitializeContents. Metric
 * notifications for both the original and the profiled version only mark the view dirty;
 * OnSomethingIsDirty then requests fresh values. Selection runs both ways: clicks on bars become
 * active ergs through handleGraphSelectionList, and erg changes made elsewhere become full or
 * partial bar selection through ErgSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Database;
using Database.Elements;
using Region = Database.Elements.Region;
using DBCommon;
using Framealyzer.MainWindow.Controls;
using gpaBarGraph;

namespace Framealyzer.MainWindow.TopLevel
{
    public class RenderTargetBarGraphController : BarGraphController<Region>
    {
        /// <summary>
        /// Provider of render target regions and their metrics; every metric subscription and
        /// request goes through it.
        /// </summary>
        private readonly IRegionMetricProvider m_cutie;

        /// <summary>
        /// Indexes into Elements of the bars drawn fully selected.
        /// </summary>
        private List<int> m_selectedRegionIndexes = new List<int>();
        /// <summary>
        /// Indexes into Elements of the bars where only some of the region's ergs are active.
        /// </summary>
        private List<int> m_partiallySelectedRegionIndexes = new List<int>();
        /// <summary>
        /// Indexes into the Main.Cutie.GetErgs list of the currently active ergs. A partial bar
        /// selection keeps only ergs found here.
        /// </summary>
        private List<int> m_selectedErgIndexes = new List<int>();

        /// <summary>
        /// Filled by OnInitializeContents and passed to every metric request, so contents must be
        /// initialized before the first dirty refresh.
        /// </summary>
        private List<ID> m_renderTargetRegionIds;

        public RenderTargetBarGraphController(IBarGraphButtons toolBar, gpaBarGraph.IBarGraphView barGraph, IRegionMetricProvider cutie, MenuBar menuBar)
            : base(toolBar, barGraph, menuBar)
        {
            m_cutie = cutie;

            // Set up the unspecified render target colors.
            List<Brush> brushes = new List<Brush>();
            // Three light grays, handed to the graph as its region brushes.
            brushes.Add(new SolidBrush(Color.FromArgb(235, 235, 235)));
            brushes.Add(new SolidBrush(Color.FromArgb(200, 200, 200)));
            brushes.Add(new SolidBrush(Color.FromArgb(175, 175, 175)));
            m_barGraph.SetRegionBrushes(brushes);
        }

        protected override IEnumerable<Region> InitializeElements()
        {
            return m_cutie.GetRenderTargetRegions();
        }

        public override string Name
        {
            get { return "Render Targets"; }
        }

        protected override ID SettingsXMetric
        {
            get { return ConvertUriToMetricId(Properties.Settings.Default.DancingQueenXMetric); }
            set { Properties.Settings.Default.DancingQueenXMetric = ConvertMetricIdtoUri(value); }
        }

        protected override ID SettingsYMetric
        {
            get { return ConvertUriToMetricId(Properties.Settings.Default.DancingQueenYMetric); }
            set { Properties.Settings.Default.DancingQueenYMetric = ConvertMetricIdtoUri(value); }
        }

        protected override uint SettingsPrevGPU
        {
            get { return Properties.Settings.Default.DancingQueenPrevGPU; }
            set { Properties.Settings.Default.DancingQueenPrevGPU = value; }
        }

        protected override void OnUpdateMetricSubscriptions()
        {
            // Each version is unsubscribed and then subscribed again with the current
            // m_currentlySubscribedMetricIDs, so the registration reflects the latest metric list.
            m_cutie.UnSubscribeToMyRegionMetricNotifications(NewMetricsAvailable, VERSION.ORIGINAL);
            m_cutie.SubscribeToRegionMetricNotifications(m_currentlySubscribedMetricIDs, NewMetricsAvailable, VERSION.ORIGINAL);

            m_cutie.UnSubscribeToMyRegionMetricNotifications(NewMetricsAvailable, VERSION.PROFILED);
            m_cutie.SubscribeToRegionMetricNotifications(m_currentlySubscribedMetricIDs, NewMetricsAvailable, VERSION.PROFILED);
        }

        /// <summary>
        /// The version argument is ignored: new values for either version just mark the graph
        /// dirty.
        /// </summary>
        private void NewMetricsAvailable(VERSION version)
        {
            SomethingIsDirty();
        }

        protected override void OnSomethingIsDirty()
        {
            // m_useOriginalMetrics picks which version's values the graph shows, and the results
            // arrive in GotMetricResults.
            m_cutie.GetRegionMetrics(m_renderTargetRegionIds, m_currentlySubscribedMetricIDs, GotMetricResults,
                m_useOriginalMetrics ? VERSION.ORIGINAL : VERSION.PROFILED, false);
        }

        /// <summary>
        /// Turns a selection made on the graph into active ergs. A fully selected region adds every
        /// erg in its range. A partly selected region keeps only those of its ergs that were
        /// already active. Example: a region with ergs 4 to 7, where 5 and 6 were active before,
        /// contributes 5 and 6.
        /// </summary>
        void handleGraphSelectionList(List<int> newSelection, List<int> newPartialSelection)
        {
            List<int> newselectedErgIndexes = new List<int>();

            // Check all of the selected render target regions' ergs
            var regions = from i in newSelection
                          select Elements[i];

            foreach (var region in regions)
            {
                int startIndex = Main.Cutie.GetErgIndexById(region.ErgStart);
                int endIndex = Main.Cutie.GetErgIndexById(region.ErgEnd);
                // The range is inclusive: start 4 and end 7 add 4, 5, 6 and 7.
                for (int j = startIndex; j <= endIndex; j++)
                {
                    newselectedErgIndexes.Add(j);
                }
            }

            // Check all of the partially selected render target regions' ergs
            var partialRegions = from i in newPartialSelection
                                 select Elements[i];

            foreach (var region in partialRegions)
            {
                int startIndex = Main.Cutie.GetErgIndexById(region.ErgStart);
                int endIndex = Main.Cutie.GetErgIndexById(region.ErgEnd);
                for (int j = startIndex; j <= endIndex; j++)
                {
                    // m_selectedErgIndexes still holds the previous selection here, because it is
                    // replaced only at the end of this method.
                    if (m_selectedErgIndexes.Contains(j))
                    {
                        newselectedErgIndexes.Add(j);
                    }
                }
            }
             
            List<Erg> ergs = Main.Cutie.GetErgs();

            // Erg indexes map to IDs by position in the GetErgs list, and ErgManager takes the
            // IDs.
            List<ID> ergIds = (from index in newselectedErgIndexes
                               select ergs[index].Id).ToList();
            Main.ErgManager.SetActive(ergIds);
            // The lists from the graph are kept by reference as the new state.
            m_selectedRegionIndexes = newSelection;
            m_partiallySelectedRegionIndexes = newPartialSelection;
            m_selectedErgIndexes = newselectedErgIndexes;
        }

        /// <summary>
        /// Recomputes the bar selection from the set of active ergs. A region whose ergs are all
        /// active is selected, one with only some active is partial, and one with none active is
        /// left out. Example: with a range of 10 to 12, active ergs 10 and 11 give partial, and all
        /// three give selected.
        /// </summary>
        public override void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            m_selectedRegionIndexes = new List<int>();
            m_partiallySelectedRegionIndexes = new List<int>();
            // This query is deferred, so each Contains below runs GetErgIndexById over every
            // active ID again.
            var selectedErgs = from id in currentlyActive
                               select Main.Cutie.GetErgIndexById(id);
            for (int i = 0; i < Elements.Count; i++)
            {
                Region region = Elements[i];
                int startErg = Main.Cutie.GetErgIndexById(region.ErgStart);
                int endErg = Main.Cutie.GetErgIndexById(region.ErgEnd);
                bool selected = false;
                bool notSelected = false;
                // A region whose end index is below its start index skips this loop, leaves both
                // flags false and is not selected.
                for (int j = startErg; j <= endErg; j++)
                {
                    if (selectedErgs.Contains(j))
                    {
                        selected = true;
                    }
                    else
                    {
                        notSelected = true;
                    }
                }

                if (notSelected && selected)
                {
                    m_partiallySelectedRegionIndexes.Add(i);
                }
                else if (!notSelected && selected)
                {
                    m_selectedRegionIndexes.Add(i);
                }
            }
            // Kept so that a later partial selection on the graph can intersect with these ergs.
            m_selectedErgIndexes = (from selected in currentlyActive
                                    select Main.Cutie.GetErgIndexById(selected)).ToList();
            m_barGraph.SetSelection(m_selectedRegionIndexes, m_partiallySelectedRegionIndexes);
        }

        /// <summary>
        /// Reapplies the stored lists without recomputing them.
        /// </summary>
        protected override void UpdateSelection()
        {
            m_barGraph.SetSelection(m_selectedRegionIndexes, m_partiallySelectedRegionIndexes);
        }

        protected override void OnInitializeContents()
        {
            List<Region> regions = m_cutie.GetRenderTargetRegions();
            // Region IDs in provider order, used as the keys for metric requests.
            m_renderTargetRegionIds = (from region in regions
                                       select region.Id).ToList();
        }

        protected override string tipTextBar(int index, float YValTotal, int level, float[] YSegmentValue, int[] YSegmentTypes, float xval)
        {
            // Forwards every argument unchanged to CreateTooltipText.
            return CreateTooltipText(index, YValTotal, level, YSegmentValue, YSegmentTypes, xval);
        }

        protected override void SetupBarChartTypes()
        {
            // Ten entries in all. Position 0 is Other, positions 3 to 7 are VS, PS, GS, HS and DS,
            // and position 9 is CS. Positions 1, 2 and 8 are left blank so that each later entry
            // keeps its position.
            var bigChunks = new List<BarTypeProperties>(10);
            //This needs to be in the same order as the region metrics so that we get the right bar color
            // for the big chunks
            var props = new BarTypeProperties();
            props.name = "Other";
            props.normal = Color.FromArgb(05, 05, 200);
            props.selected = Color.FromArgb(250, 220, 05); //Lemon
            props.partialSelected = Color.FromArgb(178, 155, 3);
            bigChunks.Add(props);

            // Don't display the bar which is reserved for the unspecified target
            props = new BarTypeProperties();
            bigChunks.Add(props);

            // Don't display the bar which is reserved for the unspecified target
            props = new BarTypeProperties();
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "VS";
            props.normal = Color.White; //White
            props.selected = Color.FromArgb(255, 245, 30); //Yellowish
            props.partialSelected = Color.FromArgb(178, 170, 21);
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "PS";
            props.normal = Color.Black; //Black
            props.selected = Color.FromArgb(230, 190, 0);
            props.partialSelected = Color.FromArgb(178, 142, 0);
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "GS";
            props.normal = Color.Gray; //Gray
            props.selected = Color.FromArgb(245, 228, 156);
            props.partialSelected = Color.FromArgb(178, 165, 114);
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "HS";
            props.normal = Color.Green; //Green
            props.selected = Color.FromArgb(180, 180, 180);
            props.partialSelected = Color.FromArgb(180, 180, 180);
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "DS";
            props.normal = Color.Red; //Red
            props.selected = Color.FromArgb(200, 200, 200);
            props.partialSelected = Color.FromArgb(200, 200, 200);
            bigChunks.Add(props);

            // Don't display the bar which is reserved for the unspecified target
            props = new BarTypeProperties();
            bigChunks.Add(props);

            props = new BarTypeProperties();
            props.name = "CS";
            props.normal = Color.SaddleBrown; //Brown
            props.selected = Color.FromArgb(250, 170, 0);
            props.partialSelected = Color.FromArgb(250, 170, 0);
            bigChunks.Add(props);

            m_barGraph.SetBarTypes(bigChunks);
        }

        protected override void RegisterForGraphSelectionNotification()
        {
            // From here on, each selection made on the graph reaches handleGraphSelectionList.
            m_barGraph.SetSelectionListCallback(handleGraphSelectionList);
        }
    }
}
