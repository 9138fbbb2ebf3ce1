/*
 * Sets up the histogram quantification. It creates a results set split by channel and ROI, builds
 * a CalculatorHistogram over it, and forwards viewer state and results through pass-through
 * properties.
 */
using System.Collections;

using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
    public class QuantifyHistogram : QuantifyBase
    {

        private CalculatorHistogram m_Calculator;

        /// <summary>
        /// Bool subject entry created with default true and exposed through DiscreteValues; it is
        /// not handed to the calculator here.
        /// </summary>
        private SoftwarePatterns.ITSubjectEntry<bool> m_DiscreteValues;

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

        public ITSubjectEntry<bool> DiscreteValues { get { return m_DiscreteValues; } }

        #region QuantifyBase Overrides
        public override CalculatorBase Calculator
        {
            get { return m_Calculator; }
        } 
        #endregion


        public QuantifyHistogram(CalculatorSourceData ResourceInfo)
            : base(ResourceInfo, "QuantifyHistogram")
        {
            m_DiscreteValues = m_Subject.CreateEntry<bool>("DiscreteValues", true);
            ArrayList selectorNames = new ArrayList();
            selectorNames.Add(SelectorName.Channels);
            selectorNames.Add(SelectorName.ROIs);
            // The results are keyed by both the channel and ROI selectors and carry the
            // calculator's result name before the calculator is built on them.
            QuantificationResults results = base.m_ResultsCollection.CreateQuantificationResults(selectorNames);
            results.Name = CalculatorHistogram.CalculatorResultName;
            m_Calculator = new CalculatorHistogram(base.m_ResourceInfo, results, this.PreventUpdate);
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
