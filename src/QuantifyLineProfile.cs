/*
 * Sets up the line-profile quantification. It creates an Oversampling entry and a results set
 * split by channel and ROI, then builds a CalculatorLineProfile over both. Callers of Oversampling
 * and the calculator therefore share one entry object.
 */
using System.Collections;

using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
    public class QuantifyLineProfile : QuantifyBase
    {
        private CalculatorLineProfile   m_Calculator;
        private ITSubjectEntry<uint>    m_Oversampling;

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

        public QuantificationResults ROIChannelResults
        {
            get { return m_Calculator.Results; }
        }

        /// <summary>
        /// Shortcut to the ID of the calculator's results set.
        /// </summary>
        public uint ROIChannelResultsID
        {
            get { return m_Calculator.Results.ID; }
        }

        public ITSubjectEntry<uint> Oversampling { get { return m_Oversampling; } }
        #region QuantifyBase Overrides
        public override CalculatorBase Calculator
        {
            get { return m_Calculator; }
        }
        #endregion

        public QuantifyLineProfile(CalculatorSourceData ResourceInfo)
            : base(ResourceInfo, "QuantifyLineProfile")
        {
            // Oversampling starts at 1 and is passed to the calculator below.
            m_Oversampling = m_Subject.CreateEntry<uint>("Oversampling", 1);
            ArrayList selectorNames = new ArrayList();
            selectorNames.Add(SelectorName.Channels);
            selectorNames.Add(SelectorName.ROIs);
            // The results are keyed by channel and ROI and named after the calculator before it is
            // constructed.
            QuantificationResults results = base.m_ResultsCollection.CreateQuantificationResults(selectorNames);
            results.Name = CalculatorLineProfile.CalculatorResultName;
            m_Calculator = new CalculatorLineProfile(base.m_ResourceInfo, results, m_Oversampling, this.PreventUpdate);
        }

        /// <summary>
        /// Disposes the calculator before the base class.
        /// </summary>
        public override void Dispose()
        {
            m_Calculator.Dispose();
            base.Dispose();
        }
    
    }
}
