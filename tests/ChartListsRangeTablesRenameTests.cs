/*
 * Tests the charts' selection lists, x ranges, range tables and result renaming on the host's line
 * and stack profiles and on results built by hand. Each step changes an entry, an image or a ROI,
 * calls Settle or SubjectManager.Update to let deferred notifications run, and then compares entry
 * values. AssertRange rounds the chart's global and view x limits before comparing, and Infos
 * reads a selection list as ROIChannelInfo items. Several steps also show that disposed
 * validators, analyzers and observers stop reacting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using CommonDataStructures.Attachments;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using SoftwarePatterns;
using Xunit;

namespace Quantification.Tests
{
    public class ChartListsRangeTablesRenameTests
    {
        /// <summary>
        /// Casts the ArrayList held by a selection entry to its ROIChannelInfo items in list order.
        /// </summary>
        private static List<ROIChannelInfo> Infos(ITSubjectEntry<ArrayList> entry)
        {
            return entry.Value.Cast<ROIChannelInfo>().ToList();
        }

        /// <summary>
        /// Both sides are rounded to the given digits because the limits are small metre values
        /// such as 4e-6, or seconds derived from markers and events, which need not match the
        /// literals bit for bit.
        /// </summary>
        private static void AssertRange(ChartSubjectEntries chart, double globalMin, double globalMax, double viewMin, double viewMax, int digits)
        {
            GlobalChartDimensions dims = chart.GlobalChartDimensionEntry.Value;
            Assert.Equal(new[] { globalMin, globalMax, viewMin, viewMax }.Select(v => Math.Round(v, digits)),
                         new[] { dims.GlobalXMin, dims.GlobalXMax, dims.ViewXMin, dims.ViewXMax }.Select(v => Math.Round(v, digits)));
        }

        [Fact]
        public void LineProfileChartListsTheResultsWithColoursKeepsTheHostSelectionAndSpansTheShownGraphs()
        {
            ModuleThread.Run(() =>
            {
                // Two channels: channel c has the value (c + 1) * x.
                ushort[] pixels = new ushort[64 * 32 * 2];
                // Channel is i / 2048 and x is i % 64; channel 1 at x = 30 holds 60.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (ushort)((i / (64 * 32) + 1) * (i % 64));
                ModuleThread.Host.AddImage(pixels, 64, 32, 2, 1, true);
                ModuleThread.Host.ClearROIs();
                ModuleThread.Host.SelectTool("line");
                ChartSubjectEntries chart = QuanificationLogic.Instance.QuantifyEntries.LineProfileEntries;
                chart.XAutoScalingTypeEntry.Value = EAutoScalingType.eScaling;
                SingleROI longLine = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f), new PointF(50.5f, 5.5f));
                // Status grows with every accepted change, so a larger value after the second ROI
                // shows that its name was announced.
                ulong announced = chart.ROISelection.Status;
                SingleROI shortLine = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 8.5f), new PointF(30.5f, 8.5f));
                QuantificationResultsCollection collection = QuanificationLogic.Instance.LineProfileResults;
                // A result set outside the main line profile results; its graph is expected in the
                // other-graphs list.
                QuantificationResults other = collection.CreateQuantificationResults(new ArrayList { SelectorName.Data });
                ResultObject ratio = other.CreateResultObject(new Hashtable { { SelectorName.Data, "Ratio" } }, "Ratio");
                ratio.SetSelectorColor(SelectorName.Data, Color.Blue);
                // An empty axis, so this graph does not affect the x range yet.
                ratio.Object = new Graph(new Axis());
                ModuleThread.Host.Settle();

                // The names (each new one announced), with the colours of the graphs; all selected.
                Assert.True(chart.ROISelection.Status > announced);
                // An empty selector map selects every graph of that name; the first one's ROI
                // colour is expected on each listed ROI.
                ResultObject graph = (ResultObject)((QuantificationResults)collection.MainQuantResult).Select(new Hashtable(), "Line Profile Graph")[0];
                Assert.Equal(new[] { longLine.UniqueIDName, shortLine.UniqueIDName }.OrderBy(n => n), Infos(chart.ROISelection).Select(i => i.name).OrderBy(n => n));
                Assert.All(Infos(chart.ROISelection), i => Assert.Equal(graph.GetSelectorColor(SelectorName.ROIs), i.Color));
                Assert.Equal(new[] { "Channel.001", "Channel.002" }, Infos(chart.ChannelSelection).Select(i => i.name));
                Assert.Equal(new[] { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0) }, Infos(chart.ChannelSelection).Select(i => i.Color));
                ROIChannelInfo otherInfo = Infos(chart.OtherGraphSelection).Single();
                // Other graphs are named by selector name, an underscore and the result name.
                Assert.Equal(SelectorName.Data + "_" + ratio.Name, otherInfo.name);
                Assert.Equal(Color.Blue, otherInfo.Color);
                Assert.True(Infos(chart.ROISelection).Concat(Infos(chart.ChannelSelection)).Concat(Infos(chart.OtherGraphSelection)).All(i => i.Selected));
                // The long line spans 40 pixels (10.5 to 50.5) and the range is expected to be 0
                // to 4e-6 m; the 20-pixel short line later gives 2e-6.
                AssertRange(chart, 0, 4e-6, 0, 4e-6, 9);
                Assert.Equal("m", chart.GlobalChartDimensionEntry.Value.XUnit);

                // The host's list control deselects the long line: the range spans the short one.
                chart.ROISelection.Value = new ArrayList(Infos(chart.ROISelection).Select(i => new ROIChannelInfo
                    { SelectorName = i.SelectorName, name = i.name, Text = i.Text, Color = i.Color, Selection = i.name == longLine.UniqueIDName ? 0 : 1 }).ToList());
                ModuleThread.Host.Settle();
                // The list was replaced by copies of the infos in which only the long line has
                // Selection 0, so only the short line counts for the range.
                AssertRange(chart, 0, 2e-6, 0, 2e-6, 9);

                // A new ROI is listed; the host's selection stays.
                SingleROI third = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 12.5f), new PointF(20.5f, 12.5f));
                ModuleThread.Host.Settle();
                // Selections are looked up by name, so list order does not matter; the 10-pixel
                // third line fits inside 2e-6, so the range stays.
                Assert.Equal(new[] { 0, 1, 1 }, new[] { longLine, shortLine, third }.Select(r => Infos(chart.ROISelection).Single(i => i.name == r.UniqueIDName).Selection));
                AssertRange(chart, 0, 2e-6, 0, 2e-6, 9);

                // Without auto scaling a zoom of the host stays; with it the view spans all again.
                chart.XAutoScalingTypeEntry.Value = EAutoScalingType.eDefault;
                // Under eDefault the view of 0.5e-6 to 1e-6 written here is kept, while the global
                // limits still span the data.
                chart.GlobalChartDimensionEntry.Value = new GlobalChartDimensions { GlobalXMax = 2e-6, ViewXMin = 0.5e-6, ViewXMax = 1e-6, XUnit = "m" };
                ModuleThread.Host.Settle();
                AssertRange(chart, 0, 2e-6, 0.5e-6, 1e-6, 9);
                chart.XAutoScalingTypeEntry.Value = EAutoScalingType.eScaling;
                ModuleThread.Host.Settle();
                AssertRange(chart, 0, 2e-6, 0, 2e-6, 9);

                // A graph of another result that reaches further widens the range.
                Axis far = new Axis();
                far.Add(0);
                far.Add(3e-6);
                // 3e-6 reaches beyond the short line's 2e-6, so both the global and the view
                // limits follow.
                ratio.Object = new Graph(far);
                ModuleThread.Host.Settle();
                AssertRange(chart, 0, 3e-6, 0, 3e-6, 9);

                other.Dispose();
                ModuleThread.Host.Settle();
                // Disposing the result set removes its graph from the other-graphs list.
                Assert.Empty(chart.OtherGraphSelection.Value);
            });
        }

        private static Dictionary<string, double> Table(ResultObject table)
        {
            Table t = (Table)table.Object;
            return StartAndLineProfileTests.Rows(t).ToDictionary(r => r.Name, r => (double)r.RealValue);
        }

        [Fact]
        public void StackProfileRangeIncludesEventMarkersAndRangeTablesFollowTheMarkers()
        {
            ModuleThread.Run(() =>
            {
                // Five frames one second apart; frame f has the value 10 f + 5.
                ushort[] pixels = new ushort[32 * 16 * 5];
                // The frame is i / 512, so frame 2 holds 25.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (ushort)(10 * (i / (32 * 16)) + 5);
                int image = ModuleThread.Host.AddImage(pixels, 32, 16, 1, 5, true);
                ModuleThread.Host.ClearROIs();
                ModuleThread.Host.SelectTool("stack");
                QuanificationLogic q = QuanificationLogic.Instance;
                ChartSubjectEntries chart = q.QuantifyEntries.StackProfileEntries;
                chart.XAutoScalingTypeEntry.Value = EAutoScalingType.eScaling;
                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(2, 2), new PointF(10, 10));
                ModuleThread.Host.Settle();
                // Five frames one second apart span 0 to 4 s.
                AssertRange(chart, 0, 4, 0, 4, 6);
                Assert.Equal("s", chart.GlobalChartDimensionEntry.Value.XUnit);

                // An event 6 s after the first frame is added to the image: the range reaches it
                // (plus 5 %).
                AcquisitionEventsAttachment events = new AcquisitionEventsAttachment();
                events.EventList.Add(new AcquisitionEvent { Name = "Stimulus", FileTime = new DateTime(2024, 1, 1, 12, 0, 6).ToFileTime() });
                DataContainerClient.Instance().GetFactory().GetElement(image).SetAttachment(events, true);
                ModuleThread.Host.Settle();
                // 6 s plus 5 % is 6.3.
                AssertRange(chart, 0, 6.3, 0, 6.3, 6);

                // The analyzer makes the range tables; its Dispose further down leaves none.
                QuantifyChartRangeDataAnalyzer analyzer = new QuantifyChartRangeDataAnalyzer();
                QuantificationResults results = (QuantificationResults)q.StackProfileResults.MainQuantResult;
                Func<ResultObject[]> tables = () => results.Select(new Hashtable(), "RangeTable").Cast<ResultObject>().ToArray();
                // Tables are expected only while RangeMarkerActiveState is true, as the toggling
                // below checks.
                QuantificationSubjectNode.Instance.RangeMarkerActiveState.Value = true;
                chart.ChartCommonRangeData.Value = new TwoValues { val1 = 1, val2 = 3 };
                ModuleThread.Host.Settle();
                ResultObject graph = results.Select(new Hashtable(), "Stack Profile").Cast<ResultObject>().Single(r => r.Object is IGraph);
                // The table carries the same selector map as its graph, so it is selected by ROI
                // like the graph.
                Assert.Equal(graph.SelectorMap.Cast<DictionaryEntry>(), tables().Single().SelectorMap.Cast<DictionaryEntry>());
                // Markers at 1 and 3 s read 10 * 1 + 5 = 15 and 35, giving deltas 2 and 20.
                Assert.Equal(new Dictionary<string, double> { { "X_Left", 1 }, { "Y_Left", 15 }, { "X_Right", 3 }, { "Y_Right", 35 }, { "Delta_X", 2 }, { "Delta_Y", 20 } },
                             Table(tables().Single()));

                // Markers in either order, between frames: the values in between.
                chart.ChartCommonRangeData.Value = new TwoValues { val1 = 4, val2 = 0.5 };
                ModuleThread.Host.Settle();
                // Left and right are sorted by value; 0.5 lies halfway between frame values 5 and
                // 15, giving 10, and 4 gives 45.
                Assert.Equal(new Dictionary<string, double> { { "X_Left", 0.5 }, { "Y_Left", 10 }, { "X_Right", 4 }, { "Y_Right", 45 }, { "Delta_X", 3.5 }, { "Delta_Y", 35 } },
                             Table(tables().Single()));

                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(12, 2), new PointF(20, 10));
                ModuleThread.Host.Settle();
                // The second ROI's graph gets a table of its own.
                Assert.Equal(2, tables().Length);
                QuantificationSubjectNode.Instance.RangeMarkerActiveState.Value = false;
                ModuleThread.Host.Settle();
                Assert.Empty(tables());
                QuantificationSubjectNode.Instance.RangeMarkerActiveState.Value = true;
                ModuleThread.Host.Settle();
                Assert.Equal(2, tables().Length);

                // A disposed analyzer leaves no tables and makes none for new graphs.
                analyzer.Dispose();
                // After the analyzer's Dispose, a new ROI's graph gets no table and the earlier
                // tables are gone.
                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(22, 2), new PointF(30, 10));
                ModuleThread.Host.Settle();
                Assert.Empty(tables());
                // The node is a shared instance, so the marker state is set back to false at the
                // end.
                QuantificationSubjectNode.Instance.RangeMarkerActiveState.Value = false;
            });
        }

        [Fact]
        public void ChartRangeAndRangeTablesStopOrMoveWithTheirGraphs()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                // A separate collection keeps the graphs built here out of the host's stack
                // profile results.
                QuantificationResultsCollection collection = new QuantificationResultsCollection(q.StackProfileResults.SystemOfUnits);
                QuantificationResults results = collection.CreateQuantificationResults(new ArrayList { SelectorName.Channels, SelectorName.ROIs });
                // A graph 0 .. end with the value 10 x.
                Func<int, Graph> curve = end =>
                {
                    Axis axis = new Axis();
                    Graph g = new Graph(axis);
                    // Points at x = 0 through end inclusive, so curve(4) has five points and ends
                    // at x 4.
                    for (uint x = 0; x <= end; x++)
                        g.Add(new GraphValue { AxisIndex = axis.Add(x), Value = 10 * x });
                    return g;
                };
                Func<string, ResultObject> result = roi => results.CreateResultObject(new Hashtable { { SelectorName.Channels, "Ch1" }, { SelectorName.ROIs, roi } }, "Stack Profile");
                ResultObject r1 = result("R1"), r2 = result("R2");
                r1.Object = curve(4);
                r2.Object = curve(4);

                // A disposed chart validator no longer follows the graphs.
                ChartSubjectEntries chart = new ChartSubjectEntries("RangeTest");
                chart.XAutoScalingTypeEntry.Value = EAutoScalingType.eScaling;
                QuantifyChannnelROIValidator validator = new QuantifyChannnelROIValidator(chart.Sorting, chart.ROISelection, chart.ChannelSelection, chart.OtherGraphSelection,
                                                                                          chart.GlobalChartDimensionEntry, chart.XAutoScalingTypeEntry, results, collection, null);
                // The validator sets the range while it is constructed, before any Update.
                Assert.Equal(4, chart.GlobalChartDimensionEntry.Value.GlobalXMax);
                validator.Dispose();
                r1.Object = curve(8);
                // Update runs the deferred notifications; the range staying at 4 although r1 now
                // reaches 8 shows that the disposed validator no longer reacts.
                SubjectManager.Update();
                Assert.Equal(4, chart.GlobalChartDimensionEntry.Value.GlobalXMax);

                // A range table moves to the selection of a new observed graph and stays without one.
                Func<string, int> tables = roi => results.Select(new Hashtable { { SelectorName.ROIs, roi } }, "RangeTable").Count;
                // The observer starts on r1; switching to r2 moves the table, leaving R1 none and
                // R2 one.
                QuantificationResultObjectObserver observer = new QuantificationResultObjectObserver(r1, results);
                observer.ObservedObject = r2;
                Assert.Equal(new[] { 0, 1 }, new[] { tables("R1"), tables("R2") });
                observer.ObservedObject = null;
                // The host's stack profile markers change while no graph is observed.
                q.QuantifyEntries.StackProfileEntries.ChartCommonRangeData.Value = new TwoValues { val1 = 1, val2 = 2 };
                SubjectManager.Update();
                // The table already made for R2 is kept.
                Assert.Equal(1, tables("R2"));

                observer.Dispose();
                collection.Dispose();
            });
        }

        [Fact]
        public void RenamingAResultChangesItsNameAndAnnouncesIt()
        {
            ModuleThread.Run(() =>
            {
                StartAndLineProfileTests.ShowGradient();
                ModuleThread.Host.SelectTool("line");
                SingleROI line = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f), new PointF(50.5f, 5.5f));
                ModuleThread.Host.Settle();
                ResultObject graph = StartAndLineProfileTests.Result(QuanificationLogic.Instance.LineProfileResults, line, "Line Profile Graph");
                // An observer registered on the name-changed entry counts its update events.
                IObserver legend = SubjectManager.CreateObserver("Legend");
                int announcements = 0;
                legend.UpdateEvent += (s, e) => announcements++;
                legend.Register(QuantifyNameHelper.Instance.NameChangedEntry);

                QuantifyNameHelper.Instance.SetName(graph, "Membrane");
                // Observer notification is deferred to SubjectManager.Update, so the count is read
                // after it, and one SetName call is expected to give exactly one announcement.
                SubjectManager.Update();
                Assert.Equal("Membrane", graph.Name);
                Assert.Equal(1, announcements);
                legend.Dispose();
            });
        }
    }
}
