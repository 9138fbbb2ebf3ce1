/*
 * Exercises the stack profile tool end to end. Each test puts a synthetic series on the host,
 * either through ShowStack or through CreateImage with explicit dimensions. It then lets the host
 * settle and reads result objects back from the stack profile results, filtered by ROI and
 * channel. Graph points are rounded before comparison, and expected means are worked out from the
 * pixel formulas. The tests cover offline and live profiles, dimension selection, background ROIs,
 * signal graphs, event markers and trigger markers. Several tests end by resetting live state or
 * ROIs that later code reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using CommonDataStructures.Attachments;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using Xunit;

namespace Quantification.Tests
{
    public class StackProfileTests
    {
        private static QuanificationLogic Q { get { return QuanificationLogic.Instance; } }

        /// <summary>
        /// Shows a 32 x 16 series whose channel c of frame f is 10 * f + x + 100 * c, without ROIs,
        /// with the stack profile tool selected.
        /// </summary>
        private static int ShowStack(int frames, bool framesAreT, int channels = 1)
        {
            // Each frame holds channels planes of 512 pixels, with frame outermost. For example,
            // with 2 channels, i = 3 * 512 + 5 gives frame 1, channel 1 and x 5, so the value is
            // 10 + 5 + 100 = 115.
            ushort[] pixels = new ushort[32 * 16 * channels * frames];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)(10 * (i / (32 * 16 * channels)) + i % 32 + 100 * (i / (32 * 16) % channels));
            int id = ModuleThread.Host.AddImage(pixels, 32, 16, channels, frames, framesAreT);
            // ROIs are cleared after the image is added, so the profiles that follow depend only
            // on ROIs the test adds itself.
            ModuleThread.Host.ClearROIs();
            ModuleThread.Host.SelectTool("stack");
            return id;
        }

        /// <summary>
        /// Puts an image with the given dimensions (8-bit, pixels laid out [frame][channel][y][x], frames
        /// recorded a second apart) into the data container.
        /// </summary>
        private static int CreateImage(int parent, ushort[] pixels, int channels, params DMDimensionDescription[] dims)
        {
            DMImageDescription desc = new DMImageDescription();
            foreach (DMDimensionDescription dim in dims)
                desc.AddDimDescription(dim);
            // Every channel is declared 8-bit with a maximum of 255, so the pixel values used here
            // must stay at or below 255.
            for (int c = 0; c < channels; c++)
                desc.AddChannelDescription(new DMChannelDescription { Resolution = 8, Max = 255 });
            // One stamp is made per element of the dimensions after the first two. X, Y,
            // NormalizedChannel 2 and T 2 give 4 stamps at 12:00:00 to 12:00:03, while an X-T scan
            // gets a single stamp. More than 60 stamps would put the seconds argument out of
            // DateTime's range.
            DateTime[] stamps = Enumerable.Range(0, (int)dims.Skip(2).Aggregate(1u, (n, d) => n * d.NumberOfElements)).Select(f => new DateTime(2024, 1, 1, 12, 0, f)).ToArray();
            return DataContainerClient.Instance().GetFactory().CreateImage(desc, pixels, "Image", parent, stamps);
        }

        private static DMDimensionDescription Dim(EDimIdentifier id, uint count, double length, string unit)
        {
            return new DMDimensionDescription { DimID = id, NumberOfElements = count, Length = length, Unit = unit };
        }

        /// <summary>
        /// The objects of the stack profile results set of a type (any ROI / channel when null).
        /// </summary>
        private static List<T> Objects<T>(string type, string roi = null, string channel = null)
        {
            Hashtable selection = new Hashtable();
            // Selectors are added only when given. An empty Hashtable returns the objects of every
            // ROI and channel.
            if (roi != null) selection.Add(SelectorName.ROIs, roi);
            if (channel != null) selection.Add(SelectorName.Channels, channel);
            QuantificationResults results = (QuantificationResults)Q.StackProfileResults.MainQuantResult;
            // OfType keeps only objects of type T, because graphs and tables can share a result
            // type name such as "Stack Profile".
            return results.Select(selection, type).Cast<ResultObject>().Select(r => r.Object).OfType<T>().ToList();
        }

        private static double[][] Points(IGraph graph)
        {
            // Axis values are rounded to 9 decimals and values to 6, so metre and second axes such
            // as 4e-7 compare exactly with the literals in the asserts.
            return StartAndLineProfileTests.Points(graph)
                             .Select(v => new[] { Math.Round(v.AxisValue, 9), Math.Round(v.Value, 6) }).ToArray();
        }

        private static double Row(Table table, string name)
        {
            // First throws if the table has no row with that name.
            return StartAndLineProfileTests.Rows(table).Where(r => r.Name == name).Select(r => (double)r.RealValue).First();
        }

        [Fact]
        public void OfflineProfileFollowsTheFramesOfTheViewedSeries()
        {
            ModuleThread.Run(() =>
            {
                ShowStack(4, true);
                // The rectangle spans columns 0 to 9, so its mean x is 4.5. Frame f therefore
                // averages 10f + 4.5, giving 4.5, 14.5, 24.5 and 34.5, and the mean over all
                // frames is 19.5.
                ROI roi = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0, 0), new PointF(10, 16));
                // Viewing frame 2 is what puts the single position marker at axis index 2, at
                // value 2.0 s.
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(2);
                ModuleThread.Host.Settle();

                Assert.Equal(new[] { EStackProfileDimIdentifier.eDim_t, EStackProfileDimIdentifier.eDim_LogicalT }, Q.QuantifyEntries.StackDimensionArray.Value);
                Assert.Equal(EStackProfileDimIdentifier.eDim_t, Q.QuantifyEntries.WorkingStackDimension.Value);
                IGraph graph = Objects<IGraph>("Stack Profile", roi.UniqueIDName).Single();
                Assert.Equal("s", graph.Axis.Unit);
                Assert.Equal(new[] { new[] { 0, 4.5 }, new[] { 1, 14.5 }, new[] { 2, 24.5 }, new[] { 3, 34.5 } }, Points(graph));
                Assert.Equal(19.5, Row(Objects<Table>("Stack Profile", roi.UniqueIDName).Single(), "Mean Value"), 6);
                PositionMarker marker = Q.StackProfileResults.PositionMarkers.Value.Single();
                Assert.True(marker.Enabled);
                Assert.Equal(2u, marker.AxisIndex);
                Assert.Equal(2.0, marker.AxisValue);
                // After settling, nothing may still be subscribed to the quantification timer's
                // handler.
                Assert.False(SoftwarePatterns.MessageDecoupler.GetHandler(typeof(PostMessage_QuantificationTimer)).HasEventSubscribers());

                // The profiles' timer runs one thread; switched off and requested again, it still runs one.
                PostMessage_QuantificationTimer.GetHandler();
                // The thread count is sampled after the handler is first requested, so ten
                // off-and-on cycles must leave it unchanged.
                int threads = Process.GetCurrentProcess().Threads.Count;
                for (int i = 0; i < 10; i++)
                {
                    PostMessage_QuantificationTimer.SwitchTimerOff();
                    PostMessage_QuantificationTimer.GetHandler();
                }
                Assert.Equal(threads, Process.GetCurrentProcess().Threads.Count);
            });
        }

        [Fact]
        public void LiveAcquisitionAddsOneTimePointPerFrameToTheStackProfileResults()
        {
            ModuleThread.Run(() =>
            {
                ShowStack(4, true);
                ROI roi = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0, 0), new PointF(10, 16));
                ModuleThread.Host.Settle();
                // While frames arrive live, only "OnlineStackProfile" graphs exist, and the marker
                // follows the latest frame, index 3.
                ModuleThread.Host.FeedLive(4);

                Assert.Empty(Objects<IGraph>("Stack Profile"));
                IGraph graph = Objects<IGraph>("OnlineStackProfile", roi.UniqueIDName).Single();
                Assert.Equal("s", graph.Axis.Unit);
                Assert.Equal(new[] { new[] { 0, 4.5 }, new[] { 1, 14.5 }, new[] { 2, 24.5 }, new[] { 3, 34.5 } }, Points(graph));
                Assert.Equal(3u, Q.StackProfileResults.PositionMarkers.Value.Single().AxisIndex);

                // Setting the acquired image ID to 0 ends the live run: the online graphs go and
                // an offline profile of all 4 frames replaces them.
                ModuleThread.Host.AcquiredImageID.Value = 0;
                ModuleThread.Host.Settle();
                Assert.Empty(Objects<IGraph>("OnlineStackProfile"));
                Assert.Equal(4u, Objects<IGraph>("Stack Profile", roi.UniqueIDName).Single().Count);

                // A Z/T/M stack is sampled row by row over every Z element, also when its T extent is the shorter one.
                ModuleThread.Host.ClearROIs();
                // Columns 0 to 7 hold 64 and the rest 0. Each sampled row then averages 8 * 64 /
                // 32 = 16, and all 32 points must show it, even though the T extent (1.6e-3 s) is
                // numerically smaller than the Z extent (3.2e-3 m).
                ModuleThread.Host.Show(CreateImage(0, Enumerable.Range(0, 32 * 16 * 2).Select(i => (ushort)(i % 32 < 8 ? 64 : 0)).ToArray(), 1,
                                                   Dim(EDimIdentifier.EDimZ, 32, 3.2e-3, "m"), Dim(EDimIdentifier.EDimT, 16, 1.6e-3, "s"), Dim(EDimIdentifier.EDimM, 2, 2, "")));
                ModuleThread.Host.FeedLive(2);
                Assert.Equal(Enumerable.Repeat(16.0, 32), Points(Objects<IGraph>("OnlineStackProfile", "Frame").Single()).Select(p => p[1]));
                // The live state is reset so that later tests start without an acquired image.
                ModuleThread.Host.AcquiredImageID.Value = 0;
            });
        }

        [Fact]
        public void DimensionListAndWorkingDimensionFollowTheImage()
        {
            ModuleThread.Run(() =>
            {
                // A Z stack with 2 channels offers z, logical channel and logical T. With no ROI
                // the whole frame is sampled, so the mean x is 15.5. Point 4 of the second channel
                // is therefore 40 + 15.5 + 100 = 155.5, at 4e-7 m.
                ShowStack(5, false, 2);
                ModuleThread.Host.Settle();
                Assert.Equal(new[] { EStackProfileDimIdentifier.eDim_z, EStackProfileDimIdentifier.eDim_LogicalChannel, EStackProfileDimIdentifier.eDim_LogicalT }, Q.QuantifyEntries.StackDimensionArray.Value);
                IGraph graph = Objects<IGraph>("Stack Profile", "Frame", "Channel.002").Single();
                Assert.Equal("m", graph.Axis.Unit);
                Assert.Equal(new[] { 4e-7, 155.5 }, Points(graph)[4]);

                // On the channel dimension the points of viewed frame 0 are indexed from 1:
                // channel 1 gives 15.5 and channel 2 gives 115.5.
                Q.QuantifyEntries.WorkingStackDimension.Value = EStackProfileDimIdentifier.eDim_LogicalChannel;
                ModuleThread.Host.Settle();
                Assert.Equal(new[] { new[] { 1, 15.5 }, new[] { 2, 115.5 } }, Points(Objects<IGraph>("Stack Profile", "Frame", "Channels").Single()));
                // Showing a T series switches the working dimension back to t, even though the
                // channel dimension was chosen before.
                ShowStack(3, true, 2);
                ModuleThread.Host.Settle();
                Assert.Equal(EStackProfileDimIdentifier.eDim_t, Q.QuantifyEntries.WorkingStackDimension.Value);

                ushort[] pixels = new ushort[32 * 16 * 3];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (ushort)(i / 512 * 20 + i % 32);
                ModuleThread.Host.Show(CreateImage(0, pixels, 1, Dim(EDimIdentifier.EDimX, 32, 3.2e-6, "m"), Dim(EDimIdentifier.EDimY, 16, 1.6e-6, "m"), Dim(EDimIdentifier.EDimL, 3, 30e-9, "m")));
                ModuleThread.Host.Settle();
                Assert.Equal(new[] { EStackProfileDimIdentifier.eDim_lambda, EStackProfileDimIdentifier.eDim_LogicalT }, Q.QuantifyEntries.StackDimensionArray.Value);
                Assert.Equal(new[] { new[] { 0, 15.5 }, new[] { 1e-8, 35.5 }, new[] { 2e-8, 55.5 } }, Points(Objects<IGraph>("Stack Profile", "Frame", "Spectrum").Single()));

                // An x-t line scan: 16 lines 0.1 s apart, each line 10 brighter than the one before.
                for (int i = 0; i < 32 * 16; i++)
                    pixels[i] = (ushort)(i / 32 * 10 + i % 32);
                ModuleThread.Host.Show(CreateImage(0, pixels.Take(32 * 16).ToArray(), 1, Dim(EDimIdentifier.EDimX, 32, 3.2e-6, "m"), Dim(EDimIdentifier.EDimT, 16, 1.6, "s")));
                ROI line = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(0, 0), new PointF(10, 0));
                ModuleThread.Host.Settle();
                // A line ROI on an X-T image selects the lines dimension, with one point per
                // scanned line.
                Assert.Equal(EStackProfileDimIdentifier.eDim_lines, Q.QuantifyEntries.WorkingStackDimension.Value);
                double[][] points = Points(Objects<IGraph>("Stack Profile", line.UniqueIDName).Single());
                Assert.Equal(16, points.Length);
                Assert.Equal(new[] { 1.5, 154 }, points[15]);

                // Without a ROI every column is sampled, also when a scan lasts fewer seconds than the line is metres long.
                ModuleThread.Host.ClearROIs();
                // The X extent of 3.2e-3 m exceeds the T extent of 1.6e-3 s. The first point must
                // still average all 32 columns: 8 * 64 / 32 = 16.
                ModuleThread.Host.Show(CreateImage(0, Enumerable.Range(0, 32 * 16).Select(i => (ushort)(i % 32 < 8 ? 64 : 0)).ToArray(), 1,
                                                   Dim(EDimIdentifier.EDimX, 32, 3.2e-3, "m"), Dim(EDimIdentifier.EDimT, 16, 1.6e-3, "s")));
                ModuleThread.Host.Settle();
                Assert.Equal(16, Points(Objects<IGraph>("Stack Profile", "Frame").Single())[0][1]);
            });
        }

        [Fact]
        public void WholeFrameBackgroundAndEditedROIGraphs()
        {
            ModuleThread.Run(() =>
            {
                ShowStack(3, true);
                // The background rectangle covers columns 20 to 31, so its mean x is 25.5. With no
                // other ROI, the whole-frame "Frame" graph has a mean x of 15.5.
                ROI background = ModuleThread.Host.AddROI(ModuleThread.Host.BackgroundROIs, EROIType.eRectangle, new PointF(20, 0), new PointF(32, 16));
                ModuleThread.Host.Settle();
                Assert.Equal(new[] { 25.5, 35.5, 45.5 }, Points(Objects<IGraph>("Stack Profile", background.UniqueIDName).Single()).Select(p => p[1]));
                Assert.Equal(new[] { 15.5, 25.5, 35.5 }, Points(Objects<IGraph>("Stack Profile", "Frame").Single()).Select(p => p[1]));

                SingleROI roi = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0, 0), new PointF(10, 16));
                ModuleThread.Host.Settle();
                // Adding an ordinary ROI replaces the whole-frame graph, while the background
                // graph stays.
                Assert.Empty(Objects<IGraph>("Stack Profile", "Frame"));
                Assert.Single(Objects<IGraph>("Stack Profile", background.UniqueIDName));
                // Moving the ROI to columns 10 to 19 gives a mean x of 14.5 per frame plus 10 per
                // frame index.
                roi.SetPixelPoints(new[] { new PointF(10, 0), new PointF(20, 16) }, ModuleThread.Host.ImageDescription);
                ModuleThread.Host.Settle();
                Assert.Equal(new[] { 14.5, 24.5, 34.5 }, Points(Objects<IGraph>("Stack Profile", roi.UniqueIDName).Single()).Select(p => p[1]));
                ModuleThread.Host.ClearROIs();
            });
        }

        [Fact]
        public void LiveProfileOnlyForTheViewedAcquisitionAndClearedWhenSwitchedOff()
        {
            ModuleThread.Run(() =>
            {
                ShowStack(3, true);
                ROI background = ModuleThread.Host.AddROI(ModuleThread.Host.BackgroundROIs, EROIType.eRectangle, new PointF(20, 0), new PointF(32, 16));
                ModuleThread.Host.Source.ROISetBackgroundEnabled.Value = true;
                // ID 1000 does not match the viewed image, so a new live cycle makes no online
                // graph. The two offline graphs, Frame and background, stay.
                ModuleThread.Host.AcquiredImageID.Value = 1000;
                ++ModuleThread.Host.LiveCycle.Value;
                ModuleThread.Host.Settle();
                Assert.Empty(Objects<IGraph>("OnlineStackProfile"));
                Assert.Equal(2, Objects<IGraph>("Stack Profile").Count);

                ModuleThread.Host.FeedLive(3);
                Assert.Equal(new[] { 15.5, 25.5, 35.5 }, Points(Objects<IGraph>("OnlineStackProfile", "Frame").Single()).Select(p => p[1]));
                Assert.Equal(new[] { 25.5, 35.5, 45.5 }, Points(Objects<IGraph>("OnlineStackProfile", background.UniqueIDName).Single()).Select(p => p[1]));

                // Switching the calculation off clears the online results. The following lines
                // restore calculation, background, live ID and ROIs for later tests.
                Q.CalculationEnabledEntry.Value = false;
                ModuleThread.Host.Settle();
                Assert.Empty(Objects<IGraph>("OnlineStackProfile"));
                Q.CalculationEnabledEntry.Value = true;
                ModuleThread.Host.Source.ROISetBackgroundEnabled.Value = false;
                ModuleThread.Host.AcquiredImageID.Value = 0;
                ModuleThread.Host.ClearROIs();
            });
        }

        [Fact]
        public void OneDimensionalImagesAreSignalGraphs()
        {
            ModuleThread.Run(() =>
            {
                // An 8 x 1 image with values 3x yields a single signal graph, whose point 7 is 21
                // at 7e-7 m.
                ModuleThread.Host.AddImage(Enumerable.Range(0, 8).Select(x => (ushort)(3 * x)).ToArray(), 8, 1, 1, 1, true);
                ModuleThread.Host.Settle();
                IGraph graph = Signal().Single();
                Assert.Equal(new[] { 7e-7, 21 }, Points(graph)[7]);
            });
        }

        private static List<IGraph> Signal()
        {
            // Signal graphs live in the results set named "Signal" under the type "1DImg", not in
            // the main stack profile results.
            QuantificationResults results = Q.StackProfileResults.GetExistingQuantificationResultsByName("Signal");
            return results.Select(new Hashtable(), "1DImg").Cast<ResultObject>().Select(r => (IGraph)r.Object).ToList();
        }

        [Fact]
        public void SpectraOfASeriesAndTheirDataFitsAreSignalGraphs()
        {
            ModuleThread.Run(() =>
            {
                ModuleThread.Host.AddImage(new ushort[8], 8, 1, 1, 1, true);
                ModuleThread.Host.Settle();
                DMFactory factory = DataContainerClient.Instance().GetFactory();
                int series = factory.CreateCollection("Series", 0);
                CreateImage(series, new ushort[32 * 16], 1, Dim(EDimIdentifier.EDimX, 32, 3.2e-6, "m"), Dim(EDimIdentifier.EDimY, 16, 1.6e-6, "m"));
                // Two channels of 8 lambda elements, the second offset by 50, so its point 7 is 57
                // at 80e-9 / 8 * 7 = 7e-8 m.
                int spectrum = CreateImage(series, Enumerable.Range(0, 16).Select(i => (ushort)(i % 8 + 50 * (i / 8))).ToArray(), 2, Dim(EDimIdentifier.EDimL, 8, 80e-9, "m"));
                // The Gauss fit's eighth supplied value, 8, must appear as point 7 of a graph
                // labelled "Gauss".
                factory.GetElement(spectrum).SetAttachment(new DataFitAttachment(new List<DataFitDescription> { new DataFitDescription("Gauss", new double[] { 1, 2, 3, 4, 5, 6, 7, 8 }) }), false);
                ModuleThread.Host.Show(series);
                ModuleThread.Host.Settle();

                List<IGraph> graphs = Signal();
                // The three graphs are the two spectrum channels and the fit; the 32 x 16 image in
                // the series adds none.
                Assert.Equal(3, graphs.Count);
                Assert.Contains(graphs, g => Points(g)[7].SequenceEqual(new[] { 7e-8, 57 }));
                Assert.Contains(graphs, g => g.Label == "Gauss" && g.GetPhysValAt(7).Value == 8);
            });
        }

        [Fact]
        public void AcquisitionEventsOfTheViewedSeriesAreEditableMarkers()
        {
            ModuleThread.Run(() =>
            {
                DMFactory factory = DataContainerClient.Instance().GetFactory();
                int series = factory.GetParentID(ShowStack(3, true));
                DateTime start = ((DMCollection)factory.GetElement(series)).GetTimeStamp();
                // The event lies 1.5 s after the series time stamp and is stored as a file time,
                // so its marker's relative time must be 1.5.
                factory.GetElement(series).SetAttachment(new AcquisitionEventsAttachment { EventList = new List<AcquisitionEvent> { new AcquisitionEvent { Name = "Drug", FileTime = start.AddSeconds(1.5).ToFileTime() } } }, false);
                ModuleThread.Host.Show(series);
                ModuleThread.Host.Settle();
                AcquisitionEvent marker = Q.StackProfileResults.EventMarkers.Events.Single();
                Assert.Equal(1.5, marker.RelativeTime, 6);

                marker.Name = "Washout";
                // Assigning the edited list back writes the new name into the series' events
                // attachment, which is read back through a fresh attachment object.
                Q.StackProfileResults.EventMarkers.Events = new List<AcquisitionEvent> { marker };
                ModuleThread.Host.Settle();
                AcquisitionEventsAttachment stored = new AcquisitionEventsAttachment();
                factory.GetElement(series).GetAttachment(stored);
                Assert.Equal("Washout", stored.EventList.Single().Name);
            });
        }

        [Fact]
        public void TriggerOutputsAddMarkersAndMarkersFollowTheViewedElement()
        {
            ModuleThread.Run(() =>
            {
                DMFactory factory = DataContainerClient.Instance().GetFactory();
                int image = ShowStack(5, true);
                factory.GetElement(image).TriggerOutValues = new DMTriggerOutValues { OutTriggerOnSeriesStart = 5, OutTriggerOnStartDeltaTime = 0.5, OutTrigger = 4,
                                                                                      SyncOutTriggerStartOffset = 2, SyncOutTriggerCycle = 2, OutTriggerOnSeriesEnd = 6 };
                ModuleThread.Host.Show(factory.GetParentID(image));
                ModuleThread.Host.Settle();
                // Relative times are formatted with the invariant culture, so the expected strings
                // such as "-0.5" do not depend on the machine's locale.
                Assert.Equal(new[] { "On Start OUT2 -0.5", "OUT 1 1", "OUT 1 3", "On End OUT 3 4" },
                             Q.StackProfileResults.EventMarkers.Events.Select(e => e.Name + " " + e.RelativeTime.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                // Showing a new series without trigger values leaves no event markers.
                ShowStack(2, true);
                ModuleThread.Host.Settle();
                Assert.Empty(Q.StackProfileResults.EventMarkers.Events);

                // An image with a channel loop (2 loop elements of 2 time points): the marker is on the viewed loop element.
                image = CreateImage(factory.CreateCollection("Series", 0), new ushort[32 * 16 * 4], 1, Dim(EDimIdentifier.EDimX, 32, 3.2e-6, "m"), Dim(EDimIdentifier.EDimY, 16, 1.6e-6, "m"),
                                    Dim(EDimIdentifier.EDimNormalizedChannel, 2, 2, ""), Dim(EDimIdentifier.EDimT, 2, 1, "s"));
                ModuleThread.Host.Show(image);
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(3);
                ModuleThread.Host.Settle();
                Assert.Equal(3u, Q.StackProfileResults.PositionMarkers.Value.Single().AxisIndex);
            });
        }
    }
}
