/*
 * Defines a result table of line-profile statistics and a single-frame calculator for line-family
 * ROIs. The calculator keeps an oversampling entry and passes it, with the per-frame arguments
 * from the base class, to each line-profile sub-calculator it creates.
 */
using System;
using CommonDataStructures;
using ImageProcessing;
using LMSDataContainerWrapper;
using SoftwarePatterns;

namespace Quantification
{
    #region Definition of Result Tables

    /// <summary>
    /// Definition for result table Line Profile
    /// </summary>
    internal class Table_LineProfile : Table
    {
        /// <summary>
        /// Each field is assigned once in the constructor, and the entry object it holds is how
        /// callers reach that statistic in the table.
        /// </summary>
        public TableEntry_Common PhysicalLength;
        public TableEntry_Common NumberOfPixels;
        public TableEntry_Common Mean;
        public TableEntry_Common Variance;
        public TableEntry_Common Standard_Deviation;
        public TableEntry_Common Average_Deviation;
        public TableEntry_Common MaxAmplitude;
        public TableEntry_Common MinAmplitude;
        public TableEntry_Common PosMax;
        public TableEntry_Common PosMin;
        public TableEntry_Common CenterOfMassPos;
        public TableEntry_Common MaxPeak;
        public TableEntry_Common MaxValley;

        /// <summary>
        /// These two entries share the same localized label and differ only in the flag passed to
        /// CreateCommonEntry.
        /// </summary>
        public TableEntry_Common RoiPixelCount;
        public TableEntry_Common RoiLength;

        public Table_LineProfile()
            : base(1)
        {
            
            // Every label comes from the language service at construction time, so it follows the
            // language active when the table is built. The entries are created in this order,
            // which differs from the field order: PosMax comes before MinAmplitude.
            PhysicalLength = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("SumProcessedPixelLength"), false);
            NumberOfPixels = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("SumProcessedPixel"), false);
            Mean = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MeanValue"), false);
            Variance = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("Variance"), false);
            Standard_Deviation = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("StandardDeviationRMS"), false);
            Average_Deviation= CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("AverageDeviation"), false);
            MaxAmplitude = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaxAmplitude"), false);
            PosMax = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaxPosition"), false);
            MinAmplitude = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MinAmplitude"), false);
            PosMin = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MinPosition"), false);
            CenterOfMassPos = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("CenterOfMassPos"), false);
            MaxPeak = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaximumPeak"), false);
            MaxValley = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("MaximumValley"), false);
            // This is the only entry created with the flag set to true. All the others pass false.
            RoiPixelCount = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROILength"), true);
            RoiLength = CreateCommonEntry(ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ROILength"), false);
        }
    }

    #endregion Definition of Result Tables

    #region Calculator

    public class CalculatorLineProfile : CalculatorSingleFrame
    {
        /// <summary>
        /// Shared oversampling setting. Because it is held by interface reference, every
        /// sub-calculator built by this instance receives the same entry object.
        /// </summary>
        private ITSubjectEntry<uint> m_OverSampling;

        /// <summary>
        /// The base is fixed to the line family, so this calculator handles line and polyline ROIs.
        /// preventUpdateEntry is optional and defaults to null.
        /// </summary>
        public CalculatorLineProfile(CalculatorSourceData ResourceInfoData, QuantificationResults Results, ITSubjectEntry<uint> Oversampling, ITSubjectEntry<bool> preventUpdateEntry = null)
            : base(QuanificationLogic.LineQuantificationROIs, ResourceInfoData, Results, preventUpdateEntry, true)
        {
            // Stored only so CreateSubCalculator can pass it on. It is not checked for null here.
            m_OverSampling = Oversampling;
        }

        /// <summary>
        /// Builds a SubCalculatorLineProfile from the stored oversampling entry followed by every
        /// base-supplied argument, unchanged and in the same order.
        /// </summary>
        protected override SubCalculatorSingleFrame CreateSubCalculator(int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID, DimensionVector<UInt64> currentDimePos, CommonDataStructures.SISystem.LMSQuantityConfiguration systemOfUnits)
        {
            return new SubCalculatorLineProfile(m_OverSampling ,multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits);
        }

        /// <summary>
        /// Static, so one name string is shared by all calculator instances.
        /// </summary>
        public static string CalculatorResultName = "Line Profile";
    }
    #endregion
}
