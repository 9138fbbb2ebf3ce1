/*
 * Keeps the event markers of a result collection in step with the acquisition-events attachment of
 * the current collection or image series. CheckParentCollection loads the attachment for a data
 * container, recomputes each event's time relative to the earliest timestamp, adds trigger-out
 * events derived from the image timestamps, and publishes the list together with the element's ID.
 * When the markers entry changes, OnUpdateObserver writes the events back as the attachment of
 * that element. Data container change messages naming the current element cause a reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SoftwarePatterns;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.Attachments;
using System.Windows.Forms;
using System.Resources;

namespace Quantification
{
public class QuantifyEventMarkerManager : IDisposable
{
	private DMObject m_CurrentColectionOrSeries;
	private QuantificationResultsCollection m_ResultCollection;
	private IObserver m_Observer;

	public QuantifyEventMarkerManager(QuantificationResultsCollection ResultCollection)
	{
		m_ResultCollection = ResultCollection;
		m_Observer = SubjectManager.CreateObserver("QuantifyEventMarkerManager");
		m_Observer.UpdateEvent += new ObserverUpdateHandler(OnUpdateObserver);
		m_Observer.Register(m_ResultCollection.EventMarkers.SubjectEntry);
		PostMessage_DataContainerChange.GetHandler().Event += new PostMessageChangeHandler(OnDataManagerUpdate);
	}

	private void OnUpdateObserver(object sender, EventArgs e)
	{
		try
		{
			// The write-back happens only when the markers carry the current element's ID, so
			// markers published for another element are never attached to this one.
			if ((m_CurrentColectionOrSeries != null) && (m_ResultCollection.EventMarkers.EventsID == m_CurrentColectionOrSeries.ElementID))
			{
				AcquisitionEventsAttachment events = new AcquisitionEventsAttachment();
				events.EventList = m_ResultCollection.EventMarkers.Events;
				m_CurrentColectionOrSeries.SetAttachment(events, true);
			}
		}
		catch(Exception ex)
		{
			DebugTracer er = new DebugTracer();
			er.Write(ex);
			er.Trace();
		}
	}

	/// <summary>
	/// EventsID is left as it was; only the events and the current element are cleared.
	/// </summary>
	public void Reset()
	{
		m_ResultCollection.EventMarkers.Events = new List<AcquisitionEvent>();
		m_CurrentColectionOrSeries = null;
	}

	/// <summary>
	/// Only collections get trigger-out events; for a single image series the cast gives null and
	/// nothing is added. For each image node up to three kinds are added: a start event, one event
	/// per sync pulse, and an end event, all timed against the collection's timestamp.
	/// </summary>
	private void AddTriggerOutEvents(List<AcquisitionEvent> events)
	{
		try
		{
            DMCollection collection = m_CurrentColectionOrSeries as DMCollection;
			if (collection != null)
			{
                List<DCNode> nodeList = ExperimentManager.CreateInputList(collection.ElementID, typeof(DMImage), false);
				foreach (DCNode node in nodeList)
				{
					DMTriggerOutValues triggerOutValues = node.TriggerOutValues;
					if (triggerOutValues.OutTriggerOnSeriesStart > -1)
					{
                        ArrayList time = node.TimeStampList;
						if (time.Count > 0)
						{
							double startTime = 0;
                            TimeSpan deltaTime = ((DateTime)time[0]).Subtract(collection.GetTimeStamp());
							// Example: first image timestamp 2.5 s after the collection timestamp
							// with a start delta of 0.5 s gives an event at 2.0 s.
							startTime = deltaTime.TotalSeconds - triggerOutValues.OutTriggerOnStartDeltaTime;
							AcquisitionEvent aEvent = new AcquisitionEvent();
							aEvent.Name = "On Start OUT" + (triggerOutValues.OutTriggerOnSeriesStart - 3);
							aEvent.FileTime = collection.GetTimeStamp().AddSeconds(startTime).ToFileTime();
							aEvent.Type = EventMarkerType.OutTrigger;
							aEvent.Description = "";
							aEvent.RelativeTime = startTime;

							if (!ContainsEvent(events, aEvent))
							{
								events.Add(aEvent);
							}
						}
					}
					if (triggerOutValues.OutTrigger > -1)
					{
						int startOffset = triggerOutValues.SyncOutTriggerStartOffset;
						int pulseCount = triggerOutValues.SyncOutTriggerPulseCount;
						int cylceCount = triggerOutValues.SyncOutTriggerCycle;
						int counter = 0;
						
						// A cycle count below 1 is treated as 1 and a negative pulse count as
						// unlimited; the start offset is taken as one-based and turned into an
						// index no lower than 0.
						if (cylceCount < 1)
						{
							cylceCount = 1;
						}
						if (pulseCount < 0)
						{
							pulseCount = int.MaxValue;
						}

						startOffset = Math.Max(0, startOffset - 1);

						ArrayList time = node.TimeStampList;
						if (time.Count > 0)
						{
							// Example: start offset 3, cycle 2, two channels gives indices 2, 6,
							// 10 and so on, since each step is cycle count times channel count; a
							// pulse count of 2 stops after indices 2 and 6.
							for (int i = startOffset;( i < time.Count) && (counter < pulseCount);)
							{
								double newTime = 0;
								if ((i < time.Count) && i >= 0)
								{
                                    TimeSpan deltaTime = ((DateTime)time[i]).Subtract(collection.GetTimeStamp());
									newTime = deltaTime.TotalSeconds - triggerOutValues.SyncOutTriggerDeltaTime;
									AcquisitionEvent aEvent = new AcquisitionEvent();
									aEvent.Name = string.Format("OUT {0:D}", triggerOutValues.OutTrigger - 3);
									aEvent.FileTime = collection.GetTimeStamp().AddSeconds(newTime).ToFileTime();
									aEvent.Type = EventMarkerType.OutTrigger;
									aEvent.Description = "";
									aEvent.RelativeTime = newTime;

									if (!ContainsEvent(events, aEvent))
									{
										events.Add(aEvent);
									}
									counter++;
								}
								i += cylceCount * node.ImageDescription.NumberOfChannels;
							}
						}
					}
					if (triggerOutValues.OutTriggerOnSeriesEnd > -1)
					{
						ArrayList time = node.TimeStampList;
						if (time.Count > 0)
						{
							// The end event uses the last timestamp as is, with no delta
							// subtracted, and takes its FileTime straight from that timestamp.
							DateTime lastTimestamp = (DateTime)time[time.Count -1];
                            TimeSpan lastTimeSpan = lastTimestamp.Subtract(collection.GetTimeStamp());
							double lastTime = lastTimeSpan.TotalSeconds;
							AcquisitionEvent aEvent = new AcquisitionEvent();
							aEvent.Name = "On End OUT " + (triggerOutValues.OutTriggerOnSeriesEnd - 3);
							aEvent.FileTime = lastTimestamp.ToFileTime();
							aEvent.Type = EventMarkerType.OutTrigger;
							aEvent.Description = "";
							aEvent.RelativeTime = lastTime;

							if (!ContainsEvent(events, aEvent))
							{
								events.Add(aEvent);
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			DebugTracer er = new DebugTracer();
			er.Write(ex);
			er.Trace();
		}
	}

	/// <summary>
	/// Two events count as the same when their FileTime values are equal; names and types are not
	/// compared.
	/// </summary>
	private bool ContainsEvent(List<AcquisitionEvent> events, AcquisitionEvent AE)
	{
		foreach (AcquisitionEvent e in events)
		{
			if (AE.FileTime == e.FileTime)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the collection's own timestamp when it has one; otherwise returns the earliest first
	/// timestamp among its image nodes, or DateTime.MinValue when none of them has a timestamp.
	/// </summary>
	public static DateTime GetFirstTimeStamp(DMObject CollectionOrSeries)
	{
		DateTime firstTime = DateTime.MinValue;

		DMCollection collection = CollectionOrSeries as DMCollection;
		if ((collection != null) && (collection.HasTimeStamp()))
		{
			firstTime = collection.GetTimeStamp();
		}
		else
		{
            List<DCNode> nodeList = ExperimentManager.CreateInputList(CollectionOrSeries.ElementID, typeof(DMImage), false);
			foreach (DCNode node in nodeList)
			{
				if (node.TimeStampList.Count > 0)
				{
					DateTime newTime = (DateTime)node.TimeStampList[0];
					if (firstTime == DateTime.MinValue)
					{
						firstTime = newTime;
					}
					else
					{
						if (firstTime > newTime)
						{
							firstTime = newTime;
						}
					}
				}
			}
		}
		return firstTime;
	}

	public void CheckParentCollection(int DataContainerID)
	{
		try
		{
			// The markers entry is unregistered while it is rewritten below and registered again
			// in the finally block, even if loading fails.
			m_Observer.UnRegister(m_ResultCollection.EventMarkers.SubjectEntry);
			// A different container ID drops the current element; an ID of 0 then leaves none
			// selected.
			if ((m_CurrentColectionOrSeries != null) && (DataContainerID != m_CurrentColectionOrSeries.GetElementID()))
			{
				m_CurrentColectionOrSeries = null;
			}
			if ((m_CurrentColectionOrSeries == null) && (DataContainerID != 0))
			{
				DCNode actualNode = ExperimentManager.GetNode(DataContainerID);
				// Only collection and image nodes are accepted; any other node type or a missing
				// node clears the selection.
				if ((actualNode != null) && ((actualNode.Type == typeof(DMCollection)) || (actualNode.Type == typeof(DMImage))))
				{
					m_CurrentColectionOrSeries = actualNode.GetDataContainerElement();
				}
				else
				{
					m_CurrentColectionOrSeries = null;
				}
			}

			if (m_CurrentColectionOrSeries != null)
			{
				AcquisitionEventsAttachment events = new AcquisitionEventsAttachment();
				m_CurrentColectionOrSeries.GetAttachment(events);
                DateTime firstTime = GetFirstTimeStamp(m_CurrentColectionOrSeries);
                // Relative times are recomputed only when a first timestamp was found; otherwise
                // the stored values are kept.
                if (firstTime > DateTime.MinValue)
				{
					foreach (AcquisitionEvent e in events.EventList)
					{
						DateTime time = DateTime.FromFileTime(e.FileTime);
						TimeSpan span = time.Subtract(firstTime);
						e.RelativeTime = span.TotalSeconds;
					}
				}
				AddTriggerOutEvents(events.EventList);
				m_ResultCollection.EventMarkers.Events = events.EventList;
				m_ResultCollection.EventMarkers.EventsID = m_CurrentColectionOrSeries.ElementID;
			}
			else
			{
				// With no element the markers are reset to ID 0 and an empty list.
				m_ResultCollection.EventMarkers.EventsID = 0;
				m_ResultCollection.EventMarkers.Events = new List<AcquisitionEvent>();
			}
		}
		catch (Exception e)
		{
			DebugTracer er = new DebugTracer();
			er.Write(e);
			er.Trace();
		}
		finally
		{
			m_Observer.Register(m_ResultCollection.EventMarkers.SubjectEntry);
		}
	}

	private void OnDataManagerUpdate(object source, PostMessageArgs Args)
	{
        if (m_CurrentColectionOrSeries != null)
        {
            // Messages are ignored while no element is selected, and reload only when their ID
            // table contains the current element's ID.
            PostMessage_DataContainerChange message = (PostMessage_DataContainerChange)Args.Information;
			int elementID = m_CurrentColectionOrSeries.GetElementID();
			if (message.IDTable.Contains(elementID))
			{
				CheckParentCollection(elementID);
				SubjectManager.Update(m_Observer);
			}
        }
	}

	public void Dispose()
	{
		if (m_Observer != null)
		{
			m_Observer.UpdateEvent -= new ObserverUpdateHandler(OnUpdateObserver);
			m_Observer.Dispose();
		}
		// The static handler must be removed, or the handler would keep reaching this disposed
		// manager; a new delegate for the same method and instance removes the one added in the
		// constructor.
		PostMessage_DataContainerChange.GetHandler().Event -= new PostMessageChangeHandler(OnDataManagerUpdate);
	}
}
}
