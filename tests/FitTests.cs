/*
 * Exercises the standard and FRAP fit calculators end to end on the module thread. Each test
 * builds a stack-profile curve from a known function and stores it in a source result object. It
 * then connects a calculator to that source and to fit entries built on the shared stack-profile
 * chart entries. After that it changes entries and calls SubjectManager.Update, which is what
 * makes the calculator run. The checks compare the fit graph point by point with the function, and
 * also read fit-table rows and the fitted parameter vector. Each test ends by turning auto-fit off
 * and disposing the calculator, the entries and the collection.
 */
using System;
using System.Collections;
using System.Linq;
using CommonDataStructures;
using CommonDataStructures.Attachments;
using SoftwarePatterns;
using Xunit;

namespace Quantification.Tests
{
    /// <summary>
    /// Both tests switch entries of the singleton QuanificationLogic and put them back at the end,
    /// so they rely on the assembly-wide setting that stops tests from running in parallel.
    /// </summary>
    public class FitTests
    {
        /// <summary>
        /// A stack-profile curve of f on the axis x = step * i.
        /// </summary>
        private static Graph_StackProfile Curve(int count, double step, Func<double, double> f)
        {
            Axis_StackProfile axis = new Axis_StackProfile();
            // The axis gets all count indices before the loop writes axis[i]. Curve(20, 0.5, f),
            // for example, gives the axis values 0, 0.5, ..., 9.5.
            axis.AddIndexRange(count);
            Graph_StackProfile graph = new Graph_StackProfile(axis, EStackProfileDimIdentifier.eDim_t, 0);
            for (uint i = 0; i < count; i++)
            {
                axis[i] = step * i;
                // AxisIndex ties each value to axis[i], and AssertFollows uses it to read the
                // point's x back.
                graph.Add(new StackProfileValue { MeanValue = f(step * i), AxisIndex = i });
            }
            return graph;
        }

        /// <summary>
        /// The graph has count points from firstAxisIndex on, each within 0.01 of f.
        /// </summary>
        private static void AssertFollows(object graph, Func<double, double> f, uint firstAxisIndex, uint count)
        {
            IGraph g = (IGraph)graph;
            Assert.Equal(count, g.Count);
            Assert.Equal(firstAxisIndex, g[0].AxisIndex);
            // Each point's x is looked up through the graph's own axis by its AxisIndex. A fit
            // over part of the curve, starting at index 4 for example, is still checked at the
            // right x.
            for (uint i = 0; i < g.Count; i++)
                Assert.Equal(f(g.Axis[g[i].AxisIndex]), g[i].Value, 2);
        }

        private static object Row(ResultObject table, string name)
        {
            Table t = (Table)table.Object;
            // Single throws if the table has no row of that name or more than one. The raw
            // RealValue is returned, so a caller can compare it with a number or with the string
            // "-".
            return StartAndLineProfileTests.Rows(t).Single(r => r.Name == name).RealValue;
        }

        private static double[] Parameters(QuantifyDataFitSubjectEntries entries)
        {
            // The parameter vector is an ArrayList of ParamInfo, read in its stored order.
            return entries.ParamVectorEntry.Value.Cast<ParamInfo>().Select(p => p.Value).ToArray();
        }

        /// <summary>
        /// Fit entries on the stack-profile chart's shared range marker, range and auto-fit entries,
        /// with the marker and auto-fit off.
        /// </summary>
        private static QuantifyDataFitSubjectEntries ChartFitEntries()
        {
            ChartSubjectEntries chart = QuanificationLogic.Instance.QuantifyEntries.StackProfileEntries;
            // Both switches are pushed by the Update before the entries object is built on them. A
            // new test therefore starts with the marker and auto-fit off, whatever an earlier test
            // left.
            QuantificationSubjectNode.Instance.RangeMarkerActiveState.Value = false;
            chart.AutomaticDataFitEntry.Value = false;
            SubjectManager.Update();
            return new QuantifyDataFitSubjectEntries(QuantificationSubjectNode.Instance.RangeMarkerActiveState,
                                                     chart.ChartCommonRangeData, chart.AutomaticDataFitEntry);
        }

