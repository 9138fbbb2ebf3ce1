/*
 * Builds the fit results for one source result and turns a fitted parameter vector into a one-row
 * table of amplitudes, time constants and final value. The calculator creates a Fit result
 * carrying the source's selectors, with a Fit Table result in a separate results collection. It
 * registers its observer on the source object and on the results collection.
 */
using System;


using LMSDataContainerWrapper;
using CommonDataStructures;
using SoftwarePatterns;

namespace Quantification
{
	public class Table_DataFit : Table
	{
		public TableEntry_Common Tau1;
		public TableEntry_Common Tau2;
		public TableEntry_Common Amplitude1;
		public TableEntry_Common Amplitude2;
		public TableEntry_Common InfinityValue;

		public Table_DataFit()
			: base(1)
		{
			Amplitude1 = CreateCommonEntry("Amplitude1", false);
			Tau1 = CreateCommonEntry("Tau1", false);
			Amplitude2 = CreateCommonEntry("Amplitude2", false);
			Tau2 = CreateCommonEntry("Tau2", false);
			InfinityValue = CreateCommonEntry("Final Value", false);
		}
	}

    public class QuantifyStandardFitCalculator : QuantifyBaseFitCalculator
    {
        public QuantifyStandardFitCalculator(IQuantificationResults results, 
											 IQuantificationResults TablesFitResults, 
											 ResultObject resultObject,
											 QuantifyDataFitSubjectEntries subjectEntries)
            : base(subjectEntries)
        {
			m_Results = results as QuantificationResults;

			m_TableFitResults = TablesFitResults as QuantificationResults;

            m_ResultObject = resultObject;

            m_FitResult = m_Results.CreateResultObject(m_ResultObject.SelectorMap, "Fit");
            foreach (string selectorName in m_ResultObject.SelectorMap.Keys)
            {
                m_FitResult.SetSelectorColor(selectorName, QuantificationColor.FitCalculator);
            }

			m_TableResult = m_TableFitResults.CreateResultObject(m_ResultObject.SelectorMap, "Fit Table");

            m_Observer.Register(m_ResultObject.SubjectEntry);
            m_Observer.Register(m_Results.SubjectEntry);
        }

		protected override Table CreateTable(double[] ParamVector)
		{
			// Every table this calculator produces comes from CreateStandardTable.
			return CreateStandardTable(ParamVector);
		}

		protected override void OnCalculateCoefficiens(IGraph RawGraph)
		{
			base.OnCalculateCoefficiens(RawGraph);
		}

        protected override IGraph PrepareGraphToFit()
        {
            return base.PrepareGraphToFit();
        }

		private Table CreateStandardTable(double[] ParamVector)
		{
			// Amplitudes and the final value are scaled by this factor; times are not.
			double normFactor = m_SubjectEntries.NormalizeFactorEntry.Get();

			Table_DataFit table = new Table_DataFit();

			// Every cell stays "-" unless the vector has exactly 3 or 5 entries; values are
			// rounded to 4 decimals, times in seconds.
			table.Amplitude1.Set("-");
			table.Tau1.Set("-");
			table.InfinityValue.Set("-");
			table.Amplitude2.Set("-");
			table.Tau2.Set("-");

			double FinalValue = 1;

			if (ParamVector != null)
			{
				if (ParamVector.Length == 3)
				{
					// Three parameters: final value is parameter 2, the value the curve tends to.
					FinalValue = ParamVector[2];

					table.Amplitude1.SetValue(Math.Round(ParamVector[0] * normFactor, 4), "");
					table.Tau1.SetValue(Math.Round(ParamVector[1], 4), "s");
					table.InfinityValue.SetValue(Math.Round(FinalValue * normFactor, 4), "");
				}

				if (ParamVector.Length == 5)
				{
					// Five parameters add a second term and both amplitudes change sign: [0.5, 1,
					// 0.2, 0.3, 4] with factor 10 gives Amplitude1 -5, Amplitude2 -3 and Tau2 4 s.
					FinalValue = ParamVector[2];

					table.Amplitude1.SetValue(Math.Round(ParamVector[0] * normFactor * -1, 4), "");
					table.Tau1.SetValue(Math.Round(ParamVector[1], 4), "s");
					table.InfinityValue.SetValue(Math.Round(FinalValue * normFactor, 4), "");

					table.Amplitude2.SetValue(Math.Round(ParamVector[3] * normFactor * -1, 4), "");
					table.Tau2.SetValue(Math.Round(ParamVector[4], 4), "s");
				}
			}

			return table;
		}
    }
}
