/*
 * Provides ROI-based colocalization quantification. A colocalization-specific enabled flag is true
 * only while calculation is enabled and the colocalization tool is selected. The constructor
 * builds this flag and a validator that keeps it updated, creates the result containers, and hands
 * the calculator source data that carry this flag in place of the general enabled entry.
 */
using System;
using System.Collections;
using CommonDataStructures;
using SoftwarePatterns;
using ImageProcessing;
using CommonDataStructures.ClonableGenericCollections;

namespace Quantification
{
    #region class QuantifyColocalization

    //! Interactive colocalization feature based on ROIs
    public class QuantifyColocalization : QuantifyBase
    {
        //! Colocalization calculation
        private CalculatorColocalization m_Calculator;
        /// <summary>
        /// The combined flag written by OnUpdateWorkDimValidator; it starts as false.
        /// </summary>
        private ITSubjectEntry<bool> m_ColocalizationCalcEnabled;
        private IValidator m_Validator;
        /// <summary>
        /// May be null, in which case the tool check is treated as passed.
        /// </summary>
        private ITSubjectEntry<EQuantification> m_CurrentQuantifyToolEntry;
        //! Reference to selected image
        public ITSubjectEntryReadOnly<int> CurrentImage { get { return m_ResourceInfo.ViewerCurrentImage; } }
        //! Reference to viewer dimension positions
        public ITSubjectEntryReadOnly<CommonDataStructures.DimensionVector<ulong>> ViewerDimPositions { get { return m_ResourceInfo.ViewerDimPositions; } }
        //! Reference to current ROIs
        public ITSubjectEntry<CommonDataStructures.ObjectChangeDescription> ROISet { get { return m_ResourceInfo.ROISetEntry; } }
        //! Returns actual quantitation calculator
        public override  CalculatorBase Calculator { get { return m_Calculator; } }

        //! constructor
        public QuantifyColocalization(CalculatorSourceData ResourceInfo, 
            ITSubjectEntry<EQuantification> CurrentQuantifyToolEntry,
            ITSubjectEntryReadOnly<LMSBitArray> ActiveChannelMask,
            ITSubjectEntryReadOnly<ClonableList<FilterPlugin>> FilterPlugins,
            ITSubjectEntryReadOnly<byte[,]> ScatterplotMatrix)
            : base(ResourceInfo, "QuantifyColocalization")
        {
            // This entry is created on this object's own subject and is given to the calculator
            // below.
            m_ColocalizationCalcEnabled = m_Subject.CreateEntry<bool>("ColocalizationCalcEnabled", false);
            m_CurrentQuantifyToolEntry = CurrentQuantifyToolEntry;
            m_Validator = SubjectManager.CreateValidator("QuantifyColocalizationWorkDimValidator");
            m_Validator.UpdateEvent += new ObserverUpdateHandler(OnUpdateWorkDimValidator);
            //! because of OnUpdateWorkDimValidator must be later updated than base validator, priority is decreased
            m_Validator.Priority -= 1;
            // Registers only entries that exist, so a missing tool entry simply removes that
            // trigger.
            if (null != m_CurrentQuantifyToolEntry)
                m_Validator.Register(m_CurrentQuantifyToolEntry);
            m_Validator.Register(m_ResourceInfo.CalculationEnabledEntry);
            // generate result containters for ROIs and overall result
            ArrayList resultSelectors = new ArrayList();
            resultSelectors.Add(SelectorName.Colocalization);
            // Three containers are created with the same selector: the first is unnamed, then one
            // for per-channel results and one for the overall result.
            m_ResultsCollection.CreateQuantificationResults(resultSelectors);
            QuantificationResults channelResults = m_ResultsCollection.CreateQuantificationResults(resultSelectors);
            channelResults.Name = "ColocalizationChannels";
            // Both named containers get a maximal possible value of 0.
            channelResults.SetMaximalPossibleValue("ColocalizationChannels", 0);
            QuantificationResults overallResults = m_ResultsCollection.CreateQuantificationResults(resultSelectors);
            overallResults.Name = "ColocalizationOverall";
            overallResults.SetMaximalPossibleValue("ColocalizationOverall", 0);
            CalculatorSourceData calcSourceData = m_ResourceInfo;
            // Swaps in the colocalization flag before the calculator is built, so the calculator
            // receives the combined flag rather than the shared one.
            calcSourceData.CalculationEnabledEntry = m_ColocalizationCalcEnabled;
            //
            m_Calculator = new CalculatorColocalization(calcSourceData, 
                ActiveChannelMask, FilterPlugins, ScatterplotMatrix, 
                m_ResultsCollection, PreventUpdate);
        }

        //! Dtor
        public override void Dispose()
        {
            // The calculator is disposed first, then the validator is detached before base
            // cleanup; removing a new delegate works because delegates compare by target and
            // method.
            m_Calculator.Dispose();
            if ( null != m_Validator )
            {
                m_Validator.UpdateEvent -= new ObserverUpdateHandler(OnUpdateWorkDimValidator);
                m_Validator.Dispose();
                m_Validator = null;
            }
            base.Dispose();
        }

        //! Intretation of quantitation specification 
        private void OnUpdateWorkDimValidator(object sender, EventArgs e)
        {
            bool calcEnabled = true;
            // A missing entry keeps calculation enabled.
            if (null != m_ResourceInfo.CalculationEnabledEntry)
                calcEnabled = m_ResourceInfo.CalculationEnabledEntry.Value; //! Default value
            //
            bool quantToolIsColoc = true;
            // If there is no tool entry, the tool check passes; otherwise only eColocalization
            // passes.
            if (null != m_CurrentQuantifyToolEntry)
            {
                EQuantification currQuantifyTool = m_CurrentQuantifyToolEntry.Value;
                quantToolIsColoc = currQuantifyTool == EQuantification.eColocalization;
            }

            // For example, calculation enabled with a different tool selected gives false.
            m_ColocalizationCalcEnabled.Value = calcEnabled && quantToolIsColoc;
        }
    }
    #endregion
}