        private static QuantificationResults CreateResults(QuantificationResultsCollection collection)
        {
            // Results created here are keyed by channel and ROI. The graphs and the tables each
            // get their own QuantificationResults from the same collection.
            return collection.CreateQuantificationResults(new ArrayList { SelectorName.Channels, SelectorName.ROIs });
        }

        [Fact]
        public void StandardFitRefitsOnceOnEachChangeOfModelRangeTriggerAndSource()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                ITSubjectEntry<bool> autoFit = q.QuantifyEntries.StackProfileEntries.AutomaticDataFitEntry;
                ITSubjectEntry<bool> rangeActive = QuantificationSubjectNode.Instance.RangeMarkerActiveState;
                ITSubjectEntry<TwoValues> range = q.QuantifyEntries.StackProfileEntries.ChartCommonRangeData;
                QuantificationResultsCollection collection = new QuantificationResultsCollection(q.StackProfileResults.SystemOfUnits);
                QuantificationResults results = CreateResults(collection), tables = CreateResults(collection);
                ResultObject source = results.CreateResultObject(new Hashtable { { SelectorName.Channels, "Ch1" }, { SelectorName.ROIs, "R1" } }, "Stack Profile");
                // Its three constants 100, 2 and 10 are what the single-exponential fit must
                // recover as parameters and as the Tau1 and Final Value rows.
                Func<double, double> decay = x => 100 * Math.Exp(-x / 2) + 10;
                source.Object = Curve(20, 0.5, decay);
                QuantifyDataFitSubjectEntries entries = ChartFitEntries();
                entries.FitModelTypeEntry.Value = (int)FitFunctionType.eSingleExponential;
                // The calculator is built while auto-fit is off. The Update that follows only has
                // to create the fit graph and the fit table, which the two Single calls require to
                // exist exactly once for ROI R1.
                QuantifyStandardFitCalculator fit = new QuantifyStandardFitCalculator(results, tables, source, entries);
                SubjectManager.Update();
                ResultObject fitGraph = (ResultObject)results.Select(new Hashtable { { SelectorName.ROIs, "R1" } }, "Fit").Cast<object>().Single();
                ResultObject fitTable = (ResultObject)tables.Select(new Hashtable { { SelectorName.ROIs, "R1" } }, "Fit Table").Cast<object>().Single();
                // Each fit assigns the fit graph once: the entry's Status counts the fits of a change.
                Action<Action, ulong> change = (action, fits) =>
                {
                    // Status is read before the action and compared after the Update, so the
                    // difference is the number of fits that one change caused.
                    ulong before = fitGraph.SubjectEntry.Status;
                    action();
                    SubjectManager.Update();
                    Assert.Equal(before + fits, fitGraph.SubjectEntry.Status);
                };

                // Turning auto-fit on runs exactly one fit of the whole 20-point curve.
                change(() => autoFit.Value = true, 1);
                AssertFollows(fitGraph.Object, decay, 0, 20);
                Assert.Equal(new[] { 100.0, 2.0, 10.0 }, Parameters(entries).Select(p => Math.Round(p, 3)));
                Assert.Equal(2.0, Row(fitTable, "Tau1"));
                // A single exponential has no second time constant, so the table shows "-".
                Assert.Equal("-", Row(fitTable, "Tau2"));
                Assert.Equal(10.0, Row(fitTable, "Final Value"));

                foreach (FitFunctionType model in new[] { FitFunctionType.eDoubleExponential, FitFunctionType.eTestFunction })
                {
                    // Each model change refits once. Both models leave five parameters and still
                    // reach the final value 10 to three places.
                    change(() => entries.FitModelTypeEntry.Value = (int)model, 1);
                    AssertFollows(fitGraph.Object, decay, 0, 20);
                    Assert.Equal(5, Parameters(entries).Length);
                    Assert.Equal(10.0, (double)Row(fitTable, "Final Value"), 3);
                }

