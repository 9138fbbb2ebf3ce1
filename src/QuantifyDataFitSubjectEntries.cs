/*
 * Creates and holds the subject entries that drive a chart data fit: the parameter vector, a
 * normalize factor, a fit trigger counter, the fit model type, the immobile fraction and
 * amplitude, and a list of fixed parameters. The range marker active, range data and auto fit
 * entries are supplied by the caller and only exposed here alongside them. Dispose releases the
 * subject this class created, not the three passed-in entries.
 */
using System;
using System.Collections;
using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
public class QuantifyDataFitSubjectEntries : System.IDisposable
{
	protected ISubject m_Subject;

	public QuantifyDataFitSubjectEntries(ITSubjectEntry<bool> seRangeMarkerActiveEntry, ITSubjectEntry<CommonDataStructures.TwoValues> seRangeDataEntry, ITSubjectEntry<bool> seAutoFitEntry)
	{
		CreateQuantifyDataFitSubject(seRangeMarkerActiveEntry, seRangeDataEntry, seAutoFitEntry);
	}

	/// <summary>
	/// Every property is assigned once, in CreateQuantifyDataFitSubject, and cannot be set from
	/// outside.
	/// </summary>
	public ITSubjectEntry<ArrayList> ParamVectorEntry { get; private set; }
	public ITSubjectEntry<double> NormalizeFactorEntry { get; private set; }
	public ITSubjectEntry<UInt32> TriggerFitEntry { get; private set; }
	public ITSubjectEntry<bool> RangeMarkerActiveEntry { get; private set; }
	public ITSubjectEntry<CommonDataStructures.TwoValues> RangeDataEntry { get; private set; }
	public ITSubjectEntry<bool> AutoFitEntry { get; private set; }
	public ITSubjectEntry<int> FitModelTypeEntry { get; private set; }
	public ITSubjectEntry<double> ImobileFraction { get; private set; }
	public ITSubjectEntry<double> ImobileAmplitude { get; private set; }
	public ITSubjectEntry<ArrayList> FixParameterArray { get; private set; }

	public void Dispose()
	{
		if (m_Subject != null)
			m_Subject.Dispose();
	}

	private void CreateQuantifyDataFitSubject(ITSubjectEntry<bool> seRangeMarkerActiveEntry, ITSubjectEntry<CommonDataStructures.TwoValues> seRangeDataEntry, ITSubjectEntry<bool> seAutoFitEntry)
	{
		m_Subject = SubjectManager.CreateSubject("ModuleQuantifyChartDataFitSubject");
		ParamVectorEntry = m_Subject.CreateEntry<ArrayList>("ParamVectorEntry", new ArrayList());
		// The normalize factor starts at 1.0, numeric entries at 0 and the list entries as empty
		// ArrayLists.
		NormalizeFactorEntry = m_Subject.CreateEntry<double>("NormalizeFactorEntry", 1.0);
		TriggerFitEntry = m_Subject.CreateEntry<UInt32>("m_TriggerFitEntry", 0);
		// These three entries belong to the caller and are stored as given, not created in
		// m_Subject.
		RangeMarkerActiveEntry = seRangeMarkerActiveEntry;
		RangeDataEntry = seRangeDataEntry;
		AutoFitEntry = seAutoFitEntry;
		FitModelTypeEntry = m_Subject.CreateEntry<int>("FitModelTypeEntry", 0);
		ImobileFraction = m_Subject.CreateEntry<double>("ImobileFraction", 0);
		ImobileAmplitude = m_Subject.CreateEntry<double>("ImobileAmplitude", 0);
		// The key given to the subject is FixParameterListEntry, which differs from the property
		// name.
		FixParameterArray = m_Subject.CreateEntry<ArrayList>("FixParameterListEntry", new ArrayList());
	}
}
}
