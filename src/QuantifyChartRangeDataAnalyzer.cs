/*
 * Keeps one QuantificationResultsObserver alive for each current set of quantification results
 * while the range marker is active, and none while it is not. The constructor registers a single
 * subject observer on the chart range data, the stack profile results entry, the viewer's current
 * image and the range marker active state, then builds the result list and the observers. A change
 * of the stack profile results re-reads the ordered result list and then rebuilds the observers; a
 * change of the range marker state only rebuilds them.
 */
using System;
using System.Collections;
using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
public class QuantifyChartRangeDataAnalyzer : IDisposable
{
	protected IObserver m_Observer;
	protected ITSubjectEntry<CommonDataStructures.TwoValues> m_RangeDataEntry;
	protected ArrayList m_CurrentQuantificationResults = new ArrayList();
	protected ArrayList m_ObserverList = new ArrayList();

	public QuantifyChartRangeDataAnalyzer()
	{
		m_Observer = SubjectManager.CreateObserver("QuantifyChartRangeDataAnalyzer");
		m_Observer.UpdateEvent += new ObserverUpdateHandler(OnUpdate);
		m_RangeDataEntry = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries.ChartCommonRangeData;
		m_Observer.Register(m_RangeDataEntry);
		m_Observer.Register(QuanificationLogic.Instance.StackProfileResults.SubjectEntry);
		m_Observer.Register(QuanificationLogic.Instance.SourceData.ViewerCurrentImage);
		m_Observer.Register(QuantificationSubjectNode.Instance.RangeMarkerActiveState);

		// RegisterQuantificationResults has to run before UpdateObservers, because UpdateObservers
		// creates its observers from m_CurrentQuantificationResults.
		RegisterQuantificationResults();
		UpdateObservers();
	}

	private void OnUpdate(object source, EventArgs e)
	{
		if (m_Observer.HasEntryChanged(QuanificationLogic.Instance.StackProfileResults.SubjectEntry))
		{
			// The result list is refreshed first, so the rebuilt observers wrap the new results
			// rather than the old ones.
			RegisterQuantificationResults();
			UpdateObservers();
		}
		if (m_Observer.HasEntryChanged(QuantificationSubjectNode.Instance.RangeMarkerActiveState))
		{
			UpdateObservers();
		}
	}

	private void DestroyObservers()
	{
		foreach (QuantificationResultsObserver observer in m_ObserverList)
		{
			observer.Dispose();
		}
		m_ObserverList.Clear();
	}

	private void UpdateObservers()
	{
		// Every call disposes all existing observers first, so repeated updates never leave two
		// observers on the same result; with the marker inactive the list simply stays empty.
		DestroyObservers();
		bool bRangeMarkerActive = QuantificationSubjectNode.Instance.RangeMarkerActiveState.Get();
		if (bRangeMarkerActive) //true
		{
			foreach (QuantificationResults result in m_CurrentQuantificationResults)
			{
				QuantificationResultsObserver qro = new QuantificationResultsObserver(result);
				m_ObserverList.Add(qro);
			}
		}
	}

	private void RegisterQuantificationResults()
	{
		ArrayList newList = QuanificationLogic.Instance.StackProfileResults.GetExistingQuantificationResultsByOrder();

		// Both the entry of each old result set and the entries of its result objects are
		// unregistered; only the sets' own entries are registered again below.
		foreach (QuantificationResults qr in m_CurrentQuantificationResults)
		{
			m_Observer.UnRegister(qr.SubjectEntry);
			foreach (ResultObject ro in qr.GetAllResultObjects())
			{
				m_Observer.UnRegister(ro.SubjectEntry);
			}
		}
		
		m_CurrentQuantificationResults.Clear();
		foreach (QuantificationResults newQr in newList)
		{
			m_Observer.Register(newQr.SubjectEntry);
			m_CurrentQuantificationResults.Add(newQr);
		}
	}

	/// <summary>
	/// Observers are disposed before the subject observer, and the handler is detached so no
	/// further update can rebuild them.
	/// </summary>
	public void Dispose()
	{
		DestroyObservers();
		if (m_Observer != null)
		{
			m_Observer.UpdateEvent -= OnUpdate;
			m_Observer.Dispose();
			m_Observer = null;
		}
	}
}
}
