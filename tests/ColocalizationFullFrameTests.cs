/*
 * Drives the colocalization and full-frame histogram tools of QuanificationLogic through the
 * shared ModuleThread host and checks their tables and graphs against values traced from synthetic
 * images. Each test runs inside ModuleThread.Run, shows an image, selects a tool and calls Settle
 * before reading results, so nothing is read before the host has recalculated. ShowImage builds
 * the 16 x 8 three-channel image, Row and Pixels look up one table row by result set, table type
 * and row name, and Bins reads a graph's bin values. ROIs and ROI scaling live on the host and
 * outlive a test, so the tests that add them clear them at their end.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using LMSDataContainerWrapper;
using Xunit;

namespace Quantification.Tests
{
    public class ColocalizationFullFrameTests
    {
        /// <summary>
        /// A 16 x 8 image of three channels: channel 0 is step * x, channel 1 is 255, channel 2 is
        /// step * x in the upper half (y &lt; 4) and 0 below.
        /// </summary>
        private static void ShowImage(int step, bool rgb = false)
        {
            // Channels are stored one after another, 128 values each, so channel c of pixel i sits
            // at c * 128 + i, with x = i % 16 and y = i / 16.
            ushort[] pixels = new ushort[3 * 16 * 8];
            for (int i = 0; i < 16 * 8; i++)
            {
                pixels[i] = (ushort)(step * (i % 16));
                pixels[128 + i] = 255;
                // i < 64 covers rows y 0..3; for step 16 the x values run 0, 16, ..., 240.
                pixels[256 + i] = (ushort)(i < 64 ? step * (i % 16) : 0);
            }
            // The arguments give 16 x 8 pixels, 3 channels, a 0.1 µm pixel size and 8 bits; with
            // rgb the full-frame histogram reports separate red, green and blue graphs.
            ModuleThread.Host.AddImage(pixels, 16, 8, 3, 1, true, 0.1e-6, 8, rgb);
            // Clearing ROIs after showing the image makes the next tool results cover the full
            // frame unless a test adds ROIs.
            ModuleThread.Host.ClearROIs();
        }

        /// <summary>
        /// The value of a row of a colocalization table (a text, or an area in m²), null while
        /// there is no such row.
        /// </summary>
        private static object Row(string results, string type, string row)
        {
            // Select with an empty Hashtable filters the named result set by type alone; anything
            // but exactly one match gives null, as does a result whose object is not a Table.
            ArrayList found = QuanificationLogic.Instance.ColocalizationResults.GetExistingQuantificationResultsByName(results).Select(new Hashtable(), type);
            Table table = found.Count == 1 ? ((ResultObject)found[0]).Object as Table : null;
            // SingleOrDefault gives null when no row has the name and throws if two rows share it.
            return table == null ? null : StartAndLineProfileTests.Rows(table).SingleOrDefault(e => e.Name == row)?.RealValue;
        }

        /// <summary>
        /// An area of the overall table in pixels (0.1 µm x 0.1 µm).
        /// </summary>
        private static double Pixels(string row)
        {
            // One pixel covers 0.1e-6 m squared, 1e-14 m², so dividing and rounding turns 3.2e-13
            // m² into 32; a missing row unboxes null and throws instead of reading as zero.
            return System.Math.Round((double)Row("ColocalizationOverall", "ColocalizationOverall", row) / 1e-14);
        }

        private static double[] Bins(ResultObject result)
        {
            IGraph graph = result.Object as IGraph;
            // Index i holds the physical value of graph point i; in the 8-bit tests a bin index
            // equals an intensity, so bin 255 counts pixels of 255.
            return graph == null ? null : Enumerable.Range(0, (int)graph.Count).Select(i => graph.GetPhysValAt((uint)i).Value).ToArray();
        }

        [Fact]
        public void ColocalizationOfTheFirstTwoActiveChannelsInTheFrameAndInTheFirstROI()
        {
            ModuleThread.Run(() =>
            {
                ShowImage(16);
                // Channels 0 and 2 stay active, so the pair is the x ramp and the upper-half ramp;
                // the constant 255 of channel 1 is left out.
                LMSBitArray active = new LMSBitArray(3, true);
                active.Set(1, false);
                ModuleThread.Host.ActiveChannelMask.Value = active;
                ModuleThread.Host.SelectTool("coloc");
                ModuleThread.Host.Settle();
                // Background thresholds 0.1 (26 of 255): x = 0, 1 in every row; selection: both
                // channels >= 128, i.e. x >= 8 in the upper half.
                Assert.Equal("28.57 %", Row("ColocalizationOverall", "ColocalizationOverall", "Colocalization Rate"));
                Assert.Equal("0.7071", Row("ColocalizationOverall", "ColocalizationOverall", "Overlap Coefficient"));
                Assert.Equal("0.4639", Row("ColocalizationOverall", "ColocalizationOverall", "Pearson's Correlation"));
                // Colocalized pixels are x 8..15 on rows 0..3, 8 * 4 = 32; background is x 0, 1 on
                // all 8 rows, 16; the rate above is 32 / (128 - 16) = 28.57 %.
                Assert.Equal(32, Pixels("Colocalization Area"));
                Assert.Equal(16, Pixels("Area Background"));
                Assert.Equal(128, Pixels("Area Image"));
                // Table channel 1 matches image channel 0: 16 * x over x 0..15 averages 16 * 7.5 =
                // 120; channel 2 is zero on half the rows, giving 60, and over the colocalized x
                // 8..15 averages 16 * 11.5 = 184.
                Assert.Equal("120.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));
                Assert.Equal("60.00", Row("ColocalizationChannels", "ColocalizationChannel2", "Mean Intensity Image"));
                Assert.Equal("184.00", Row("ColocalizationChannels", "ColocalizationChannel2", "Mean Intensity Colocalization"));

                // Only the first ROI of the colocalization set counts: x 4..11, y 2..5.
                ModuleThread.Host.AddROI(ModuleThread.Host.ColocalizationROIs, EROIType.eRectangle, new PointF(4, 2), new PointF(12, 6));
                // If this full-frame ROI counted, the rate would stay 28.57 %, so the 25 % below
                // shows it is ignored.
                ModuleThread.Host.AddROI(ModuleThread.Host.ColocalizationROIs, EROIType.eRectangle, new PointF(0, 0), new PointF(16, 8));
                ModuleThread.Host.Settle();
                // Inside x 4..11, y 2..5 there is no background, and colocalized pixels are x
                // 8..11 on rows 2 and 3: 8 of 32 = 25 %.
                Assert.Equal("25.00 %", Row("ColocalizationOverall", "ColocalizationOverall", "Colocalization Rate"));
                Assert.Equal(32, Pixels("Area ROI"));
                // 16 * x over x 4..11 averages 16 * 7.5 = 120, the same as the full frame.
                Assert.Equal("120.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity ROI"));

                // With one active channel there is no pair: the tables stay as they were.
                ModuleThread.Host.ActiveChannelMask.Value = new LMSBitArray(1, true);
                ModuleThread.Host.Settle();
                Assert.Equal("25.00 %", Row("ColocalizationOverall", "ColocalizationOverall", "Colocalization Rate"));
                Assert.Equal(32, Pixels("Area ROI"));
                // ROIs stay on the shared host, so they are cleared for the next test.
                ModuleThread.Host.ClearROIs();
            });
        }

        [Fact]
        public void ColocalizationOfAFloatImageAndOfLargeSixteenBitValues()
        {
            ModuleThread.Run(() =>
            {
                // 16 x 8 floats in a channel range of 0..1000: channel 0 is 250, channel 1 is 750.
                DMImageDescription desc = new DMImageDescription();
                // X steps 4 bytes per float and Y 64 bytes, one row of 16 floats; 1.6e-6 m over 16
                // pixels keeps a 0.1 µm pixel size.
                desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimX, NumberOfElements = 16, Length = 1.6e-6, Unit = "m", MemoryIncrement = { BytesInc = 4 } });
                desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimY, NumberOfElements = 8, Length = 0.8e-6, Unit = "m", MemoryIncrement = { BytesInc = 64 } });
                desc.AddChannelDescription(new DMChannelDescription { Resolution = 32, Max = 1000 });
                // The second channel starts 512 bytes in, right after the first channel's 128
                // floats.
                desc.AddChannelDescription(new DMChannelDescription { Resolution = 32, Max = 1000, MemoryOffset = { BytesInc = 512 } });
                byte[] bytes = new byte[4 * 256];
                // The first 128 floats fill channel 0 with 250 and the last 128 fill channel 1
                // with 750.
                System.Buffer.BlockCopy(Enumerable.Range(0, 256).Select(i => i < 128 ? 250f : 750f).ToArray(), 0, bytes, 0, bytes.Length);
                ModuleThread.Host.Show(DataContainerClient.Instance().GetFactory().CreateImage(desc, bytes, "Float", 0));
                ModuleThread.Host.ClearROIs();
                ModuleThread.Host.SelectTool("coloc");
                ModuleThread.Host.Settle();
                // A quarter and three quarters of the 16-bit full scale 65535.
                Assert.Equal("16383.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));
                ModuleThread.Host.AddROI(ModuleThread.Host.ColocalizationROIs, EROIType.eRectangle, new PointF(0, 0), new PointF(8, 4));
                ModuleThread.Host.Settle();
                // 750 / 1000 of 65535 is 49151.25, expected as 49151.00, just as 16383.75 was
                // expected as 16383.00 above, so the fraction is dropped; the channel is constant,
                // so the x 0..7, y 0..3 ROI mean equals the frame mean.
                Assert.Equal("49151.00", Row("ColocalizationChannels", "ColocalizationChannel2", "Mean Intensity ROI"));
                ModuleThread.Host.ClearROIs();

                // 16 bits, channel 0 is 10000 + x, channel 1 is 10000 + 2 * x: fully correlated.
                ushort[] pixels = new ushort[2 * 128];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (ushort)(10000 + (i / 128 + 1) * (i % 16));
                // 16 bits this time; the coloc tool is still selected and the ROIs are cleared, so
                // Settle recomputes over the full frame.
                ModuleThread.Host.AddImage(pixels, 16, 8, 2, 1, true, 0.1e-6, 16);
                ModuleThread.Host.Settle();
                // Channel 1 is an exact linear function of channel 0, so the correlation is
                // exactly 1.
                Assert.Equal("1.0000", Row("ColocalizationOverall", "ColocalizationOverall", "Pearson's Correlation"));
            });
        }

        [Fact]
        public void ColocalizationFollowsCalculationEnabledWhicheverTheHostSetsFirst()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                // Disabled before the image arrives, so showing it and selecting the tool must not
                // calculate.
                q.CalculationEnabledEntry.Value = false;
                ShowImage(8);
                ModuleThread.Host.SelectTool("coloc");
                ModuleThread.Host.Settle();
                // With step 8 the channel 0 mean would be 8 * 7.5 = 60; any other value shows no
                // calculation ran.
                Assert.NotEqual("60.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));
                // Enabling alone, with no new image, has to run the pending calculation.
                q.CalculationEnabledEntry.Value = true;
                ModuleThread.Host.Settle();
                Assert.Equal("60.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));

                q.CalculationEnabledEntry.Value = false;
                // Step 4 would give 4 * 7.5 = 30, but while disabled the table must keep 60.
                ShowImage(4);
                ModuleThread.Host.Settle();
                Assert.Equal("60.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));
                q.CalculationEnabledEntry.Value = true;
                ModuleThread.Host.Settle();
                Assert.Equal("30.00", Row("ColocalizationChannels", "ColocalizationChannel1", "Mean Intensity Image"));
            });
        }

        [Fact]
        public void FullFrameHistogramOfTheFocusedChannelAndOfAnRGBImage()
        {
            ModuleThread.Run(() =>
            {
                QuantifyCurrentFullFrameHistogram histogram = QuanificationLogic.Instance.FullFrameHistogram;
                StartAndLineProfileTests.ShowGradient();
                ModuleThread.Host.SelectTool("fullframe");
                ModuleThread.Host.Settle();
                // The grey gradient fills one 256-bin graph with 2048 pixels; bins 8 and 12 hold
                // 32 each with the bins between them empty.
                double[] bins = Bins(histogram.GraphResultObject);
                Assert.Equal(256, bins.Length);
                Assert.Equal(2048, bins.Sum());
                Assert.Equal(new double[] { 32, 0, 0, 0, 32 }, bins.Skip(8).Take(5));

                ShowImage(16, true);
                ModuleThread.Host.Settle();
                var rgb = histogram.GetRGBGraphResultObjects;
                bins = Bins(rgb[EChannelTag.ECT_RED]);
                // Red is channel 0: each x has 8 pixels of 16 * x, so bins 0, 16 and 32 hold 8 and
                // bin 17 none.
                Assert.Equal(new double[] { 8, 8, 0, 8 }, new[] { bins[0], bins[16], bins[17], bins[32] });
                // Green is channel 1, 255 everywhere: all 128 pixels in bin 255.
                Assert.Equal(128, Bins(rgb[EChannelTag.ECT_GREEN])[255]);
                bins = Bins(rgb[EChannelTag.ECT_BLUE]);
                // Blue is channel 2: 64 zero pixels below plus 4 at x 0 above make 68 in bin 0,
                // and x 1 above gives 4 in bin 16.
                Assert.Equal(new double[] { 68, 4 }, new[] { bins[0], bins[16] });

                // Two RGB triples, the second focused; its red channel (3) is 255. The host's mask stays as set.
                ushort[] pixels = new ushort[6 * 128];
                // i / 128 is the channel index; only channel 3 is 255, all others 0.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (ushort)(i / 128 == 3 ? 255 : 0);
                ModuleThread.Host.AddImage(pixels, 16, 8, 6, 1, true, 0.1e-6, 8, true);
                LMSBitArray focused = new LMSBitArray(6);
                for (int c = 3; c < 6; c++)
                    focused.Set(c, true);
                // Focusing channels 3..5 selects the second triple.
                ModuleThread.Host.FocusedChannelMask.Value = focused;
                ModuleThread.Host.Settle();
                // rgb was fetched before this image, so this reads the same result objects after
                // recalculation; all 128 pixels of channel 3 land in bin 255.
                Assert.Equal(128, Bins(rgb[EChannelTag.ECT_RED])[255]);
                // The mask object handed to the host still has channel 3 set and channel 0 unset
                // afterwards.
                Assert.True(focused.Get(3) && !focused.Get(0));
            });
        }

        [Fact]
        public void FullFrameHistogramOfTheScalingROIAndWithoutStaleRGBGraphs()
        {
            ModuleThread.Run(() =>
            {
                QuantifyCurrentFullFrameHistogram histogram = QuanificationLogic.Instance.FullFrameHistogram;
                ShowImage(16, true);
                ModuleThread.Host.SelectTool("fullframe");
                ModuleThread.Host.Settle();
                // The blue graph is filled while the image is RGB.
                Assert.NotNull(histogram.GetRGBGraphResultObjects[EChannelTag.ECT_BLUE].Object);

                // A grey image: one graph, the green and blue ones are cleared.
                StartAndLineProfileTests.ShowGradient();
                // A scaling ROI of x 0..7, y 0..3; it changes nothing until ROI scaling is turned
                // on.
                ModuleThread.Host.AddROI(ModuleThread.Host.ScalingROIs, EROIType.eRectangle, new PointF(0, 0), new PointF(8, 4));
                ModuleThread.Host.Settle();
                // Still all 2048 gradient pixels, as scaling is off.
                Assert.Equal(2048, Bins(histogram.GraphResultObject).Sum());
                Assert.Null(histogram.GetRGBGraphResultObjects[EChannelTag.ECT_GREEN].Object);
                Assert.Null(histogram.GetRGBGraphResultObjects[EChannelTag.ECT_BLUE].Object);

                // With ROI scaling on, only the scaling ROI's 8 x 4 pixels count.
                ModuleThread.Host.ROIScalingEnabled.Value = true;
                ModuleThread.Host.Settle();
                double[] bins = Bins(histogram.GraphResultObject);
                Assert.Equal(32, bins.Sum());
                // The ROI's 8 columns hold 4 pixels each; its first and last columns fall in bins
                // 0 and 28, and bin 32 belongs to a column outside it.
                Assert.Equal(new double[] { 4, 4, 0 }, new[] { bins[0], bins[28], bins[32] });
                // Scaling and ROIs are host state, so both are reset for the next test.
                ModuleThread.Host.ROIScalingEnabled.Value = false;
                ModuleThread.Host.ClearROIs();
            });
        }
    }
}
