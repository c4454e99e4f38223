/*
 * Drives a bar graph of all ergs, adding region bands, marker lines, per-type bar colours,
 * tooltips and two-way selection on top of a generic bar graph base. OnInitializeContents requests
 * regions and markers asynchronously; each callback calls HandleInitializationDataRetrieved, which
 * proceeds only once both lists are present. It then switches to the graph's thread, converts the
 * regions into nested graph regions, places markers between bars, and calls SomethingIsDirty. That
 * call, like every new-metrics notification for the ORIGINAL or POST_MOVE versions, ends in
 * OnSomethingIsDirty, which fetches erg metrics for the chosen version. Selection passes through
 * m_ergIdToIndexLookup: graph indices go to the erg manager as IDs, and manager IDs come back as
 * graph indices.
 */
using System.Collections.Generic;
using Framealyzer.MainWindow.Controls;
using gpaBarGraph;
using System.Drawing;
using System.Linq;
using System;
using Framealyzer.Properties;
using Database.Elements;
using Database.Liaisons;

namespace Framealyzer.MainWindow.TopLevel
{
    /// <summary>
    /// Bar graph showing times of individual ergs colored by type.
    /// </summary>
    public class ErgBarGraphController : BarGraphController<Database.Elements.Erg>
    {
        /// <summary>
        /// Stays null until RegionsCallback runs; null means the regions have not arrived yet.
        /// </summary>
        private List<Database.Elements.Region> m_regions;
        /// <summary>
        /// Stays null until MarkersCallback runs; tipTextMarker indexes into it by marker position.
        /// </summary>
        private List<Marker> m_markers;
        /// <summary>
        /// Positions match the region indices the graph passes to tipTextRegion.
        /// </summary>
        private List<GraphRegion> m_chartNewRegions = new List<GraphRegion>();
        /// <summary>
        /// Graph indices of the selected ergs, re-applied to the graph by UpdateSelection.
        /// </summary>
        private List<int> m_currentActive = new List<int>();


        /// <summary>
        /// Constructor
        /// </summary>
        public ErgBarGraphController(IBarGraphButtons toolBar, gpaBarGraph.IBarGraphView barGraph, MenuBar menuBar)
            : base(toolBar, barGraph, menuBar)
        {
            // Three gray shades, from lightest to darkest.
            List<Brush> regionBrushes = new List<Brush>{ new SolidBrush(Color.FromArgb(235,235,235)),
                                                      new SolidBrush(Color.FromArgb(200,200,200)),
                                                      new SolidBrush(Color.FromArgb(175,175,175))};

            m_barGraph.SetRegionBrushes(regionBrushes);

            m_barGraph.SetMarkerStringCallback(tipTextMarker);
            m_barGraph.SetRegionStringCallback(tipTextRegion);
        }

        /// <summary>
        /// Declaration of abstract function to get list of elements to display.
        /// </summary>
        protected override IEnumerable<Database.Elements.Erg> InitializeElements()
        {
            return Main.Cutie.GetErgs();
        }

        /// <summary>
        /// Declaration of abstract function to get the name of this class to the base class.
        /// </summary>
        public override string Name { get { return "Erg Graph"; } }

        /// <summary>
        /// Declaration of abstract function to get the X metric setting to the base class.
        /// </summary>
        protected override DBCommon.ID SettingsXMetric
        {
            // The setting holds a URI string, converted to a metric ID on read and back to a URI
            // on write.
            get { return ConvertUriToMetricId(Settings.Default.DancingKingXMetric); }
            set { Settings.Default.DancingKingXMetric = ConvertMetricIdtoUri(value); }
        }

        /// <summary>
        /// Declaration of abstract function to get the Y metric setting to the base class.
        /// </summary>
        protected override DBCommon.ID SettingsYMetric
        {
            get { return ConvertUriToMetricId(Settings.Default.DancingKingYMetric); }
            set { Settings.Default.DancingKingYMetric = ConvertMetricIdtoUri(value); }
        }

        /// <summary>
        /// Declaration of abstract function to get the previous GPU setting to the base class.
        /// </summary>
        protected override uint SettingsPrevGPU
        {
            // Stored as a plain number, without conversion.
            get { return Settings.Default.DancingKingPrevGPU; }
            set { Settings.Default.DancingKingPrevGPU = value; }
        }

        /// <summary>
        /// Tooltip call back, given ErgIndex.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string tipTextMarker(int index)
        {
            // The graph passes a marker index; the text is a heading line followed by the marker's
            // name.
            return LocalizationStrings.GraphTipMarkerName + System.Environment.NewLine
              + m_markers[index].MyLiaison.GetNameIfAvailable();
        }

