/*
 * Computes a full-frame histogram of the current image and tracks which channel, or which RGB
 * channel group, is focused. The constructor builds a result collection with two result sets and a
 * calculator fed with the viewer entries and two entries owned here: the current channel index and
 * the could-be-RGB flag. A validator watches the focused channel mask and derives those two
 * entries from it, which the calculator reads. Callers reach the calculator's result objects
 * through GraphResultObject and GetRGBGraphResultObjects.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using CommonDataStructures;
using SoftwarePatterns;
using System.Resources;

namespace Quantification
{
public class QuantifyCurrentFullFrameHistogram : IDisposable
{
	QuantificationResultsCollection m_ResultCollection;
	CalculatorCurrentFullFrameHistogram m_Calculator;
	ISubject m_Subject;
	IValidator m_Validator;
	protected ITSubjectEntry<int> m_CurrentChannelIndex;
	protected ITSubjectEntry<LMSBitArray> m_FocusedChannelMask;
	protected ITSubjectEntry<bool> m_CouldBeRGB;
	OperationRequired m_OperationRequired = new OperationRequired();

	public QuantificationResultsCollection ResultsCollection
	{
		get { return m_ResultCollection; }
	}
	public OperationRequiredClient CreateOperationRequiredClient()
	{
		return m_OperationRequired.CreateClient();
	}
	public ResultObject GraphResultObject
	{
		get { return m_Calculator.ResultObject; }
	}
	/// <summary>
	/// A new dictionary is built on each read, and its red entry is the same object
	/// GraphResultObject returns.
	/// </summary>
	public Dictionary<LMSDataContainerWrapper.EChannelTag, ResultObject> GetRGBGraphResultObjects
	{
		get
		{
			return new Dictionary<LMSDataContainerWrapper.EChannelTag, ResultObject>()
				{
					{LMSDataContainerWrapper.EChannelTag.ECT_RED, m_Calculator.ResultObject},
					{LMSDataContainerWrapper.EChannelTag.ECT_GREEN, m_Calculator.ResultObjectGreen},
					{LMSDataContainerWrapper.EChannelTag.ECT_BLUE, m_Calculator.ResultObjectBlue}
				};
		}
	}
	public QuantifyCurrentFullFrameHistogram(//values
											ITSubjectEntryReadOnly<int> currentImageID,
											 ITSubjectEntryReadOnly<DimensionVector<ulong>> ViewerDimPositions,
											 ITSubjectEntry<LMSBitArray> FocusedChannelMask,
											 // control
											 ITSubjectEntryReadOnly<UInt32> updateTrigger,
											 ITSubjectEntryReadOnly<LMSBitArray> AquisitionChannelMask,
											 ITSubjectEntry<ObjectChangeDescription> ROISet,
											 ITSubjectEntry<bool> ROIScalingEnabled,
											 ITSubjectEntryReadOnly<int> scanUpdateCurrentImageID,
											 ITSubjectEntry<UInt32> LiveAcquisitionChannelOffset,
											 ITSubjectEntryReadOnly<int> ViewerChannelCount,
												ITSubjectEntryReadOnly<bool> viewerSplitRGB,
												ITSubjectEntryReadOnly<CommonDataStructures.SISystem.LMSQuantityConfiguration> systemOfUnits
											 )
	{
		m_FocusedChannelMask = FocusedChannelMask;
		m_ResultCollection = new QuantificationResultsCollection(systemOfUnits);
		m_Subject = SubjectManager.CreateSubject(GetType().ToString());
		m_CurrentChannelIndex = m_Subject.CreateEntry<int>("CurrentChannelIndex", 0);
		m_CouldBeRGB = m_Subject.CreateEntry<bool>("CouldBeRGB", false);

		// The first set, filtered by ROIs and channels, stays only in the collection; the second,
		// filtered by channels alone, is named Histogram and handed to the calculator.
		ArrayList filters = new ArrayList();
		filters.Add(SelectorName.ROIs);
		filters.Add(SelectorName.Channels);
		m_ResultCollection.CreateQuantificationResults(filters);
		filters.Clear();
		filters.Add(SelectorName.Channels);
		QuantificationResults r = m_ResultCollection.CreateQuantificationResults(filters);
		r.Name = "Histogram";
		// The calculator gets the IsRequired of the same OperationRequired that
		// CreateOperationRequiredClient hands clients from, plus the two entries of m_Subject that
		// OnUpdateValidator writes.
		m_Calculator = new CalculatorCurrentFullFrameHistogram(r,
			currentImageID,
			ViewerDimPositions,
			m_CurrentChannelIndex,
			m_CouldBeRGB,
			updateTrigger,
			AquisitionChannelMask,
			m_OperationRequired.IsRequired,
			ROISet,
			ROIScalingEnabled,
			scanUpdateCurrentImageID,
			LiveAcquisitionChannelOffset,
			ViewerChannelCount,
			viewerSplitRGB,
			null);
		m_Validator = SubjectManager.CreateValidator("QuantifyStackProfileWorkDimValidator");
		m_Validator.UpdateEvent += new ObserverUpdateHandler(OnUpdateValidator);
		m_Validator.Priority = 50;
		m_Validator.Register(m_FocusedChannelMask);
	}
	/// <summary>
	/// The validator is detached first, so no later mask change writes into the entries of
	/// m_Subject after that subject is disposed.
	/// </summary>
	public void Dispose()
	{
		if (m_Validator != null)
		{
			m_Validator.UpdateEvent -= OnUpdateValidator;
			m_Validator.Dispose();
			m_Validator = null;
		}
		m_Subject.Dispose();
		m_Calculator.Dispose();
		m_ResultCollection.Dispose();
		m_OperationRequired.Dispose();
	}
	/// <summary>
	/// Finds the lowest set bit of the focused mask. With exactly one bit set, that bit is the
	/// channel. Otherwise a copy of the mask is shifted so that bit lands at 0, and it counts as RGB
	/// only if the remaining bits are exactly the first three.
	/// </summary>
	void OnUpdateValidator(object sender, EventArgs e)
	{
		LMSBitArray mask = (LMSBitArray)m_FocusedChannelMask.Value.Clone();
		int channel = -1;
		bool rgb = false;
		if (mask.GetNumberOfSetBits() > 0)
		{
			LMSBitArray current = new LMSBitArray(mask.Count);
			LMSBitArray rgb_mask = new LMSBitArray(3, true);
			// Example: mask bits 3, 4 and 5 set. The loop reaches channel 3, the mask is not that
			// bit alone, the shifted copy has bits 0 to 2, so rgb is true. A mask with only bit 2
			// stops at channel 2 with rgb false.
			do
			{
				channel++;
				current.SetAll(false);
				current.Set(channel, true);
				if (mask.AnyTrueOfAnd(current))
				{
					if (mask.SameBitsSet(current))
					{
						break;
					}
					// Shifts the copy, so the focused mask itself stays as the host set it.
					mask.Shift(-1 * channel);
					rgb = mask.SameBitsSet(rgb_mask);
					break;
				}
			} while (channel < current.Count);
		}
		// Integer division turns the first bit of an RGB group into a group index: bits 3 to 5
		// give 3 / 3 = 1, a single bit 2 gives 2. An empty mask skips the loop, leaving -1 / 1 =
		// -1.
		m_CurrentChannelIndex.Value = channel / (rgb ? 3 : 1);
		m_CouldBeRGB.Value = rgb;
	}
}
}
