/*
 * Builds one result graph from up to four source graphs (slots ZA, ZB, NA, NB) picked from the
 * source results by selection tables, combining them point by point with five constants, and keeps
 * that graph current. The constructor sets up the main selector and parameters, creates the
 * observer and the output result object, registers the source results and the selected graphs,
 * then computes once. When the source results' own entry changes, RegisterSelectedResultObjects
 * re-resolves and re-registers the four selections. Every observer event ends in CalcResultGraph,
 * which delegates to Calculate. m_ParameterSet, m_RatioGraphResult and the registered-object list
 * are shared by all these steps.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using CommonDataStructures;
using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// A <c>QuantifyROIChannelComputerSP</c> object is a <c>QuantifyStackProfileComputerBase</c>-type 
    /// class that computes a free quotient from up to four selected graphs (ZA, ZB, NA, NB) with given parameter constants
    /// and keeps the result graph up to date whenever the source results change.
    /// </summary>
    public class QuantifyROIChannelComputerSP : QuantifyStackProfileComputerBase
    {
        /// <summary>
        /// Raises OnUpdateObserver. It watches the source results' subject entry plus the entries
        /// of the currently selected graphs, and Dispose detaches and disposes it.
        /// </summary>
        IObserver m_Observer;

        /// <summary>
        /// Holds the four selections, their default values and the five constants. It is assigned
        /// through ParameterSet, which leaves it null for any object that is not a
        /// ROIChannelCalcParams.
        /// </summary>
        ROIChannelCalcParams m_ParameterSet;	

        /// <summary>
        /// Instantiates a QuantifyROIChannelComputerSP class object. The main selector is taken from the destination results,
        /// the observer is created, a result object of the given calculator type is created and the selected source graphs are registered.
        /// Finally the initial result graph is calculated.
        /// </summary>
        public QuantifyROIChannelComputerSP(ROIChannelCalcParams parameters, IQuantificationResults SourceResults, IQuantificationResults DestResults, string Name, string calculatorType)
            : base(SourceResults, DestResults, Name)
        {
            // The first destination selector becomes the main selector. With no selectors it stays
            // unset and CreateNewResult creates no result object.
            m_Selectors = DestResults.Selectors;
            if ( m_Selectors.Count > 0)
                m_MainSelector = (string)m_Selectors[0];

            // This must run before RegisterSelectedResultObjects, which dereferences
            // m_ParameterSet to read the four selections, so parameters must not be null.
            ParameterSet = parameters;

            // The observer has to exist before the two registration calls below, which add subject
            // entries to it.
            CreateObserver();
            CreateNewResult(calculatorType);
            RegisterSourceResults();
            RegisterSelectedResultObjects();

            // Calculate results
            m_RatioGraphResult.Object = CalcResultGraph(parameters, m_SourceResult);
        }

        /// <summary>
        /// Creates the output result object under a one-entry map from the main selector to the
        /// calculator type, resets that type's maximal possible value to zero and names the result
        /// from the map. For example, main selector SelectorName.Data and type "Free" give the map
        /// {Data: Free}, which CreateName turns into the name "Free".
        /// </summary>
        void CreateNewResult(string calculatorType)
        {
            if (m_Selectors.Count > 0)
            {
                m_MainSelector = (string)m_Selectors[0];
                Hashtable HT = new Hashtable();
                HT.Add(m_MainSelector, calculatorType);

                m_RatioGraphResult = m_DestResult.CreateResultObject(HT, calculatorType);
                m_DestResult.SetMaximalPossibleValue(calculatorType, 0.0);
                m_RatioGraphResult.Name = QuantifySelectionInfo.CreateName(HT);
                m_RatioGraphResult.SetSelectorColor(m_MainSelector, QuantificationColor.Default);
            }
        }

        private void RegisterSourceResults()
        {
            // Any change to the source result set fires OnUpdateObserver, which then resolves the
            // selections again.
            m_Observer.Register(m_SourceResult.SubjectEntry);
        }

        // Register Subject entries of current selection and create result object if necessary
        //
        private void RegisterSelectedResultObjects()
        {
            ArrayList ResultZA = null;
            ArrayList ResultZB = null;
            ArrayList ResultNA = null;
            ArrayList ResultNB = null;

            // Becomes false as soon as one non-null selection yields no graph result object. In
            // that case none of the selected graphs are registered.
            bool bAllValid = true;

            // Unregister existing objects
            //
            foreach (ResultObject O in m_RegisteredResultObjectList)
            {
                // Only entries holding a graph are unregistered, but the whole list is cleared
                // afterwards either way.
                IGraph Graph = O.Object as IGraph;
                if (Graph != null)
                {
                    // Unregister registered Graphs
                    //
                    m_Observer.UnRegister(O.SubjectEntry);
                }
            }
            m_RegisteredResultObjectList.Clear();

            // Detect new registration Objects
            //            
            // ZA
            //
            if (m_ParameterSet.Selection_ZA != null)
            {
                ResultZA = m_SourceResult.Select(m_ParameterSet.Selection_ZA, "");
                // This may be null. It is still added, and the validity flag, not the list,
                // decides whether anything gets registered.
                ResultObject RO_ZA = ExtractGraphResultObject(ResultZA);
                bAllValid &= (RO_ZA != null);
                m_RegisteredResultObjectList.Add(RO_ZA);
            }
            // ZB
            //
            if (m_ParameterSet.Selection_ZB != null)
            {
                ResultZB = m_SourceResult.Select(m_ParameterSet.Selection_ZB, "");
                ResultObject RO_ZB = ExtractGraphResultObject(ResultZB);
                bAllValid &= (RO_ZB != null);
                m_RegisteredResultObjectList.Add(RO_ZB);
            }
            // NA
            //
            if (m_ParameterSet.Selection_NA != null)
            {
                ResultNA = m_SourceResult.Select(m_ParameterSet.Selection_NA, "");
                ResultObject RO_NA = ExtractGraphResultObject(ResultNA);
                bAllValid &= (RO_NA != null);
                m_RegisteredResultObjectList.Add(RO_NA);
            }
            // NB
            //
            if (m_ParameterSet.Selection_NB != null)
            {
                ResultNB = m_SourceResult.Select(m_ParameterSet.Selection_NB, "");
                ResultObject RO_NB = ExtractGraphResultObject(ResultNB);
                bAllValid &= (RO_NB != null);
                m_RegisteredResultObjectList.Add(RO_NB);
            }

            // Registration is all or nothing. On failure the list is emptied, so a null entry
            // never reaches the unregister loop of the next call, which reads O.Object.
            if (bAllValid)
            {
                foreach (ResultObject O in m_RegisteredResultObjectList)
                {
                    m_Observer.Register(O.SubjectEntry);
                }
            }
            else
            {
                m_RegisteredResultObjectList.Clear();
            }
            // Recomputes immediately so the output reflects the new selections before any observed
            // graph changes.
            m_RatioGraphResult.Object = CalcResultGraph(m_ParameterSet, m_SourceResult);
        }

        /// <summary>
        /// Computes the result graph from the graphs selected in 'Params' (or their default values) as
        /// Const_V * (ZA * Const_ZA - ZB * Const_ZB) / (NA * Const_NA - NB * Const_NB).
        /// </summary>
        public IGraph CalcResultGraph(ROIChannelCalcParams Params, IQuantificationResults SourceResults)
        {
            // Unpacks the parameter set into Calculate. Example: Const_V 2, ZA 10, ZB 2, NA 5, NB
            // 1 and all slot constants 1 give 2 * (10 - 2) / (5 - 1) = 4.
            return Calculate(SourceResults,
                                             Params.Const_V,
                                             Params.Const_ZA,
                                             Params.Const_ZB,
                                             Params.Const_NA,
                                             Params.Const_NB,
                                             Params.Default_ZA_Val, Params.Default_ZB_Val, Params.Default_NA_Val, Params.Default_NB_Val,
                                             Params.Selection_ZA, Params.Selection_ZB, Params.Selection_NA, Params.Selection_NB);
        }

        void CreateObserver()
        {
            // Every Register and UnRegister call of this object goes to the observer returned
            // here.
            m_Observer = SubjectManager.CreateObserver("QuantifyROIChannelComputerSP");
            m_Observer.UpdateEvent += OnUpdateObserver;
            m_Observer.Update();
        }

        protected void OnUpdateObserver(object sender, EventArgs e)
        {
            // A change of the source results' own entry means the set of result objects may
            // differ, so the selections are resolved and registered again. A change to only a
            // selected graph goes straight to the recomputation below.
            if (m_Observer.HasEntryChanged(m_SourceResult.SubjectEntry))
            {
                RegisterSelectedResultObjects();
            }
            m_RatioGraphResult.Object = CalcResultGraph(m_ParameterSet, m_SourceResult);
        }

        // Construct updated graph
        //
        private IGraph Calculate(IQuantificationResults SourceResult,
                                        double Const_V,
                                        double Const_ZA,
                                        double Const_ZB,
                                        double Const_NA,
                                        double Const_NB,
                                        double DefaultZA, double DefaultZB, double DefaultNA, double DefaultNB,
                                        Hashtable SelectionZA, Hashtable SelectionZB, Hashtable SelectionNA, Hashtable SelectionNB)
        {
            ArrayList ResultZA = null;
            ArrayList ResultZB = null;
            ArrayList ResultNA = null;
            ArrayList ResultNB = null;

            // Cleared so that a graph from an earlier call cannot serve as the template. If no
            // selection sets it again, Calculate returns null.
            m_LastGraph = null;

            IGraph GraphZA = null;
            IGraph GraphZB = null;
            IGraph GraphNA = null;
            IGraph GraphNB = null;

            // A null or empty selection means the slot uses its default value.
            if (SelectionZA != null && SelectionZA.Count > 0)
            {
                ResultZA = SourceResult.Select(SelectionZA, "");
                GraphZA = ExtractGraph(ResultZA);
            }
            if (SelectionZB != null && SelectionZB.Count > 0)
            {
                ResultZB = SourceResult.Select(SelectionZB, "");
                GraphZB = ExtractGraph(ResultZB);
            }
            if (SelectionNA != null && SelectionNA.Count > 0)
            {
                ResultNA = SourceResult.Select(SelectionNA, "");
                GraphNA = ExtractGraph(ResultNA);
            }
            if (SelectionNB != null && SelectionNB.Count > 0)
            {
                ResultNB = SourceResult.Select(SelectionNB, "");
                GraphNB = ExtractGraph(ResultNB);
            }
            // Without a template there is no axis or point list to iterate, so the result object's
            // Object becomes null.
            if (m_LastGraph == null)
                return null;

            // The output copies the template's axis and gets exactly one point per template point,
            // at the same axis index.
            Graph tmpGraph = new Graph(m_LastGraph.Axis);
            tmpGraph.Label = ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ID_QuantificationComputers_FreeCalc");
            for (uint gi = 0; gi < m_LastGraph.Count; gi++)
            {
                // A slot without a selected graph keeps its default value for every point.
                double
                Value = 0.0,
                tmpZA = DefaultZA,
                tmpZB = DefaultZB,
                tmpNA = DefaultNA,
                tmpNB = DefaultNB;
                // Graphs are matched by axis index, not by position, so inputs of different
                // lengths or point orders still pair up.
                uint Index = m_LastGraph[gi].AxisIndex;
                bool bValidResult = true;

                // If a selected graph has no point at this axis index, the whole point becomes
                // invalid instead of falling back to the slot default.
                if (GraphZA != null)
                    bValidResult &= FindGraphValue(GraphZA, Index, out tmpZA);
                if (GraphZB != null)
                    bValidResult &= FindGraphValue(GraphZB, Index, out tmpZB);
                if (GraphNA != null)
                    bValidResult &= FindGraphValue(GraphNA, Index, out tmpNA);
                if (GraphNB != null)
                    bValidResult &= FindGraphValue(GraphNB, Index, out tmpNB);

                if (bValidResult)
                {
                    // The NA/NB difference is the divisor and the ZA/ZB difference the dividend.
                    double denominator = tmpNA * Const_NA - tmpNB * Const_NB;
                    double numerator = tmpZA * Const_ZA - tmpZB * Const_ZB;

                    // A zero divisor makes the point invalid rather than producing an infinity or
                    // NaN. For example, NA 3 and NB 3 with both constants 1 give 0, and the point
                    // is written as 0.0.
                    if (denominator != 0.0)
                        Value = Const_V * numerator / denominator;
                    else
                        bValidResult = false;
                }
                if (!bValidResult)
                {
                    Value = 0.0;
                }

                // Invalid points are still added, as 0.0, so the output keeps the template's point
                // count.
                GraphValue V;
                V.AxisIndex = m_LastGraph[gi].AxisIndex;
                V.Value = Value;
                tmpGraph.Add(V);
            }
            return tmpGraph;
        }

        /// <summary>
        /// Stores the reference without copying it. A value of any other type sets m_ParameterSet
        /// to null.
        /// </summary>
        public override object ParameterSet { get { return m_ParameterSet; } set { m_ParameterSet = value as ROIChannelCalcParams; } }

        public override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
            // The handler is detached before disposal so no further update reaches this object. A
            // second Dispose call skips this block.
            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdateObserver;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }
    }
}