        /// <summary>
        /// Tooltip call back, given regionIndex.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string tipTextRegion(int index)
        {
            GraphRegion region = m_chartNewRegions[index];
            // Three lines: the region's name (or an unnamed label), its nesting depth, and its
            // first and last erg indices.
            return (string.IsNullOrEmpty(region.Name) ? LocalizationStrings.GraphTipUnNamedRegion : string.Format(LocalizationStrings.GraphTipNamedRegion, region.Name)) + System.Environment.NewLine
              + string.Format(LocalizationStrings.GraphTipRegionDepth, region.m_depth) + System.Environment.NewLine
            + string.Format(LocalizationStrings.GraphTipRegionErgRange, region.m_firstErgIndex, region.m_lastErgIndex);
        }

        /// <summary>
        /// Database callback for region results.
        /// </summary>
        /// <param name="regions"></param>
        private void RegionsCallback(List<Database.Elements.Region> regions)
        {
            m_regions = regions;
            // Either callback may arrive first; the handler waits until both have set their lists.
            HandleInitializationDataRetrieved();
        }

        /// <summary>
        /// Database callback for marker results.
        /// </summary>
        /// <param name="markers"></param>
        private void MarkersCallback(List<Marker> markers)
        {
            m_markers = markers;
            HandleInitializationDataRetrieved();
        }

        /// <summary>
        /// Force update of graph.
        /// </summary>
        protected override void OnUpdateMetricSubscriptions()
        {
            // For each version the old subscription is removed before subscribing again, so
            // NewMetricsAvailable is never registered twice, and it tracks the current metric
            // list.
            Main.Cutie.UnSubscribeToMyErgMetricNotifications(NewMetricsAvailable, Database.VERSION.ORIGINAL);
            Main.Cutie.SubscribeToErgMetricNotifications(m_currentlySubscribedMetricIDs, NewMetricsAvailable, Database.VERSION.ORIGINAL);
            Main.Cutie.UnSubscribeToMyErgMetricNotifications(NewMetricsAvailable, Database.VERSION.POST_MOVE);
            Main.Cutie.SubscribeToErgMetricNotifications(m_currentlySubscribedMetricIDs, NewMetricsAvailable, Database.VERSION.POST_MOVE);
        }

        /// <summary>
        /// Callback when new metrics are available.
        /// </summary>
        private void NewMetricsAvailable(Database.VERSION version)
        {
            // The version argument is ignored; the refetch in OnSomethingIsDirty chooses its
            // version from m_useOriginalMetrics.
            SomethingIsDirty();
        }

        /// <summary>
        /// Regather metrics.
        /// </summary>
        protected override void OnSomethingIsDirty()
        {
            // Results go to GotMetricResults for whichever version m_useOriginalMetrics selects.
            Main.Cutie.GetAllErgMetrics(m_currentlySubscribedMetricIDs, GotMetricResults, m_useOriginalMetrics ? Database.VERSION.ORIGINAL : Database.VERSION.POST_MOVE);
        }

        /// <summary>
        /// Handle erg, region and marker call backs completing.
        /// </summary>
        private void HandleInitializationDataRetrieved()
        {
            //wait for all
            if (m_regions == null) return;
            // Returns until both region and marker lists are present, and does nothing once the
            // controller is dying.
            if (m_markers == null) return;
            if (m_dying) return;
            // Callbacks may arrive off the graph's thread; the method re-enters itself through
            // Invoke, and the checks above run again there.
            if (m_barGraph.InvokeRequired)
            {
                m_barGraph.Invoke(new Action(HandleInitializationDataRetrieved));
                return;
            }

            m_chartNewRegions = new List<gpaBarGraph.GraphRegion>(m_regions.Count);
            foreach (var region in m_regions)
            {
                int firstErgIndex;
                int lastErgIndex;
                // Region endpoints are erg IDs that must be converted to graph indices; a region
                // with neither endpoint known is skipped.
                bool haveStart = m_ergIdToIndexLookup.TryGetValue(region.ErgStart, out firstErgIndex);
                bool haveEnd = m_ergIdToIndexLookup.TryGetValue(region.ErgEnd, out lastErgIndex);
                if (haveStart)
                {
                    if (haveEnd)
                    {
                        GraphRegion newRegion = new GraphRegion
                        {
                            Name = region.MyLiaison.GetNameIfAvailable(),
                            m_firstErgId = Elements[firstErgIndex].Id.value,
                            m_firstErgIndex = firstErgIndex,
                            m_lastErgId = Elements[lastErgIndex].Id.value,
                            m_lastErgIndex = lastErgIndex,
                            m_depth = 0,
                        };

                        // Depth search walks back over the regions already added; the first whose
                        // last erg ID reaches the new region's first erg ID gives depth plus one.
                        // With A = ergs 10..50 at depth 0, B = 20..30 gets depth 1, and C =
                        // 60..70, above both ends, gets depth 0.
                        for (int i = m_chartNewRegions.Count - 1; i >= 0; i--)
                        {
                            GraphRegion otherRegion = m_chartNewRegions[i];
                            if (otherRegion == null)
                            {
                                throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.LOGIC, GT.MANAGED_RETURN.FRAMEWORK, "null Region found");
                            }
                            if (otherRegion.m_lastErgId >= newRegion.m_firstErgId)
                            {
                                newRegion.m_depth = otherRegion.m_depth + 1;
                                break;
                            }
                        }
                        m_chartNewRegions.Add(newRegion);
                    }
                }
                // A region with exactly one known endpoint throws; one with none is silently
                // skipped.
                if (haveStart != haveEnd)
                {
                    throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.LOGIC, GT.MANAGED_RETURN.FRAMEWORK, "Regions with a valid start erg must have a valid end erg.");
                }
            }

