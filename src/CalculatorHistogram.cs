/*
 * Builds the histogram, statistics table and, for channels in metres, topography table for each
 * area ROI and channel of the current image. CalculatorHistogram plugs into the single-frame
 * machinery only by creating one SubCalculatorHistogram per displayed image. The base class calls
 * CreateOutputs per ROI. That method splits the image into one-channel sub-images, creates the
 * channel's result objects once, and hands them to CalculateHistogram. CalculateHistogram turns
 * the evaluator's bin counts into a graph over a cached amplitude axis and fills the tables.
 * HistogramAnalyse derives spread and peak figures from bin indices and scales them to the axis
 * range.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing.Drawing2D;

using LMSDataContainerWrapper;
using SoftwarePatterns;

using CommonDataStructures;
using CommonDataStructures.SISystem;
using CommonDataStructures.Extensions;
using ResLibrary.ViewModel;
using CommonDataStructures.LUTs;

using CommonDataStructures.ROIs;


namespace Quantification
{
  /// <summary>
  /// Histogram calculator that evaluates the area ROIs; the per-image work is done by
  /// SubCalculatorHistogram.
  /// </summary>
  public class CalculatorHistogram : CalculatorSingleFrame
  {
    /// <summary>
    /// The area ROI filter given to the base is kept there and passed to every sub-calculator's
    /// UpdateOutputs, so only area ROIs reach CreateOutputs.
    /// </summary>
    public CalculatorHistogram(CalculatorSourceData ResourceInfoData, QuantificationResults Results,
                               ITSubjectEntry<bool> preventUpdateEntry = null)
      : base(QuanificationLogic.AreaQuantificationROIs, ResourceInfoData, Results, preventUpdateEntry)
    {
    }

    #region Creator

    /// <summary>
    /// Called by the base Reset when there are more displayed images than sub-calculators, once for
    /// each missing image.
    /// </summary>
    protected override SubCalculatorSingleFrame CreateSubCalculator(int multiImageIndex, int multiImageCount, QuantificationResults results,
                                                                    int currentImageID, DimensionVector<ulong> currentDimePos,
                                                                    LMSQuantityConfiguration systemOfUnits)
    {
      return new SubCalculatorHistogram(multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits);
    }

    #endregion

    #region Static Members

    /// <summary>
    /// Prefix of the graph and table result type names, so the types are "Histogram Graph" and
    /// "Histogram Table"; CreateOutputs registers result objects under these names.
    /// </summary>
    public static string CalculatorResultName = "Histogram";
    #endregion
  }

  public class SubCalculatorHistogram : SubCalculatorSingleFrame
  {
    /// <summary>
    /// Amplitude axis shared by every graph this sub-calculator builds for one image and channel;
    /// its values are filled once when it is created.
    /// </summary>
    private Axis m_Axis;
    /// <summary>
    /// Image and channel whose amplitude axis m_Axis was built for; when either changes, the axis
    /// is rebuilt.
    /// </summary>
    private int m_LastImageID;
    private int m_LastChannel;

    public SubCalculatorHistogram(int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID,
                                  DimensionVector<ulong> currentDimePos, LMSQuantityConfiguration systemOfUnits)
      : base(multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits)
    {
    }

    #region Implements Abstract SubCalculatorSingleFrame

    public override String CalculatorTypeGraphName
    {
      get { return CalculatorHistogram.CalculatorResultName + " Graph"; }
    }

    public override String CalculatorTypeTableName
    {
      get { return CalculatorHistogram.CalculatorResultName + " Table"; }
    }

    protected override double CalculateMaxPossibleValue()
    {
      // The histogram reports no maximum possible value; zero is returned for every image.
      return 0;
    }

    #region Histogram
    /// <summary>
    /// Fills the graph, table and optional topography results for one channel. The axis is filled
    /// only when it is newly created, so later ROIs of the same image and channel reuse its axis
    /// values.
    /// </summary>
    private void CalculateHistogram(ROIEvaluator evaluator, int iChannel, ResultObject GraphResult, ResultObject TableResult,
                                    ResultObject TopoResult)
    {
      // The evaluator already carries the ROI and the one-channel input image set by
      // CreateOutputs.
      ROIStatistics roiStatistic = evaluator.GetStatistics();
      // A new image or another channel may have a different amplitude range and unit, so the cached
      // axis is dropped here.
      if (this.m_LastImageID != m_CurrentImage.ElementID || this.m_LastChannel != iChannel)
      {
        this.m_Axis = null;
        this.m_LastImageID = m_CurrentImage.ElementID;
        this.m_LastChannel = iChannel;
      }
      // axisIsValid is true only when the axis was just created in this call, and it then gates
      // filling the axis values below.
      bool axisIsValid = false;
      if (this.m_Axis == null)
      {
        this.m_Axis = new Axis();
        axisIsValid = true;
      }
      // get unit of image
      this.m_Axis.Unit = evaluator.InputImage.GetImageDescription().GetChannelDescription(0).Unit;
      // An image channel without a unit falls back to the gray value unit string.
      if (this.m_Axis.Unit.Length == 0)
      {
        this.m_Axis.Unit = LMSUnits.GrayValueUnitString;
      }

      Graph ExtractedGraph = new Graph(this.m_Axis);
      ExtractedGraph.Label = LanguageService.Instance.GetLocalizedString("ID_CalculatorHistogram_Label");

      // One graph point, and for a new axis one axis value, is produced per histogram cell.
      int MaxNoOfElements = roiStatistic.Histogram.Length;               // count of amplitude cells
      DMImageDescription cur_ImgDesc = this.m_CurrentSubImage.GetImageDescription();

      // Channel 0 is read because CreateOutputs builds the input image with exactly one channel
      // description.
      DMChannelDescription cur_ChanDesc = evaluator.InputImage.GetImageDescription().GetChannelDescription(0);

      double Min_Ampl = cur_ChanDesc.Min;
      double Max_Ampl = cur_ChanDesc.Max;
      // A channel without an amplitude range falls back to plain cell indices; with 256 cells the
      // axis runs 0 to 255.
      if (Min_Ampl == Max_Ampl)
      {
        Min_Ampl = 0;
        Max_Ampl = MaxNoOfElements - 1;
      }

      // With Min 0, Max 4095 and 4096 cells the step is 4095 / 4095 = 1; Abs keeps it positive
      // when Min is above Max.
      double AmplStep = Math.Abs((Max_Ampl - Min_Ampl) / (MaxNoOfElements - 1));      // physical width of an amplitude cell

      DMDimensionDescription cur_DimDesc0 = cur_ImgDesc.GetDimDescription(0);
      DMDimensionDescription cur_DimDesc1 = cur_ImgDesc.GetDimDescription(1);
      // Total extent over total pixel count gives the area of one pixel; 0.001 m by 0.001 m over
      // 500 by 500 pixels gives 4e-12 m² per pixel.
      double noOfElements = cur_DimDesc0.NumberOfElements * cur_DimDesc1.NumberOfElements;
      double length = cur_DimDesc0.Length * cur_DimDesc1.Length;
      double factor = length / noOfElements;
      double factor_x = 1, factor_y = 1;
      string unitX = null, unitY = null;
      // The factors of the first dimension pair come back through the ref arguments together with
      // their units.
      cur_ImgDesc.GetWorldToPixelFactors(1, ref factor_x, ref factor_y, ref unitX, ref unitY);

      // Only when both factor units agree does their product replace the extent-based pixel area.
      if (unitX == unitY)
      {
        factor = unitX == unitY ? factor_x * factor_y : 0;
      }

      // The area covered by the counted pixels is the per-pixel area times the pixel count.
      double SumArea = factor * roiStatistic.PixelCount;               // m^2 -> Used for SurfaceArea>
      double Volume = 0;

      double val;

      // Space for the graph is reserved every time; the axis gets space only when it is about to
      // be filled.
      ExtractedGraph.ReserveSpace((uint)MaxNoOfElements);
      if (axisIsValid)
        this.m_Axis.ReserveSpace((uint)MaxNoOfElements);

      for (int i = 0; i < MaxNoOfElements; i++)
      {
        if (axisIsValid)
        {
          val = Min_Ampl + AmplStep * i;
          this.m_Axis.Add(val);
        }
        GraphValue gv = new GraphValue();
        gv.AxisIndex = (uint)i;
        gv.Value = roiStatistic.Histogram[i];
        ExtractedGraph.Add(gv);
        // Volume adds pixel area times the axis value times the count of each cell, so a cell at
        // height 2e-6 m holding 10 pixels adds 20e-6 m times the pixel area.
        Volume += factor * this.m_Axis[(uint)i] * roiStatistic.Histogram[i];
      }

      GraphResult.Object = ExtractedGraph;

      // Create Tab_Histogram
      Table_Histogram Tab_Histogram = new Table_Histogram();
      LMSQuantityConfiguration systemOfUnits = this.SystemOfUnits;


      // Mean value and pixel count come straight from the evaluator statistics; the pixel count
      // carries the unit "pixel".
      Tab_Histogram.MeanValue.SetValue(roiStatistic.MeanValue, this.m_Axis.Unit, 1, systemOfUnits);
      Tab_Histogram.PixelCount.SetValue(roiStatistic.PixelCount, "pixel", 1, 0);

      Tab_Histogram.PixelSum.Set(roiStatistic.PixelSum);

      // The Min and Max bin indices are scaled to the axis range from its start. This needs at least
      // two cells to avoid dividing by zero.
      if (roiStatistic.Histogram.Length > 1)
      {
        Tab_Histogram.Minimum.SetValue((roiStatistic.Min / (roiStatistic.Histogram.Length - 1)) * (this.m_Axis.Max - this.m_Axis.Min) + this.m_Axis.Min, this.m_Axis.Unit, 1, systemOfUnits);
        Tab_Histogram.Maximum.SetValue((roiStatistic.Max / (roiStatistic.Histogram.Length - 1)) * (this.m_Axis.Max - this.m_Axis.Min) + this.m_Axis.Min, this.m_Axis.Unit, 1, systemOfUnits);
      }

      // The area row is filled only when both image dimensions share a unit; otherwise it stays
      // unset.
      if (cur_DimDesc0.Unit == cur_DimDesc1.Unit)
      {
        Tab_Histogram.Area.SetValue(SumArea, cur_DimDesc0.Unit, 2, systemOfUnits);
      }

      // Spread, peak and valley are computed from the finished graph and reported in the amplitude
      // unit, the variance with power 2.
      HistogramAnalyse hsAnalyse = new HistogramAnalyse(ExtractedGraph);
      Tab_Histogram.Variance.SetValue(hsAnalyse.variance, this.m_Axis.Unit, 2, systemOfUnits);
      Tab_Histogram.AverageDeviation.SetValue(hsAnalyse.average_deviation, this.m_Axis.Unit, 1, systemOfUnits);
      Tab_Histogram.StandardDeviation.SetValue(hsAnalyse.standard_deviation, this.m_Axis.Unit, 1, systemOfUnits);
      Tab_Histogram.MaxPeak.SetValue(hsAnalyse.MaxPeak, this.m_Axis.Unit, 1, systemOfUnits);
      Tab_Histogram.MaxValley.SetValue(hsAnalyse.MaxValley, this.m_Axis.Unit, 1, systemOfUnits);

      // The ROI area row is filled only for a nonzero area, while the ROI pixel count is always
      // written.
      if (roiStatistic.RoiArea != 0)
      {
        Tab_Histogram.RoiArea.SetValue(roiStatistic.RoiArea, cur_DimDesc0.Unit, 2, systemOfUnits);
      }
      Tab_Histogram.RoiPixelCount.SetValue(roiStatistic.RoiPixelCount, "pixel", 1, systemOfUnits);
      TableResult.Object = Tab_Histogram;

      // A topography result exists only for channels in metres, as CreateOutputs decides.
      if (TopoResult != null)
      {
        Table_Topo Tab_Topo = new Table_Topo();
        Tab_Topo.Volume.SetValue(Volume, this.m_Axis.Unit, 3, systemOfUnits);
        Tab_Topo.SurfaceArea.SetValue(roiStatistic.TopoSurfaceArea, this.m_Axis.Unit, 2, systemOfUnits);
        // The ratio of topographic surface to the flat area covered by the pixels has no unit.
        Tab_Topo.SurfaceAreaOverArea.SetValue(roiStatistic.TopoSurfaceArea / SumArea, "", 1, systemOfUnits);
        TopoResult.Object = Tab_Topo;
      }
    }
    #endregion
    #endregion

    #region Histogram Result Calculator
    // Overrides virtual method to calculate new Results for visualization after a specific ROI have changed
    protected override void CreateOutputs(int multiImageIndex, ROI roi, ROIToChannelInfo Info)
    {
      // The ROI status is recorded so the ROI's current state is known to have been evaluated.
      Info.LastROISate = roi.SubjectEntry.Status;
      DMImageDescription inputDesc = this.m_CurrentSubImage.GetImageDescription();
      // One evaluator serves all channels of this ROI; only its input image changes per channel.
      ROIEvaluator evaluator = new ROIEvaluator();
      evaluator.CalcSurfaceArea = true;
      int numberOfChannels = inputDesc.NumberOfChannels;
      evaluator.ROI = roi;
      // A copy of the image description is used as a template that holds one channel description
      // at a time.
      DMImageDescription channelDescription = (DMImageDescription)inputDesc.Clone();
      // Index in OtherResults of the next metre channel's topography table.
      int topoIndex = 0;

      // for each channel of the input image calculate new ROIResult for visualisation
      for (int iChannel = 0; iChannel < numberOfChannels; iChannel++)
      {
        // The template is emptied and given only this channel, with its byte offset set to zero.
        // The sub-image is then cut at the channel's real offset, so the evaluator sees a
        // single-channel image starting at this channel's data.
        channelDescription.RemoveAllChannelDescriptions();
        DMChannelDescription cd = inputDesc.GetChannelDescription(iChannel);
        DMChannelDescription cdclone = (DMChannelDescription)cd.Clone();
        cdclone.MemoryOffset.BytesInc = 0;
        channelDescription.AddChannelDescription(cdclone, true);
        IImage image = m_CurrentSubImage.GetSubImage((ulong)cd.MemoryOffset.BytesInc, channelDescription);
        evaluator.InputImage = image;

        // Only a unit of exactly "m" counts as a height channel that gets a topography table.
        bool IsMeter = cd.Unit.CompareTo("m") == 0;

        // if no Histogram graph object for this channel the cerate it
        if (Info.ChannelGraphResults.Count <= iChannel)
        {

          // Every result of this channel is keyed by the ROI's unique name and a channel selector
          // that also carries the multi-image index.
          Hashtable selectors = new Hashtable();          // selectors form channel and ROI combination

          string uniqueIDName = roi.UniqueIDName;
          selectors.Add(SelectorName.ROIs, uniqueIDName);
          selectors.Add(SelectorName.Channels,
            CalculatorBase.CreateChannelSelectorValue(multiImageIndex, iChannel));


          ResultObject res = Results.CreateResultObject(selectors, CalculatorTypeGraphName);
          res.SetSelectorColor(SelectorName.ROIs, roi.ROIColor);
          res.SetSelectorColor(SelectorName.Channels,
                                ChannelColorAnalyser.GetChannelColor(m_CurrentSubImage, iChannel,
                                                                      this.MultiImageIndex, this.MultiImageCount));
          // The channel index cycles through the first five dash styles, so channels 0 and 5 draw
          // with the same style.
          res.SetSelectorLineStyle(SelectorName.Channels, (DashStyle)(iChannel % 5));
          Info.ChannelGraphResults.Add(res);

          res = Results.CreateResultObject(selectors, CalculatorTypeTableName);
          res.SetSelectorColor(SelectorName.ROIs, roi.ROIColor);
          res.SetSelectorColor(SelectorName.Channels,
                                ChannelColorAnalyser.GetChannelColor(m_CurrentSubImage, iChannel,
                                                                      this.MultiImageIndex, this.MultiImageCount));
          Info.ChannelTableResults.Add(res);

          if (IsMeter)
          {
            // Topography tables are appended to OtherResults only for metre channels, which is why
            // they are indexed by topoIndex and not by channel.
            res = Results.CreateResultObject(selectors, "Topo Table");
            res.SetSelectorColor(SelectorName.ROIs, roi.ROIColor);
            res.SetSelectorColor(SelectorName.Channels,
                                  ChannelColorAnalyser.GetChannelColor(m_CurrentSubImage, iChannel,
                                                                        this.MultiImageIndex, this.MultiImageCount));
            Info.OtherResults.Add(res);
          }
        }

        ResultObject histogramResult = (ResultObject)Info.ChannelGraphResults[iChannel];
        ResultObject tableResult = (ResultObject)Info.ChannelTableResults[iChannel];

        ResultObject topoResult = null;
        // OtherResults holds the topography tables of the metre channels only, in channel order.
        if (IsMeter && Info.OtherResults.Count > topoIndex)
        {
          topoResult = (ResultObject)Info.OtherResults[topoIndex];
        }

        try
        {
          // For an image named "AutoFocusHS" the result objects exist but are left unfilled.
          if (m_CurrentImage.GetName() != "AutoFocusHS")
          {
            CalculateHistogram(evaluator, iChannel, histogramResult, tableResult, topoResult);
          }
        }
        catch (Exception eh)
        {
          DebugTracer trace = new DebugTracer();
          trace.Write(eh);
          trace.Trace();

          // Removing the results of the failed channel and of the later ones and stopping means
          // they are recreated, in channel order, on the next update. The break skips the
          // remaining channels.
          while (Info.ChannelGraphResults.Count > iChannel)
          {
            ((ResultObject)Info.ChannelGraphResults[iChannel]).Dispose();
            ((ResultObject)Info.ChannelTableResults[iChannel]).Dispose();
            Info.ChannelGraphResults.RemoveAt(iChannel);
            Info.ChannelTableResults.RemoveAt(iChannel);
          }
          while (Info.OtherResults.Count > topoIndex)
          {
            ((ResultObject)Info.OtherResults[topoIndex]).Dispose();
            Info.OtherResults.RemoveAt(topoIndex);
          }
          break;
        }
        // topoIndex advances once per metre channel so it always points at the next metre
        // channel's entry in OtherResults.
        if (IsMeter)
          topoIndex++;
      }
    }

    #endregion
  }

  /// <summary>
  /// Summarises a histogram graph whose values are counts per cell. Mean, dispersion and variance
  /// are first computed in cell indices and are then scaled by the axis range divided by the number
  /// of cell steps. With counts 0, 2, 2 on an axis from 0 to 10 there are 2 steps, so each cell
  /// index is worth 5 units.
  /// </summary>
  class HistogramAnalyse
  {
    // public's
    public long NumPix;
    public double UnscaledMeanAmplitude;
    public double UnscaledVariance;
    public double UnscaledDispersion;
    public double UnscaledEnergy;
    public double UnscaledSkewness;
    public uint MaxAmplitude;
    public uint MinAmplitude;
    public double average_deviation;
    public double standard_deviation;
    public double variance;
    public double MaxPeak;
    public double MaxValley;

    public HistogramAnalyse(IGraph TheGraph)
    {
      uint noOfElements = TheGraph.Count;
      // The minimum starts beyond the last index so the first non-empty cell replaces it; with no
      // non-empty cell it keeps this value and MaxAmplitude stays 0.
      MinAmplitude = noOfElements + 2;
      MaxAmplitude = 0;
      uint idx = 0;

      PhysicalGraphValue[] analyseVals = new PhysicalGraphValue[noOfElements];
      for (idx = 0; idx < noOfElements; idx++)
      {
        PhysicalGraphValue gv = TheGraph.GetPhysValAt(idx);

        analyseVals[idx] = gv;
        // Each graph value is read as a whole-number count.
        uint Amplitude = (uint)gv.Value;
        // Count times index in double, since it passes the uint range for large counts.
        double bias = (double)Amplitude * idx;

        NumPix += Amplitude;
        UnscaledMeanAmplitude += bias;
        // Energy adds count times index squared.
        UnscaledEnergy += bias * idx;

        if (Amplitude != 0)
        {
          MaxAmplitude = Math.Max(idx, MaxAmplitude);
          MinAmplitude = Math.Min(idx, MinAmplitude);
        }
      }

      // Mean cell index; counts 0, 2, 2 give 4 pixels and 0 + 2 + 4 = 6, so 1.5.
      double meanamplitude = UnscaledMeanAmplitude / NumPix;

      for (idx = 0; idx < noOfElements; idx++)
      {
        PhysicalGraphValue gv = analyseVals[idx];
        uint Amplitude = (uint)gv.Value;
        // The signed distance to the mean feeds skewness, and its absolute value feeds dispersion
        // and variance.
        double diff = idx - meanamplitude;
        double relbias = Amplitude * diff;
        diff = diff > 0 ? diff : -diff;
        double dispbias = Amplitude * diff;
        UnscaledDispersion += (dispbias);
        UnscaledVariance += (dispbias * diff);
        UnscaledSkewness += (relbias * diff * diff);
      }

      // The example axis gives range 10 and div 2. The dispersion is 0.5 + 0.5 + 0.5 + 0.5 = 2
      // over 4 pixels, which gives 0.5 cells. That is 0.25 of the range, so the average deviation
      // is 2.5.
      double analyserange = TheGraph.Axis.Max - TheGraph.Axis.Min;
      uint div = noOfElements - 1;

      double AverageDispersion = UnscaledDispersion / NumPix;
      AverageDispersion /= div;
      average_deviation = (Math.Abs(analyserange) * AverageDispersion);

      double UnscaledSampleVariance = 0;
      // Sample variance over pixels, so the example gives 1 / 3 cells squared and a standard
      // deviation of sqrt(1/3) / 2 * 10, about 2.89.
      if (NumPix > 1)
        UnscaledSampleVariance = UnscaledVariance / (NumPix - 1);
      else
        UnscaledSampleVariance = 0; //If NumPix == 1, UnscaledSampleVariance = 0 so we avoid Div/0
      double standard_deviation_temp = Math.Sqrt(UnscaledSampleVariance);
      standard_deviation_temp /= div;
      standard_deviation = (Math.Abs(analyserange) * standard_deviation_temp);

      // Variance is the squared scaled standard deviation, so it is in squared amplitude units.
      variance = standard_deviation * standard_deviation;
      // Peak and valley are the distances from the mean to the highest and lowest non-empty cell;
      // the example gives (2 - 1.5) / 2 * 10 = 2.5 and (1.5 - 1) / 2 * 10 = 2.5.
      MaxPeak = ((MaxAmplitude - meanamplitude) / div) * Math.Abs(analyserange);
      MaxValley = ((meanamplitude - MinAmplitude) / div) * Math.Abs(analyserange);
    }
  }
}
