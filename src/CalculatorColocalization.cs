/*
 * Computes two-channel colocalization statistics for the image plane shown in a viewer and
 * publishes them as three result tables. The constructor registers its inputs with the observer
 * inherited from CalculatorBase, and each change raises m_Observer_UpdateEvent. That handler
 * reloads the image or re-slices the plane, finds the scatterplot filter and calls the
 * parameterless Calculate. Calculate chooses between the whole plane and the first ROI, and the
 * matching overload walks the pixel memory, summing into a ColocStatistics. CalculatePixelSize
 * then adds the physical pixel area, and CreateTables turns the sums into areas, rates and
 * correlations held by result objects that are created on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SoftwarePatterns;
using CommonDataStructures;
using CommonDataStructures.ROIs;
using CommonDataStructures.SISystem;
using CommonDataStructures.Extensions;
using CommonDataStructures.ClonableGenericCollections;
using LMSDataContainerWrapper;
using ImageProcessing;

namespace Quantification {
  
  // Class for internal use of the Colocalization Calculator.
  internal class ColocStatistics {

    /// <summary>
    /// Running sums of the per-pixel values at full resolution, with float channels rescaled to
    /// 0..65535. They are doubles so that squares and products of 16-bit values can be summed over
    /// large planes without integer overflow.
    /// </summary>
    public double intensitySumChan0;
    public double intensitySumChan1;
    /// <summary>
    /// Sums of squares, which feed the overlap coefficient and the Pearson denominator.
    /// </summary>
    public double intensitySqrSumChan0;
    public double intensitySqrSumChan1;
    /// <summary>
    /// Sum of the per-pixel product of both channels, the shared numerator term of the overlap and
    /// Pearson formulas.
    /// </summary>
    public double intensityProductSum;
    /// <summary>
    /// Channel sums restricted to the pixels counted in colocPixelCount.
    /// </summary>
    public double intensitySumColocChan0;
    public double intensitySumColocChan1;
    /// <summary>
    /// A coloc pixel is a non-background pixel whose scatterplot cell is non-zero. A background
    /// pixel lies inside the threshold ellipse. overallPixelCount covers every pixel examined, so
    /// foreground is overall minus background.
    /// </summary>
    public ulong colocPixelCount;
    public ulong backgroundPixelCount;
    public ulong overallPixelCount;
    /// <summary>
    /// Physical area of one pixel. It stays 0 when CalculatePixelSize cannot determine it, which
    /// makes every reported area 0.
    /// </summary>
    public double pixelArea;

    public ColocStatistics() {
      this.intensitySumChan0 = 0;
      this.intensitySumChan1 = 0;
      this.intensitySqrSumChan0 = 0;
      this.intensitySqrSumChan1 = 0;
      this.intensityProductSum = 0;
      this.intensitySumColocChan0 = 0;
      this.intensitySumColocChan1 = 0;
      this.colocPixelCount = 0;
      this.backgroundPixelCount = 0;
      this.overallPixelCount = 0;
      this.pixelArea = 0;
    }
  }
  
  // This class implements the colocalization calculator.
  public class CalculatorColocalization : CalculatorBase {

    // Fields needed for the algorithm
    private ITSubjectEntryReadOnly<byte[,]> m_ScatterplotMatrixEntry;
    /// <summary>
    /// Bit per image channel; the first two set bits pick the two channels compared.
    /// </summary>
    private ITSubjectEntryReadOnly<LMSBitArray> m_ActiveChannelMaskEntry;
    /// <summary>
    /// Searched for the first ScatterplotFilter, whose parameters supply the background thresholds.
    /// </summary>
    private ITSubjectEntryReadOnly<ClonableList<FilterPlugin>> m_FilterPluginsEntry;

    // Objects to hold the results
    private QuantificationResultsCollection m_ResultsCollection;

    // Objects holding the results of the calculator.
    private ArrayList m_CreatedObjects = new ArrayList();
    /// <summary>
    /// Created lazily by CreateResultObjects; each calculation replaces the table stored in them.
    /// </summary>
    private ResultObject m_ResultObjectOverall;
    private ResultObject m_ResultObjectChannel0;
    private ResultObject m_ResultObjectChannel1;

    // Fields to save the inputs used.
    private ScatterplotFilter m_ScatterplotFilter;
    /// <summary>
    /// Owned by this object and disposed when replaced or on Dispose.
    /// </summary>
    private DMImage m_CurrentImage = null;
    /// <summary>
    /// Two-dimensional plane of m_CurrentImage at the viewer position; null when there is no image
    /// or the position does not fit, which makes Calculate do nothing.
    /// </summary>
    private IImage m_CurrentSubImage = null;

    // Fields used for visibility.
    private ROISet m_ROISet;

    // This constructor creates the object.
    public CalculatorColocalization(CalculatorSourceData ResourceInfoData,
                                    ITSubjectEntryReadOnly<LMSBitArray> ActiveChannelMask,
                                    ITSubjectEntryReadOnly<ClonableList<FilterPlugin>> FilterPlugins,
                                    ITSubjectEntryReadOnly<byte[,]> ScatterplotMatrix,
                                    QuantificationResultsCollection resultsCollection,
                                    ITSubjectEntry<bool> preventUpdateEntry = null)
      : base(ResourceInfoData, preventUpdateEntry, false) {

      // The ROI set is fetched once, and its SubjectEntry is observed so that ROI edits trigger a
      // recalculation.
      m_ResultsCollection = resultsCollection;
      m_ROISet = ROIRepository.Instance.GetROISet(ROIRepository.ROISetID_Colocalization);
      m_ScatterplotMatrixEntry = ScatterplotMatrix;
      m_ActiveChannelMaskEntry = ActiveChannelMask;
      m_FilterPluginsEntry = FilterPlugins;

      // Every registered entry raises m_Observer_UpdateEvent when it changes; the handler then
      // uses HasEntryChanged to tell which input moved.
      this.m_Observer.Register(ResourceInfoData.CalculationEnabledEntry);
      this.m_Observer.Register(ResourceInfoData.ViewerCurrentImage);
      this.m_Observer.Register(ResourceInfoData.ViewerDimPositions);
      this.m_Observer.Register(this.m_ScatterplotMatrixEntry);
      this.m_Observer.Register(this.m_ActiveChannelMaskEntry);
      this.m_Observer.Register(this.m_FilterPluginsEntry);
      this.m_Observer.Register(m_ROISet.SubjectEntry);
      
      // The image is loaded before Calculate runs. Calculate returns without output while
      // m_ScatterplotFilter is null, which holds until the first update event searches the filter
      // list.
      UpdateCurrentImage();
      Calculate();
    }

    // This function disposes all resources held by the object.
    public override void Dispose() {
      // Each result object is disposed and nulled, so a second Dispose call skips it.
      if (m_ResultObjectOverall != null) {
        m_ResultObjectOverall.Dispose();
        m_ResultObjectOverall = null;
      }
      if (m_ResultObjectChannel0 != null) {
        m_ResultObjectChannel0.Dispose();
        m_ResultObjectChannel0 = null;
      }
      if (m_ResultObjectChannel1 != null) {
        m_ResultObjectChannel1.Dispose();
        m_ResultObjectChannel1 = null;
      }
      // The sub-image is only dropped, while the full image it was cut from is disposed just
      // below.
      this.m_CurrentSubImage = null;
      if (this.m_CurrentImage != null) {
        this.m_CurrentImage.Dispose();
        this.m_CurrentImage = null;
      }

      base.Dispose();
    }
    
    /// <summary>
    /// Runs only when a plane, a filter and a non-empty scatterplot matrix are all present. A
    /// non-empty ROI set restricts the statistics to its first entry; otherwise the whole plane is
    /// used.
    /// </summary>
    private void Calculate() {
      byte[,] scatterplotMatrix = this.m_ScatterplotMatrixEntry.Value;
      if (this.m_CurrentSubImage != null && this.m_ScatterplotFilter != null && scatterplotMatrix.Length > 0) {
       if (this.m_ROISet.Count > 0) {
          this.Calculate(this.m_CurrentSubImage, 
                         this.m_ROISet[0] as ROI,
                         scatterplotMatrix,
                         m_ActiveChannelMaskEntry.Value,
                         this.m_ScatterplotFilter.Parameters.BackgroundChannel0,
                         this.m_ScatterplotFilter.Parameters.BackgroundChannel1);
        } else {
          this.Calculate(this.m_CurrentSubImage, 
                         scatterplotMatrix,
                         m_ActiveChannelMaskEntry.Value,
                         this.m_ScatterplotFilter.Parameters.BackgroundChannel0,
                         this.m_ScatterplotFilter.Parameters.BackgroundChannel1);
        }
      }
    }

    /// <summary>
    /// Whole-plane statistics. The first two channels enabled in the mask are compared: with bits 1
    /// and 3 set, channel 1 becomes channel 0 of the statistics and channel 3 becomes channel 1,
    /// and any further bits are ignored. With fewer than two bits set it returns, leaving the
    /// existing tables unchanged.
    /// </summary>
    private unsafe void Calculate(IImage image, byte[,] ScatterplotMatrix, 
                                  LMSBitArray ScatterplotChannelBitMask,
                                  float backgroundThreshCh0, float backgroundThreshCh1) {
      DMChannelDescription channelDesc0 = null;
      DMChannelDescription channelDesc1 = null;
      DMImageDescription imDesc = image.GetImageDescription();
      for (int chanID = 0; chanID < imDesc.NumberOfChannels; chanID++) {
        if (ScatterplotChannelBitMask.Get(chanID)) {
          if (channelDesc0 == null) {
            channelDesc0 = imDesc.GetChannelDescription(chanID);
          } else if (channelDesc1 == null) {
            channelDesc1 = imDesc.GetChannelDescription(chanID);
          }
        }
      }
      if (channelDesc0 == null || channelDesc1 == null) {
        return;
      }

      ColocStatistics stats = new ColocStatistics();
      uint width = (uint)imDesc.GetDimDescription(0).NumberOfElements;
      uint height = (uint)imDesc.GetDimDescription(1).NumberOfElements;
      // Every pixel of the plane counts toward the total here, unlike the ROI overload, which
      // counts each visited pixel.
      stats.overallPixelCount = width * height;

      try {
        MemoryAccess mA = image.GetMemory(false);
        // The bit depth of the first channel decides how both channels are read.
        ulong res = channelDesc0.Resolution;
        ushort val0 = 0, val1 = 0;
        ulong offset0 = channelDesc0.MemoryOffset.BytesInc;
        ulong offset1 = channelDesc1.MemoryOffset.BytesInc;
        uint incX = (uint)imDesc.GetDimDescription(0).MemoryIncrement.BytesInc;
        uint incY = (uint)imDesc.GetDimDescription(1).MemoryIncrement.BytesInc;
        byte col0 = 0, col1 = 0;
        // Thresholds are fractions of full scale, converted to 0..255 with rounding; for example,
        // 0.1 gives (ulong)(25.5 + 0.5) = 26.
        ulong threshold1 = (ulong)(backgroundThreshCh1 * 255 + 0.5f);
        ulong threshold0 = (ulong)(backgroundThreshCh0 * 255 + 0.5f);
        // The background test asks whether col0²/t0² + col1²/t1² >= 1, multiplied through by
        // t0²·t1² so it stays in integers. With both thresholds 26 the bound is 26⁴ = 456976. A
        // pixel at (20,20) gives 400·676·2 = 540800 and is foreground; one at (10,10) gives 135200
        // and is background. A zero threshold makes the bound 0, so no pixel is background.
        ulong backgroundThreshSquared = threshold0 * threshold0 * threshold1 * threshold1;
        byte* pBase = (byte*)mA.GetMemoryPtr();
        byte* pChannel = pBase;
        byte* pX;
        // pChannel points at the start of each row and pX at each pixel. The row and pixel byte
        // increments come from the dimension descriptions, and the channel byte offsets are added
        // on top of them.
        for (uint incYCounter = 0; incYCounter < height; incYCounter++) {
          pX = pChannel;
          for (uint incXCounter = 0; incXCounter < width; incXCounter++) {
            // val keeps the full-resolution value for the sums, and col keeps its top 8 bits to
            // index the 256×256 scatterplot. For 12 bits, 4095 >> 4 = 255. Any other resolution
            // matches no case, so val and col keep the previous pixel's values, which are zero at
            // first.
            switch (res) {
              case 8:
                val0 = *(pX + offset0);
                val1 = *(pX + offset1);
                col0 = (byte)val0;
                col1 = (byte)val1;
                break;
              case 12:
                val0 = (ushort)(*(ushort*)(pX + offset0) & 0xFFF);
                val1 = (ushort)(*(ushort*)(pX + offset1) & 0xFFF);
                col0 = (byte)(val0 >> 4);
                col1 = (byte)(val1 >> 4);
                break;
              case 14:
                val0 = (ushort)(*(ushort*)(pX + offset0) & 0x3FFF);
                val1 = (ushort)(*(ushort*)(pX + offset1) & 0x3FFF);
                col0 = (byte)(val0 >> 6);
                col1 = (byte)(val1 >> 6);
                break;
              case 16:
                val0 = (*(ushort*)(pX + offset0));
                val1 = (*(ushort*)(pX + offset1));
                col0 = (byte)(val0 >> 8);
                col1 = (byte)(val1 >> 8);
                break;
              case 32:
                // Float samples are mapped linearly from the channel's Min..Max range onto
                // 0..65535. With Min 0 and Max 1, a sample of 0.5 gives 32767 and col 127.
                val0 = (ushort)(0xFFFF * (*(float*)(pX + offset0) - (float)channelDesc0.Min) / ((float)channelDesc0.Max - (float)channelDesc0.Min));
                val1 = (ushort)(0xFFFF * (*(float*)(pX + offset1) - (float)channelDesc1.Min) / ((float)channelDesc1.Max - (float)channelDesc1.Min));
                col0 = (byte)(val0 >> 8);
                col1 = (byte)(val1 >> 8);
                break;
            }

            stats.intensitySumChan0 += val0;
            stats.intensitySumChan1 += val1;
            stats.intensitySqrSumChan0 += (double)val0 * val0;
            stats.intensitySqrSumChan1 += (double)val1 * val1;
            stats.intensityProductSum += (double)val0 * val1;
            // Only foreground pixels are looked up in the scatterplot matrix. A non-zero cell at
            // [col0, col1] marks the pixel as colocalized.
            if ((ulong)col0 * col0 * threshold1 * threshold1 + (ulong)col1 * col1 * threshold0 * threshold0 >= backgroundThreshSquared) {
              if (ScatterplotMatrix[col0, col1] > 0) {
                stats.intensitySumColocChan0 += val0;
                stats.intensitySumColocChan1 += val1;
                stats.colocPixelCount++;
              }
            } else {
              stats.backgroundPixelCount++;
            }
            pX += incX;
          }
          pChannel += incY;
        }

        mA.Dispose();
      } catch (Exception ex) {
        DebugTracer tracer = new DebugTracer();
        tracer.Write(ex);
        tracer.Trace();
      }

      CalculatePixelSize(imDesc, stats);
      CreateTables(stats, false);
    }

    /// <summary>
    /// ROI statistics. The pixelizer turns the ROI into runs of consecutive pixels, each with a
    /// byte offset from the image base and a length. Channel selection, value conversion and
    /// background testing follow the whole-plane overload.
    /// </summary>
    private unsafe void Calculate(IImage image, ROI roi, byte[,] ScatterplotMatrix,
                                  LMSBitArray ScatterplotChannelBitMask,
                                  float backgroundThreshCh0, float backgroundThreshCh1) {
      ROIPixelizer pixelizer = new ROIPixelizer();
      pixelizer.InputImage = image;
      pixelizer.ROI = roi;
      PixelRun[] PixelRunTable = pixelizer.RunTable;

      DMChannelDescription channelDesc0 = null;
      DMChannelDescription channelDesc1 = null;
      DMImageDescription imDesc = image.GetImageDescription();
      for (int chanID = 0; chanID < imDesc.NumberOfChannels; chanID++) {
        if (ScatterplotChannelBitMask.Get(chanID)) {
          if (channelDesc0 == null) {
            channelDesc0 = imDesc.GetChannelDescription(chanID);
          } else if (channelDesc1 == null) {
            channelDesc1 = imDesc.GetChannelDescription(chanID);
          }
        }
      }
      if (channelDesc0 == null || channelDesc1 == null) {
        return;
      }
      
      ColocStatistics stats = new ColocStatistics();
      try {
        MemoryAccess mA = image.GetMemory(false);
        ulong res = channelDesc0.Resolution;
        ushort val0 = 0, val1 = 0;
        ulong offset0 = channelDesc0.MemoryOffset.BytesInc;
        ulong offset1 = channelDesc1.MemoryOffset.BytesInc;
        uint incX = (uint)imDesc.GetDimDescription(0).MemoryIncrement.BytesInc;
        uint incY = (uint)imDesc.GetDimDescription(1).MemoryIncrement.BytesInc;
        byte col0 = 0, col1 = 0;
        ulong threshold1 = (ulong)(backgroundThreshCh1 * 255 + 0.5f);
        ulong threshold0 = (ulong)(backgroundThreshCh0 * 255 + 0.5f);
        ulong backgroundThreshSquared = threshold0 * threshold0 * threshold1 * threshold1;
        byte* pBase = (byte*)mA.GetMemoryPtr();

        for (int runIdx = 0; runIdx < PixelRunTable.Length; runIdx++) {

          // Each run starts at its own memory offset, and its pixels are then stepped by the x
          // increment.
          byte* pRun = pBase + PixelRunTable[runIdx].MemOffset;
          for (ushort pixelIdx = 0; pixelIdx < PixelRunTable[runIdx].RunLength; pixelIdx++) {

          // Same per-resolution decoding as the whole-plane loop: full value into val, top 8 bits
          // into col.
          switch (res) {
            case 8:
              val0 = *(pRun + offset0);
              val1 = *(pRun + offset1);
              col0 = (byte)val0;
              col1 = (byte)val1;
              break;
            case 12:
              val0 = (ushort)(*(ushort*)(pRun + offset0) & 0xFFF);
              val1 = (ushort)(*(ushort*)(pRun + offset1) & 0xFFF);
              col0 = (byte)(val0 >> 4);
              col1 = (byte)(val1 >> 4);
              break;
            case 14:
              val0 = (ushort)(*(ushort*)(pRun + offset0) & 0x3FFF);
              val1 = (ushort)(*(ushort*)(pRun + offset1) & 0x3FFF);
              col0 = (byte)(val0 >> 6);
              col1 = (byte)(val1 >> 6);
              break;
            case 16:
              val0 = (*(ushort*)(pRun + offset0));
              val1 = (*(ushort*)(pRun + offset1));
              col0 = (byte)(val0 >> 8);
              col1 = (byte)(val1 >> 8);
              break;
            case 32:
              val0 = (ushort)(0xFFFF * (*(float*)(pRun + offset0) - (float)channelDesc0.Min) / ((float)channelDesc0.Max - (float)channelDesc0.Min));
              val1 = (ushort)(0xFFFF * (*(float*)(pRun + offset1) - (float)channelDesc1.Min) / ((float)channelDesc1.Max - (float)channelDesc1.Min));
              col0 = (byte)(val0 >> 8);
              col1 = (byte)(val1 >> 8);
              break;
          }

          // The overall count grows once per visited pixel, so it equals the number of pixels
          // inside the ROI.
          stats.overallPixelCount++;
          stats.intensitySumChan0 += val0;
            stats.intensitySumChan1 += val1;
            stats.intensitySqrSumChan0 += (double)val0 * val0;
            stats.intensitySqrSumChan1 += (double)val1 * val1;
            stats.intensityProductSum += (double)val0 * val1;
            if ((ulong)col0 * col0 * threshold1 * threshold1 + (ulong)col1 * col1 * threshold0 * threshold0 >= backgroundThreshSquared) {
              if (ScatterplotMatrix[col0, col1] > 0) {
                stats.intensitySumColocChan0 += val0;
                stats.intensitySumColocChan1 += val1;
                stats.colocPixelCount++;
              }
            } else {
              stats.backgroundPixelCount++;
            }
            pRun += incX;
          }
        }

        mA.Dispose();
      } catch (Exception ex) {
        DebugTracer tracer = new DebugTracer();
        tracer.Write(ex);
        tracer.Trace();
      }

      CalculatePixelSize(imDesc, stats);
      CreateTables(stats, true);
    }

    /// <summary>
    /// The physical lengths along the first two dimensions multiply to the pixel area, but only
    /// when both lookups succeed and report the same unit. The absolute value keeps the area
    /// positive for a negative length.
    /// </summary>
    private static void CalculatePixelSize(DMImageDescription imageDesc, ColocStatistics stats) {
      string unitX;
      string unitY;
      double pixLengthX;
      double pixLengthY;
      bool success = imageDesc.GetPhysicalPixelLength(1, imageDesc.GetDimDescription(0).DimID, out pixLengthX, out unitX);
      success &= imageDesc.GetPhysicalPixelLength(1, imageDesc.GetDimDescription(1).DimID, out pixLengthY, out unitY);
      if (success && unitX == unitY) {
        stats.pixelArea = Math.Abs(pixLengthX * pixLengthY);
      }
    }

    /// <summary>
    /// bInROI is passed to every table constructor so each table is built for either the ROI case
    /// or the whole-plane case.
    /// </summary>
    private void CreateTables(ColocStatistics stats, bool bInROI) {
      
      // create tables
      Table_ColocalizationOverall table = new Table_ColocalizationOverall(bInROI);
      LMSQuantityConfiguration sysOfUnits = this.m_ResultsCollection.SystemOfUnits.Value;
      string metreUnit = LMSUnits.GetUnitNameString(EnumSIBaseUnits.meter);
      // Areas are pixel counts times pixel area, handed over with the metre unit name and the
      // results' system of units.
      double areaW2 = (double)stats.backgroundPixelCount * stats.pixelArea;
      table.AreaBackground.SetValue(areaW2, metreUnit, 2, sysOfUnits);
      areaW2 = (double)stats.colocPixelCount * stats.pixelArea;
      table.AreaColoc.SetValue(areaW2, metreUnit, 2, sysOfUnits);
      areaW2 = (double)(stats.overallPixelCount - stats.backgroundPixelCount) * stats.pixelArea;
      table.AreaForeground.SetValue(areaW2, metreUnit, 2, sysOfUnits);
      areaW2 = (double)stats.overallPixelCount * stats.pixelArea;
      table.AreaOverall.SetValue(areaW2, metreUnit, 2, sysOfUnits);
      double meanIntensityOverall = 0;
      double meanIntensityOverallCh1 = 0;
      DebugTracer tracer;
      try {
        // The rate is the coloc share of the foreground. With overall 1000, background 200 and
        // coloc 300, it is 300·100/800 = 37.50 %. With no foreground pixels the double division
        // yields NaN rather than throwing.
        double result = (double)stats.colocPixelCount * 100 / (double)(stats.overallPixelCount - stats.backgroundPixelCount);
        table.ColocRate.Set(result.ToString("f2") + " %");
        // Overlap is Σab / √(Σa²·Σb²), computed over all pixels including background.
        result = stats.intensityProductSum / Math.Sqrt(stats.intensitySqrSumChan0 * stats.intensitySqrSumChan1);
        table.OverlapCoefficient.Set(result.ToString("f4"));
        // Means use every examined pixel, background included, and are reused by the channel
        // tables below.
        meanIntensityOverall = stats.intensitySumChan0 / (double)(stats.overallPixelCount);
        meanIntensityOverallCh1 = stats.intensitySumChan1 / (double)(stats.overallPixelCount);
        // Pearson's r in expanded form: Σ(a−ā)(b−b̄) = Σab − b̄Σa − āΣb + n·ā·b̄, and each
        // Σ(x−x̄)² = Σx² − 2x̄Σx + n·x̄². Expanding this way lets one pass over the pixels produce
        // only running sums.
        result = (stats.intensityProductSum 
                  - meanIntensityOverallCh1 * stats.intensitySumChan0 
                  - meanIntensityOverall * stats.intensitySumChan1
                  + (double)stats.overallPixelCount * meanIntensityOverall * meanIntensityOverallCh1)
               / Math.Sqrt((stats.intensitySqrSumChan0 
                            - 2 * meanIntensityOverall * stats.intensitySumChan0
                            + (double)stats.overallPixelCount * meanIntensityOverall * meanIntensityOverall)
                           * (stats.intensitySqrSumChan1
                              - 2 * meanIntensityOverallCh1 * stats.intensitySumChan1
                              + (double)stats.overallPixelCount * meanIntensityOverallCh1 * meanIntensityOverallCh1));
        table.PearsonsCorrelation.Set(result.ToString("f4"));

      } catch (Exception ex) {
        tracer = new DebugTracer();
        tracer.Write(ex);
        tracer.Trace();
      }
      // The channel tables take their means from the block above, so they report 0 if it failed
      // before the means were set.
      Table_ColocalizationChannel table0 = new Table_ColocalizationChannel(bInROI);
      table0.MeanIntensityOverall.Set(meanIntensityOverall.ToString("f2"));
      table0.IntensitySumColoc.Set(stats.intensitySumColocChan0.ToString());
      table0.IntensitySumOverall.Set(stats.intensitySumChan0.ToString());
      Table_ColocalizationChannel table1 = new Table_ColocalizationChannel(bInROI);
      table1.MeanIntensityOverall.Set(meanIntensityOverallCh1.ToString("f2"));
      table1.IntensitySumColoc.Set(stats.intensitySumColocChan1.ToString());
      table1.IntensitySumOverall.Set(stats.intensitySumChan1.ToString());
      try {
        // The coloc means divide by the coloc pixel count; with no coloc pixels the result is NaN.
        double meanIntensityColoc = stats.intensitySumColocChan0 / (double)stats.colocPixelCount;
        table0.MeanIntensityColoc.Set(meanIntensityColoc.ToString("f2"));
        meanIntensityColoc = stats.intensitySumColocChan1 / (double)stats.colocPixelCount;
        table1.MeanIntensityColoc.Set(meanIntensityColoc.ToString("f2"));
      } catch (Exception ex) {
        tracer = new DebugTracer();
        tracer.Write(ex);
        tracer.Trace();
      }

      // Result objects are created on the first successful calculation only; later runs replace
      // the tables inside them.
      if (m_ResultObjectOverall == null || m_ResultObjectChannel0 == null || m_ResultObjectChannel1 == null) {
        this.CreateResultObjects();
      }

      m_ResultObjectOverall.Object = table;
      m_ResultObjectChannel0.Object = table0;
      m_ResultObjectChannel1.Object = table1;
    }

    /// <summary>
    /// Decides what to refresh. An image change or an enable change reloads the image, while a
    /// change of dimension position only re-slices the plane. Filter, channel-mask, matrix, ROI and
    /// unit changes trigger a recalculation, and nothing is calculated while calculation is
    /// disabled.
    /// </summary>
    protected override void m_Observer_UpdateEvent(object source, EventArgs e) {
      try {
        bool calculationEnabled = true;
        bool recalculate = false;

        // Check if calculation should still be enabled.
        if (this.m_ResourceInfoData.CalculationEnabledEntry != null) {
          calculationEnabled = this.m_ResourceInfoData.CalculationEnabledEntry.Value;
        }

        // Check if the Image have changed.
        if (this.m_Observer.HasEntryChanged(this.m_ResourceInfoData.ViewerCurrentImage) ||
            this.m_Observer.HasEntryChanged(this.m_ResourceInfoData.CalculationEnabledEntry)) {
          if (calculationEnabled) {
            UpdateCurrentImage();
          }
          recalculate = true;
        } else if (this.m_Observer.HasEntryChanged(this.m_ResourceInfoData.ViewerDimPositions)) {
          if (calculationEnabled) {
            UpdateCurrentSubImage();
          }
          recalculate = true;
        }

        // Until a filter is found the list is looked at on every update, so that a list set before
        // this calculator existed is seen too.
        if (m_ScatterplotFilter == null || this.m_Observer.HasEntryChanged(m_FilterPluginsEntry)) {
          // The first ScatterplotFilter found in the list wins. The search stops there because the
          // loop condition requires the filter to be null.
          List<FilterPlugin> filterList = m_FilterPluginsEntry.Value;
          m_ScatterplotFilter = null;
          for (int i = 0; i < filterList.Count && m_ScatterplotFilter == null; i++) {
            m_ScatterplotFilter = filterList[i].Filter as ScatterplotFilter;
          }
          // This assignment replaces the flag set by the image checks above, so a filter search
          // alone decides it when it runs.
          recalculate = (m_ScatterplotFilter != null);
        }

        // Without a filter, image or position changes alone cannot trigger a recalculation. The
        // following terms can still set the flag, but Calculate itself checks for the filter
        // again.
        recalculate &= (m_ScatterplotFilter != null);
        recalculate |= this.m_Observer.HasEntryChanged(m_ActiveChannelMaskEntry)
                       || this.m_Observer.HasEntryChanged(m_ScatterplotMatrixEntry)
                       || this.m_Observer.HasEntryChanged(m_ROISet.SubjectEntry);

        recalculate |= this.m_Observer.HasEntryChanged(this.m_ResourceInfoData.SystemOfUnits);
        if (calculationEnabled) {
          if (recalculate) {
            this.Calculate();
          }
        }
      } catch (Exception exc) {
        DebugTracer tracer = new DebugTracer();
        tracer.Write(exc);
        tracer.Trace();
      }
    }

    /// <summary>
    /// Cuts the x-y plane at the viewer position. The first two dimensions are kept whole, and
    /// every further dimension adds position × byte increment to the start offset. For example, z
    /// position 3 with a 1048576-byte increment gives an offset of 3145728.
    /// </summary>
    private void UpdateCurrentSubImage() {

      // update subimage
      m_CurrentSubImage = null;
      if (this.m_CurrentImage == null)
        return;

      DimensionVector<ulong> dimPosVector = this.m_ResourceInfoData.ViewerDimPositions.Value;
      DMImageDescription imDesc = this.m_CurrentImage.GetImageDescription();
      // If the viewer's position vector does not cover all image dimensions, no plane is selected
      // and m_CurrentSubImage stays null.
      if (!dimPosVector.Contains(imDesc.GetDimensions())) {
        return;
      }
      DMImageDescription subImDesc = (DMImageDescription)imDesc.Clone();
      subImDesc.RemoveAllDimDescriptions();
      ulong subImageOffset = 0;

      for (int dimP = 0; dimP < imDesc.NumberOfDimensions; dimP++) {
        DMDimensionDescription dimDesc = imDesc.GetDimDescription(dimP);
        if (dimP < 2) {
          subImDesc.AddDimDescription(dimDesc, true);
        } else {
          ulong dimPos = dimPosVector.Get(dimDesc.DimID);
          // An out-of-range position is clamped to the last element and traced instead of failing.
          if (dimPos >= dimDesc.NumberOfElements) {
            dimPos = dimDesc.NumberOfElements - 1;
            DebugTracer tracer = new DebugTracer();
            tracer.Write("Wrong Dimension in CalculatorColocalization.UpdateCurrentSubImage");
            tracer.Trace();
          }
          subImageOffset += dimPos * dimDesc.MemoryIncrement.BytesInc;
          dimDesc.NumberOfElements = 1;
        }
      }

      m_CurrentSubImage = this.m_CurrentImage.GetSubImage(subImageOffset, subImDesc);
    }

    /// <summary>
    /// Replaces the owned image: the old one is disposed, and the viewer's element id is resolved
    /// through the data container factory. An id of 0 leaves no image. An element that is not a
    /// DMImage is disposed at once, so only images are kept.
    /// </summary>
    private void UpdateCurrentImage() {
      try {
        this.m_CurrentSubImage = null;
        if (this.m_CurrentImage != null)
          this.m_CurrentImage.Dispose();
        this.m_CurrentImage = null;
        int value = this.m_ResourceInfoData.ViewerCurrentImage.Value;
        if (value == 0)
          return;
        DMObject element = DataContainerClient.Instance().GetFactory().GetElement(value);
        if (element is DMImage) {
          this.m_CurrentImage = (DMImage)element;
          this.UpdateCurrentSubImage();
        } else if (element != null)
          element.Dispose();
      } catch (Exception ex) {
        DebugTracer tracer = new DebugTracer();
        tracer.Write(ex);
        tracer.Trace();
      }
    }

    // This function creates the objects to hold the results.
    private void CreateResultObjects() {
      // One selector table is reused for all three objects and cleared in between. Each result
      // object is keyed by the Colocalization selector: the channel entries use
      // CreateChannelSelectorValue, and the overall entry uses a fixed label.
      Hashtable tmpSelectorCombination = new Hashtable();
      tmpSelectorCombination.Add(SelectorName.Colocalization, CreateChannelSelectorValue(0));
      m_ResultObjectChannel0 = this.m_ResultsCollection.GetExistingQuantificationResultsByName("ColocalizationChannels")
                                                        .CreateResultObject(tmpSelectorCombination, "ColocalizationChannel1");
      tmpSelectorCombination.Clear();

      tmpSelectorCombination.Add(SelectorName.Colocalization, CreateChannelSelectorValue(1));
      m_ResultObjectChannel1 = this.m_ResultsCollection.GetExistingQuantificationResultsByName("ColocalizationChannels")
                                            .CreateResultObject(tmpSelectorCombination, "ColocalizationChannel2");
      tmpSelectorCombination.Clear();

      tmpSelectorCombination.Add(SelectorName.Colocalization, "Colocalization");
      m_ResultObjectOverall = this.m_ResultsCollection.GetExistingQuantificationResultsByName("ColocalizationOverall")
                                                      .CreateResultObject(tmpSelectorCombination, "ColocalizationOverall");
    }
  }
}