                // Only between the markers (x 2 .. 6 = axis 4 .. 12); a marker past the end is
                // clamped to the graph's end.
                change(() => { rangeActive.Value = true; range.Value = new TwoValues { val1 = 2, val2 = 6 }; }, 1);
                // With a step of 0.5, indices 4 .. 12 give 9 points.
                AssertFollows(fitGraph.Object, decay, 4, 9);
                change(() => range.Value = new TwoValues { val1 = 2, val2 = 100 }, 1);
                // The end is clamped to the last index 19, so 4 .. 19 gives 16 points.
                AssertFollows(fitGraph.Object, decay, 4, 16);
                // A collapsed range fits nothing and keeps the last results.
                change(() => range.Value = new TwoValues { val1 = 3, val2 = 3 }, 0);
                // These are still the points of the 2 .. 100 fit, since the collapsed range ran no
                // fit.
                AssertFollows(fitGraph.Object, decay, 4, 16);
                // Turning the marker off refits the whole curve once.
                change(() => rangeActive.Value = false, 1);

                // A rising curve: the amplitude is negative, the final value the plateau.
                Func<double, double> rising = x => 50 - 35 * Math.Exp(-x / 2.2);
                change(() => source.Object = Curve(20, 0.5, rising), 1);
                AssertFollows(fitGraph.Object, rising, 0, 20);
                // As x grows, 50 - 35 e^(-x / 2.2) tends to 50, which is the final value read
                // here.
                Assert.Equal(50.0, Row(fitTable, "Final Value"));
                // Raising the trigger entry refits once even though the model, range and source
                // are unchanged.
                change(() => ++entries.TriggerFitEntry.Value, 1);
                // Turning auto-fit off runs no fit.
                change(() => autoFit.Value = false, 0);

                // sin² from the host's start values; then the offset is held at 4.
                Func<double, double> sinSquare = x => 5 + 20 * Math.Pow(Math.Sin(0.3 * x), 2);
                // Even with auto-fit off, changing the source and the model in one step refits
                // once.
                change(() => { source.Object = Curve(20, 0.5, sinSquare); entries.FitModelTypeEntry.Value = (int)FitFunctionType.eSinSquare; }, 1);
                // The start values 4, 18 and 0.28 lie near the true offset 5, amplitude 20 and
                // factor 0.3 of sinSquare, and the fit from them follows the curve.
                change(() => entries.ParamVectorEntry.Value = new ArrayList { new ParamInfo { Value = 4 }, new ParamInfo { Value = 18 }, new ParamInfo { Value = 0.28 } }, 1);
                AssertFollows(fitGraph.Object, sinSquare, 0, 20);
                // The fix flags are set outside change, so they take effect in the next change's
                // Update, which still counts a single fit.
                entries.FixParameterArray.Value = new ArrayList { true, false, false };
                change(() => entries.ParamVectorEntry.Value = new ArrayList { new ParamInfo { Value = 4 }, new ParamInfo { Value = 18 }, new ParamInfo { Value = 0.3 } }, 1);
                // The fixed first parameter keeps its start value 4 exactly. The free second one
                // moves away from its start value 18.
                Assert.Equal(4.0, Parameters(entries)[0]);
                Assert.NotEqual(18.0, Parameters(entries)[1]);

                // A flat curve makes the matrix singular: the fit logs it and shows its start curve
                // (fitted twice: for the model change and for auto-fit turning true).
                change(() => { source.Object = Curve(20, 0.5, x => 7); entries.FitModelTypeEntry.Value = (int)FitFunctionType.eSingleExponential; autoFit.Value = true; }, 2);
                AssertFollows(fitGraph.Object, x => 7, 0, 20);

