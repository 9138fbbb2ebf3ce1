using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using CommonDataStructures;
using LMSDataContainerWrapper;
using SoftwarePatterns;
using Xunit;

namespace Quantification.Tests
{
    public class MotionTrackingTests
    {
        // A blob whose labelling needs unions; scaled by 2 it spans x 2..9, y 0..7: centre (5.5, 3.5).
        private static readonly string[] Ring = { "..#..", ".##..", ".#.##", ".###." };

        /// <summary>
        /// Shows a size x size stack (value 200 where on(frame, x, y), else 0), one second per frame;
        /// returns its pixels.
        /// </summary>
        private static ushort[] Show(int size, int frames, bool framesAreT, Func<int, int, int, bool> on)
        {
            ushort[] pixels = new ushort[size * size * frames];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)(on(i / (size * size), i % size, i / size % size) ? 200 : 0);
            ModuleThread.Host.AddImage(pixels, size, size, 1, frames, framesAreT);
            return pixels;
        }

        private static bool Square(int x, int y, int x0, int y0, int side)
        {
            return x >= x0 && x < x0 + side && y >= y0 && y < y0 + side;
        }

        private static object Motion(QuantificationResults results, Type type)
        {
            return results.Select(new Hashtable(), "MotionVectorField").Cast<ResultObject>().Select(r => r.Object).Single(type.IsInstanceOfType);
        }

        /// <summary>Axis value of the fullest bin of a histogram graph.</summary>
        private static double Peak(QuantificationResults results)
        {
            IGraph graph = (IGraph)Motion(results, typeof(IGraph));
            return StartAndLineProfileTests.Points(graph).OrderByDescending(v => v.Value).First().AxisValue;
        }

        private static object Tracking(string type)
        {
            return ((ResultObject)QuanificationLogic.Instance.TrackingResults.Select(new Hashtable(), type)[0]).Object;
        }

        private static void Click(int x, int y)
        {
            ((ResultObject)QuanificationLogic.Instance.TrackingResults.Select(new Hashtable(), "mBlobSelection")[0]).Object = new Point(x, y);
            ModuleThread.Host.Settle();
        }

        [Fact]
        public void MotionVectorFieldGivesSpeedAndDirectionHistograms()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                // The vector tool is already current, so choosing "motion" changes only the type.
                ModuleThread.Host.SelectTool("line");
                q.QuantifyEntries.CurrentMotionTool.Value = EQuantifyMotionToolType.eVector;
                // An 8 x 8 square moving by (3, 2) pixels of 0.1 um per second.
                Show(64, 4, true, (f, x, y) => Square(x, y, 20 + 3 * f, 20 + 2 * f, 8));
                ModuleThread.Host.SelectTool("motion");
                ModuleThread.Host.Settle();

                DMImage field = (DMImage)Motion(q.MotionVectorFieldResults, typeof(DMImage));
                DMDimensionDescription t = field.GetImageDescription().GetDimDescription(2);
                Assert.Equal(new object[] { EDimIdentifier.EDimT, 2u, 1.0 }, new object[] { t.DimID, t.NumberOfElements, t.Length });
                // sqrt(13) * 0.1 um/s = 3.6e-7 m/s lies in the speed bin [3e-7, 3.75e-7); atan2(2, 3) = 33 deg in bin 40.
                Assert.Equal(3e-7, Peak(q.SpeedResults), 12);
                Assert.Equal(40, Peak(q.DirectionResults));
                Table table = (Table)Motion(q.MotionVectorFieldResults, typeof(Table));
                Assert.Contains(StartAndLineProfileTests.Rows(table), row => row.Name == "Pixel" && row.ValueAsString == "4096");
                // Min, max and deviation of the speeds follow the occupied bins (lower edges).
                PhysicalGraphValue[] bins = StartAndLineProfileTests.Points((IGraph)Motion(q.SpeedResults, typeof(IGraph))).Where(v => v.Value > 0).ToArray();
                double n = bins.Sum(v => v.Value), mean = bins.Sum(v => v.Value * v.AxisValue) / n;
                double deviation = Math.Sqrt(bins.Sum(v => v.Value * (v.AxisValue - mean) * (v.AxisValue - mean)) / n);
                Assert.Equal(new[] { bins[0].AxisValue.ToString("e2") + " m/s", bins.Last().AxisValue.ToString("e2") + " m/s", deviation.ToString("e2") + "m /s" },
                             new[] { "Min Speed", "Max Speed", "Speed Std. Deviation" }.Select(name => StartAndLineProfileTests.Rows(table).First(row => row.Name == name).ValueAsString));

