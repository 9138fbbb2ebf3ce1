using System;
using System.Collections;

using SoftwarePatterns;
using CommonDataStructures;

namespace Quantification
{
	/// <summary>
	/// Summary description for QuantifyOnlineStackProfile.
	/// </summary>
	public class QuantifyOnlineStackProfile : QuantifyBase
	{
		/// <summary>
		/// Online time-series profile during acquisition. It can run standalone or feed an external
		/// results collection in the background.
		/// </summary>
		private				CalculatorOnlineStackProfile			m_OnlineCalculator;	
		private				SoftwarePatterns.IValidator				m_Validator;	
		private				SoftwarePatterns.ITSubjectEntryReadOnly<uint>	m_AcquisitionCurrentDCImageID;
		private				SoftwarePatterns.ITSubjectEntryReadOnly<uint>	m_AcquisitionCurrentDCParentID;
		private				SoftwarePatterns.ITSubjectEntryReadOnly<uint>	m_AcquisitionCurrentInFramePos;
		private				SoftwarePatterns.ITSubjectEntry<bool>				m_OnlineCalcEnabled;

		/// <summary>
		/// Either this module's own collection or the external one. Event markers are written
		/// there.
		/// </summary>
		private				QuantificationResultsCollection			m_TiggermarkerResultsCollection;
		private				QuantifyEventMarkerManager				m_EventMarkerManager;


		public ITSubjectEntryReadOnly<int> CurrentImage
		{
			get{ return m_ResourceInfo.ViewerCurrentImage;}	
		}

		public ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions
		{
			get{ return m_ResourceInfo.ViewerDimPositions;}	
		}

		public ITSubjectEntry<ObjectChangeDescription> ROISet
		{
			get{ return m_ResourceInfo.ROISetEntry;}	
		}

		#region properties
		/// <summary>
		/// Returns the collection that owns the calculator's results, which is the external
		/// collection when one was given.
		/// </summary>
		public override QuantificationResultsCollection ResultsCollection
		{
			get{ return m_OnlineCalculator.Results.OwnerCollection;}	
		}

		public QuantificationResults ROIChannelResults
		{
			get{ return m_OnlineCalculator.Results;}	
		}

		public bool ClearResultsOnDisable
		{
			get {return m_OnlineCalculator.ClearResultsOnDisable;}
			set {m_OnlineCalculator.ClearResultsOnDisable = value;}
		}

		public bool SetFirstTimePointToZero
		{
			get {return m_OnlineCalculator.SetFirstTimePointToZero;}
			set {m_OnlineCalculator.SetFirstTimePointToZero = value;}
		}
		#endregion

		#region QuantifyBase Overrides
		public override CalculatorBase Calculator
		{
			get{ return m_OnlineCalculator;}	
		}
		#endregion

		public QuantifyOnlineStackProfile(	CalculatorSourceData ResourceInfo, 
											ITSubjectEntryReadOnly<uint> AcquisitionCurrentDCParentID, 
											ITSubjectEntryReadOnly<double> AcquisitionLiveClock,
											QuantificationResultsCollection ExternalResultsCollection) 
																		: base(ResourceInfo, "QuantifyOnlineStackProfile")
		{
			// The entry is named "OfflineCalcEnabled" but holds the online enable flag. Only
			// OnUpdateWorkDimValidator sets it.
			m_OnlineCalcEnabled = m_Subject.CreateEntry<bool>("OfflineCalcEnabled", false); 
			m_AcquisitionCurrentDCImageID = ResourceInfo.AcquisitionCurrentDCImageID;
			m_AcquisitionCurrentDCParentID = AcquisitionCurrentDCParentID;
			m_AcquisitionCurrentInFramePos = ResourceInfo.AcquisitionCurrentInFramePos;
			m_TiggermarkerResultsCollection = m_ResultsCollection;

			ArrayList selectorNames = new ArrayList();
			selectorNames.Add(SelectorName.Channels);
			selectorNames.Add(SelectorName.ROIs);

			QuantificationResults res = null;

			//ExternalResultsCollection is != null when QuantifyOnlineStackProfile is called in the background
			//to track intensities vs time for the mini FRAP (and maybe other modules in the future).
			if(ExternalResultsCollection != null)
			{
				res = (QuantificationResults)ExternalResultsCollection.MainQuantResult;
                // Event markers go to the external collection so they appear next to the
                // background measurement.
                m_TiggermarkerResultsCollection = ExternalResultsCollection;
			}
			else
			{
                res = m_ResultsCollection.CreateQuantificationResults(selectorNames);
			}

			m_EventMarkerManager = new QuantifyEventMarkerManager(m_TiggermarkerResultsCollection);
			m_Validator = SubjectManager.CreateValidator("QuantifyStackProfileWorkDimValidator");
			m_Validator.UpdateEvent += OnUpdateWorkDimValidator;
			m_Validator.Priority -= 1; //lower the validator priority, because we want to be notified after ViewerInputElementID has been updated
			m_Validator.Register(m_ResourceInfo.ViewerInputElementID);
			m_Validator.Register(m_AcquisitionCurrentDCImageID);

			//m_AcquisitionCurrentDCParentID is null for normal pqp measurements
			//and not null for FRAP online measurement for the mini FRAP.
			if(m_AcquisitionCurrentDCParentID != null)
			{
				m_Validator.Register(m_AcquisitionCurrentDCParentID);
			}

			if(m_ResourceInfo.CalculationEnabledEntry != null)
			{
				m_Validator.Register(m_ResourceInfo.CalculationEnabledEntry);
			}

			CalculatorSourceData resourceInfo = this.m_ResourceInfo;
			
			// The parent enable entry was registered on the validator above. From here on the
			// calculator sees only the derived flag.
			resourceInfo.CalculationEnabledEntry = m_OnlineCalcEnabled;
			m_OnlineCalculator = new CalculatorOnlineStackProfile(
																	resourceInfo,
																	res,
																	m_AcquisitionCurrentInFramePos, 
																	ResourceInfo.AcquisitionCurrentChannelMask,
																	AcquisitionLiveClock,
																	this.PreventUpdate);

			// The calculator writes markers into the positions list of the results set it fills.
			m_OnlineCalculator.PositionMarkers = res.PositionMarkers;

		}
		
