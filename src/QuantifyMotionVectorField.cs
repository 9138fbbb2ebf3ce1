/*
 * Sets up motion quantification with two calculators chained through one results set.
 * CalculatorMotionVectorField fills m_VectorFieldResults, and CalculatorMotionHistogram reads them
 * to fill the speed and direction results. Both calculators get a copy of the resource info whose
 * enable entry is the local MotionCalcEnabled flag. A validator recomputes that flag when the tool
 * selection, the parent enable entry or the quantification type changes. The Calculator property
 * exposes only the histogram calculator.
 */
using System;

using System.Collections;
using SoftwarePatterns;
using CommonDataStructures;
using CommonDataStructures.Attachments;

namespace Quantification
{
    public class QuantifyMotionVectorField : QuantifyBase
    {
        private CalculatorMotionHistogram                       m_Calculator;
        private CalculatorMotionVectorField                     m_CalcMotionVectorField;

        private QuantificationResults                           m_VectorFieldResults;
        private QuantificationResults                           m_SpeedResults;
        private QuantificationResults                           m_DirectionResults;

        /// <summary>
        /// Local enable flag, default false. It is set only by OnUpdateWorkDimValidator and is
        /// given to both calculators in place of the parent's enable entry.
        /// </summary>
        private ITSubjectEntry<bool>                            m_MotionCalcEnabled;
        private IValidator                                      m_Validator;
        /// <summary>
        /// May be null; the tool check is then skipped and counts as passed.
        /// </summary>
        private ITSubjectEntry<EQuantifyMotionToolType>         m_CurrentQuantifyToolEntry;

        public ITSubjectEntryReadOnly<int> CurrentImage
        {
            get { return m_ResourceInfo.ViewerCurrentImage; }
        }

        public ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions
        {
            get { return m_ResourceInfo.ViewerDimPositions; }
        }

        public ITSubjectEntry<ObjectChangeDescription> ROISet
        {
            get { return m_ResourceInfo.ROISetEntry; }
        }

        public QuantificationResults VectorFieldResults
        {
            get { return m_VectorFieldResults; }
        }

        public QuantificationResults SpeedResults
        {
            get { return m_SpeedResults; }
        }

        public QuantificationResults DirectionResults
        {
            get { return m_DirectionResults; }
        }

        #region QuantifyBase Overrides
        public override CalculatorBase Calculator
        {
            get { return m_Calculator; }
        }

        #endregion

        public QuantifyMotionVectorField(CalculatorSourceData ResourceInfo, ITSubjectEntry<EQuantifyMotionToolType> CurrentQuantifyToolEntry,
                                         ITSubjectEntry<EQuantification> QuantificationTypeEntry)
            : base(ResourceInfo, "QuantifyMotionVectorField")
        {
            m_MotionCalcEnabled = m_Subject.CreateEntry<bool>("MotionCalcEnabled", false);

            m_CurrentQuantifyToolEntry = CurrentQuantifyToolEntry;

            m_Validator = SubjectManager.CreateValidator("QuantifyStackProfileWorkDimValidator");
            m_Validator.UpdateEvent += OnUpdateWorkDimValidator;
        
            // lower the validator priority, because we want to be notified after ViewerInputElementID has been updated
            m_Validator.Priority -= 1;

            // The tool entry is optional, so it is registered only when present.
            if(m_CurrentQuantifyToolEntry != null)
            {
                m_Validator.Register(m_CurrentQuantifyToolEntry);
            }

            m_Validator.Register(this.m_ResourceInfo.CalculationEnabledEntry);
            // The quantification type entry only serves as a trigger here;
            // OnUpdateWorkDimValidator reads the type from QuanificationLogic.Instance instead.
            m_Validator.Register(QuantificationTypeEntry);
            
            ArrayList selectorNames = new ArrayList();
            // Channels is the only selector, so none of the three results sets is split by ROI.
            selectorNames.Add(SelectorName.Channels);

            m_VectorFieldResults    = this.m_ResultsCollection.CreateQuantificationResults(selectorNames); 
            m_SpeedResults          = this.m_ResultsCollection.CreateQuantificationResults(selectorNames); 
            m_DirectionResults      = this.m_ResultsCollection.CreateQuantificationResults(selectorNames); 

            // CalculatorSourceData is a struct, so only this copy gets the motion enable entry. The
            // parent's entry was registered on the validator first, so it still drives
            // recalculation.
            CalculatorSourceData resourceInfo = this.m_ResourceInfo;
            resourceInfo.CalculationEnabledEntry = m_MotionCalcEnabled;

            // one calculator calculates the motion vectors themselves
            m_CalcMotionVectorField = new CalculatorMotionVectorField(resourceInfo, m_VectorFieldResults, this.PreventUpdate);
            // and the other one the histograms based on these motion vectors
            m_Calculator            = new CalculatorMotionHistogram  (resourceInfo, m_VectorFieldResults, m_SpeedResults, m_DirectionResults, this.PreventUpdate);

        }

        public override void Dispose()
        {
            // The calculators are disposed before the results sets they read and write, and the
            // validator is detached from its handler before it is disposed.
            m_Calculator.Dispose();
            m_CalcMotionVectorField.Dispose();

            m_VectorFieldResults.Dispose();
            m_SpeedResults.Dispose();
            m_DirectionResults.Dispose();
         
            if (m_Validator != null)
            {
                m_Validator.UpdateEvent -= OnUpdateWorkDimValidator;

                m_Validator.Dispose();
                m_Validator = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Motion calculation is enabled only when all three conditions hold: the parent enable
        /// entry is true or absent, the tool entry is eVector or absent, and the global
        /// quantification type is eMotion. For example, parent enabled and tool eVector with any
        /// other type sets the flag to false.
        /// </summary>
        private void OnUpdateWorkDimValidator(object sender, EventArgs e)
        {
            // Set motion calc enabled flag

            bool parentCalcEnabled = true;
            if (this.m_ResourceInfo.CalculationEnabledEntry != null)
            {
                parentCalcEnabled = this.m_ResourceInfo.CalculationEnabledEntry.Get();
            }

            bool isCorrectTool = true;
            if (m_CurrentQuantifyToolEntry != null)
            {
                EQuantifyMotionToolType t = m_CurrentQuantifyToolEntry.Get();

                isCorrectTool = (t == EQuantifyMotionToolType.eVector);
            }

            m_MotionCalcEnabled.Set
            (
             (parentCalcEnabled && 
              isCorrectTool &&
              (QuanificationLogic.Instance.QuantifyEntries.QuantificationType.Value == EQuantification.eMotion))
            );         
        }
    }
}
