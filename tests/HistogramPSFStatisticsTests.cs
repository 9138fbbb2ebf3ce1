/*
 * Checks the histogram, topography, PSF and image-statistics results on made images. Most tests
 * run the same way on the module thread: they show an image through the example host, select a
 * tool, add ROIs and Settle, then read graphs and table rows from the histogram or PSF results
 * collection. Expected numbers follow from how the pixels are built, such as heights of 4 per
 * column, constant rows or a single channel holding 0..127. The last test calls ImageEvaluator
 * directly on a channel and on an image marked as a stack histogram.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using CommonDataStructures.Attachments;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using Xunit;
using static Quantification.Tests.StartAndLineProfileTests;

namespace Quantification.Tests
{
    public class HistogramPSFStatisticsTests
    {
        private static double Row(Table table, string name)
        {
            // First takes the first row of that name. RealValue is converted to double, so a row
            // stored as any numeric type can be compared.
            return Convert.ToDouble(StartAndLineProfileTests.Rows(table).First(r => r.Name == name).RealValue);
        }

        private static int Count(QuantificationResultsCollection collection, ROI roi)
        {
            // Counts the result objects that the main result holds for one ROI, selected by its
            // unique ID name.
            return ((QuantificationResults)collection.MainQuantResult).Select(new Hashtable { { SelectorName.ROIs, roi.UniqueIDName } }, "").Count;
        }

        [Fact]
        public void HistogramOfARectangleOnTheGradient()
        {
            ModuleThread.Run(() =>
            {
                ShowGradient();
                ModuleThread.Host.SelectTool("histogram");
                // Pixels x 10..29, y 5..19: values 40, 44, ... 116, 15 pixels each.
                ROI rect = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(10, 5), new PointF(30, 20));
                ModuleThread.Host.Settle();
                QuantificationResultsCollection results = QuanificationLogic.Instance.HistogramResults;

                IGraph graph = (IGraph)Result(results, rect, "Histogram Graph").Object;
                Assert.Equal(256u, graph.Count);
                // Bin 44 holds the 15 pixels of column 11. Values step by 4, so bin 45 stays
                // empty.
                Assert.Equal(15, graph.GetPhysValAt(44).Value);
                Assert.Equal(0, graph.GetPhysValAt(45).Value);
                // The axis value of a bin equals its index: bin 116 lies at 116.
                Assert.Equal(116, graph.GetPhysValAt(116).AxisValue);
                Table table = (Table)Result(results, rect, "Histogram Table").Object;
                Assert.Equal(300, Row(table, "Number of Pixels"));
                // The mean of 40, 44, ..., 116 is 78.
                Assert.Equal(78, Row(table, "Mean Value"), 6);
                Assert.Equal(40, Row(table, "Minimum"), 6);
                Assert.Equal(116, Row(table, "Maximum"), 6);
                // Scaled by 1e12, 300 pixels giving 3 means each pixel covers 1e-14 m², a side of
                // 0.1 µm.
                Assert.Equal(3, Row(table, "Area") * 1e12, 6);
                // This is the n - 1 deviation over the 300 pixels: the population variance 16 *
                // 33.25 = 532, times 300 / 299, gives 533.779, and its root is 23.104.
                Assert.Equal(23.104, Row(table, "Standard Deviation"), 3);
                Assert.Equal(2, Count(results, rect));   // a grey channel has no topography table

                // 65792 saturated 16-bit pixels: count times bin index passes the uint range.
                ModuleThread.Host.AddImage(Enumerable.Repeat((ushort)65535, 256 * 257).ToArray(), 256, 257, 1, 1, true, 0.1e-6, 16);
                // The ROI covers the whole 256 x 257 image.
                rect = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0, 0), new PointF(256, 257));
                ModuleThread.Host.Settle();
                // All pixels are equal, so the deviation is 0 even after the overflowing sum.
                Assert.Equal(0, Row((Table)Result(results, rect, "Histogram Table").Object, "Standard Deviation"));
            });
        }

        [Fact]
        public void AreaROIsOnlyAndTopographyForChannelsInMetres()
        {
            ModuleThread.Run(() =>
            {
                // Heights 4 * x metres on pixels of 1 m.
                ushort[] heights = new ushort[64 * 32];
                for (int i = 0; i < heights.Length; i++)
                    heights[i] = (ushort)(4 * (i % 64));
                ModuleThread.Host.AddImage(heights, 64, 32, 1, 1, true, 1.0, 8, channelUnit: "m");
                ModuleThread.Host.ClearROIs();
                ModuleThread.Host.SelectTool("histogram");
                ROI rect = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(10, 5), new PointF(30, 20));
                ROI ellipse = ModuleThread.Host.AddROI(EROIType.eEllipse, new PointF(10, 5), new PointF(30, 25));
                ROI polyline = ModuleThread.Host.AddROI(EROIType.ePolyline, new PointF(10, 5), new PointF(30, 5), new PointF(30, 20));
                ROI line = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10, 5), new PointF(30, 5));
                ModuleThread.Host.Settle();
                QuantificationResultsCollection results = QuanificationLogic.Instance.HistogramResults;

                // An area ROI on a metre channel gets three results: the histogram graph, the
                // histogram table and the topography table.
                Assert.Equal(3, Count(results, ellipse));
                // Neither the polyline nor the line encloses an area, so neither gets any result.
                Assert.Equal(0, Count(results, polyline));
                Assert.Equal(0, Count(results, line));
                Table topo = (Table)Result(results, rect, "Topo Table").Object;
                // Heights 40 .. 116 m average 78 m, and 78 * 300 m² gives 23400 m³.
                Assert.Equal(23400, Row(topo, "Topo Volume"), 6);
                // A rise of 4 m per 1 m column tilts the surface by sqrt(1 + 16) = sqrt(17).
                Assert.Equal(Math.Sqrt(17), Row(topo, "Topo Surface Area / Area"), 6);
                // With 1 m pixels, the 300 pixels cover 300 m².
                Assert.Equal(300, Row((Table)Result(results, rect, "Histogram Table").Object, "Area"), 6);

                // Channels: grey; metres from 100 um in steps of 1 um; metres in 32-bit samples, which
                // the evaluator does not take. Each channel has its own axis; the failed one leaves no table.
                ushort[] pixels = heights.Concat(heights).Concat(heights).ToArray();
                ModuleThread.Host.AddImage(pixels, 64, 32, 3, 1, true, 1.0);
                DMImageDescription desc = ModuleThread.Host.ImageDescription;
                // Channels 1 and 2 map the 8-bit range onto 100 µm .. 355 µm, 1 µm per grey value.
                foreach (DMChannelDescription c in new[] { desc.GetChannelDescription(1), desc.GetChannelDescription(2) })
                {
                    c.Unit = "m";
                    c.Min = 1e-4;
                    c.Max = 1e-4 + 255e-6;
                }
                desc.GetChannelDescription(2).Resolution = 32;
                ModuleThread.Host.Show(DataContainerClient.Instance().GetFactory().CreateImage(desc, pixels, "Image", 0));
                ModuleThread.Host.ClearROIs();
                rect = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(10, 5), new PointF(30, 20));
                ModuleThread.Host.Settle();
                // Channel 0 keeps grey-value units.
                Assert.Equal("GV", ((IGraph)Result(results, rect, "Histogram Graph", 0).Object).Axis.Unit);
                // Bin 40 of channel 1 lies at 100 µm + 40 µm.
                Assert.Equal(1.4e-4, ((IGraph)Result(results, rect, "Histogram Graph", 1).Object).GetPhysValAt(40).AxisValue, 12);
                Table table = (Table)Result(results, rect, "Histogram Table", 1).Object;
                Assert.Equal(1.4e-4, Row(table, "Minimum"), 12);
                // The grey values 40 and 116 map to 140 µm and 216 µm.
                Assert.Equal(2.16e-4, Row(table, "Maximum"), 12);
                // With 1 µm per grey value, the variance is the grey rectangle's 533.779, now in
                // µm².
                Assert.Equal("533.779 \u00b5m\u00b2", Rows(table).First(r => r.Name == "Variance").ValueAsString);
                // The mean height of 178 µm over 300 m² gives 0.0534 m³.
                Assert.Equal(0.0534, Row((Table)Result(results, rect, "Topo Table", 1).Object, "Topo Volume"), 9);
                // Five results: two for the grey channel 0 and three for the metre channel 1. The
                // 32-bit channel 2 adds none.
                Assert.Equal(5, Count(results, rect));
            });
        }

        /// <summary>
        /// A 32 x 64 image whose rows have one value each: background 10, peaks (rows: values) left
        /// 13..18: 30 60 110 110 60 30, main 29..35: 20 60 150 210 150 60 20, right 49..54: 30 60
        /// 80 80 60 30, and a narrow run 56..58: 55. The rectangle ROI spans rows 10..60, so the
        /// profile index is row - 10. The PSF parameters are set to their defaults.
        /// </summary>
        private static ROI ShowPeaks()
        {
            // One value per image row, 64 rows. The image is 32 wide, so i / 32 below picks the
            // row.
            int[] rows = Enumerable.Repeat(10, 64).ToArray();
            new[] { 30, 60, 110, 110, 60, 30 }.CopyTo(rows, 13);
            new[] { 20, 60, 150, 210, 150, 60, 20 }.CopyTo(rows, 29);
            new[] { 30, 60, 80, 80, 60, 30 }.CopyTo(rows, 49);
            new[] { 55, 55, 55 }.CopyTo(rows, 56);
            ushort[] pixels = new ushort[32 * 64];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)rows[i / 32];
            ModuleThread.Host.AddImage(pixels, 32, 64, 1, 1, true);
            ModuleThread.Host.ClearROIs();
            ModuleThread.Host.SelectTool("psf");
            QuantifyPSFSubjectNode p = QuanificationLogic.Instance.QuantifyEntries.PSFParameters;
            // The horizontal projection averages each row, so the profile runs along the rows.
            p.AverProjectionMode.Value = EPSFAverageProjectionMode.eHorizontal;
            p.PeakFinder_Threshold.Value = 50;
            p.PeakFinder_Width.Value = 3;
            p.Show_Threshold.Value = p.Show_HalfMaxima.Value = p.Show_Weight.Value = false;
            // The half-pixel edges make the ROI cover whole pixels.
            ROI roi = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0.5f, 10.5f), new PointF(31.5f, 60.5f));
            ModuleThread.Host.Settle();
            return roi;
        }

        [Fact]
        public void PSFOfMadePeaks()
        {
            ModuleThread.Run(() =>
            {
                ROI roi = ShowPeaks();
                QuantificationResultsCollection results = QuanificationLogic.Instance.PSFResults;
                ResultObject graphResult = Result(results, roi, "PSF Graph");
                IGraph graph = (IGraph)graphResult.Object;
                // Rows 10 .. 60 give 51 profile points.
                Assert.Equal(51u, graph.Count);
                // Index 22 is row 32, the main peak's 210.
                Assert.Equal(210, graph.GetPhysValAt(22).Value);
                // The profile steps 0.1 µm per row, so index 22 lies at 2.2 µm.
                Assert.Equal(2.2e-6, graph.GetPhysValAt(22).AxisValue, 12);

                // The three widest runs, in position order; the narrow run at rows 56..58 is left out.
                Table_PSF.PeakTable[] peaks = ((Table_PSF)Result(results, roi, "PSF Table").Object).Peaks;
                Assert.Equal(new[] { "First Order Left", "Main Peak", "First Order Right" }, peaks.Select(p => p.Description.RealValue));
                // Half of 210 is 105, and only the 3 rows 150, 210, 150 reach it: 3 * 0.1 µm.
                Assert.Equal(3e-7, (double)peaks[1].FWHM.RealValue, 12);
                Assert.Equal(210.0, peaks[1].MaxValue.RealValue);
                // The ratios are taken above the background 10: (110 - 10) / (210 - 10) gives 50
                // percent, and (80 - 10) / 200 gives 35 percent for the right peak.
                Assert.Equal(50, (double)peaks[0].RatioToMainPeak.RealValue, 6);
                Assert.Equal(1.6e-6, (double)peaks[0].DistanceToMainPeak.RealValue, 12);
                Assert.Equal(35, (double)peaks[2].RatioToMainPeak.RealValue, 6);
                Assert.Equal(20, peaks[2].DistanceToMainInPixel.RealValue);
                // With all three show flags off, no event markers are made.
                Assert.Empty(results.EventMarkers.Events);

                QuantifyPSFSubjectNode p = QuanificationLogic.Instance.QuantifyEntries.PSFParameters;
                p.Show_Threshold.Value = p.Show_HalfMaxima.Value = p.Show_Weight.Value = true;
                ModuleThread.Host.Settle();
                var events = results.EventMarkers.Events;
                // Three peaks with five markers each give 15.
                Assert.Equal(15, events.Count);     // per peak: weight, two threshold ends, two half maxima
                // Every marker is tied to the PSF graph result by its name.
                Assert.All(events, e => Assert.Equal(graphResult.Name, e.ShowForResultName));
                // The third and fourth threshold markers are the main run's ends, indices 20 and
                // 24. These are rows 30 and 34, the main peak's rows at or above 50.
                Assert.Equal(new[] { 2.0e-6, 2.4e-6 }, events.Where(e => e.Name == "Threshold").Select(e => Math.Round(e.RelativeTime, 12)).Skip(2).Take(2));
                Assert.Contains(events, e => e.Name == "Weight" && Math.Abs(e.RelativeTime - 2.2e-6) < 1e-12);
                // Index 23 is row 33, the 150 just right of the maximum.
                Assert.Contains(events, e => e.Name == "Half Maximum Right" && Math.Abs(e.RelativeTime - 2.3e-6) < 1e-12);
            });
        }

        [Fact]
        public void PSFFollowsThresholdWidthAndProjection()
        {
            ModuleThread.Run(() =>
            {
                ROI roi = ShowPeaks();
                QuantificationResultsCollection results = QuanificationLogic.Instance.PSFResults;
                QuantifyPSFSubjectNode p = QuanificationLogic.Instance.QuantifyEntries.PSFParameters;

                // At 100 only the left peak (2 rows) and the wider main peak (3 rows) are runs; the
                // ground between them is still the background 10.
                p.PeakFinder_Threshold.Value = 100;
                p.PeakFinder_Width.Value = 2;
                ModuleThread.Host.Settle();
                Table_PSF.PeakTable[] peaks = ((Table_PSF)Result(results, roi, "PSF Table").Object).Peaks;
                // No third peak passes, so its description stays empty.
                Assert.Equal(new[] { "First Order Left", "Main Peak", "" }, peaks.Select(x => x.Description.ValueAsString));
                Assert.Equal(50, (double)peaks[0].RatioToMainPeak.RealValue, 6);
                // The main peak's FWHM does not depend on the threshold, so it stays 3 rows.
                Assert.Equal(3e-7, (double)peaks[1].FWHM.RealValue, 12);

                // Vertical: each column is averaged over rows 10..60 (sum 1865), the profile runs along x.
                p.AverProjectionMode.Value = EPSFAverageProjectionMode.eVertical;
                ModuleThread.Host.Settle();
                IGraph graph = (IGraph)Result(results, roi, "PSF Graph").Object;
                // The ROI spans 32 columns, one profile point each.
                Assert.Equal(32u, graph.Count);
                Assert.Equal(36.57, graph.GetPhysValAt(31).Value, 6);
                // Column 31 lies at 3.1 µm, 0.1 µm per column as along the rows.
                Assert.Equal(3.1e-6, graph.GetPhysValAt(31).AxisValue, 12);
            });
        }

        [Fact]
        public void ImageStatisticsOfAChannelAndOfAHistogramImage()
        {
            ModuleThread.Run(() =>
            {
                ModuleThread.Host.ClearROIs();
                // Two channels of 16 x 8; channel 1 holds 0..127.
                ushort[] pixels = new ushort[2 * 128];
                // Only channel 1 gets data. Channel 0 stays all zero.
                for (int i = 0; i < 128; i++)
                    pixels[128 + i] = (ushort)i;
                DMFactory factory = DataContainerClient.Instance().GetFactory();
                DMImage image = (DMImage)factory.GetElement(ModuleThread.Host.AddImage(pixels, 16, 8, 2, 1, true));
                ImageEvaluator evaluator = new ImageEvaluator { InputImage = image, ChannelNumber = 1, PercentileTopCut = 0.05 };
                ROIStatistics stats = evaluator.GetStatistics();
                // The mean 63.5 is over all 128 values 0..127. The maximum of 122 is taken after
                // the 0.05 top cut.
                Assert.Equal(new double[] { 0, 122, 63.5, 128 }, new[] { stats.Min, stats.Max, stats.MeanValue, stats.PixelCount });
                Assert.Equal(256, stats.Histogram.Length);
                // Each of the values 0..127 fills its own bin once.
                Assert.True(stats.Histogram.Take(128).All(n => n == 1));

                // A stack histogram (counts along x, 16 bits): 5 in bin 10, 3 in bin 20, 2 in bin 200.
                ushort[] counts = new ushort[256 * 2];
                // 5 + 3 + 2 gives the 10 counts read back as PixelCount.
                counts[10] = 5; counts[20] = 3; counts[200] = 2;
                DMImage histogram = (DMImage)factory.GetElement(ModuleThread.Host.AddImage(counts, 256, 2, 1, 1, true, 0.1e-6, 16));
                // This attachment makes the evaluator read the image's values as bin counts, not
                // as pixels.
                histogram.SetAttachment(new StackHistogramAttachment(), false);
                evaluator = new ImageEvaluator { InputImage = histogram.GetSubImage(0, histogram.GetImageDescription()), PercentileTopCut = 0.3 };
                stats = evaluator.GetStatistics();
                // Bins span the channel range 0..65535: bin i is 257 * i; the cut of 3 counts reaches bin 20.
                Assert.Equal(new double[] { 10, 20, 257 * 51, 10 }, new[] { stats.Min, stats.Max, stats.MeanValue, stats.PixelCount });
                Assert.Equal(256, stats.Histogram.Length);
                // Bin 20 keeps its 3 counts.
                Assert.Equal(3u, stats.Histogram[20]);
            });
        }
    }
}
