/*
 * Holds helpers shared by the quantification calculators. GraphAnalyse computes summary statistics
 * straight from graph values and axis positions. ROIToChannelInfo keeps one ROI's result objects,
 * with graph and table results listed by channel and other results kept separately.
 * ChannelColorAnalyser picks a channel's display colour from the top entry of its LUT and, in
 * multi-image mode, shifts saturation and value by image index.
 */
using System;
using System.Drawing;

namespace Quantification
{
  using CommonDataStructures;
  using CommonDataStructures.LUTs;
  using LMSDataContainerWrapper;
  using SoftwarePatterns;
  using CommonDataStructures.ROIs;
  using System.Collections;

  class GraphAnalyse
  {
    // public's
    public double PhysicalLength;
    public double NumberOfPixels;
    public double Mean;
    public double Variance;
    public double Standard_Deviation;
    public double Average_Deviation;
    public double MaxAmplitude;
    public double MinAmplitude;
    public double PosMax;
    public double PosMin;
    public double CenterOfMassPos;
    public double MaxPeak;
    public double MaxValley;

    /// <summary>
    /// Unlike HistogramAnalyse, this treats each graph value as a sample. It finds the extremes
    /// with their axis positions, the count-weighted centre of mass, the mean, the sample variance
    /// and the average absolute deviation. An empty graph leaves every figure at zero.
    /// </summary>
    public GraphAnalyse(IGraph TheGraph)
    {
      uint noOfElements = TheGraph.Count;

      PhysicalLength = Math.Abs(TheGraph.Axis.Max - TheGraph.Axis.Min);
      NumberOfPixels = noOfElements;

      uint idx = 0;

      double valueSum = 0.0;
      double weightedPosSum = 0.0;

      for (idx = 0; idx < noOfElements; idx++)
      {
        PhysicalGraphValue gv = TheGraph.GetPhysValAt(idx);
        if (idx == 0)
        {
          MinAmplitude = gv.Value;
          MaxAmplitude = gv.Value;
          PosMin = gv.AxisValue;
          PosMax = gv.AxisValue;
        }

        valueSum += gv.Value;

        weightedPosSum += gv.AxisValue * gv.Value;

        if (gv.Value > MaxAmplitude)
        {
          MaxAmplitude = gv.Value;
          PosMax = gv.AxisValue;
        }

        if (gv.Value < MinAmplitude)
        {
          MinAmplitude = gv.Value;
          PosMin = gv.AxisValue;
        }
      }

      // Center Of Mass
      CenterOfMassPos = 0.0;
      // A graph whose values sum to zero keeps a centre of mass of 0.
      if (valueSum != 0.0)
        CenterOfMassPos = weightedPosSum / valueSum;

      //Mean
      double mean = 0.0;

      if (noOfElements > 0)
        mean = valueSum / noOfElements;

      double absDeviationSum = 0.0;
      Mean = mean;
      Variance = 0.0;

      for (uint i = 0; i < noOfElements; i++)
      {
        PhysicalGraphValue gv = TheGraph.GetPhysValAt(i);

        absDeviationSum += System.Math.Abs(gv.Value - mean);
        Variance += (gv.Value - mean) * (gv.Value - mean);
      }

      if (noOfElements > 1)
      {
        Variance /= (noOfElements - 1);
      }

      // With one element the average deviation stays at its default of 0.
      if (noOfElements > 1)
      {
        Average_Deviation = absDeviationSum / noOfElements;
      }

      Standard_Deviation = System.Math.Sqrt(Variance);

      MaxPeak = MaxAmplitude - Mean;
      MaxValley = Mean - MinAmplitude;
    }
  }

  public class ROIToChannelInfo
  {
    public ulong LastROISate = 0;

    public ArrayList ChannelGraphResults = new ArrayList();
    public ArrayList ChannelTableResults = new ArrayList();
    public ArrayList OtherResults = new ArrayList();

    public ROIToChannelInfo()
    {
    }
  }

  public class ChannelColorAnalyser
  {
    /// <summary>
    /// Any missing LUT or exception gives the default colour, and a LUT named gray in any letter
    /// case gives the fixed gray colour.
    /// </summary>
    public static Color GetChannelColor(IImage Image, int ChannelIndex, int multiimageIndex = CalculatorBase.InvalidMultiImageIndex, int multiimageCount = 1)
    {
      if (Image == null)
        return QuantificationColor.Default;

      try
      {
        DMImageDescription inputDesc = Image.GetImageDescription();
        // For a sub-image the channel index is looked up in the parent's description.
        if (Image is SubImage)
        {
          inputDesc = ((SubImage)Image).Parent.GetImageDescription();
        }

        String lutName = inputDesc.GetChannelDescription(ChannelIndex).LUTName;

        if (lutName.ToLower().CompareTo("gray") == 0)
          return QuantificationColor.Gray;

        LUT lut = LUTRepository.Instance.GetLUT(lutName);
        if (lut == null)
          return QuantificationColor.Default;

        RGBColor[] rgbLut = lut.GetRGBArray(8, true);

        //index for max value
        RGBColor rgbSat = rgbLut[rgbLut.Length - 1];

        Color color = Color.FromArgb((int)rgbSat.R, (int)rgbSat.G, (int)rgbSat.B);

        if (multiimageIndex != CalculatorBase.InvalidMultiImageIndex)
        {
          color = ChangeColor(color, multiimageIndex, multiimageCount);
        }

        return color;
      } catch (Exception e)
      {
        DebugTracer trace = new DebugTracer();
        trace.Write(e);
        trace.Trace();
      }
      return QuantificationColor.Default;
    }


    #region Color Interpolator Helper
    private static void ColorToHSV(Color color, out double hue, out double saturation, out double value)
    {
      int max = Math.Max(color.R, Math.Max(color.G, color.B));
      int min = Math.Min(color.R, Math.Min(color.G, color.B));

      hue = color.GetHue();
      // Saturation is 1 - min / max and value is max / 255; black gets saturation 0.
      saturation = (max == 0) ? 0 : 1d - (1d * min / max);
      value = max / 255d;
    }

    public static Color ChangeColor(Color color, int multiimageIndex, int multiimageCount)
    {
      double hue, saturation, lightness;
      ColorToHSV(color, out hue, out saturation, out lightness);

      int r = 0, g = 0, b = 0;
      int hueShift = (int)Math.Round(hue);
      int satShift = (int)Math.Round(saturation * 100);
      int lightnessShift = (int)Math.Round(lightness * 100);

      // Components above 50 step down and others step up, split over the image count. With
      // saturation 80 and 2 images, image 1 gets 80 - 40 = 40; with value 100 it gets 100 - 50 =
      // 50.
      int satStep = satShift > 50 ? -1 * (satShift / multiimageCount) : (100 - satShift) / multiimageCount;
      int lightnessStep = lightnessShift > 50 ? -1 * (lightnessShift / multiimageCount) : (100 - lightnessShift) / multiimageCount;

      satShift += multiimageIndex * satStep;
      lightnessShift += multiimageIndex * lightnessStep;

      // Hue in degrees and saturation and value in percent are converted back to RGB.
      ROIHSVColorCreator.Hsv2RgbConv(ref r, ref g, ref b, hueShift, satShift, lightnessShift, 359, 100, 255);
      color = Color.FromArgb(r, g, b);
      return color;
    }
    #endregion
  }

}
