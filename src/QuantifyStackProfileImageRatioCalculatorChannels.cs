/*
 * For each non-background ROI, computes a profile of numerator channel over denominator channel,
 * background-subtracted and optionally converted with the KD, Rmin, Rmax, Fo and Fs parameters,
 * plus a one-row table of the same values at the channels' position markers.
 * QuantifyStackProfileImageRatioCalculatorChannels observes the source results and, on any change,
 * disposes and recreates one CalculatorChannelRatio per ROI. Each calculator observes its ROI's
 * and the background ROI's graphs, and Update rebuilds the graph and then the table. A second
 * observer on the position markers rebuilds only the table. Both result objects are created lazily
 * in the destination results and disposed by their calculator.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;

using System.Collections.Generic;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using SoftwarePatterns;


namespace Quantification
{
    /// <summary>
    /// Single-row result table for the ratio calculator. Its entries are created in constructor
    /// order and filled by CalculatorChannelRatio.UpdateTable.
    /// </summary>
    public class Table_ChannelRatio : Table
    {
        // Numerator
        public TableEntry_Common Numerator;

        // Denominator
        public TableEntry_Common Denominator;

        // Ratio
        public TableEntry_Common Ratio;

        // Numerator Background
        public TableEntry_Common NumeratorBackground;

        // Denominator Background
        public TableEntry_Common NominatorBackground;

        // KD
        public TableEntry_Common KD;

        // Rmin
        public TableEntry_Common Rmin;

        // Rmax
        public TableEntry_Common Rmax;

        // Fo
        public TableEntry_Common Fo;

        // Fs
        public TableEntry_Common Fs;

        //Grynkiewiz
        public TableEntry_Common Grynkiewiz;

        /// <summary>
        /// Two display labels differ from their field names: NominatorBackground shows as
        /// "Denominator Background" and Grynkiewiz as "Concentration".
        /// </summary>
        public Table_ChannelRatio() : base(1)
        {
            Numerator = CreateCommonEntry("Numerator", false);
            Denominator = CreateCommonEntry("Denominator", false);
            Ratio = CreateCommonEntry("Ratio", false);
            NumeratorBackground = CreateCommonEntry("Numerator Background", false);
            NominatorBackground = CreateCommonEntry("Denominator Background", false);
            KD = CreateCommonEntry("KD", false);
            Rmin = CreateCommonEntry("Rmin", false);
            Rmax = CreateCommonEntry("Rmax", false);
            Fo = CreateCommonEntry("Fo", false);
            Fs = CreateCommonEntry("Fs", false);
            Grynkiewiz = CreateCommonEntry("Concentration", false);
        }

    }

    /// <summary>
    /// Computes the ratio graph and marker table for one ROI. Its owner disposes and recreates it
    /// on every source change, so its channel lookup tables are built only once, in the
    /// constructor.
    /// </summary>
    public class CalculatorChannelRatio : IDisposable
    {
        QuantificationResults m_SourceResults;
        QuantificationResults m_DestResults;
        IObserver m_Observer;
        IObserver m_ObserverTable;
        string m_ROIName;
        /// <summary>
        /// Maps this ROI's graph result objects by their Channels selector value. Update looks up
        /// the numerator and denominator channels here.
        /// </summary>
        SortedList<string, ResultObject> m_ChannelGraphs = new SortedList<string,ResultObject>();
        /// <summary>
        /// Uses the same keying for the background ROI's graphs. It stays empty when background use
        /// is off or no background ROI exists.
        /// </summary>
        SortedList<string, ResultObject> m_ChannelBkgrdGraphs = new SortedList<string, ResultObject>();
        ResultObject m_GraphResult;         // Owned by this class
        ResultObject m_TableResult;         // Owned by this class

        ParamsImageRatioCalculator m_Params;
        /// <summary>
        /// Template for the output axis. Update sets it to the denominator graph if found, else the
        /// numerator graph, after resetting it to null.
        /// </summary>
        IGraph m_LastGraph;
        ITSubjectEntry<ClonableList<PositionMarker>> _PositionMarkers;
        /// <summary>
        /// First destination selector, used as the key of the graph result's selection map with the
        /// ROI name as value. When it is empty, no graph result is created.
        /// </summary>
        string m_strResultSelectorGraphAndTables = string.Empty;
        string m_strResultSelectorParameter = string.Empty;
        /// <summary>
        /// Numerator and denominator graphs chosen by Update. UpdateTable reads them as well.
        /// </summary>
        IGraph m_CurrentGraph1 = null;
        IGraph m_CurrentGraph2 = null;

        IGraph m_CurrBkgrdGraph1 = null;
        IGraph m_CurrBkgrdGraph2 = null;
        /// <summary>
        /// Image index of each channel, derived from its Channels selector value. UpdateTable uses
        /// it to fetch that channel's position marker.
        /// </summary>
        int _MultiImageIndexGraph1 = CalculatorBase.InvalidMultiImageIndex;
        int _MultiImageIndexGraph2 = CalculatorBase.InvalidMultiImageIndex;


        /// <summary>
        /// Builds the channel lookup tables and registers every graph of the ROI and of the
        /// background ROI with the main observer. It then watches the position markers with a
        /// second observer and finally computes graph and table once.
        /// </summary>
        public CalculatorChannelRatio(QuantificationResults SourceResults, QuantificationResults Results, ParamsImageRatioCalculator parameterSet, string ROIName, string bkgrdROIName)
        {
            _PositionMarkers = SourceResults.PositionMarkers;
            m_DestResults = Results;
            m_SourceResults = SourceResults;
            m_ROIName = ROIName;
            m_Params = parameterSet;
            ArrayList res = Results.Selectors;
            if (res.Count >= 1)
                m_strResultSelectorGraphAndTables = (string)res[0];
            if (res.Count >= 2)
                m_strResultSelectorParameter = (string)res[1];

            m_Observer = SubjectManager.CreateObserver(GetType().ToString());
            m_Observer.UpdateEvent += m_Observer_UpdateEvent;

            // Select all graphs of the ROI and register them to the observer
            //
            Hashtable selection = new Hashtable();
            selection.Add(SelectorName.ROIs, ROIName);
            ArrayList List = m_SourceResults.Select(selection, "");
            foreach (ResultObject RO in List)
            {
                IGraph graph = RO.Object as IGraph;
                if (graph != null)
                {
                    // Keyed by channel, so two graphs with the same Channels value leave only the
                    // later one in the table, although both are registered.
                    m_ChannelGraphs[(string)RO.SelectorMap[SelectorName.Channels]] = RO;
                    m_Observer.Register(RO.SubjectEntry);
                }
            }

            // Get corresponding BackGround_ROI-ResultObject (if ROI != Background_ROI) and register them to the observer
            //
            if (m_Params.UseBackgroundROI  &&  !String.IsNullOrEmpty(bkgrdROIName))
            {
                // Reuses the selection table, now selecting the background ROI instead.
                selection.Clear();
                selection.Add(SelectorName.ROIs, bkgrdROIName);
                List = m_SourceResults.Select(selection, "");
                foreach (ResultObject RO in List)
                {
                    IGraph graph = RO.Object as IGraph;
                    if (graph != null)
                    {
                        // Store the background ResultObject pointer in the m_ChannelBkgrdGraphs dicationary
                        m_ChannelBkgrdGraphs[(string)RO.SelectorMap[SelectorName.Channels]] = RO;
                        // and register it to the observer
                        m_Observer.Register(RO.SubjectEntry);
                    }
                }
            }
            // Table observer, i.e. positionmarker handling
            m_ObserverTable = SubjectManager.CreateObserver(GetType().ToString() + "_Table");
            // Marker changes rebuild only the table. Graph changes go through Update, which
            // rebuilds both.
            m_ObserverTable.UpdateEvent += m_Observer_UpdateEventTable;
            if (_PositionMarkers != null)
            {
                m_ObserverTable.Register(_PositionMarkers);
            }

            // Initial computation. Without it, nothing appears until the first observed change.
            Update();
        }

        public void Dispose()
        {
            // Dropping the destination, detaching and disposing both observers and disposing the
            // two owned result objects. The null checks make a repeated call skip each step.
            m_DestResults = null;
            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= m_Observer_UpdateEvent;
                m_Observer.Dispose();
                m_Observer = null;
            }
            if (m_ObserverTable != null)
            {
                m_ObserverTable.UpdateEvent -= m_Observer_UpdateEventTable;
                m_ObserverTable.Dispose();
                m_ObserverTable = null;
            }
            if (m_GraphResult != null)
                m_GraphResult.Dispose();
            m_GraphResult = null;
            if (m_TableResult != null)
                m_TableResult.Dispose();
            m_TableResult = null;
        }

        void m_Observer_UpdateEvent(object source, EventArgs e)
        {
            Update();
        }

        void m_Observer_UpdateEventTable(object source, EventArgs e)
        {
            UpdateTable();
        }

        /// <summary>
        /// Returns the physical value of the point with the given axis index. On a miss, Value is
        /// 0.0 and the result is false, which callers use to invalidate the point.
        /// </summary>
        protected bool FindGraphValue(IGraph graph, uint AxisIndex, out double Value)
        {
            Value = 0.0;
            uint Index;
            if (FindGraphIndex(graph, AxisIndex, out Index))
            {
                Value = graph.GetPhysValAt(Index).Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan that returns the first position whose AxisIndex matches, or false with Index
        /// 0.
        /// </summary>
        protected bool FindGraphIndex(IGraph graph, uint AxisIndex, out uint Index)
        {
            Index = 0;
            uint Num = graph.Count;
            for (uint gi = 0; gi < Num; gi++)
            {
                if (graph[gi].AxisIndex == AxisIndex)
                {
                    Index = gi;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first graph in the list and, as a side effect, stores it in m_LastGraph.
        /// </summary>
        protected IGraph ExtractGraph(ArrayList List)
        {
            foreach (ResultObject O in List)
            {
                // Get first registrated graph
                // at the moment only one graph is supported
                //
                if (O.Object is IGraph)
                {
                    m_LastGraph = O.Object as IGraph;
                    return m_LastGraph;
                }
            }
           return null;
        }

        /// <summary>
        /// Update ImageRatio Calculator for table only
        /// </summary>
        private void UpdateTable()
        {
            // Accumulates all preconditions: markers available, a graph result present, a marker
            // found and enabled for each channel's image, and the graph result actually holding a
            // graph.
            bool bAllValid = true;
            try
            {
                Table_ChannelRatio TableRatio = new Table_ChannelRatio();

                bAllValid &= (_PositionMarkers != null);
                bAllValid &= (m_GraphResult != null);
                IGraph graphResutl = null;
                // Without position markers there are no markers, and the table is left without values.
                PositionMarker pm1 = _PositionMarkers != null ? PositionMarker.GetMarker(_PositionMarkers.Reference, _MultiImageIndexGraph1) : null;
                PositionMarker pm2 = _PositionMarkers != null ? PositionMarker.GetMarker(_PositionMarkers.Reference, _MultiImageIndexGraph2) : null;
                bAllValid &= (pm1 != null);
                bAllValid &= (pm2 != null);
                if (bAllValid)
                {
                    // Checked only after the null checks above, because pm1 and pm2 may be null.
                    bAllValid &= pm1.Enabled;
                    bAllValid &= pm2.Enabled;
                    graphResutl = m_GraphResult.Object as IGraph;
                }
                bAllValid &= (graphResutl != null);

                double ratioValue = 0.0;
                // Fallbacks used when a channel graph is absent. The background values are set
                // again below once all lookups succeed.
                double valueNumerator = m_Params.NumeratorDefault;
                double valueDenominatorBackground = m_Params.NominatorDefault;
                double valueNumeratorBackground = m_Params.NominatorBackground;
                double valueDenominator = m_Params.NominatorDefault;
                if (bAllValid)
                {
                    // Each channel is read at its own marker's axis index, so numerator and
                    // denominator can come from different points.
                    if (m_CurrentGraph1 != null)
                        bAllValid &= FindGraphValue(m_CurrentGraph1, pm1.AxisIndex, out valueNumerator);
                    
                    if (m_CurrentGraph2 != null)
                        bAllValid &= FindGraphValue(m_CurrentGraph2, pm2.AxisIndex, out valueDenominator);

                    if (bAllValid)
                    {
                        valueNumeratorBackground = m_Params.NumeratorBackground;
                        valueDenominatorBackground = m_Params.NominatorBackground;
                        double valueBkgrd = 0.0;
                        // A background graph overrides the parameter background only if it has a
                        // point at the same marker. Otherwise the parameter value stays.
                        if ((m_CurrBkgrdGraph1 != null) && FindGraphValue(m_CurrBkgrdGraph1, pm1.AxisIndex, out valueBkgrd))
                            valueNumeratorBackground = valueBkgrd;

                        if ((m_CurrBkgrdGraph2 != null) && FindGraphValue(m_CurrBkgrdGraph2, pm2.AxisIndex, out valueBkgrd))
                            valueDenominatorBackground = valueBkgrd;

                        // Subtract backgrounds
                        valueNumerator -= valueNumeratorBackground;
                        valueDenominator -= valueDenominatorBackground;

                        // Update numeric results
                        TableRatio.Numerator.Set((int)valueNumerator);
                        // These integer casts truncate toward zero, so a corrected value of 99.7
                        // shows as 99 and -0.5 as 0.
                        TableRatio.Denominator.Set((int)valueDenominator);
                        TableRatio.NumeratorBackground.Set((int)valueNumeratorBackground);
                        TableRatio.NominatorBackground.Set((int)valueDenominatorBackground);
                        // Placeholders that remain unless the ratio and, where enabled, the
                        // conversion below succeed.
                        TableRatio.KD.Set("-");
                        TableRatio.Rmin.Set("-");
                        TableRatio.Rmax.Set("-");
                        TableRatio.Fo.Set("-");
                        TableRatio.Fs.Set("-");
                        TableRatio.Grynkiewiz.Set("-");

                        // A ratio requires a positive corrected denominator and a non-negative
                        // corrected numerator. Example: numerator 120 with background 20 and
                        // denominator 60 with background 10 give 100 / 50 = 2.0.
                        if ((valueDenominator > 0) && (valueNumerator >= 0))
                        {
                            bool bCalcAfterGrynkiewiz = m_Params.bCalculateAfterGrynkiewiz;
                            ratioValue = valueNumerator / valueDenominator;
                            TableRatio.Ratio.SetValue(ratioValue, "", 1, 2);

                            if (bCalcAfterGrynkiewiz)
                            {
                                TableRatio.KD.SetValue(m_Params.KD, m_Params.KDunit, 1, 2);
                                TableRatio.Rmin.SetValue(m_Params.Rmin, "", 1, 2);
                                TableRatio.Rmax.SetValue(m_Params.Rmax, "", 1, 2);
                                TableRatio.Fo.SetValue(m_Params.Fo, "", 1, 2);
                                TableRatio.Fs.SetValue(m_Params.Fs, "", 1, 2);

                                // Converts the ratio R as KD * (R - Rmin) * Fo / ((Rmax - R) *
                                // Fs). With KD 200, Rmin 0.5, Rmax 5, Fo and Fs 1 and R 2.0 this
                                // is 300 / 3 = 100. With positive Fs, R at or above Rmax gives a
                                // non-positive divisor and the concentration stays "-".
                                valueNumerator = (m_Params.KD * (ratioValue - m_Params.Rmin) * m_Params.Fo);
                                valueDenominator = (m_Params.Rmax - ratioValue) * m_Params.Fs;
                                if ((valueDenominator > 0) && (valueNumerator >= 0))
                                {
                                    ratioValue = valueNumerator / valueDenominator;
                                    TableRatio.Grynkiewiz.SetValue(ratioValue, "", 1, 2);
                                }
                                else
                                {
                                    bAllValid = false;
                                }
                            }
                        }
                    }
                }

                // Create Table result if not done before
                if (m_TableResult == null  &&  m_GraphResult != null)
                {
                    // Created lazily under the graph result's own selection map and colour, so
                    // table and graph share one selection.
                    m_TableResult = m_DestResults.CreateResultObject(m_GraphResult.SelectorMap, "Image_Ratio_Calculator");
                    m_TableResult.SetSelectorColor(m_strResultSelectorGraphAndTables, m_GraphResult.GetSelectorColor(m_strResultSelectorGraphAndTables));
                }
                // A fresh table replaces the old one on every call. When a precondition failed, it
                // holds no values.
                if (m_TableResult != null)
                    m_TableResult.Object = TableRatio;
            }
            catch (Exception ex)
            {
                // Any exception is traced and swallowed. If it occurs before the assignment above,
                // the table result keeps its previous object.
                DebugTracer tr = new DebugTracer();
                tr.Write(ex);
                tr.Trace();
                bAllValid = false;
            }
            return ;
        }



        private void Update()
        {
            try
            {
                // Resets the maximal possible value of this result type before recomputing.
                m_DestResults.SetMaximalPossibleValue("Image_Ratio_Calculator", 0.0);

                ResultObject NumeratorResult = null; // Numeratorname
                ResultObject DenominatorResult = null; // Denominatorname

                m_LastGraph = null;

                bool bCalcAfterGrynkiewiz = m_Params.bCalculateAfterGrynkiewiz;

                // Find channel graph selected as numerator
                if ((m_Params.NumeratorGraphMap != null) && (m_Params.NumeratorGraphMap.Count) > 0)
                {
                    // The numerator is chosen by the Channels entry of the parameter graph map. A
                    // channel not present for this ROI leaves m_CurrentGraph1 as it was.
                    string numeratorIndex = (string)m_Params.NumeratorGraphMap[SelectorName.Channels];
                    
                    if (m_ChannelGraphs.ContainsKey(numeratorIndex))
                    {
                        _MultiImageIndexGraph1 = CalculatorBase.GetImageFromSelectorValue(numeratorIndex);
                        NumeratorResult = m_ChannelGraphs[numeratorIndex];
                        m_CurrentGraph1 = NumeratorResult.Object as IGraph;
                        m_LastGraph = m_CurrentGraph1;
                    }
                    if (m_ChannelBkgrdGraphs.ContainsKey(numeratorIndex))
                    {
                        m_CurrBkgrdGraph1 = m_ChannelBkgrdGraphs[numeratorIndex].Object as IGraph;
                    }
                }
                // Find channel graph selected as denominator
                if ((m_Params.NominatorGraphMap != null) && (m_Params.NominatorGraphMap.Count) > 0)
                {
                    string denominatorIndex = (string)m_Params.NominatorGraphMap[SelectorName.Channels];
                    if (m_ChannelGraphs.ContainsKey(denominatorIndex))
                    {
                        _MultiImageIndexGraph2 = CalculatorBase.GetImageFromSelectorValue(denominatorIndex);
                        DenominatorResult = m_ChannelGraphs[denominatorIndex];
                        m_CurrentGraph2 = DenominatorResult.Object as IGraph;
                        // Replaces the numerator as template when both channels exist, so the
                        // output follows the denominator graph's axis and points.
                        m_LastGraph = m_CurrentGraph2;
                    }
                    if (m_ChannelBkgrdGraphs.ContainsKey(denominatorIndex))
                    {
                        m_CurrBkgrdGraph2 = m_ChannelBkgrdGraphs[denominatorIndex].Object as IGraph;
                    }
                }

                // With neither channel graph set, the graph result is disposed and the method
                // returns before UpdateTable, so the table result keeps its last object.
                if (m_CurrentGraph1 == null && m_CurrentGraph2 == null)
                {
                    if (m_GraphResult != null)
                        m_GraphResult.Dispose();
                    m_GraphResult = null;
                    return;
                }

                // Created on first use only. When both channels exist, the denominator ROI colour
                // is set second and wins.
                if (m_GraphResult == null)
                {

                    Hashtable selector = new Hashtable();
                    if (m_strResultSelectorGraphAndTables != string.Empty)
                    {
                        selector.Add(m_strResultSelectorGraphAndTables, m_ROIName);
                        m_GraphResult = m_DestResults.CreateResultObject(selector, "Image_Ratio_Calculator");
                        if (NumeratorResult != null)
                        {
                            m_GraphResult.SetSelectorColor(m_strResultSelectorGraphAndTables, NumeratorResult.GetSelectorColor(SelectorName.ROIs));
                        }
                        if (DenominatorResult != null)
                        {
                            m_GraphResult.SetSelectorColor(m_strResultSelectorGraphAndTables, DenominatorResult.GetSelectorColor(SelectorName.ROIs));
                        }
                    }
                }

                // Returning here also skips UpdateTable.
                if (m_LastGraph == null)
                {
                    return;
                }

                Graph tmpGraph = new Graph(m_LastGraph.Axis);
                tmpGraph.Label = ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ID_QuantificationComputers_Label");
                for (uint gi = 0; gi < m_LastGraph.Count; gi++)
                {
                    // Parameter defaults stand in for a channel that has no graph.
                    double valueNumerator = m_Params.NumeratorDefault;
                    double valueDenominator = m_Params.NominatorDefault;
                    bool bAllValid = true;
                    double ratioValue = 0.0;

                    uint Index = m_LastGraph[gi].AxisIndex;
                    // Both channels are looked up at the template point's axis index. A missing
                    // point makes the output 0.0.
                    if (m_CurrentGraph1 != null)
                        bAllValid &= FindGraphValue(m_CurrentGraph1, Index, out valueNumerator);
                    if (m_CurrentGraph2 != null)
                        bAllValid &= FindGraphValue(m_CurrentGraph2, Index, out valueDenominator);

                    if (bAllValid)
                    {
                        double valueNumeratorBackground = m_Params.NumeratorBackground;
                        double valueDenominatorBackground = m_Params.NominatorBackground;
                        double valueBkgrd = 0.0;
                        // Backgrounds come from the background ROI's graph at the same axis index
                        // when it has a point there, else from the parameters.
                        if ((m_CurrBkgrdGraph1 != null) && FindGraphValue(m_CurrBkgrdGraph1, Index, out valueBkgrd))
                            valueNumeratorBackground = valueBkgrd;

                        if ((m_CurrBkgrdGraph2 != null) && FindGraphValue(m_CurrBkgrdGraph2, Index, out valueBkgrd))
                            valueDenominatorBackground = valueBkgrd;

                        valueNumerator -= valueNumeratorBackground;
                        valueDenominator -= valueDenominatorBackground;


                        // Same validity rule as the table: a positive divisor and a non-negative
                        // dividend after background subtraction.
                        bAllValid &=  valueDenominator > 0  &&  valueNumerator >= 0;                        
                        if (bAllValid)
                        {
                            ratioValue = valueNumerator / valueDenominator;
                            if (bCalcAfterGrynkiewiz)
                            {
                                // The graph unit becomes KDunit once any point takes the
                                // conversion path.
                                tmpGraph.Unit = m_Params.KDunit;
                                valueNumerator = (m_Params.KD * (ratioValue - m_Params.Rmin) * m_Params.Fo);
                                valueDenominator = (m_Params.Rmax - ratioValue) * m_Params.Fs;
                                if ((valueDenominator > 0) && (valueNumerator >= 0))
                                {
                                    ratioValue = valueNumerator / valueDenominator;
                                }
                                else
                                {
                                    bAllValid = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        bAllValid = false;
                    }

                    // Invalid points stay in the graph as 0.0, so it keeps the template's point
                    // count.
                    if (!bAllValid)
                    {
                        ratioValue = 0.0;
                    }

                    GraphValue V;
                    V.AxisIndex = m_LastGraph[gi].AxisIndex;
                    V.Value = ratioValue;
                    tmpGraph.Add(V);
                }
                // The whole graph object is replaced at once rather than edited in place.
                m_GraphResult.Object = tmpGraph;
            }
            catch (Exception ex)
            {
                DebugTracer tr = new DebugTracer();
                tr.Write(ex.Message);
                tr.Trace();
                // On failure the graph result is disposed. The next successful Update creates a
                // new one.
                if (m_GraphResult != null)
                    m_GraphResult.Dispose();
                m_GraphResult = null;
            }
            // Runs after both success and a caught exception, so the table follows the current
            // graph result.
            UpdateTable();
        }
    }
  
    /// <summary>
    /// A <c>QuantifyStackProfileImageRatioCalculatorChannels</c> object is a <c>QuantifyStackProfileComputerBase</c>-class type. The stack profile 
    /// calculator holds one <c>CalculatorChannelRatio</c> object per ROI, each computing the channel ratio profile for its ROI 
    /// over the entire stack.
    /// </summary>
    public class QuantifyStackProfileImageRatioCalculatorChannels : QuantifyStackProfileComputerBase, IDisposable
    {
        /// <summary>
        /// Watches only the source results' subject entry. Any change there rebuilds all ROI
        /// calculators.
        /// </summary>
        IObserver m_Observer;

        ParamsImageRatioCalculator m_ParameterSet;

        /// <summary>
        /// Maps each ROI name to its CalculatorChannelRatio. The calculators are owned here and
        /// disposed on every rebuild and in Dispose.
        /// </summary>
        private Hashtable m_ROICalculators = new Hashtable();

        /// <summary>
        /// Instantiates a QuantifyStackProfileImageRatioCalculatorChannels class object.
        /// The main and the parameter selector are taken from the destination results, the observer on the source results
        /// is created and the ROI calculators are built.
        /// </summary>
        public QuantifyStackProfileImageRatioCalculatorChannels(ParamsImageRatioCalculator parameters, IQuantificationResults SourceResults, IQuantificationResults DestResults, string Name)
            : base(SourceResults, DestResults, Name)
        {
            ArrayList selectorList = m_DestResult.Selectors;

            // The setter stores a clone, so later edits to the caller's object do not reach the
            // calculators.
            ParameterSet = parameters;
            if (selectorList.Count >= 1)
                m_MainSelector = (string)selectorList[0];
            if (selectorList.Count >= 2)
                m_ParamSelector = (string)selectorList[1];

            // The observer must exist before Update builds the first calculators.
            CreateObserver();
            Update();
        }

        public IQuantificationResults Results { get { return m_DestResult; } }

        /// <summary>
        /// Method is called during construction. Observer 'm_Observer' is created and registrated to its handling method.
        /// </summary>
        void CreateObserver()
        {
            m_Observer = SubjectManager.CreateObserver("QuantifyStackProfileImageRatioCalculatorChannels");
            m_Observer.UpdateEvent += OnUpdateObserver;
            m_Observer.Update();
            m_Observer.Register(m_SourceResult.SubjectEntry);
        }

        protected void OnUpdateObserver(object sender, EventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Disposes all existing ROI calculators and creates a new <c>CalculatorChannelRatio</c> for every ROI of the source results
        /// that is not a background ROI. The first background ROI found is passed to each calculator.
        /// </summary>
        private void Update()
        {
            // Old calculators are disposed first, releasing their observers and result objects
            // before new ones are created for the same ROIs.
            foreach (CalculatorChannelRatio Tmp in m_ROICalculators.Values)
            {
                Tmp.Dispose();
            }
            m_ROICalculators.Clear();


            string first;
            ArrayList ROIs;
            ROIs = m_SourceResult.GetSelectorPossibilities(SelectorName.ROIs);
            // find all entries whose ROI label starts with 'SelectorName.BackGroundROILabel'
            List<string> ls = new List<string>();
            foreach (string str in ROIs)
            {
                // Labels are compared without their ID, so every ROI whose remaining label starts
                // with "Background" counts as a background ROI.
                first = CommonDataStructures.ROIs.ROI.RemoveID(str);
                if (first.StartsWith(SelectorName.BackGroundROILabel))
                {
                    ls.Add(str);
                }
            }
            if (ls.Count > 0)
            {
                foreach (string str in ls)
                {
                    // Background ROIs get no calculator of their own.
                    ROIs.Remove(str);
                }
            }
            // use first found background ROI to calculate ratio
            string bkgrdROIName = (ls != null && ls.Count > 0) ? ls[0] : null;

            // Each remaining ROI gets a calculator that uses the first background ROI in the order
            // GetSelectorPossibilities returned, or null if there is none.
            foreach (string ROI in ROIs)
            {
                // Hashtable.Add throws ArgumentException if a ROI name occurs twice. Calculators
                // keep a reference to m_ParameterSet, so a later ParameterSet assignment reaches
                // them only after the next rebuild.
                m_ROICalculators.Add(ROI, new CalculatorChannelRatio(m_SourceResult, m_DestResult, m_ParameterSet, ROI, bkgrdROIName));
            }
        }

        /// <summary>
        /// Defines the 'parameterSet' associated with this class. A copy of the given parameters is stored.
        /// </summary>
        public override object ParameterSet { get { return m_ParameterSet; } set { ParamsImageRatioCalculator tmp1 = value as ParamsImageRatioCalculator; if (tmp1 != null) { m_ParameterSet = (ParamsImageRatioCalculator)tmp1.Clone(); } } }

        public override void Dispose(bool bDisposing)
        {
            // Releases the calculators first, then detaches the handler and disposes the observer.
            foreach (CalculatorChannelRatio Tmp in m_ROICalculators.Values)
            {
                Tmp.Dispose();
            }
            m_ROICalculators.Clear();
            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdateObserver;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }
    }
}