                // Auto-fit is switched off on the shared chart entry before disposal, so a true
                // value does not carry over into the next test.
                autoFit.Value = false;
                fit.Dispose();
                entries.Dispose();
                collection.Dispose();
            });
        }

        [Fact]
        public void FRAPFitCutsThePreBleachPartAtTheDoNotEvaluateRange()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                QuantificationResultsCollection collection = new QuantificationResultsCollection(q.StackProfileResults.SystemOfUnits);
                QuantificationResults results = CreateResults(collection), tables = CreateResults(collection);
                ResultObject source = results.CreateResultObject(new Hashtable { { SelectorName.Channels, "Ch1" }, { SelectorName.ROIs, "Bleach" } }, "Stack Profile");
                // Frames 0-4 before the bleach, 5-6 bleached (not evaluated), a fast recovery from frame 7.
                Func<double, double> recovery = t => t < 5 ? 100 : t < 7 ? 10 : 80 - 60 * Math.Exp(-(t - 7) / 2.5);
                // A step of 1 makes each axis value equal to its frame index.
                Graph_StackProfile graph = Curve(30, 1, recovery);
                // Stored as the stack profile stores an image's attachment on its axis.
                DoNotEvaluateAttachment att = new DoNotEvaluateAttachment { StartPos = 5, NumberOfFrames = 2 };
                ((Axis_StackProfile)graph.Axis).AddAttachment(att.Name, att);
                source.Object = graph;
                QuantifyDataFitSubjectEntries entries = ChartFitEntries();
                QuantifyFRAPFitCalculator fit = new QuantifyFRAPFitCalculator(results, tables, source, entries);
                // Auto-fit is turned on only after the calculator exists. The Update then runs the
                // first FRAP fit.
                q.QuantifyEntries.StackProfileEntries.AutomaticDataFitEntry.Value = true;
                SubjectManager.Update();

                ResultObject fitGraph = (ResultObject)results.Select(new Hashtable(), "Fit Frap").Cast<object>().Single();
                ResultObject fitTable = (ResultObject)tables.Select(new Hashtable(), "Fit Frap Table").Cast<object>().Single();
                // The fit starts after the two bleached frames, at index 7, and runs to 29, which
                // is 23 points.
                AssertFollows(fitGraph.Object, recovery, 7, 23);
                Assert.Equal(80.0, (double)Row(fitTable, "Final Value"), 3);
                // The half-life is ln 2 times the time constant 2.5, about 1.733.
                Assert.Equal(Math.Round(Math.Log(2) * 2.5, 4), (double)Row(fitTable, "Half-Life"), 3);
                // 0.25 matches (100 - 80) / (100 - 20): pre-bleach 100, final 80, first
                // post-bleach 20.
                Assert.Equal(0.25, (double)Row(fitTable, "Fraction immobile"), 3);
                // The same fraction is also written back to the entries.
                Assert.Equal(0.25, entries.ImobileFraction.Value, 3);
                Assert.Equal(100.0, Row(fitTable, "PreBleach"));
                Assert.Equal(20.0, Row(fitTable, "FirstPost"));
                // The last post-bleach value is recovery(29) rounded to four places.
                Assert.Equal(Math.Round(recovery(29), 4), Row(fitTable, "LastPost"));

                // Sequential acquisition: the last bleached value starts the recovery.
                att.IsSequential = true;
                // Changing the attachment does not change any entry, so the trigger is raised to
                // force the refit.
                ++entries.TriggerFitEntry.Value;
                SubjectManager.Update();
                // The fit now starts at frame 6, the last bleached frame, and runs to 29, which is
                // 24 points.
                Assert.Equal(24u, ((IGraph)fitGraph.Object).Count);
                Assert.Equal(6u, ((IGraph)fitGraph.Object)[0].AxisIndex);
                // 10 is the bleached value at frame 6.
                Assert.Equal(10.0, Row(fitTable, "FirstPost"));

                q.QuantifyEntries.StackProfileEntries.AutomaticDataFitEntry.Value = false;
                fit.Dispose();
                entries.Dispose();
                collection.Dispose();
            });
        }
    }
}
