/*
 * Runs tests on the module thread to check two things: switching quantification tools enables only
 * the matching calculators and sets the ROI type, and line and polyline profiles over a known
 * gradient give the expected values and lengths. ShowGradient builds the shared input image.
 * Result picks one result by ROI and optional channel, and Rows and Points turn tables and graphs
 * into sequences. The first test ends with no ROIs and the line tool selected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using CommonDataStructures;
using LMSDataContainerWrapper;
using Xunit;

namespace Quantification.Tests
{
    public class StartAndLineProfileTests
    {
        /// <summary>
        /// A 64 x 32 image whose value is 4 * x.
        /// </summary>
        internal static void ShowGradient()
        {
            ushort[] pixels = new ushort[64 * 32];
            // Rows are 64 wide, so i % 64 is the column x: x = 10 gives 40, x = 50 gives 200, and
            // the largest value, 252, fits in a ushort.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)(4 * (i % 64));
            ModuleThread.Host.AddImage(pixels, 64, 32, 1, 1, true);
            // Clearing ROIs after adding the image means callers start with no ROIs on it.
            ModuleThread.Host.ClearROIs();
        }

        internal static ResultObject Result(QuantificationResultsCollection collection, CommonDataStructures.ROIs.ROI roi, string type, int channel = -1)
        {
            Hashtable selection = new Hashtable { { SelectorName.ROIs, roi.UniqueIDName } };
            // The default channel of -1 adds no channel filter, so the selection matches on the
            // ROI alone.
            if (channel >= 0)
                selection.Add(SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(channel));
            // Single throws unless exactly one result matches the ROI, channel and type, so a
            // missing or duplicated result fails the test.
            return ((QuantificationResults)collection.MainQuantResult).Select(selection, type).Cast<ResultObject>().Single();
        }

        internal static IEnumerable<TableEntry_Common> Rows(Table table)
        {
            // The table is read by index only when the sequence is enumerated.
            return Enumerable.Range(0, table.Count).Select(i => (TableEntry_Common)table[i]);
        }

        internal static IEnumerable<PhysicalGraphValue> Points(IGraph graph)
        {
            return Enumerable.Range(0, (int)graph.Count).Select(i => graph.GetPhysValAt((uint)i));
        }

        [Fact]
        public void OnlyTheSelectedToolCalculatesAndTheROITypeFollowsIt()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                foreach (string tool in new[] { "histogram", "stack", "motion", "line" })
                {
                    ModuleThread.Host.SelectTool(tool);
                    // Collects the private QuantifyBase fields, except m_1DImages, whose
                    // PreventUpdate is false. Sorting makes the comparison independent of field
                    // order.
                    string[] running = typeof(QuanificationLogic).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => typeof(QuantifyBase).IsAssignableFrom(f.FieldType) && f.Name != "m_1DImages")
                        .Where(f => !((QuantifyBase)f.GetValue(q)).PreventUpdate.Value)
                        .Select(f => f.Name).OrderBy(n => n).ToArray();
                    string[] expected = tool == "histogram" ? new[] { "m_Histogram" }
                                      : tool == "stack" ? new[] { "m_OnlineStackProfile", "m_StackProfile" }
                                      : tool == "motion" ? new[] { "m_MotionVectorField" } : new[] { "m_LineProfile" };
                    Assert.Equal(expected, running);
                }
                // The loop ends on "line", so these checks see the line tool still selected.
                Assert.Equal("Line Profile", q.CurrentToolName);
                Assert.Equal(QuanificationLogic.LineQuantificationROIs, ModuleThread.Host.QuantificationROIs.ROIType);

                ModuleThread.Host.SelectTool("histogram");
                Assert.Equal("Histogram", q.CurrentToolName);
                Assert.Equal(QuanificationLogic.AreaQuantificationROIs, ModuleThread.Host.QuantificationROIs.ROIType);

                q.CalculationEnabledEntry.Value = false;
                // The assert below relies on this Update passing the disabled flag on to the
                // histogram calculator.
                SoftwarePatterns.SubjectManager.Update();
                Assert.True(((QuantifyBase)typeof(QuanificationLogic).GetField("m_Histogram", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(q)).PreventUpdate.Value);
                // Calculation is re-enabled so the ROI steps that follow still calculate.
                q.CalculationEnabledEntry.Value = true;

                // A line ROI added under an area tool switches to the line profile, an area ROI then
                // back to the last area tool.
                ShowGradient();
                ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f), new PointF(50.5f, 5.5f));
                Assert.Equal("Line Profile", q.CurrentToolName);
                ModuleThread.Host.AddROI(EROIType.eRectangle, new PointF(0, 0), new PointF(10, 10));
                Assert.Equal("Histogram", q.CurrentToolName);
                ModuleThread.Host.ClearROIs();
                // Resetting to no ROIs and the line tool leaves the host in a known state.
                ModuleThread.Host.SelectTool("line");
            });
        }

        [Fact]
        public void LineAndPolylineProfilesFollowTheGradient()
        {
            ModuleThread.Run(() =>
            {
                ShowGradient();
                ModuleThread.Host.SelectTool("line");
                // Half-pixel coordinates put the ends on pixel centres x = 10 and x = 50, so the
                // profile runs from 40 to 200.
                var line = ModuleThread.Host.AddROI(EROIType.eLine, new PointF(10.5f, 5.5f), new PointF(50.5f, 5.5f));
                var polyline = ModuleThread.Host.AddROI(EROIType.ePolyline, new PointF(10.5f, 5.5f), new PointF(20.5f, 5.5f), new PointF(20.5f, 25.5f));
                ModuleThread.Host.Settle();
                QuantificationResultsCollection results = QuanificationLogic.Instance.LineProfileResults;

                IGraph graph = (IGraph)Result(results, line, "Line Profile Graph").Object;
                PhysicalGraphValue first = graph.GetPhysValAt(0), last = graph.GetPhysValAt(graph.Count - 1);
                Assert.Equal(40, first.Value, 0);
                Assert.Equal(200, last.Value, 0);
                // 40 pixels spanning 4e-6 gives 1e-7 axis units per pixel, and precision 8
                // compares to eight decimal places.
                Assert.Equal(4e-6, last.AxisValue - first.AxisValue, 8);
                Table table = (Table)Result(results, line, "Line Profile Table").Object;
                // A linear ramp from 40 to 200 averages (40 + 200) / 2 = 120, accepted within 1.
                Assert.Contains(Rows(table),
                                row => row.Name == "Mean Value" && System.Math.Abs((double)row.RealValue - 120) < 1);

                graph = (IGraph)Result(results, polyline, "Line Profile Graph").Object;
                // The polyline runs 10 pixels right then 20 down, so 30 pixels at 1e-7 each gives
                // 3e-6. It ends at x = 20, where the value is 80.
                Assert.Equal(3e-6, graph.GetPhysValAt(graph.Count - 1).AxisValue - graph.GetPhysValAt(0).AxisValue, 7);
                Assert.Equal(40, graph.GetPhysValAt(0).Value, 0);
                Assert.Equal(80, graph.GetPhysValAt(graph.Count - 1).Value, 0);
            });
        }
    }
}
