// The example start: Example.exe IMAGE --tool TOOL [--z] [--pixel-size METRES] [--roi SHAPE:x1,y1,x2,y2,...]...
//                    [--live] [--point x,y]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using CommonDataStructures.ROIs;
using LMSDataContainerWrapper;
using Quantification;
using SoftwarePatterns;

namespace Example
{
    /// <summary>
    /// Command-line driver that loads one image, applies the ROIs, tool and options from the
    /// arguments, waits for processing with Settle and prints the chosen tool's results to the
    /// console.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Example IMAGE --tool line|histogram|psf|stack|coloc|motion|tracking|fullframe [--z] " +
                                  "[--pixel-size METRES] [--roi line|polyline|rectangle|ellipse|polygon:x1,y1,x2,y2,...] [--live] [--point x,y]");
                // Exit code 2 means no image path was given; 0 is returned after a normal run.
                return 2;
            }
            string tool = "line";
            // Frames are treated as time points unless --z is given; live feeding is off unless
            // --live is given.
            bool pagesAreT = true, live = false;
            double pixelSize = 0.1e-6;
            List<string> rois = new List<string>();
            PointF? point = null;
            // Parsing starts at 1 because args[0] is the image path; options that take a value
            // consume the next argument with ++i, so a trailing option without its value throws
            // IndexOutOfRangeException.
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--tool": tool = args[++i]; break;
                    case "--z": pagesAreT = false; break;
                    case "--live": live = true; break;
                    case "--pixel-size": pixelSize = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--roi": rois.Add(args[++i]); break;
                    // Only the first pair is kept, so "12.5,40" gives (12.5, 40) and any further
                    // pairs are ignored.
                    case "--point": point = Points(args[++i])[0]; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }

            // The true argument sends trace output to standard error, which keeps it apart from
            // the results on standard output.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(true));
            ExampleHost host = new ExampleHost();
            int id = host.LoadImage(args[0], pagesAreT, pixelSize);
            foreach (string roi in rois)
            {
                string[] parts = roi.Split(':');
                // The shape name gets an "e" prefix and is matched case-insensitively, so
                // "rectangle" finds the enum member spelled that way in any case; an unknown shape
                // throws ArgumentException.
                EROIType type = (EROIType)Enum.Parse(typeof(EROIType), "e" + parts[0], true);
                // With the coloc tool, ROIs go to the colocalization list; with every other tool,
                // they go to the quantification list.
                host.AddROI(tool == "coloc" ? host.ColocalizationROIs : host.QuantificationROIs, type, Points(parts[1]));
            }
            host.SelectTool(tool);
            host.Settle();
            if (live)
                host.FeedLive((int)host.ImageDescription.NumberOfFrames);
            if (point.HasValue)
            {
                // The first entry of the blob selection gets the --point position rounded to whole
                // pixels, for example (3.6, 2.4) becomes (4, 2), and Settle runs again before the
                // results are read.
                ArrayList selection = QuanificationLogic.Instance.TrackingResults.Select(new Hashtable(), "mBlobSelection");
                ((ResultObject)selection[0]).Object = Point.Round(point.Value);
                host.Settle();
            }

            QuanificationLogic q = QuanificationLogic.Instance;
            Console.WriteLine("tool: " + q.CurrentToolName);
            // An unrecognised tool name prints only the tool line.
            switch (tool)
            {
                case "line": ExampleHost.Print(Console.Out, q.LineProfileResults); break;
                case "histogram": ExampleHost.Print(Console.Out, q.HistogramResults); break;
                case "psf": ExampleHost.Print(Console.Out, q.PSFResults); break;
                case "stack": ExampleHost.Print(Console.Out, q.StackProfileResults); break;
                case "coloc": ExampleHost.Print(Console.Out, q.ColocalizationResults); break;
                case "motion":
                    foreach (QuantificationResults results in new[] { q.MotionVectorFieldResults, q.SpeedResults, q.DirectionResults })
                        ExampleHost.Print(Console.Out, results);
                    break;
                case "tracking": ExampleHost.Print(Console.Out, q.TrackingResultsCollection); break;
                case "fullframe": ExampleHost.Print(Console.Out, q.FullFrameHistogram.ResultsCollection); break;
            }
            // Ends the stack profile's timer thread, which would keep the process alive.
            q.Dispose();
            return 0;
        }

        /// <summary>
        /// Numbers are read in pairs with invariant culture; an odd trailing number is dropped, so
        /// "1,2,3" gives one point (1,2), and an empty string gives no points.
        /// </summary>
        private static PointF[] Points(string text)
        {
            string[] numbers = text.Split(',');
            PointF[] points = new PointF[numbers.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new PointF(float.Parse(numbers[2 * i], CultureInfo.InvariantCulture), float.Parse(numbers[2 * i + 1], CultureInfo.InvariantCulture));
            return points;
        }
    }
}