            m_barGraph.SetRegions(m_chartNewRegions);

            List<GraphMarker> markerList = new List<GraphMarker>(m_markers.Count);

            // Merges ergs and markers by ID in Elements.Count + m_markers.Count steps; an erg is
            // skipped while its ID is lower than the next marker's or markers have run out,
            // otherwise the marker is placed before the current erg.
            int combinedIndex = Elements.Count + m_markers.Count;
            int ergIndex = 0;
            int markerIndex = 0;
            Dictionary<int, int> ergIndexMarkerIndexLookup = new Dictionary<int, int>();
            for (int i = 0; i < combinedIndex; i++)
            {
                if ((ergIndex < Elements.Count && markerIndex < m_markers.Count && Elements[ergIndex].Id < m_markers[markerIndex].Id) || (markerIndex >= m_markers.Count))
                {
                    ergIndex++;
                }
                else
                {
                    // Only the first marker at a given erg position becomes a line. For erg IDs 1,
                    // 2, 5 and marker IDs 3, 4, both markers land at erg position 2, and a single
                    // line is drawn after bar 1.
                    if (!ergIndexMarkerIndexLookup.ContainsKey(ergIndex))
                    {
                        ergIndexMarkerIndexLookup.Add(ergIndex, markerIndex);

                        GraphMarker newMarkerLine = new GraphMarker();
                        // Markers left over after the last erg land at Elements.Count, so their
                        // line follows the final bar.
                        newMarkerLine.indexBefore = ergIndex - 1;
                        newMarkerLine.markertext = m_markers[markerIndex].MyLiaison.GetNameIfAvailable();

                        markerList.Add(newMarkerLine);
                    }
                    markerIndex++;
                }
            }
            m_barGraph.SetMarkers(markerList);

