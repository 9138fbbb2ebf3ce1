/*
 * Tests the stack-profile calculators and the lambda channel profile on small synthetic T series
 * whose pixel values are known, so every expected graph point can be worked out by hand. Each test
 * runs its body through ModuleThread.Run. It shows an image and ROIs with the helpers and creates
 * calculators or profiles on the host's stack-profile results. After each change it calls Settle,
 * then reads graphs and tables back through Find, Values and Rows. The ratio test also checks that
 * the chart's calculator list gains the destinations' names and returns to its first content once
 * calculators and destinations are disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using SoftwarePatterns;
using Xunit;

namespace Quantification.Tests
{
    public class CalculatorsLambdaProfileTests
    {
        /// <summary>
        /// Shows the series of ShowImage with a ROI on the left half and a background ROI on the
        /// right half.
        /// </summary>
        private static SingleROI ShowSeries(int channels)
        {
            // Left channels other than 0 get 25, so with two channels the ROI reads 20 + 10 f and
            // 25, and the background ROI reads 10 and 5.
            ShowImage(channels, 25);
            ModuleThread.Host.ClearROIs();
            ModuleThread.Host.SelectTool("stack");
            // Both rectangles lie inside one half of the 32-pixel-wide image (x 2..10 on the left,
            // x 20..28 on the right), so each ROI covers a single value per channel and frame.
            SingleROI roi = ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(2, 2), new PointF(10, 10));
            ModuleThread.Host.AddROI(ModuleThread.Host.BackgroundROIs, EROIType.eRectangle, new PointF(20, 2), new PointF(28, 10));
            return roi;
        }

        /// <summary>
        /// Shows a 32 x 16 T series of five frames. Left half: channel 0 = 20 + 10 f, the others
        /// leftOthers; right half: channel 0 = 10, the others 5.
        /// </summary>
        private static void ShowImage(int channels, int leftOthers)
        {
            ushort[] pixels = new ushort[32 * 16 * channels * 5];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The buffer is ordered frame, then channel, then row, then column: with two
                // channels, i = 552 gives x = 8, c = 1, f = 0, a left-half pixel of channel 1.
                int x = i % 32, c = i / (32 * 16) % channels, f = i / (32 * 16 * channels);
                // The row is not used because the value depends only on the half, the channel and
                // the frame; channel 0 on the left at frame 3 holds 50.
                pixels[i] = (ushort)(x < 16 ? (c == 0 ? 20 + 10 * f : leftOthers) : (c == 0 ? 10 : 5));
            }
            ModuleThread.Host.AddImage(pixels, 32, 16, channels, 5, true);
        }

        /// <summary>
        /// The stack profile's main results set, passed to each calculator as the source next to
        /// its destination.
        /// </summary>
        private static QuantificationResults Main
        {
            get { return (QuantificationResults)QuanificationLogic.Instance.StackProfileResults.MainQuantResult; }
        }

        /// <summary>
        /// A separate results set with a single "Calculation" selector that the calculator fills
        /// with one graph and one table; its Name is what the chart's calculator list shows.
        /// </summary>
        private static QuantificationResults CreateDestination(string name)
        {
            QuantificationResults results = QuanificationLogic.Instance.StackProfileResults.CreateQuantificationResults(new ArrayList { "Calculation" });
            results.Name = name;
            return results;
        }

        /// <summary>
        /// Selector map of one source graph for the free formula: the ROI's unique name plus a
        /// channel selector from CreateChannelSelectorValue.
        /// </summary>
        private static Hashtable Graph(string roi, int channel)
        {
            return new Hashtable { { SelectorName.ROIs, roi }, { SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(-1, channel) } };
        }

        /// <summary>
        /// Reads every point by index and rounds to six decimals, so results of divisions compare
        /// exactly with literals such as 27.5.
        /// </summary>
        private static double[] Values(object graph)
        {
            IGraph g = (IGraph)graph;
            return Enumerable.Range(0, (int)g.Count).Select(i => Math.Round(g.GetPhysValAt((uint)i).Value, 6)).ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one result object of the wanted kind exists, so it also
        /// checks for one graph and one table; is binds tighter than ==, so the test reads
        /// (r.Object is IGraph) == graph.
        /// </summary>
        private static ResultObject Find(QuantificationResults results, bool graph)
        {
            return results.GetAllResultObjects().Cast<ResultObject>().Single(r => r.Object is IGraph == graph);
        }

        /// <summary>
        /// Maps row names to their value text, so the asserts also check formatting such as "0.50"
        /// and the "-" of an undefined concentration.
        /// </summary>
        private static Dictionary<string, string> Rows(ResultObject table)
        {
            Table t = (Table)table.Object;
            return StartAndLineProfileTests.Rows(t).ToDictionary(r => r.Name, r => r.ValueAsString);
        }

        /// <summary>
        /// Names of the CalculatorInfo items in the stack profile chart's calculator selection, in
        /// list order.
        /// </summary>
        private static string[] Calculators()
        {
            return QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries.CalculatorSelection.Value.Cast<CalculatorInfo>().Select(i => i.name).ToArray();
        }

        [Fact]
        public void ChannelRatioSubtractsTheBackgroundFollowsTheProfileAndTheMarkerAndIsListed()
        {
            ModuleThread.Run(() =>
            {
                SingleROI roi = ShowSeries(2);
                // Taken before any calculator exists, so the last asserts can show the list
                // growing by the two destinations and coming back to exactly this.
                string[] listed = Calculators();

                // Created before the profile is computed: it follows the graphs as they fill.
                QuantificationResults ratioResults = CreateDestination("Ratio");
                // The numerator is channel 0 and the denominator (NominatorGraphMap) channel 1;
                // UseBackgroundROI takes the background ROI's values 10 and 5 off them.
                ParamsImageRatioCalculator parameters = new ParamsImageRatioCalculator
                {
                    NumeratorGraphMap = new Hashtable { { SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(-1, 0) } },
                    NominatorGraphMap = new Hashtable { { SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(-1, 1) } },
                    UseBackgroundROI = true
                };
                var ratio = new QuantifyStackProfileImageRatioCalculatorChannels(parameters, Main, ratioResults, "Ratio");
                ModuleThread.Host.Settle();

                // Only the ROI gets a ratio (the background ROI is found by its name):
                // (10 + 10 f) / 20; the table is read at the viewer's frame.
                ResultObject graph = Find(ratioResults, true);
                Assert.Equal(roi.UniqueIDName, graph.SelectorMap["Calculation"]);
                // Traced at f = 4: (20 + 40 - 10) / (25 - 5) = 50 / 20 = 2.5.
                Assert.Equal(new[] { 0.5, 1, 1.5, 2, 2.5 }, Values(graph.Object));
                Dictionary<string, string> rows = Rows(Find(ratioResults, false));
                // At frame 0 the Numerator and Denominator rows hold the background-corrected 10
                // and 20, the background rows the raw 10 and 5; Concentration is "-" because no
                // Grynkiewicz calculation is set.
                Assert.Equal(new[] { "10", "20", "0.50", "10", "5", "-" },
                             new[] { "Numerator", "Denominator", "Ratio", "Numerator Background", "Denominator Background", "Concentration" }.Select(n => rows[n]));
                // Moving the viewer to frame 3 changes the table after Settle: 20 + 30 - 10 = 40,
                // and 40 / 20 = 2.00.
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(3);
                ModuleThread.Host.Settle();
                Assert.Equal("40", Rows(Find(ratioResults, false))["Numerator"]);
                Assert.Equal("2.00", Rows(Find(ratioResults, false))["Ratio"]);

                // Calcium after Grynkiewicz, with constant backgrounds instead of the background
                // ROI: KD (R - Rmin) Fo / ((Rmax - R) Fs); 0 (and "-" in the table) from R = Rmax on.
                QuantificationResults calciumResults = CreateDestination("Calcium");
                // A clone keeps both graph maps, so the calcium calculator reads the same
                // channels.
                ParamsImageRatioCalculator calcium = (ParamsImageRatioCalculator)parameters.Clone();
                // Equal parameter sets hash alike: a clone, and the chart's default without graph maps.
                Assert.Equal(parameters.GetHashCode(), calcium.GetHashCode());
                Assert.Equal(new ParamsImageRatioCalculator().GetHashCode(), QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries.CalculatorImageRatioParameterSet.Value.GetHashCode());
                calcium.UseBackgroundROI = false;
                // The constant backgrounds equal the background ROI's values, so R stays 0.5, 1,
                // 1.5, 2 and 2.5 over the frames.
                calcium.NumeratorBackground = 10;
                calcium.NominatorBackground = 5;
                calcium.bCalculateAfterGrynkiewiz = true;
                calcium.KD = 100;
                calcium.KDunit = "nM";
                calcium.Rmin = 0.5;
                calcium.Rmax = 2;
                // The viewer is still at frame 3, where R = 2 = Rmax, which is why the table's
                // Concentration reads "-" below.
                var concentration = new QuantifyStackProfileImageRatioCalculatorChannels(calcium, Main, calciumResults, "Calcium");
                ModuleThread.Host.Settle();
                // With KD 100 the expected values imply Fo / Fs = 1 here: R 0.5 gives 0, R 1 gives
                // 100 * 0.5 / 1 = 50, R 1.5 gives 100 * 1 / 0.5 = 200, and R 2 and 2.5 reach Rmax
                // and give 0.
                Assert.Equal(new[] { 0.0, 50, 200, 0, 0 }, Values(Find(calciumResults, true).Object));
                // The graph's unit is the one set in KDunit.
                Assert.Equal("nM", ((IGraph)Find(calciumResults, true).Object).Unit);
                Assert.Equal("-", Rows(Find(calciumResults, false))["Concentration"]);
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(2);
                ModuleThread.Host.Settle();
                // Frame 2 has R = 1.5, so the table shows 200 with two decimals.
                Assert.Equal("200.00", Rows(Find(calciumResults, false))["Concentration"]);

                // The calculator list names the calculators' results sets, and only those; the
                // chart's other lists (which start as the same list) stay untouched.
                ChartSubjectEntries chart = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries;
                // The new names come after the existing ones, in the order their destinations were
                // created.
                Assert.Equal(listed.Concat(new[] { "Ratio", "Calcium" }), Calculators());
                Assert.Empty(chart.ChartRangeSelection.Value);
                // Calculators and their destination sets are both disposed before the list is
                // expected back at its first content.
                ratio.Dispose();
                ratioResults.Dispose();
                concentration.Dispose();
                calciumResults.Dispose();
                ModuleThread.Host.Settle();
                Assert.Equal(listed, Calculators());
            });
        }

        [Fact]
        public void FreeFormulaCombinesUpToFourGraphsAndFollowsTheSourceResults()
        {
            ModuleThread.Run(() =>
            {
                SingleROI roi = ShowSeries(2);
                // Single also asserts that ShowSeries added exactly one background ROI; its unique
                // name lets the NB term read channel 1 there, which is 5.
                string background = ModuleThread.Host.BackgroundROIs.Cast<ROI>().Single().UniqueIDName;

                // V (ZA cZA - ZB cZB) / (NA cNA - NB cNB) with ZB unselected (its default value):
                // 10 ((20 + 10 f) - 2 * 2.5) / (25 - 5).
                QuantificationResults results = CreateDestination("Free");
                ROIChannelCalcParams parameters = new ROIChannelCalcParams
                {
                    Const_V = 10, Const_ZB = 2, Default_ZB_Val = 2.5,
                    Selection_ZA = Graph(roi.UniqueIDName, 0), Selection_NA = Graph(roi.UniqueIDName, 1), Selection_NB = Graph(background, 1)
                };
                // The assert below expects the graph's Calculation selector to hold the last
                // argument, FreeCalc, not the destination's name.
                var free = new QuantifyROIChannelComputerSP(parameters, Main, results, "Free", "FreeCalc");
                ModuleThread.Host.Settle();
                ResultObject graph = Find(results, true);
                Assert.Equal("FreeCalc", graph.SelectorMap["Calculation"]);
                // Traced: f = 0 gives 10 * (20 - 5) / (25 - 5) = 7.5; f = 4 gives 10 * (60 - 5) /
                // 20 = 27.5.
                Assert.Equal(new[] { 7.5, 12.5, 17.5, 22.5, 27.5 }, Values(graph.Object));

                // A new image gives new source graphs: they are taken; a zero divisor gives 0.
                ShowImage(2, 5);
                ModuleThread.Host.Settle();
                // With left others 5 the ROI's channel 1 also reads 5, so NA - NB = 0 in every
                // frame; the same result object is read again, so the calculator replaced its
                // graph there.
                Assert.Equal(new double[5], Values(graph.Object));
                free.Dispose();
                results.Dispose();
            });
        }

        [Fact]
        public void LambdaChannelProfileStoresAndClearsReferencesAndLocksItsDimension()
        {
            ModuleThread.Run(() =>
            {
                // The host builds the profile's source data and its own dimension entries.
                QuanificationLogic q = QuanificationLogic.Instance;
                QuantifySourceData source = q.SourceData;
                // Each field is wired to the host's own entries, so the profile follows the shown
                // image, its ROIs and the viewer position.
                CalculatorSourceData data = new CalculatorSourceData
                {
                    ViewerInputElementID = source.ViewerInputElementID, ViewerCurrentImage = source.ViewerCurrentImage, ViewerDimPositions = source.ViewerDimPositions,
                    ROISetEntry = source.ROISetEntry, ROISetEntryBackground = source.ROISetEntryBackground, ROISetBackgroundEnabled = source.ROISetBackgroundEnabled,
                    LiveImageDataCangendEntry = q.ImageDataCangendEntry, CalculationEnabledEntry = q.CalculationEnabledEntry, ShadingMatrixID = q.ShadingMatrixIDEntry,
                    AcquisitionCurrentDCImageID = source.AcquisitionCurrentDCImageID, AcquisitionCurrentChannelMask = source.AcquisitionCurrentChannelMask,
                    SystemOfUnits = source.SystemOfUnits
                };
                // A separate subject holds the dimension entries that the profiles fill; they
                // start empty and void, so the asserts see what each profile chose.
                ISubject chart = SubjectManager.CreateSubject("LambdaChart");
                ITSubjectEntry<EStackProfileDimIdentifier[]> dims = chart.CreateEntry("Dims", new EStackProfileDimIdentifier[0]);
                ITSubjectEntry<EStackProfileDimIdentifier> dim = chart.CreateEntry("Dim", EStackProfileDimIdentifier.eDim_void);
                var lambda = new QuantifyLambdaChannelProfile(data, source.AcquisitionCurrentDCImageID, dims, dim, q.MessageNotificator);
                ITSubjectEntry<EStackProfileDimIdentifier[]> filteredDims = chart.CreateEntry("FilteredDims", new EStackProfileDimIdentifier[0]);
                // A plain stack profile with the lambda channel filter; its dimension list is
                // expected to equal the lambda profile's.
                var filtered = new QuantifyStackProfile(data, new QuantifyStackProfileDimFilter_LambdaChannel(), source.AcquisitionCurrentDCImageID, filteredDims,
                                                        chart.CreateEntry("FilteredDim", EStackProfileDimIdentifier.eDim_void), q.MessageNotificator);
                // The series is shown after both profiles exist, so they pick up the new image
                // through their source entries.
                SingleROI roi = ShowSeries(2);
                ModuleThread.Host.Settle();
                // Stored copies are told apart by the text in their Channels selector, such as
                // Reference_1.
                Func<string, ResultObject[]> stored = name => lambda.GetAllStoredObjects().Cast<ResultObject>().Where(r => (string)r.SelectorMap[SelectorName.Channels] == name).ToArray();

                // Along the channels (the T dimension of the data is filtered out), one graph per ROI.
                Assert.Equal(EStackProfileDimIdentifier.eDim_LogicalChannel, dim.Value);
                Assert.Equal(EStackProfileDimIdentifier.eDim_LogicalChannel, dims.Value[0]);
                Assert.DoesNotContain(EStackProfileDimIdentifier.eDim_t, dims.Value);
                Assert.Equal(dims.Value, filteredDims.Value);
                Hashtable ofROI = new Hashtable { { SelectorName.ROIs, roi.UniqueIDName } };
                // 20 and 25 are the ROI's channels 0 and 1 at the first frame.
                Assert.Equal(new[] { 20.0, 25 }, Values(lambda.ROIChannelResults.Select(ofROI, CalculatorStackProfile.CalculatorResultName).Cast<ResultObject>().Single(r => r.Object is IGraph).Object));
                // Adding is possible while a profile is shown; clearing is not while nothing is
                // stored.
                Assert.True(lambda.CanDoAddEntry.Value);
                Assert.False(lambda.CanDoClearEntry.Value);

                // Add stores copies numbered per graph, and locks the dimension.
                lambda.Add();
                // Reference_1 holds the ROI's profile, Reference_2 the background ROI's 10 and 5.
                Assert.Equal(new[] { 20.0, 25 }, Values(stored("Reference_1").Single().Object));
                Assert.Equal(new[] { 10.0, 5 }, Values(stored("Reference_2").Single().Object));
                Assert.True(lambda.CanDoClearEntry.Value);
                // CheckDim returning false for eDim_lambda shows that the dimension cannot change
                // while copies are stored.
                Assert.False(lambda.CheckDim(EStackProfileDimIdentifier.eDim_lambda));

                // A graph goes to the host's spectral database.
                q.AddROIToSpectralDB((IGraph)stored("Reference_1").Single().Object, "Reference_1", true);
                Assert.Equal(Tuple.Create((IGraph)stored("Reference_1").Single().Object, "Reference_1", true), ModuleThread.Host.SpectralDatabase.Last());

                // A profile of another length cannot be added to them.
                ShowSeries(3);
                // Three channels give a three-point profile, which does not match the stored
                // two-point copies.
                ModuleThread.Host.Settle();
                Assert.False(lambda.CanDoAddEntry.Value);

                // Clearing one by one releases the lock with the last; numbering starts again.
                lambda.Clear(0);
                // Clear(0) removes the first stored copy by index and leaves Reference_2; with one
                // copy left the lock stays.
                Assert.Equal(new[] { "Reference_2" }, lambda.GetAllStoredObjects().Cast<ResultObject>().Select(r => (string)r.SelectorMap[SelectorName.Channels]));
                Assert.False(lambda.CheckDim(EStackProfileDimIdentifier.eDim_lambda));
                lambda.Clear(0);
                Assert.False(lambda.CanDoClearEntry.Value);
                Assert.True(lambda.CanDoAddEntry.Value);
                Assert.True(lambda.CheckDim(EStackProfileDimIdentifier.eDim_lambda));
                // Settle before adding again, so the three-channel profile is current.
                ModuleThread.Host.Settle();
                lambda.Add();
                // Numbering restarts at 1, and the third channel carries the left-side value 25 as
                // well.
                Assert.Equal(new[] { 20.0, 25, 25 }, Values(stored("Reference_1").Single().Object));
                // Clear without an index removes all stored copies.
                lambda.Clear();
                Assert.Empty(lambda.GetAllStoredObjects());
                Assert.False(lambda.CanDoClearEntry.Value);
                lambda.Dispose();
                filtered.Dispose();
            });
        }
    }
}