		#region Dispose

		public override void Dispose()
		{
			m_OnlineCalculator.Dispose();

			if (m_Validator != null)
			{
				m_Validator.UpdateEvent     -=OnUpdateWorkDimValidator;

				m_Validator.Dispose();
				m_Validator = null;
			}

			if(m_EventMarkerManager != null)
			{
				m_EventMarkerManager.Dispose();

			}

			// Cleared outside the if, so a Dispose call on an already-disposed object leaves the
			// field null.
			m_EventMarkerManager = null;

			base.Dispose();
		}
		#endregion Dispose

		public void Reset()
		{
			m_OnlineCalculator.Reset();
		}

		private void OnUpdateWorkDimValidator(object sender, EventArgs e)
		{
			uint currentParentID = 0;
			//get the current dc parent id
			//If 0, it means that pqp measurement is NOT used for the lamp
			//so online track mode can be performed.
			//if not 0, a FRAP online measurement (for mini frap) is performed in the background.
			if(m_AcquisitionCurrentDCParentID != null)
			{
				currentParentID = m_AcquisitionCurrentDCParentID.Value;

				//check if there has been a FRAP online measurement during the last measurement
				//if so, we have to check, if in the meantime a new collection has opened.
				if(m_Validator.HasEntryChanged(m_AcquisitionCurrentDCParentID))
				{
					CheckParentColection();
					Reset();
				}
			}

			//We ignore the update,
			// - when lambda changes in single mode
			// - when a FRAP online measurement is active and new data is NOT simplified.
			bool ignoreUpdate = false;
			int workDimPos = (int)m_AcquisitionCurrentDCImageID.Value;
			int inputElementID = m_ResourceInfo.ViewerInputElementID.Value;

			// Only standalone updates are dropped when the acquired image is not the one being
			// viewed. Background FRAP measurements always pass.
			ignoreUpdate =  (workDimPos != inputElementID && currentParentID == 0);

			//Wenn currentParentID != 0, dann SetFirstTimePointToZero = false
			//Wenn currentParentID == 0, dann SetFirstTimePointToZero = true
			m_OnlineCalculator.SetFirstTimePointToZero = currentParentID == 0;


			bool parentCalcEnabled = true;
			if(m_ResourceInfo.CalculationEnabledEntry != null)
			{
				parentCalcEnabled = m_ResourceInfo.CalculationEnabledEntry.Value;
			}

			// An ignored update turns calculation off. It is not just skipped, so the calculator
			// stops until the IDs match again.
			m_OnlineCalcEnabled.Value = ignoreUpdate ? false : parentCalcEnabled;
		}
	
	
		private void CheckParentColection()
		{
			try
			{
				uint parentID = m_AcquisitionCurrentDCParentID.Value;

				// Parent 0 means no background FRAP, so the marker manager is dropped. Otherwise
				// it is created on demand and pointed at the new parent.
				if(parentID == 0)
				{
					if(m_EventMarkerManager != null)
					{
						m_EventMarkerManager.Dispose();
					}

					m_EventMarkerManager = null;
				}
				else
				{
					if(m_EventMarkerManager == null)
					{
                        m_EventMarkerManager = new QuantifyEventMarkerManager(m_TiggermarkerResultsCollection);
					}

					m_EventMarkerManager.CheckParentCollection((int)parentID);
				}

			}
			catch(Exception ex)
			{
				DebugTracer dbgTrace = new DebugTracer();
				dbgTrace.Write(ex);
				dbgTrace.Trace();
			}
		}

	}
}