            // With regions and markers in place, this starts the first metric fetch.
            SomethingIsDirty();
        }

        /// <summary>
        /// Service controller current selection notification.
        /// </summary>
        public override void ErgSelectionChanged(List<DBCommon.ID> currentlyActive, List<DBCommon.ID> newlyActive, List<DBCommon.ID> newlyInactive)
        {
            // Every active ID must be in the lookup; the dictionary indexer throws for one that is
            // missing.
            m_currentActive = currentlyActive.Select(id => m_ergIdToIndexLookup[id]).ToList();
            m_barGraph.SetSelection(m_currentActive);
        }

        /// <summary>
        /// Handle regions getting highlighted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="rts"></param>
        protected override void RegionSelectionChanged(object sender, RendertargetState rts)
        {
            int startIndex;
            int endIndex;
            // If either end of the highlighted region has no graph index, the region highlight is
            // cleared.
            if (!m_ergIdToIndexLookup.TryGetValue(rts.RegionRepresented.ErgStart, out startIndex) || !m_ergIdToIndexLookup.TryGetValue(rts.RegionRepresented.ErgEnd, out endIndex))
            {
                m_barGraph.SetRegionSelection(Enumerable.Empty<GraphRegion>());
                return;
            }
            // Selects every graph region lying entirely within the range, nested ones included.
            IEnumerable<GraphRegion> selection = from region in m_chartNewRegions where region.m_firstErgIndex >= startIndex && region.m_lastErgIndex <= endIndex select region;
            m_barGraph.SetRegionSelection(selection);
        }

        /// <summary>
        /// Update the selection without changing the database.
        /// </summary>
        protected override void UpdateSelection()
        {
            m_barGraph.SetSelection(m_currentActive);
        }

        /// <summary>
        /// Given a set of graph indices, set the ergs in the database accordingly.
        /// </summary>
        /// <param name="newSelection"></param>
        private void handleGraphSelectionList(List<int> newSelection)
        {
            // Indices outside 0..Elements.Count-1 are dropped before the IDs go to the erg
            // manager, but m_currentActive keeps the list exactly as the graph sent it.
            List<DBCommon.ID> newlyActiveIds = newSelection.Where(i => i >= 0 && i < Elements.Count).Select(i => Elements[i].Id).ToList();
            Main.ErgManager.SetActive(newlyActiveIds);
            m_currentActive = newSelection;

        }

        /// <summary>
        /// Initialize regions and markers.
        /// </summary>
        protected override void OnInitializeContents()
        {
            // Only regions of type REAL are requested.
            Main.Cutie.GetRegions(RegionsCallback, Database.REGION_TYPE.REAL);
            Main.Cutie.GetMarkers(MarkersCallback);
        }

        /// <summary>
        /// Build text for bar tooltip.
        /// </summary>
        protected override string tipTextBar(int index, float YValTotal, int level, float[] YSegmentValue, int[] YSegmentTypes, float xval)
        {
            // The index is both the erg number shown and the position in Elements, followed by the
            // erg's call and the shared metric lines.
            string tipText = string.Format(LocalizationStrings.GraphTipErgNumber, index)
                            + Environment.NewLine
                            + string.Format(LocalizationStrings.GraphTipErgType, Elements[index].MyLiaison.GetCall())
                            + Environment.NewLine;
            tipText += CreateTooltipText(index, YValTotal, level, YSegmentValue, YSegmentTypes, xval);
            return tipText;
        }

        /// <summary>
        /// Create a list of bar slice types for the bar graph
        /// </summary>
        protected override void SetupBarChartTypes()
        {
            // Eleven bar types are defined, each with a normal colour and a selection colour.
            var segmentTypes = new List<BarTypeProperties>();
            BarTypeProperties segmentType;

            segmentType = new BarTypeProperties();
            segmentType.name = "Other";
            segmentType.normal = System.Drawing.Color.Purple;
            segmentType.selected = System.Drawing.Color.FromArgb(127, 255, 127);
            segmentTypes.Add(segmentType);


            segmentType = new BarTypeProperties();
            segmentType.name = "Draw";
            segmentType.normal = System.Drawing.Color.FromArgb(5, 5, 200);
            segmentType.selected = System.Drawing.Color.FromArgb(250, 220, 5);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "Clear";
            segmentType.normal = System.Drawing.Color.FromArgb(150, 0, 255);
            segmentType.selected = System.Drawing.Color.FromArgb(250, 220, 5);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "VS";
            segmentType.normal = System.Drawing.Color.White;
            segmentType.selected = System.Drawing.Color.FromArgb(255, 245, 30);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "PS";
            segmentType.normal = System.Drawing.Color.Black;
            segmentType.selected = System.Drawing.Color.FromArgb(230, 190, 0);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "GS";
            segmentType.normal = System.Drawing.Color.Gray;
            segmentType.selected = System.Drawing.Color.FromArgb(245, 228, 156);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "HS";
            segmentType.normal = System.Drawing.Color.Green;
            segmentType.selected = System.Drawing.Color.FromArgb(180, 180, 180);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "DS";
            segmentType.normal = System.Drawing.Color.Red;
            segmentType.selected = System.Drawing.Color.FromArgb(200, 200, 200);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "Dispatch";
            segmentType.normal = System.Drawing.Color.Salmon;
            segmentType.selected = System.Drawing.Color.FromArgb(230, 190, 0);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "CS";
            segmentType.normal = System.Drawing.Color.SaddleBrown;
            segmentType.selected = System.Drawing.Color.FromArgb(250, 170, 0);
            segmentTypes.Add(segmentType);

            segmentType = new BarTypeProperties();
            segmentType.name = "StretchRect";
            segmentType.normal = System.Drawing.Color.FromArgb(200, 0, 70);
            segmentType.selected = System.Drawing.Color.FromArgb(250, 220, 5);
            segmentTypes.Add(segmentType);

            m_barGraph.SetBarTypes(segmentTypes);
        }

        /// <summary>
        /// Register for graphics selection notification.
        /// </summary>
        protected override void RegisterForGraphSelectionNotification()
        {
            // Graph selections are routed to handleGraphSelectionList, which updates the erg
            // manager.
            m_barGraph.SetSelectionListCallback(handleGraphSelectionList);
        }
    }
}
