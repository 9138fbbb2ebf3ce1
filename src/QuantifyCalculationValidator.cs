using System;
using System.Collections.Generic;
using System.Linq;
using SoftwarePatterns;
using System.Collections;
using System.Runtime.CompilerServices;

using CommonDataStructures;

namespace Quantification
{
#region QuantifyCalculationValidator

	/// <summary>
	/// Subscribes to the ROI set, the result collection, the calculator list, the viewer input
	/// element ID and the main quantification result, and raises Update when any of them changes.
	/// </summary>
	public class QuantifyCalculationValidator : IDisposable
	{

#region Creation

		public QuantifyCalculationValidator(ITSubjectEntryReadOnly<int> ViewerInputElementIDEntry,
										 ITSubjectEntry<ObjectChangeDescription> ROISetEntry,
										 QuantificationResultsCollection ResultCollection,
										 ITSubjectEntry<ObjectChangeDescription> ResultCollectionEntry,
										 ITSubjectEntry<ArrayList> CalculatorListEntry)
		{
			m_Validator = SubjectManager.CreateValidator("QuantifyCalculationValidator");
			m_Validator.UpdateEvent += this.Update;

			m_ResultsCollection = ResultCollection;
			m_CalculatorListEntry= CalculatorListEntry;
			m_ResultCollectionEntry = ResultCollectionEntry;
			m_ROISetEntry = ROISetEntry;
			m_ViewerInputElementIDEntry = ViewerInputElementIDEntry;

			m_Validator.Register(m_ROISetEntry);
			m_Validator.Register(m_ResultCollectionEntry);
			m_Validator.Register(m_CalculatorListEntry);
			m_Validator.Register(m_ViewerInputElementIDEntry);
			m_Validator.Register(m_ResultsCollection.MainQuantResult.SubjectEntry);
		}
		#endregion

#region private Methods

		void Update(object source, EventArgs e)
		{
			ValidateCalculationResults();
		}

		/// <summary>
		/// Lists the calculators by the names of their results sets: every results set of the
		/// collection but the main one (each name once).
		/// </summary>
		void ValidateCalculationResults()
		{
			m_CalculatorsNameList.Clear();
			foreach (QuantificationResults Results in m_ResultsCollection.GetExistingQuantificationResultsByOrder())
			{
				if (Results.ID != m_ResultsCollection.MainQuantResultID && !m_CalculatorsNameList.Contains(Results.Name))
					m_CalculatorsNameList.Add(Results.Name);
			}
			UpdateEntries(m_CalculatorListEntry, m_CalculatorsNameList, SelectorName.Other, "");
		}

		/// <summary>
		/// Adjusts the given quantificationresults list by removing all expired entries and adding new ones. 
		/// </summary>
		void UpdateEntries(ITSubjectEntry<ArrayList> Entry, ArrayList NewCalculatorList, string SelectorName, string CalculatorType)
		{
			// Keyed by calculator name, so two entries with the same name in the current list make
			// Hashtable.Add throw.
			Hashtable OldCalcuators= new Hashtable();
			// A copy: the entry's list may be shared with other entries (the chart's selection
			// lists start with one list).
			ArrayList CurrentList = (ArrayList)m_CalculatorListEntry.Value.Clone();
			foreach (CalculatorInfo Info in CurrentList)
			{
				OldCalcuators.Add(Info.name,Info);
			}
			//Now move the same entries to the new list and removed the identified entries from the 
			CurrentList.Clear();
			// The new list keeps the order of NewCalculatorList, and entries whose name is already
			// known keep their earlier settings. Names that are not in NewCalculatorList are
			// dropped.
			foreach (string Name in NewCalculatorList)
			{
				if (OldCalcuators.Contains(Name))
				{
					CurrentList.Add((CalculatorInfo)OldCalcuators[Name]);
					OldCalcuators.Remove(Name);
				}
				else
				{
					// A calculator seen for the first time starts with Selection 1 and calculator
					// type eNone. The CalculatorType argument is not used here.
					CalculatorInfo NewCalculatorInfo = new CalculatorInfo(); 
					NewCalculatorInfo.SelectorName = SelectorName;
					NewCalculatorInfo.CalculatorType = EROIChannelCalculatorType.eNone;
					NewCalculatorInfo.name = Name;
					NewCalculatorInfo.Selection = 1;
					CurrentList.Add(NewCalculatorInfo);
				}
			}
			Entry.Value = CurrentList;
		}


#endregion

#region IDisposable Member

		/// <summary>
		/// Can be called more than once, because the validator is only released while it is not
		/// null.
		/// </summary>
		public void Dispose()
		{
			if (m_Validator != null)
			{
				m_Validator.UpdateEvent -= this.Update;
				m_Validator.Dispose();
				m_Validator = null;
			}
		}

#endregion

#region private members

		IValidator m_Validator;

		ITSubjectEntry<ArrayList>  m_CalculatorListEntry;
		ITSubjectEntry<ObjectChangeDescription> m_ResultCollectionEntry;
		ITSubjectEntry<ObjectChangeDescription> m_ROISetEntry;
		ITSubjectEntryReadOnly<int> m_ViewerInputElementIDEntry;


		QuantificationResultsCollection m_ResultsCollection;
		ArrayList m_CalculatorsNameList = new ArrayList();	

#endregion

	}
#endregion
}