                // Moving by (-3, -2): atan2(-2, -3) = -146 deg lies in bin -140.
                Show(64, 4, true, (f, x, y) => Square(x, y, 40 - 3 * f, 40 - 2 * f, 8));
                ModuleThread.Host.Settle();
                Assert.Equal(-140, Peak(q.DirectionResults));
            });
        }

        [Fact]
        public void MotionFollowsTheViewedTimePointAndTheTool()
        {
            ModuleThread.Run(() =>
            {
                QuanificationLogic q = QuanificationLogic.Instance;
                // Moves by (3, 2) from T 0 to 1, then by (2, 3): atan2(3, 2) = 56 deg lies in bin 60.
                Show(48, 3, true, (f, x, y) => Square(x, y, 10 + 3 * Math.Min(f, 1) + 2 * Math.Max(f - 1, 0), 10 + 2 * Math.Min(f, 1) + 3 * Math.Max(f - 1, 0), 8));
                ModuleThread.Host.SelectTool("motion");
                ModuleThread.Host.Settle();
                Assert.Equal(40, Peak(q.DirectionResults));

                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(1);
                ModuleThread.Host.Settle();
                Assert.Equal(60, Peak(q.DirectionResults));

                // Under the object tool the field stays as it is; back on the vector tool it follows again.
                ModuleThread.Host.SelectTool("tracking");
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(0);
                ModuleThread.Host.Settle();
                Assert.Equal(60, Peak(q.DirectionResults));
                ModuleThread.Host.SelectTool("motion");
                ModuleThread.Host.Settle();
                Assert.Equal(40, Peak(q.DirectionResults));
            });
        }

        [Fact]
        public void ObjectTrackerFollowsTheClickedBlobThroughZ()
        {
            ModuleThread.Run(() =>
            {
                // Square A moves by (3, 2) per plane, square B stays; planes are one second apart.
                ushort[] pixels = Show(64, 4, false, (f, x, y) => Square(x, y, 20 + 3 * f, 20 + 2 * f, 8) || Square(x, y, 45, 5, 5));
                ModuleThread.Host.SelectTool("tracking");
                ModuleThread.Host.Source.Progress.Value = 0;
                Click(24, 24);

                Assert.Equal(new[] { new PointF(23.5f, 23.5f), new PointF(26.5f, 25.5f), new PointF(29.5f, 27.5f) }, (List<PointF>)Tracking("BlobPos"));
                Assert.Equal(Enumerable.Repeat(new PointF(3, 2), 3), (List<PointF>)Tracking("BlobVec"));
                IGraph graph = (IGraph)Tracking("mBlobGraph");
                Assert.Equal("m/s", graph.Unit);
                Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(Math.Sqrt(13) * 1e-7, graph.GetPhysValAt((uint)i).Value, 12));
                Assert.Equal(3u, graph.Count);
                Assert.Equal(1.0, ModuleThread.Host.Source.Progress.Value);

                // Square B next: tracking starts again at the viewed plane 0.
                Click(47, 7);
                Assert.Equal(Enumerable.Repeat(new PointF(47, 7), 3), (List<PointF>)Tracking("BlobPos"));

                // Stamps 0, 1 and 3 s, the last one missing, from plane 1: each step takes 2 s.
                DateTime t0 = new DateTime(2024, 1, 1);
                ModuleThread.Host.Show(DataContainerClient.Instance().GetFactory().CreateImage(ModuleThread.Host.ImageDescription, pixels, "Image", 0, new[] { t0, t0.AddSeconds(1), t0.AddSeconds(3) }));
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(1);
                Click(27, 26);
                graph = (IGraph)Tracking("mBlobGraph");
                Assert.Equal(new[] { 1.0, 3.0 }, StartAndLineProfileTests.Points(graph).Select(v => v.AxisValue));
                Assert.All(StartAndLineProfileTests.Points(graph), v => Assert.Equal(Math.Sqrt(13) * 0.5e-7, v.Value, 12));

                // Each click starts the tracker's timer thread and the calculation ends it: none is left over.
                int threads = Process.GetCurrentProcess().Threads.Count;
                for (int i = 0; i < 10; i++)
                    Click(24 + i % 2, 24);
                Assert.Equal(threads, Process.GetCurrentProcess().Threads.Count);
            });
        }

        [Fact]
        public void TrackerLabelsJoinedBlobsStartsAtTheViewedPlaneAndClearsOnANewImage()
        {
            ModuleThread.Run(() =>
            {
                // Plane 1 holds the ring at (10, 10) (scaled by 2), plane 2 the same ring moved by (4, 1).
                Func<int, int, int, int, bool> ring = (x, y, x0, y0) => x >= x0 && y >= y0 && x < x0 + 10 && y < y0 + 8 && Ring[(y - y0) / 2][(x - x0) / 2] == '#';
                ModuleThread.Host.SelectTool("tracking");
                Show(48, 3, false, (f, x, y) => f == 0 ? Square(x, y, 30, 30, 4) : ring(x, y, f == 1 ? 10 : 14, f == 1 ? 10 : 11));
                Assert.Empty((List<PointF>)Tracking("BlobPos"));
                ModuleThread.Host.DimPositions.Value = ModuleThread.Host.ImageDescription.CalculateDimPositions(1);
                Click(15, 13);
                Assert.Equal(new[] { new PointF(15.5f, 13.5f) }, (List<PointF>)Tracking("BlobPos"));
                Assert.Equal(new[] { new PointF(4, 1) }, (List<PointF>)Tracking("BlobVec"));

                // A T series has no Z to follow; the click leaves the cleared results.
                Show(48, 3, true, (f, x, y) => Square(x, y, 10 + f, 10, 4));
                Click(11, 11);
                Assert.Empty((List<PointF>)Tracking("BlobPos"));
                Assert.Equal(0u, ((IGraph)Tracking("mBlobGraph")).Count);
            });
        }
    }
}
