/*
 * Runs the stack profile quantification: it reacts to observed parameter changes, keeps one
 * SubCalculatorStackProfile per viewed image and advances them in small steps on a posted-message
 * timer. m_Observer_UpdateEvent uses the changed entries to choose between three actions: rebuild
 * the sub-calculators (Init), mark their graphs for recomputation (CheckDimsChanged,
 * ResetGraphStatus), or only pass the ROIs on again (PrepareCalculation). PrepareCalculation
 * gathers the ROIs plus the first background ROI, hands them to each sub-calculator, and starts
 * the timer if any of them needs work and updates are not prevented. Each timer tick steps every
 * sub-calculator and unhooks the handler once none reports remaining work. Each tick also
 * publishes position markers through SetMarker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.ROIs;
using SoftwarePatterns;
using System.Xml.Serialization;
using System.Collections;
using LAS.UI.Messaging.Interfaces;
using ResLibrary;
using ResLibrary.ViewModel;

namespace Quantification
{
	/// <summary>
	/// this is the complete calculation for the stack profile quantification
	/// </summary>
	public class CalculatorStackProfile : CalculatorBase
	{
		/// <summary>
		/// All-ones UInt64 (UInt64.MaxValue) used as the "no index" sentinel when SetMarker
		/// compares a sub-calculator's image and viewer indexes.
		/// </summary>
		public static UInt64 InvalidIndex = 0xFFFFFFFFFFFFFFFF;

		/// <summary>
		/// Key under which Reset and Init store the maximal possible value in the shared results.
		/// </summary>
		public static string CalculatorResultName = "Stack Profile";

		/// <summary>
		/// Registers every entry whose change can affect the profile. Optional entries are
		/// registered only when non-null, and the multi-image entries only when the base class
		/// reports multi-image support.
		/// </summary>
		public CalculatorStackProfile(CalculatorSourceData ResourceInfoData, QuantificationResults Results, ITSubjectEntry<EStackProfileDimIdentifier> WorkingStackDimension, IMessageNotificator messageNotificator, ITSubjectEntry<bool> preventUpdateEntry = null)
			: base(ResourceInfoData, preventUpdateEntry, true)
		{
			this.m_Results = Results;
			m_WorkingStackDimension = WorkingStackDimension;
			_MessageNotificator = messageNotificator;

			//Register to the changes of the parameters and if necessary, refresh the calculation and the measure functions
			m_Observer.Register(m_ResourceInfoData.ViewerCurrentImage);
			m_Observer.Register(m_ResourceInfoData.ViewerInputElementID);
			// The helper is built on the same observer; m_Observer_UpdateEvent asks it whether any
			// of the status entries collected in Init has changed.
			m_StatusImagesChangedHelper = new SubjectEntryListHelper(this.m_Observer);

			if (m_ResourceInfoData.ShadingMatrixID != null)
			{
				m_Observer.Register(m_ResourceInfoData.ShadingMatrixID);
			}
			m_Observer.Register(m_ResourceInfoData.ViewerDimPositions);
			m_Observer.Register(m_ResourceInfoData.ROISetEntry);
			if (m_ResourceInfoData.ROISetEntryBackground != null) m_Observer.Register(m_ResourceInfoData.ROISetEntryBackground);
			if (m_ResourceInfoData.ROISetBackgroundEnabled != null) m_Observer.Register(m_ResourceInfoData.ROISetBackgroundEnabled);
			m_Observer.Register(m_WorkingStackDimension);
			if (m_ResourceInfoData.CalculationEnabledEntry != null) m_Observer.Register(m_ResourceInfoData.CalculationEnabledEntry);

			if (_SupportsMultiImageCalculation)
			{
				m_Observer.Register(m_ResourceInfoData.ViewerAllInputElementIDs);
				m_Observer.Register(m_ResourceInfoData.ViewerAllCurrentImages);
				m_Observer.Register(m_ResourceInfoData.ViewerAllDimPositions);
			}
		}

		#region Members
		public ITSubjectEntry<ClonableList<PositionMarker>> PositionMarkers { get; set; }
		#endregion

		#region Private Methodes
		/// <summary>
		/// Disposes each sub-calculator before emptying the list, so none is left alive and
		/// unreferenced.
		/// </summary>
		private void ClearSubCalculators()
		{
			foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
			{
				sub.Dispose();
			}
			m_SubImageCalculator.Clear();
		}
		#endregion

		#region Public Methodes
		/// <summary>
		/// Unhooks the tick handler before the sub-calculators are cleared, so a later tick cannot
		/// step disposed objects.
		/// </summary>
		public override void Dispose()
		{
			this.m_Results = null;
			ResetTimer();
			PostMessage_QuantificationTimer.SwitchTimerOff();
			ClearSubCalculators();
			base.Dispose();
		}


		/// <summary>
		/// The guard keeps the handler subscribed at most once; a second subscription would step
		/// every sub-calculator twice per tick.
		/// </summary>
		private void SetTimer()
		{
			if (!m_bTimerStarted)
			{
				PostMessage_QuantificationTimer.GetHandler().Event += OnQuantificationTimer;
			}
			m_bTimerStarted = true;
		}

		private void ResetTimer()
		{
			if (m_bTimerStarted)
			{
				PostMessage_QuantificationTimer.GetHandler().Event -= OnQuantificationTimer;
			}

			m_bTimerStarted = false;
		}
		#endregion

		#region Event Handler
		/// <summary>
		/// this is the main calculation (called by timer for small steps)
		/// </summary>
		/// <param name="source"></param>
		/// <param name="Args"></param>
		private void OnQuantificationTimer(object source, PostMessageArgs Args)
		{
			// A sub-calculator that throws adds nothing to this flag. If every one of them throws,
			// the tick counts as finished and the timer is unhooked.
			bool bStillToDo = false;

			foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
			{
				// Errors are caught per sub-calculator so the others still get their steps this
				// tick. Each failure is traced and, when a notifier exists, shown with the
				// localized error text, the exception message and the product name.
				try 
				{
				bStillToDo |= sub.OnCalculateSomeSteps();
				}
				catch (Exception ex)
				{
					DebugTracer trace = new DebugTracer();	
					trace.Write(ex);
					trace.Trace();

					if (_MessageNotificator != null)
					{
						var appName = ResObj.Instance.GetString("ID_PRODUCT");
						_MessageNotificator.ShowMessage(LanguageService.Instance.GetLocalizedString("StackProfilecalculationError")
						                                + "\r\n\r\n" + LanguageService.Instance.GetLocalizedString("DetailsColon") + "\r\n" + ex.Message,
						                                appName);
					}
				}
			}

			//reset timer when everything is done :-)
			if (!bStillToDo)
			{
				ResetTimer();
			}
			// Markers are refreshed on every tick, including the last one that stops the timer.
			SetMarker();
		}
		#endregion

		QuantificationResults m_Results;

		public QuantificationResults Results
		{
			get
			{
				return m_Results;
			}
		}

		/// <summary>
		/// One entry per viewed image with a non-zero element ID. It is rebuilt by Init and emptied
		/// by Reset.
		/// </summary>
		List<SubCalculatorStackProfile> m_SubImageCalculator = new List<SubCalculatorStackProfile>();

		/// <summary>
		/// True while OnQuantificationTimer is subscribed to the timer event.
		/// </summary>
		bool m_bTimerStarted;
		SubjectEntryListHelper m_StatusImagesChangedHelper;
		/// <summary>
		/// Set when PreventUpdate blocked the timer. The next update event in which updates are
		/// allowed restarts the timer and clears this flag.
		/// </summary>
		bool m_TimerWasPrevented;

		ITSubjectEntry<EStackProfileDimIdentifier> m_WorkingStackDimension;
		
		/// <summary>
		/// May be null; errors are then only traced.
		/// </summary>
		IMessageNotificator _MessageNotificator;

		//calculate helper for one image
		bool Init(List<int> listElements, List<int> listCurrentImages, List<DimensionVector<UInt64>> listCurrentDimPos)
		{
			// Returns true if at least one sub-calculator's Init returned true. A DMException
			// yields false, and the caller then calls Reset.
			try
			{
				Reset();

				ArrayList statusEntries = new ArrayList();

				bool bDone = false;

				// Only as many pairs as the shorter list are used; listCurrentDimPos is read at
				// the same index, so it must hold at least that many entries.
				int iCnt = System.Math.Min(listElements.Count, listCurrentImages.Count);
				for (int i = 0; i < iCnt; ++i)
				{
					int currentElementID = listElements[i];
					int currentImageID = listCurrentImages[i];

					// Pairs with element ID 0 are skipped, so the MultiImageIndex values of the
					// created sub-calculators can have gaps.
					if (currentElementID == 0) continue;

					// A single pair gets InvalidMultiImageIndex instead of 0; CheckDimsChanged
					// uses the same rule to match sub-calculators.
					bDone |= CreateSubCalculator(statusEntries, (iCnt == 1 ? InvalidMultiImageIndex : i), iCnt, currentElementID, currentImageID, listCurrentDimPos[i]);
				}
				// Status entries gathered by the sub-calculators are handed to the helper, which
				// watches them for changes.
				m_StatusImagesChangedHelper.UpdateEntryList(statusEntries);

				// normalize values (if all have the same max. possible value none are normalized)
				bool bSameMaxPossibleValue = true;
				double dSameMaxPossibleValue = 0.0;
				// The loop stops at the first mismatch. Example: maxima 255, 255 give false for
				// CreateRelativeValues; 255, 4095 make every sub-calculator produce relative
				// values.
				for (int i = 0; (bSameMaxPossibleValue && (i < m_SubImageCalculator.Count)); i++)
				{
					if (i == 0)
					{
						dSameMaxPossibleValue = m_SubImageCalculator[i].MaxPossibleValue;
						continue;
					}
					bSameMaxPossibleValue = (dSameMaxPossibleValue == m_SubImageCalculator[i].MaxPossibleValue);
				}
				foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
				{
					sub.CreateRelativeValues = !bSameMaxPossibleValue;
				}
				if (m_SubImageCalculator.Count > 0)
				{
					// Only the first sub-calculator's used maximum is published.
					Results.SetMaximalPossibleValue(CalculatorResultName, m_SubImageCalculator[0].MaxPossibleValueUsed);
				}

				return bDone;
			}
			catch (DMException) { return false; }
		}

		private bool CreateSubCalculator(ArrayList statusEntries, int multiImageIndex, int multiImageCount, int currentElementID, int currentImageID, DimensionVector<UInt64> viewerDimPositions)
		{
			SubCalculatorStackProfile subCalculator = new SubCalculatorStackProfile(Results, m_ResourceInfoData.SystemOfUnits.Value, m_WorkingStackDimension, currentElementID, multiImageIndex, multiImageCount);
			// The sub-calculator is added before its Init runs, so it stays in the list even when
			// Init returns false, until the next Reset.
			m_SubImageCalculator.Add(subCalculator);
			return subCalculator.Init(statusEntries, currentImageID, viewerDimPositions);
		}

		void Reset()
		{
			// Clears the prevented flag, zeroes the published maximum and disposes all
			// sub-calculators.
			m_TimerWasPrevented = false;
			m_Results.SetMaximalPossibleValue(CalculatorResultName, 0);
			ClearSubCalculators();
		}

		private void PrepareCalculation(List<int> listElements, List<int> listCurrentImages, List<DimensionVector<UInt64>> listCurrentDimPos)
		{
			try
			{
				bool bEnabled = true;
				if (m_ResourceInfoData.CalculationEnabledEntry != null)
				{
					bEnabled = m_ResourceInfoData.CalculationEnabledEntry.Value;
				}

				if (!bEnabled)
				{
					// When calculation is disabled, the sub-calculators are rebuilt without ROIs
					// and the timer is stopped.
					Init(listElements, listCurrentImages, listCurrentDimPos);
					ResetTimer();
					return;
				}

				List<ROI> ListOfROIs = new System.Collections.Generic.List<ROI>();

				//Bereich ansammeln für das Statistics-Fenster
				ObjectChangeDescription ROISetChanged = m_ResourceInfoData.ROISetEntry.Value;
				// The cast assumes the change description always carries a ROISet.
				ROISet SetOfROIs = (ROISet)(ROISetChanged.Object);
				foreach (ROI roi in SetOfROIs)
				{
					ListOfROIs.Add(roi);
				}

				if (m_ResourceInfoData.ROISetEntryBackground != null)
				{
					ObjectChangeDescription BackgroundSetChanged = m_ResourceInfoData.ROISetEntryBackground.Value;
					if (BackgroundSetChanged.Object != null)
					{
						ROISet BackgroundSetOfROIs = (ROISet)(BackgroundSetChanged.Object);
						if (BackgroundSetOfROIs != null && BackgroundSetOfROIs.Count > 0)
						{
							// Only the first background ROI is added, tagged with the background
							// label.
							ROI ROIToAdd = (ROI)(BackgroundSetOfROIs[0]);
							ROIToAdd.Tag = SelectorName.BackGroundROILabel;
							ListOfROIs.Add(ROIToAdd);
						}
					}
				}


				// n.b. recalculate graphs for all open frames (+ next newly selected frame)
				bool bNeedCalculation = false;
				foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
				{
					// The |= operator does not short-circuit, so every sub-calculator receives the
					// same ROI list.
					bNeedCalculation |= sub.PrepareCalculation(ListOfROIs);
				}

				if (bNeedCalculation)
				{
					bool bPreventUpdate = false;
					if (PreventUpdate != null)
					{
						bPreventUpdate = PreventUpdate.Value;
					}

					// When updates are prevented, the timer is not started here;
					// m_Observer_UpdateEvent then sets m_TimerWasPrevented.
					if (!bPreventUpdate)
					{
						SetTimer();
						m_TimerWasPrevented = false;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception is traced and swallowed, leaving the timer state as it was.
				DebugTracer trace = new DebugTracer();
				trace.Write(e.ToString());
				trace.WriteLine("Something wrong in CalculationStackProfile");
				trace.Trace();
			}
		}

		bool CheckDimsChanged(List<int> listElements, List<int> listCurrentImages, List<DimensionVector<UInt64>> listCurrentDimPos)
		{
			bool bNeedCalculateNewData = false;

			try
			{

				int iCnt = System.Math.Min(listElements.Count, listCurrentImages.Count);
				for (int i = 0; i < iCnt; ++i)
				{
					// Same index rule as Init, so each pair reaches the sub-calculator built for
					// it.
					int iMultiImgIdx = (iCnt == 1 ? InvalidMultiImageIndex : i);
					int currentElementID = listElements[i];
					foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
					{
						if (sub.MultiImageIndex != iMultiImgIdx) continue;
						int currentImageID = listCurrentImages[i];
						DimensionVector<UInt64> viewerDimPositions = listCurrentDimPos[i];
						bNeedCalculateNewData |= sub.CheckDimsChanged(currentImageID, viewerDimPositions);
					}
				}
			}
			catch (DMException)
			{
				// Returning true makes the caller reset all graph statuses and prepare the ROIs
				// again.
				return true; // NOTE(Hr): Re-init! ...
			}

			return bNeedCalculateNewData;
		}

		void SetMarker()
		{
			bool bEnabled = true;
			if (m_ResourceInfoData.CalculationEnabledEntry != null)
			{
				bEnabled = m_ResourceInfoData.CalculationEnabledEntry.Value;
			}

			if (bEnabled)
			{
				// One marker per sub-calculator, in list order, each tagged with its
				// MultiImageIndex. When calculation is disabled, the previously published markers
				// are left unchanged.
				ClonableList<PositionMarker> Markers = new ClonableList<PositionMarker>(m_SubImageCalculator.Count);

				double oPosition = 0;
				UInt64 axisIndex = 0;
				foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
				{
					ulong tmpMarkerImageIndex = sub.CurrentViewerIndex;
					// If the sub-calculator has an image index but no viewer index, the marker
					// uses viewer index 0.
					if (sub.CurrentImageIndex != InvalidIndex && tmpMarkerImageIndex == InvalidIndex) tmpMarkerImageIndex = 0;
					
					bool enabled = sub.CurrentImageIndex != InvalidIndex && tmpMarkerImageIndex != InvalidIndex;
					// axisIndex and oPosition are declared outside the loop. If GetAxisInfo fails,
					// a marker can carry the values from the previous sub-calculator, and it is
					// enabled only by the index check above.
					if (sub.GetAxisInfo(sub.CurrentImageIndex, tmpMarkerImageIndex, out axisIndex, out oPosition))
					{
						enabled = true;
					}

					PositionMarker oPM = new PositionMarker();

					oPM.Enabled = enabled;
					oPM.AxisIndex = (uint)axisIndex;
					oPM.AxisValue = oPosition;
					oPM.MultiImageIndex = sub.MultiImageIndex;
					Markers.Add(oPM);
				}
				// Markers are published only when the logic singleton and its marker entry exist.
				if (QuanificationLogic.Instance != null && QuanificationLogic.Instance.StackProfileResults.PositionMarkers != null)
				{
					QuanificationLogic.Instance.StackProfileResults.PositionMarkers.Value = Markers;
				}
			}
		}
		protected override void m_Observer_UpdateEvent(object source, EventArgs e)
		{
			bool bImgChanged = false;
			bool bROIChanged = false;
			bool bNeedInit = false;

			bImgChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerCurrentImage);
			bImgChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerDimPositions);
			bImgChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerAllCurrentImages);
			bImgChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerAllDimPositions);

			// Lists come from the multi-image entries when multi-image calculation is supported;
			// otherwise they start empty.
			ClonableList<int> listElements = _SupportsMultiImageCalculation ? m_ResourceInfoData.ViewerAllInputElementIDs.Value : new ClonableList<int>();
			ClonableList<int> listCurrentImages = _SupportsMultiImageCalculation ? m_ResourceInfoData.ViewerAllCurrentImages.Value : new ClonableList<int>();
			ClonableList<DimensionVector<UInt64>> listCurrentDimPos = _SupportsMultiImageCalculation ? m_ResourceInfoData.ViewerAllDimPositions.Value : new ClonableList<DimensionVector<UInt64>>();

			int iCnt = System.Math.Min(listElements.Count, listCurrentImages.Count);
			// With no usable pairs, the single-viewer entries become a one-element list, so the
			// code below always has at least one pair.
			if (iCnt == 0)
			{
				listElements = new ClonableList<int> { m_ResourceInfoData.ViewerInputElementID.Value };
				listCurrentImages = new ClonableList<int> { m_ResourceInfoData.ViewerCurrentImage.Value };
				listCurrentDimPos = new ClonableList<DimensionVector<UInt64>> { m_ResourceInfoData.ViewerDimPositions.Value };
			}

			// CheckDimsChanged runs only when an image or position entry changed. A change forces
			// ROI preparation after all graph statuses are reset.
			if (bImgChanged && CheckDimsChanged(listElements, listCurrentImages, listCurrentDimPos))
			{
				bROIChanged = true;
				foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
				{
					sub.ResetGraphStatus();
				}
			}

			// NOTE(Hr): if shading matrix is set, used points change.
			//           we catch this event, because we do a complete calculation anyway ...
			bNeedInit |= m_StatusImagesChangedHelper.HasOneEntryChanged();

			// Changes in status entries, working dimension, element IDs, shading matrix or enable
			// switch all trigger a full rebuild.
			bNeedInit |= m_Observer.HasEntryChanged(m_WorkingStackDimension);
			bNeedInit |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerInputElementID);
			bNeedInit |= m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerAllInputElementIDs );

			if (this.m_ResourceInfoData.ShadingMatrixID != null)
			{
				bNeedInit |= m_Observer.HasEntryChanged(m_ResourceInfoData.ShadingMatrixID);
			}

			if (m_ResourceInfoData.CalculationEnabledEntry != null)
			{
				bNeedInit |= m_Observer.HasEntryChanged(m_ResourceInfoData.CalculationEnabledEntry);
			}

			if (bNeedInit)
			{
				if (!Init(listElements, listCurrentImages, listCurrentDimPos))
				{
					// If rebuilding failed, all sub-calculators are discarded.
					Reset();	
				}
				// A rebuilt set of sub-calculators always needs ROI preparation.
				bROIChanged = true;
			}


			bROIChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ROISetEntry);
			bROIChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ROISetEntryBackground);
			bROIChanged |= m_Observer.HasEntryChanged(m_ResourceInfoData.ROISetBackgroundEnabled);


			bool bUnitChanged = m_Observer.HasEntryChanged(m_ResourceInfoData.SystemOfUnits);

			if (bROIChanged)
			{
				PrepareCalculation(listElements, listCurrentImages, listCurrentDimPos);
			}
			// Markers are refreshed on every update, whether or not anything was recalculated.
			SetMarker();
			bool bPreventUpdate = false;

			if (PreventUpdate != null)
			{
				bPreventUpdate = PreventUpdate.Value;
			}

			//if timer was prevented, start again when update is allowed
			if (m_TimerWasPrevented && !bPreventUpdate)
			{
				// Restarts a calculation that was held back while updates were prevented.
				SetTimer();
				m_TimerWasPrevented = false;
			}

			if (bPreventUpdate)
			{
				// While updates are prevented, the timer stays off. A unit change is applied
				// directly to each sub-calculator's tables instead of waiting for a recalculation.
				ResetTimer();
				m_TimerWasPrevented = true;

				if (bUnitChanged)
				{
					foreach (SubCalculatorStackProfile sub in m_SubImageCalculator)
					{
						sub.SystemOfUnits	= m_ResourceInfoData.SystemOfUnits.Value;
						sub.UpdateTables();
					}
				}
			}
		}

		#region Public Methods

		public static bool HasDescriptionDimension(DMImageDescription Desc, EStackProfileDimIdentifier dimID)
		{
			// Delegates to the static check in SubCalculatorStackProfile.
			return SubCalculatorStackProfile.HasDescriptionDimension(Desc, dimID);
		}

		#endregion
	}
}
