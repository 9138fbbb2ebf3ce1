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
        /// Observer on the source results and on each registered source graph; it is released in
        /// Dispose.
        /// </summary>
        IObserver m_Observer;

        /// <summary>
        /// Set through ParameterSet, which casts with "as", so a parameter object of another type
        /// leaves this null.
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
            // The first destination selector is the main selector; if there are no selectors, no
            // result object is created.
            m_Selectors = DestResults.Selectors;
            if ( m_Selectors.Count > 0)
                m_MainSelector = (string)m_Selectors[0];

            // Must be set before RegisterSelectedResultObjects, which reads the four selections
            // from it.
            ParameterSet = parameters;

            CreateObserver();
            // Creates m_RatioGraphResult; with no destination selectors it stays unset and the
            // final assignment here depends on the base class.
            CreateNewResult(calculatorType);
            RegisterSourceResults();
            // Registers the selected source graphs and already computes the graph once, so the
            // constructor's last line computes it a second time.
            RegisterSelectedResultObjects();

            // Calculate results
            m_RatioGraphResult.Object = CalcResultGraph(parameters, m_SourceResult);
        }

        /// <summary>
        /// Creates the result object keyed by the main selector with the calculator type as its
        /// value, and resets the type's maximal value to 0.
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

        /// <summary>
        /// A change of the source results as a whole triggers re-selection of the four graphs in
        /// OnUpdateObserver.
        /// </summary>
        private void RegisterSourceResults()
        {
            m_Observer.Register(m_SourceResult.SubjectEntry);
        }

        // Register Subject entries of current selection and create result object if necessary
        //
        private void RegisterSelectedResultObjects()
        {
            ArrayList ResultZA = null;
            ArrayList ResultZB = null;
            ArrayList Result2A = null;
            ArrayList Result2B = null;

            bool bAllValid = true;

            // Unregister existing objects
            //
            foreach (ResultObject O in m_RegisteredResultObjectList)
            {
                IGraph Graph = O.Object as IGraph;
                if (Graph != null)
                {
                    // Unregister registered Graphs
                    //
                    m_Observer.UnRegister(O.SubjectEntry);
                }
            }
            // Cleared after unregistering, so entries from an earlier selection never stay
            // registered.
            m_RegisteredResultObjectList.Clear();

            // Detect new registration Objects
            //            
            // ZA
            //
            if (m_ParameterSet.Selection_ZA != null)
            {
                ResultZA = m_SourceResult.Select(m_ParameterSet.Selection_ZA, "");
                ResultObject RO_1 = ExtractGraphResultObject(ResultZA);
                // A selection that yields no graph makes the whole set invalid and adds a null
                // entry, which the else branch below clears.
                bAllValid &= (RO_1 != null);
                m_RegisteredResultObjectList.Add(RO_1);
            }
            // ZB
            //
            if (m_ParameterSet.Selection_ZB != null)
            {
                ResultZB = m_SourceResult.Select(m_ParameterSet.Selection_ZB, "");
                ResultObject RO1 = ExtractGraphResultObject(ResultZB);
                bAllValid &= (RO1 != null);
                m_RegisteredResultObjectList.Add(RO1);
            }
            // NA
            //
            if (m_ParameterSet.Selection_NA != null)
            {
                Result2A = m_SourceResult.Select(m_ParameterSet.Selection_NA, "");
                ResultObject RO_2 = ExtractGraphResultObject(Result2A);
                bAllValid &= (RO_2 != null);
                m_RegisteredResultObjectList.Add(RO_2);
            }
            // NB
            //
            if (m_ParameterSet.Selection_NB != null)
            {
                Result2B = m_SourceResult.Select(m_ParameterSet.Selection_NB, "");
                ResultObject RO2 = ExtractGraphResultObject(Result2B);
                bAllValid &= (RO2 != null);
                m_RegisteredResultObjectList.Add(RO2);
            }

            // All-or-nothing registration; the foreach would fail on the null entries added for
            // missing graphs.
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
            m_RatioGraphResult.Object = CalcResultGraph(m_ParameterSet, m_SourceResult);
        }

        /// <summary>
        /// Computes the result graph from the graphs selected in 'Params' (or their default values) as
        /// Const_V * (ZA * Const_ZA - ZB * Const_ZB) / (NA * Const_NA - NB * Const_NB).
        /// </summary>
        public IGraph CalcResultGraph(ROIChannelCalcParams Params, IQuantificationResults SourceResults)
        {
            // The first two selections form the numerator and the last two the denominator. An
            // unselected slot uses its default value instead of a graph. Example: V=1, ZA=10,
            // Const_ZA=1, ZB=2, Const_ZB=1, NA=4, Const_NA=1, NB=0 gives 1*(10-2)/4 = 2.
            IGraph tmp = Calculate(SourceResults,
                                             Params.Const_V,
                                             Params.Const_ZA,
                                             Params.Const_ZB,
                                             Params.Const_NA,
                                             Params.Const_NB,
                                             Params.Default_ZA_Val, Params.Default_ZB_Val, Params.Default_NA_Val, Params.Default_NB_Val,
                                             Params.Selection_ZA, Params.Selection_ZB, Params.Selection_NA, Params.Selection_NB);
            return tmp;
        }

        void CreateObserver()
        {
            // Update is called before any entry is registered; registration follows in the
            // constructor.
            m_Observer = SubjectManager.CreateObserver("QuantifyROIChannelComputerSP");
            m_Observer.UpdateEvent += OnUpdateObserver;
            m_Observer.Update();
        }

        /// <summary>
        /// A change of the source results re-selects and re-registers the graphs, which also
        /// recalculates; any other change only recalculates, so a source change computes twice.
        /// </summary>
        protected void OnUpdateObserver(object sender, EventArgs e)
        {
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
                                        double CV1, double CV2, double CV3, double CV4,
                                        Hashtable HT_1, Hashtable HT_2, Hashtable HT_3, Hashtable HT_4)
        {
            ArrayList ResultZA = null;
            ArrayList ResultZB = null;
            ArrayList Result2A = null;
            ArrayList Result2B = null;

            // Reset so a graph found in an earlier run cannot serve as the axis of this one.
            m_LastGraph = null;

            IGraph Graph1 = null;
            IGraph Graph2 = null;
            IGraph Graph3 = null;
            IGraph Graph4 = null;

            // A null or empty selection means the slot uses its default constant CV1..CV4.
            if (HT_1 != null && HT_1.Count > 0)
            {
                ResultZA = SourceResult.Select(HT_1, "");
                Graph1 = ExtractGraph(ResultZA);
            }
            if (HT_2 != null && HT_2.Count > 0)
            {
                ResultZB = SourceResult.Select(HT_2, "");
                Graph2 = ExtractGraph(ResultZB);
            }
            if (HT_3 != null && HT_3.Count > 0)
            {
                Result2A = SourceResult.Select(HT_3, "");
                Graph3 = ExtractGraph(Result2A);
            }
            if (HT_4 != null && HT_4.Count > 0)
            {
                Result2B = SourceResult.Select(HT_4, "");
                Graph4 = ExtractGraph(Result2B);
            }
            if (m_LastGraph == null)
                return null;

            Graph tmpGraph = new Graph(m_LastGraph.Axis);
            tmpGraph.Label = ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ID_QuantificationComputers_FreeCalc");
            // Each axis index of the axis graph is looked up in every selected graph; if any graph
            // lacks that index, the output point is 0.
            for (uint gi = 0; gi < m_LastGraph.Count; gi++)
            {
                double
                Value = 0.0,
                tmpZA = CV1,
                tmpZB = CV2,
                tmpNA = CV3,
                tmpNB = CV4;
                uint Index = m_LastGraph[gi].AxisIndex;
                bool bValidResult = true;

                if (Graph1 != null)
                    bValidResult &= FindGraphValue(Graph1, Index, out tmpZA);
                if (Graph2 != null)
                    bValidResult &= FindGraphValue(Graph2, Index, out tmpZB);
                if (Graph3 != null)
                    bValidResult &= FindGraphValue(Graph3, Index, out tmpNA);
                if (Graph4 != null)
                    bValidResult &= FindGraphValue(Graph4, Index, out tmpNB);

                if (bValidResult)
                {
                    // tmp_Nom holds the NA/NB difference and is used as the divisor, and tmp_Denom
                    // holds the ZA/ZB difference and is used as the dividend.
                    double tmp_Nom = tmpNA * Const_NA - tmpNB * Const_NB;
                    double tmp_Denom = tmpZA * Const_ZA - tmpZB * Const_ZB;

                    // A zero divisor gives a 0 output point, not infinity or NaN.
                    if (tmp_Nom != 0.0)
                        Value = Const_V * tmp_Denom / tmp_Nom;
                    else
                        bValidResult = false;
                }
                if (!bValidResult)
                {
                    Value = 0.0;
                }

                GraphValue V;
                V.AxisIndex = m_LastGraph[gi].AxisIndex;
                V.Value = Value;
                tmpGraph.Add(V);
            }
            return tmpGraph;
        }

        /// <summary>
        /// Stores the reference without copying it, unlike the channel ratio calculator, so later
        /// changes by the caller reach this computer.
        /// </summary>
        public override object ParameterSet { get { return m_ParameterSet; } set { m_ParameterSet = value as ROIChannelCalcParams; } }

        /// <summary>
        /// Unsubscribes before disposing so no update reaches a half-disposed object.
        /// </summary>
        public override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
            if (m_Observer != null)
            {
                m_Observer.UpdateEvent -= OnUpdateObserver;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }
    }
}
