/*
 * Defines the PSF result table as three fixed groups of six entries, one group per reported peak,
 * which CalculatePSF fills by index.
 */
using System;
using CommonDataStructures;
using SoftwarePatterns;
using ResLibrary.ViewModel;

namespace Quantification
{
    public class Table_PSF : Table
    {
        public struct PeakTable
        {
            public TableEntry_Common Description;
            public TableEntry_Common MaxValue;
            public TableEntry_Common RatioToMainPeak;
            public TableEntry_Common DistanceToMainPeak;
            public TableEntry_Common FWHM;
            public TableEntry_Common DistanceToMainInPixel;         
        }

        /// <summary>
        /// Holds three groups, which callers index with 0 to 2.
        /// </summary>
        public PeakTable[] Peaks = new PeakTable[3];
        
        public Table_PSF()
            : base(1)
        {
          for (int i = 0; i < 3; ++i)
            {
                // The localized prefix is formatted with the 1-based peak number and put in front
                // of every entry label of that group.
                string peakPrefix = String.Format(LanguageService.Instance.GetLocalizedString("PeakFormat"), i + 1);

                PeakTable l_PeakTable = new PeakTable();
                l_PeakTable.Description = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakDescription"), false);
                l_PeakTable.MaxValue = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakMaxValue"), false);
                l_PeakTable.RatioToMainPeak = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakRatioToMainPeak"), false);
                l_PeakTable.DistanceToMainPeak = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakDistanceToMainPeak"), false);
                l_PeakTable.DistanceToMainInPixel = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakPixelDistanceToMainPeak"), false);
                l_PeakTable.FWHM = CreateCommonEntry(peakPrefix + LanguageService.Instance.GetLocalizedString("PeakFWHM"), false);
                Peaks[i] = l_PeakTable;
            }
        }        

    }
}
