/*
 * Sets up PSF analysis. It creates a QuantifyPSFSubjectNode of peak-finder and display settings, a
 * results set split by channel and ROI named "Analyse PSF", and a CalculatorPSF that receives
 * both. QuantifyPSFSubjectNode holds those settings as subject entries with fixed defaults.
 */
using System.Collections;

using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
    /// <summary>
    /// Wie Quantify, jedoch behinhaltetd die zusätzlichen Parameter von QuantifyPSFSubjectNode Parameters 
    /// </summary>
    public class QuantifyPSF : QuantifyBase
    {
        private CalculatorPSF                                   m_Calculator;
        /// <summary>
        /// The same node object is exposed through Parameters and given to the calculator, so both
        /// work on one set of entries.
        /// </summary>
        private QuantifyPSFSubjectNode                          m_Parameters;

        public QuantifyPSFSubjectNode Parameters
        {
            get { return m_Parameters; }
        }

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

        #region QuantifyBase Overrides
        public override CalculatorBase Calculator
        {
            get { return m_Calculator; }
        } 
        #endregion

        public QuantifyPSF(CalculatorSourceData ResourceInfo)
            : base(ResourceInfo, "QuantifyPSF")
        {
            m_Parameters = new QuantifyPSFSubjectNode();
            ArrayList selectorNames = new ArrayList();
            selectorNames.Add(SelectorName.Channels);
            selectorNames.Add(SelectorName.ROIs);
            // Results are keyed by channel and ROI and are named before the calculator is built on
            // them.
            QuantificationResults results = base.m_ResultsCollection.CreateQuantificationResults(selectorNames);
            results.Name = "Analyse PSF";
            m_Calculator = new CalculatorPSF(base.m_ResourceInfo, results, m_Parameters, this.PreventUpdate);
        }

        /// <summary>
        /// Disposes the calculator before the base class; the parameter node is not disposed here.
        /// </summary>
        public override void Dispose()
        {
            m_Calculator.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Groups the PSF settings as named subject entries under one subject node.
    /// </summary>
    public class QuantifyPSFSubjectNode : SubjectNode
    {
        public ITSubjectEntry<EPSFAverageProjectionMode> AverProjectionMode;

        public ITSubjectEntry<double>   PeakFinder_Threshold;

        public ITSubjectEntry<uint>     PeakFinder_Width;

        public ITSubjectEntry<bool>     Show_Threshold;
        public ITSubjectEntry<bool>     Show_HalfMaxima;
        public ITSubjectEntry<bool>     Show_Weight;

        public QuantifyPSFSubjectNode()
            : base("QuantifyPSFSubjectNode")
        {
            // Defaults are horizontal average projection, peak-finder threshold 50 (a float
            // literal widened to double), width 3 and all display flags off. Only the projection
            // mode entry is created with a log-file trace.
            AverProjectionMode      = m_Subject.CreateEntryWithLogFileTrace<EPSFAverageProjectionMode>("AverProjectionMode", EPSFAverageProjectionMode.eHorizontal);
            PeakFinder_Threshold    = m_Subject.CreateEntry<double>("PeakFinder_Threshold", 50.0f);
            PeakFinder_Width        = m_Subject.CreateEntry<uint>("PeakFinder_Width", 3);
            Show_Threshold          = m_Subject.CreateEntry<bool>("Show_Threshold", false);
            Show_HalfMaxima         = m_Subject.CreateEntry<bool>("Show_HalfMaxima", false);
            Show_Weight             = m_Subject.CreateEntry<bool>("Show_Weight", false);
        }
    }
}
