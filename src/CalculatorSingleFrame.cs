/*
 * Drives calculators that evaluate ROIs on single frames, keeping one sub-calculator per displayed
 * image. The constructor registers the viewer, ROI set and optional channel, live-data and enable
 * entries with the observer. Each update rebuilds the list of current images and dimension
 * positions from those entries and collects the flags that call for a full reset. On a reset,
 * Reset brings the sub-calculator list in line with the images, reusing, creating and disposing
 * sub-calculators as needed. Otherwise only the positions and ROI states are updated. Each update
 * then ends by clearing every sub-calculator's ROI map and updating its outputs for the filtered
 * ROI set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SoftwarePatterns;
using LMSDataContainerWrapper;
using CommonDataStructures;
using CommonDataStructures.SISystem;
using CommonDataStructures.ROIs;
using CommonDataStructures.ClonableGenericCollections;

namespace Quantification
{
  public abstract class CalculatorSingleFrame : CalculatorBase
  {
    #region Constructor
    /// <summary>
    /// The three all-images entries are registered only in multi-image mode; the others are
    /// registered always or when they exist.
    /// </summary>
    public CalculatorSingleFrame(EROIType ROIFilter, CalculatorSourceData ResourceInfoData, QuantificationResults Results, ITSubjectEntry<bool> preventUpdateEntry,
                                 bool supportsMultiImageCalculation = false)
      : base(ResourceInfoData, preventUpdateEntry, supportsMultiImageCalculation)
    {
      m_Results = Results;
      m_ROIFilter = ROIFilter;

      //Register Calculation Entries
      m_Observer.Register(m_ResourceInfoData.ViewerCurrentImage);
      m_Observer.Register(m_ResourceInfoData.ViewerDimPositions);

      m_Observer.Register(m_ResourceInfoData.ROISetEntry);

      if (m_ResourceInfoData.LiveImageDataCangendEntry != null)
        m_Observer.Register(m_ResourceInfoData.LiveImageDataCangendEntry);

      if (m_ResourceInfoData.AcquisitionCurrentChannelMask != null)
        m_Observer.Register(m_ResourceInfoData.AcquisitionCurrentChannelMask);

      if (m_ResourceInfoData.CalculationEnabledEntry != null)
        m_Observer.Register(m_ResourceInfoData.CalculationEnabledEntry);

      if (_SupportsMultiImageCalculation)
      {
        m_Observer.Register(m_ResourceInfoData.ViewerAllInputElementIDs);
        m_Observer.Register(m_ResourceInfoData.ViewerAllCurrentImages);
        m_Observer.Register(m_ResourceInfoData.ViewerAllDimPositions);
      }
    }

    /// <summary>
    /// Every entry added here forces a full reset whenever it changes during an update.
    /// </summary>
    protected void RegisterOtherEntries(ArrayList List)
    {
      foreach (ISubjectEntry Entry in List)
      {
        m_Observer.Register(Entry);
        m_OtherDataChangedEntries.Add(Entry);
      }
    }
    #endregion

    #region Implements DACResource

    /// <summary>
    /// Sub-calculators are disposed before the base so their results go before the shared state
    /// does.
    /// </summary>
    public override void Dispose()
    {
      foreach (SubCalculatorSingleFrame subimageCalculator in _SubImageCalculator)
      {
        subimageCalculator.Dispose();
      }

      base.Dispose();
      m_Results = null;
    }
    #endregion



    #region Attribute
    public QuantificationResults Results { get { return m_Results; } } //within quantification results are stored.
    #endregion

    #region Protected Methodes

    /// <summary>
    /// Sub-calculator i serves image i. An existing one is reused and reset only when its image ID
    /// differs, missing ones are created, and surplus ones are disposed from the end.
    /// </summary>
    private void Reset(ClonableList<int> currentImages, ClonableList<DimensionVector<ulong>> dimPositions)
    {
      try
      {
        for (int i = 0; i < currentImages.Count; i++)
        {
          // The multi-image index is set only when more than one image is shown; a single image
          // gets InvalidMultiImageIndex, which leaves its channel colours unshifted.
          int multiImageIndex = currentImages.Count > 1 ? i : InvalidMultiImageIndex;
          SubCalculatorSingleFrame subCalculator = null;

          if (_SubImageCalculator.Count > i)
          {
            subCalculator = _SubImageCalculator[i];
            subCalculator.MultiImageCount = currentImages.Count;
            subCalculator.MultiImageIndex = multiImageIndex;

            if (subCalculator.CurrentImageID != currentImages[i])
            {
              subCalculator.Reset(currentImages[i]);
            }
            subCalculator.CurrentDimPosition = dimPositions[i];
          }
          else
          {
            subCalculator = CreateSubCalculator(multiImageIndex, currentImages.Count, Results, currentImages[i], dimPositions[i],
                                               m_ResourceInfoData.SystemOfUnits.Value);
            _SubImageCalculator.Add(subCalculator);
          }
        }

        while (_SubImageCalculator.Count > currentImages.Count && _SubImageCalculator.Count > 0)
        {
          SubCalculatorSingleFrame subCalculator = _SubImageCalculator[_SubImageCalculator.Count - 1];
          subCalculator.Dispose();
          _SubImageCalculator.RemoveAt(_SubImageCalculator.Count - 1);
        }

        //detect whether all imagebased or not
        bool allMaxPossValueTheSame = true;
        double maxPossValue = 0;
        // The scan stops at the first mismatch; maximum values 255, 255 and 4095 make it false, so
        // every sub-calculator switches to relative values.
        for (int i = 0; allMaxPossValueTheSame && i < _SubImageCalculator.Count; i++)
        {
          if (i == 0)
          {
            maxPossValue = _SubImageCalculator[i].MaxPossibleValue;
          }
          else
          {
            allMaxPossValueTheSame = maxPossValue == _SubImageCalculator[i].MaxPossibleValue;
          }
        }

        foreach (SubCalculatorSingleFrame subImageCalculator in _SubImageCalculator)
        {
          subImageCalculator.CreateRelativeValues = !allMaxPossValueTheSame;
        }

        if (_SubImageCalculator.Count > 0)
        {
          // The first sub-calculator's graph type and used maximum stand for all of them.
          Results.SetMaximalPossibleValue(
           _SubImageCalculator[0].CalculatorTypeGraphName,
           _SubImageCalculator[0].MaxPossibleValueUsed);
        }

        // The lists are stored only after a reset that went through, so after a DMException the
        // next update still compares against the previous images.
        _CurrentImages = currentImages;
        _DimPositions = dimPositions;

      } catch (DMException)
      {
        //dim positions no longer valid
      }
      
    }

    protected virtual void ResetROItoChannelMap()
    {
      foreach (SubCalculatorSingleFrame subCalc in _SubImageCalculator)
      {
        subCalc.ResetROIs();
      }
    }
    #endregion

    #region Event Handler
    protected override void m_Observer_UpdateEvent(object source, EventArgs e)
    {
      bool reset = false;
      bool resetROIStates = false;
      ClonableList<int> currentImages = new ClonableList<int>(_CurrentImages);
      ClonableList<DimensionVector<ulong>> dimPositions = new ClonableList<DimensionVector<ulong>>(_DimPositions);

      // In single-image mode, or when no all-images list exists, the list is replaced only when it
      // is empty, left over from multi-image mode, or the viewer image changed.
      if (!_SupportsMultiImageCalculation || m_ResourceInfoData.ViewerAllCurrentImages.Reference.Count == 0)
      {
        if (currentImages.Count == 0 || currentImages.Count > 1 || m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerCurrentImage))
        {
          currentImages.Clear();
          currentImages.Add(m_ResourceInfoData.ViewerCurrentImage.Value);
        }
      }
      else if (currentImages.Count == 0 || currentImages.Count != m_ResourceInfoData.ViewerAllCurrentImages.Reference.Count ||
              m_Observer.HasEntryChanged(m_ResourceInfoData.ViewerAllCurrentImages))
      {
        currentImages = m_ResourceInfoData.ViewerAllCurrentImages.Value;
      }

      // Positions are always taken fresh from the viewer, as one entry or as the all-images list.
      if (!_SupportsMultiImageCalculation || m_ResourceInfoData.ViewerAllDimPositions.Reference.Count == 0)
      {
        dimPositions.Clear();
        dimPositions.Add(m_ResourceInfoData.ViewerDimPositions.Value);
      }
      else
      {
        dimPositions = m_ResourceInfoData.ViewerAllDimPositions.Value;
      }

      //Check Channel for changing
      if (m_ResourceInfoData.LiveImageDataCangendEntry != null)
        resetROIStates |= m_Observer.HasEntryChanged(m_ResourceInfoData.LiveImageDataCangendEntry);
      if (m_ResourceInfoData.AcquisitionCurrentChannelMask != null)
        resetROIStates |= m_Observer.HasEntryChanged(m_ResourceInfoData.AcquisitionCurrentChannelMask);

      foreach (ISubjectEntry entry in m_OtherDataChangedEntries)
      {
        reset |= m_Observer.HasEntryChanged(entry);
      }

      // A change of the image data status counts only while the ROI states are not already being
      // reset and the status entry is valid.
      if (!resetROIStates && m_ImageDataStatusEntry != null && m_ImageDataStatusEntry.IsValid)
      {
        reset |= m_Observer.HasEntryChanged(m_ImageDataStatusEntry);
      }

      // Calculation stays enabled unless the enable entry is false or the prevent-update entry is
      // set; a change of either forces a reset.
      bool calculationIsEnabled = true;
      if (m_ResourceInfoData.CalculationEnabledEntry != null)
      {
        reset |= m_Observer.HasEntryChanged(m_ResourceInfoData.CalculationEnabledEntry);
        calculationIsEnabled &= m_ResourceInfoData.CalculationEnabledEntry.Get();
      }
      if (PreventUpdate != null)
      {
        reset |= m_Observer.HasEntryChanged(PreventUpdate);
        calculationIsEnabled &= !PreventUpdate.Value;
      }

      reset |= m_Observer.HasEntryChanged(m_ResourceInfoData.SystemOfUnits);

      // One position is needed per image; a mismatch leaves everything as it was.
      if (currentImages.Count != dimPositions.Count)
      {
        return;         // Impossible
      }

      //Reset
      bool wasReset = false;
      // The lists are copied above, so they are compared by content: unless a reset is asked for,
      // the full reset runs only when the images changed.
      if (reset || !currentImages.SequenceEqual(_CurrentImages))
      {
        Reset(currentImages, dimPositions);
        wasReset = true;
      }

      // The enable flag reaches the sub-calculators even when calculation is off, before the
      // update stops.
      foreach (SubCalculatorSingleFrame subCalculator in _SubImageCalculator)
        subCalculator.EnableCalculation = calculationIsEnabled;

      if (!calculationIsEnabled)
        return;

      //Update Imageposition
      if (!wasReset)
      {
        // Without a reset there must be exactly one position per sub-calculator.
        if (dimPositions.Count != _SubImageCalculator.Count)
        { //if size changed exit rather than risk an exception
          return;
        }

        for (int i = 0; i < _SubImageCalculator.Count && i < dimPositions.Count; i++)
        {
          _SubImageCalculator[i].CurrentDimPosition = dimPositions[i];
        }

        _DimPositions = dimPositions;

        if (resetROIStates)
        {
          foreach (SubCalculatorSingleFrame subCalculator in _SubImageCalculator)
          {
            subCalculator.ResetROIState();
          }
        }
      }

      // Update ROI's
      ObjectChangeDescription lastROISetChange = m_ResourceInfoData.ROISetEntry.Value;
      // The ROI maps are cleared before UpdateOutputs so every sub-calculator rebuilds its outputs
      // from the latest ROI set change.
      ResetROItoChannelMap();
      foreach (SubCalculatorSingleFrame subCalculator in _SubImageCalculator)
      {
        subCalculator.UpdateOutputs(m_ROIFilter, lastROISetChange);
      }
    }
    #endregion

    #region Attribute
    protected QuantificationResults m_Results;
    protected ITSubjectEntryReadOnly<UInt32> m_ImageDataStatusEntry;
    #endregion

    #region Creator
    protected abstract SubCalculatorSingleFrame CreateSubCalculator(int multiImageIndex, int multiImageCount, QuantificationResults results,
                                                               int currentImageID, DimensionVector<ulong> currentDimePos,
                                                               LMSQuantityConfiguration systemOfUnits);

    #endregion

    #region Members
    /// <summary>
    /// Sub-calculators in image order, matching _CurrentImages and _DimPositions by index.
    /// </summary>
    private List<SubCalculatorSingleFrame> _SubImageCalculator = new List<SubCalculatorSingleFrame>();
    private ClonableList<int> _CurrentImages = new ClonableList<int>();
    private ClonableList<DimensionVector<ulong>> _DimPositions = new ClonableList<DimensionVector<ulong>>();
    private EROIType m_ROIFilter;
    protected ArrayList m_OtherDataChangedEntries = new ArrayList();
    #endregion
  }
}
