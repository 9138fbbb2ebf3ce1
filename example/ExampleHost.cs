// The example host: does the host application's part for the quantification module. It puts images
// into the data container, ROIs into the ROI repository, builds the QuantifySourceData, creates the
// module, selects a tool, pumps the message loops and prints the results. The tests use it as well.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using CommonDataStructures;
using CommonDataStructures.ClonableGenericCollections;
using CommonDataStructures.ROIs;
using CommonDataStructures.SISystem;
using ImageProcessing;
using LAS.UI.Messaging.Enums;
using LAS.UI.Messaging.Interfaces;
using LMSDataContainerWrapper;
using Quantification;
using SoftwarePatterns;

namespace Example
{
    /// <summary>
    /// Runs the quantification module from a console program. The constructor builds the subject
    /// entries behind QuantifySourceData and then creates the module from that source, with two
    /// helpers: a notificator that prints messages and a callback that gathers spectral graphs.
    /// AddImage and LoadImage store pixels through the data container factory and call Show, which
    /// points the viewer entries at the image. AddROI, ClearROIs and SelectTool change ROI sets and
    /// module entries, and each ends with SubjectManager.Update. Settle and FeedLive pump both
    /// message loops until a signature of the results stops changing. Show must run before AddROI
    /// or FeedLive, because both use the ImageDescription it sets.
    /// </summary>
    public class ConsoleNotificator : IMessageNotificator
    {
        public void ShowMessage(string message) { Console.WriteLine("message: " + message); }
        public void ShowMessage(string message, string title) { Console.WriteLine("message: " + title + ": " + message); }
        public void ShowMessage(string message, string title, MessageConfirmationAction action, MessageIcon icon)
        {
            Console.WriteLine("message (" + icon + "): " + title + ": " + message);
        }
    }

    public class ExampleHost
    {
        /// <summary>
        /// Every entry this host creates goes through Entry onto this one subject.
        /// </summary>
        private readonly ISubject m_Subject = SubjectManager.CreateSubject("ExampleHost");
        /// <summary>
        /// Created the first time "fullframe" is selected and then kept, so selecting it again
        /// reuses the same client.
        /// </summary>
        private OperationRequiredClient m_FullFrameClient;

        public readonly QuantifySourceData Source = new QuantifySourceData();
        /// <summary>
        /// These are the same entry objects the constructor assigns into Source, so writing Value
        /// here changes what the module reads.
        /// </summary>
        public readonly ITSubjectEntry<int> InputElementID, CurrentImage;
        public readonly ITSubjectEntry<DimensionVector<ulong>> DimPositions;
        public readonly ITSubjectEntry<LMSBitArray> ActiveChannelMask, FocusedChannelMask, AcquisitionChannelMask;
        public readonly ITSubjectEntry<int> ChannelCount;
        public readonly ITSubjectEntry<bool> ROIScalingEnabled;
        public readonly ITSubjectEntry<uint> InFramePos, LiveCycle, FrameNr, AcquiredImageID;
        public readonly ITSubjectEntry<double> LiveClock;
        /// <summary>
        /// The quantification and colocalization sets are fetched from the ROIRepository by ID,
        /// while BackgroundROIs and ScalingROIs are new sets created by this host.
        /// </summary>
        public readonly ROISet QuantificationROIs = ROIRepository.Instance.GetROISet(ROIRepository.ROISetID_Quantification);
        public readonly ROISet ColocalizationROIs = ROIRepository.Instance.GetROISet(ROIRepository.ROISetID_Colocalization);
        public readonly ROISet BackgroundROIs = new ROISet(), ScalingROIs = new ROISet();
        /// <summary>
        /// Null until Show runs for the first time; AddROI passes it to each new ROI and FeedLive
        /// reads its dimensions.
        /// </summary>
        public DMImageDescription ImageDescription;
        /// <summary>The host's spectral database: graphs handed over with a name and emission flag.</summary>
        public readonly List<Tuple<IGraph, string, bool>> SpectralDatabase = new List<Tuple<IGraph, string, bool>>();

        /// <summary>
        /// All Source entries are assigned before QuanificationLogic.Create receives Source, and
        /// LiveUpdateEnabled is switched on only after the module instance exists.
        /// </summary>
        public ExampleHost()
        {
            // The chained assignment makes the public handle and the Source property refer to one
            // entry object.
            Source.ViewerInputElementID = InputElementID = Entry("ViewerInputElementID", 0);
            Source.ViewerCurrentImage = CurrentImage = Entry("ViewerCurrentImage", 0);
            Source.ViewerDimPositions = DimPositions = Entry("ViewerDimPositions", new DimensionVector<ulong>());
            // The scatterplot selection: a non-zero cell [channel 0, channel 1] (8-bit values) marks
            // those pixels as colocalized; here both channels at half of full scale or more.
            byte[,] selection = new byte[256, 256];
            // 128 rows times 128 columns selects 16384 cells, one quarter of the 65536-cell
            // matrix.
            for (int c0 = 128; c0 < 256; c0++)
                for (int c1 = 128; c1 < 256; c1++)
                    selection[c0, c1] = 1;
            Source.ViewerScatterplotMatrix = Entry("ViewerScatterplotMatrix", selection);
            Source.ViewerScatterplotLookUpMode = Entry("ViewerScatterplotLookUpMode", default(EScatterplotLookupMode));
            // One active channel to start with; Show resizes the channel masks to the image's
            // channel count.
            Source.ViewerActiveChannelMask = ActiveChannelMask = Entry("ViewerActiveChannelMask", new LMSBitArray(1, true));
            Source.ViewerFilterPlugins = Entry("ViewerFilterPlugins", new ClonableList<FilterPlugin> { new FilterPlugin(new ScatterplotFilter { Parameters = { BackgroundChannel0 = 0.1f, BackgroundChannel1 = 0.1f } }) });
            Source.ViewerFocusedChannelMask = FocusedChannelMask = Entry("ViewerFocusedChannelMask", new LMSBitArray(1, true));
            Source.ROISetEntry = QuantificationROIs.SubjectEntry;
            Source.ROISetEntryScaling = ScalingROIs.SubjectEntry;
            Source.ROISetEntryBackground = BackgroundROIs.SubjectEntry;
            Source.ROISetBackgroundEnabled = Entry("ROISetBackgroundEnabled", false);
            Source.CurrentROISetStatus = Entry("CurrentROISetStatus", 0UL);
            Source.ROIScalingEnabled = ROIScalingEnabled = Entry("ROIScalingEnabled", false);
            Source.ScanUpdateCurrentImageID = Entry("ScanUpdateCurrentImageID", 0);
            Source.LiveAcquisitionChannelOffset = Entry("LiveAcquisitionChannelOffset", 0u);
            Source.ViewerChannelCount = ChannelCount = Entry("ViewerChannelCount", 1);
            Source.ViewerSplitRGB = Entry("ViewerSplitRGB", false);
            Source.AcquisitionCurrentInFramePos = InFramePos = Entry("AcquisitionCurrentInFramePos", 0u);
            Source.AcquisitionCurrentLiveCycle = LiveCycle = Entry("AcquisitionCurrentLiveCycle", 0u);
            Source.AcquisitionCurrentFrameNr = FrameNr = Entry("AcquisitionCurrentFrameNr", 0u);
            Source.AcquisitionCurrentDCImageID = AcquiredImageID = Entry("AcquisitionCurrentDCImageID", 0u);
            Source.AcquisitionCurrentChannelMask = AcquisitionChannelMask = Entry("AcquisitionCurrentChannelMask", new LMSBitArray(1, true));
            Source.AcquisitionLiveClock = LiveClock = Entry("AcquisitionLiveClock", 0.0);
            Source.AcquisitionCurrentDCParentID = Entry("AcquisitionCurrentDCParentID", 0u);
            Source.HelpID = Entry("HelpID", "");
            Source.Progress = Entry("Progress", 0.0);
            Source.ImagePlaneRealWorldRectChanged = Entry("ImagePlaneRealWorldRectChanged", 0);
            Source.ScanState = Entry("ScanState", 0);
            Source.SystemOfUnits = Entry("SystemOfUnits", new LMSQuantityConfiguration());

            // The host's parameter framework loads the module's stored settings at start.
            ParameterSafe_QuantificationExport.Instance.Load();
            // Every graph the module hands over is appended in arrival order, and nothing in this
            // class removes it.
            QuanificationLogic.Create(Source, new ConsoleNotificator(), (graph, name, emission) => SpectralDatabase.Add(Tuple.Create(graph, name, emission)));
            QuanificationLogic.Instance.LiveUpdateEnabled = true;
        }

        /// <summary>
        /// T is inferred from the initial value, so the literal's suffix picks the entry type: 0
        /// gives int, 0u uint, 0UL ulong and 0.0 double, matching the Source properties they are
        /// assigned to.
        /// </summary>
        private ITSubjectEntry<T> Entry<T>(string name, T value)
        {
            return m_Subject.CreateEntry(name, value);
        }

        /// <summary>
        /// Puts an image into the data container and shows it in the viewer. Pixels are laid out
        /// [frame][channel][y][x]; frames run along T or Z and are recorded one second apart (the T
        /// length spans first to last frame). An RGB image has its channels tagged red, green, blue,
        /// and the viewer focuses the whole triple. The channels' values are in channelUnit ("m" for
        /// height data).
        /// </summary>
        public int AddImage(ushort[] pixels, int width, int height, int channels, int frames, bool framesAreT, double pixelSize = 0.1e-6, uint bits = 8,
                            bool rgb = false, string channelUnit = "")
        {
            // X is always described. For example, width 64 at the default pixel size of 0.1e-6
            // gives a length of 6.4e-6 m.
            DMImageDescription desc = new DMImageDescription();
            desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimX, NumberOfElements = (uint)width, Length = width * pixelSize, Unit = "m" });
            // Y is described only when there is more than one line, so a one-line, one-frame image
            // has only an X dimension.
            if (height > 1)
                desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimY, NumberOfElements = (uint)height, Length = height * pixelSize, Unit = "m" });
            // Along T, 5 frames get a length of 4 s, measured from the first frame to the last.
            // Along Z, 5 frames get 5 × pixelSize metres. A single frame adds no third dimension.
            if (frames > 1 && framesAreT)
                desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimT, NumberOfElements = (uint)frames, Length = frames - 1, Unit = "s" });
            else if (frames > 1)
                desc.AddDimDescription(new DMDimensionDescription { DimID = EDimIdentifier.EDimZ, NumberOfElements = (uint)frames, Length = frames * pixelSize, Unit = "m" });
            // Max is 2^bits − 1, so 255 for 8 bits. A single channel uses the "gray" LUT.
            // Otherwise c % 3 cycles through Red, Green and Blue, so a fourth channel gets Red
            // again. With rgb set, the channel tags are 1, 2 and 3 by c % 3; otherwise they are 0.
            for (int c = 0; c < channels; c++)
                desc.AddChannelDescription(new DMChannelDescription { Resolution = bits, Max = (1 << (int)bits) - 1, Unit = channelUnit, LUTName = channels == 1 ? "gray" : new[] { "Red", "Green", "Blue" }[c % 3],
                                                                      ChannelTag = rgb ? (EChannelTag)(c % 3 + 1) : 0 });

            // Each frame is stamped one second after the previous one, starting from a fixed start
            // time. With frames at 0 this array is empty, and reading stamps[0] below throws
            // IndexOutOfRangeException.
            DateTime[] stamps = new DateTime[frames];
            for (int f = 0; f < frames; f++)
                stamps[f] = new DateTime(2024, 1, 1, 12, 0, 0).AddSeconds(f);
            DMFactory factory = DataContainerClient.Instance().GetFactory();
            // The image is created as a child of a new series collection, and Show is then given
            // the image's own ID, not the series ID.
            int series = factory.CreateCollection("Series", 0, stamps[0]);
            int id = factory.CreateImage(desc, pixels, "Image", series, stamps);
            Show(id);
            return id;
        }

        /// <summary>
        /// Shows an element of the data container in the viewer: an image, or a series whose first
        /// image becomes the current image.
        /// </summary>
        public void Show(int elementID)
        {
            DMFactory factory = DataContainerClient.Instance().GetFactory();
            int imageID = elementID;
            // For a collection, the first child that is a DMImage is used. If no child is an
            // image, Array.Find returns 0 and element 0 is looked up instead.
            if (!(factory.GetElement(elementID) is DMImage))
                imageID = Array.Find(factory.GetChildIDs(elementID), child => factory.GetElement(child) is DMImage);
            ImageDescription = ((DMImage)factory.GetElement(imageID)).GetImageDescription();
            int channels = ImageDescription.NumberOfChannels;

            InputElementID.Value = elementID;
            CurrentImage.Value = imageID;
            // Starts at index 0; FeedLive passes frame numbers to the same call to move the
            // viewer.
            DimPositions.Value = ImageDescription.CalculateDimPositions(0);
            ChannelCount.Value = channels;
            ActiveChannelMask.Value = new LMSBitArray(channels, true);
            // For an RGB image all three channels are focused; for any other image only channel 0
            // is. A two-channel non-RGB image therefore has mask 1,1 for active and acquisition
            // but 1 for focus.
            FocusedChannelMask.Value = new LMSBitArray(ImageDescription.IsRGBImage() ? 3 : 1, true);
            AcquisitionChannelMask.Value = new LMSBitArray(channels, true);
            // Update runs once, after all viewer entries hold values for the new image.
            SubjectManager.Update();
        }

        /// <summary>
        /// Loads a TIFF or PNG: its pages are the frames (along T or Z), its colour components the
        /// channels (one channel when the image is grey).
        /// </summary>
        public int LoadImage(string path, bool pagesAreT, double pixelSize)
        {
            using (Image image = Image.FromFile(path))
            {
                // Each page of a multi-page TIFF becomes one frame; a file with a single page
                // gives frames = 1.
                int frames = image.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                int width = image.Width, height = image.Height;
                Color[][] pages = new Color[frames][];
                bool grey = true;
                for (int f = 0; f < frames; f++)
                {
                    // The page must be selected before the Bitmap copy is made, because the copy
                    // holds only the active frame.
                    image.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, f);
                    using (Bitmap bitmap = new Bitmap(image))
                    {
                        pages[f] = new Color[width * height];
                        for (int y = 0; y < height; y++)
                            for (int x = 0; x < width; x++)
                            {
                                Color c = bitmap.GetPixel(x, y);
                                pages[f][y * width + x] = c;
                                // This stays true only while every pixel on every page has equal
                                // red, green and blue; alpha is ignored.
                                grey &= c.R == c.G && c.G == c.B;
                            }
                    }
                }
                // A single coloured pixel anywhere makes the whole image three-channel.
                int channels = grey ? 1 : 3;
                ushort[] pixels = new ushort[width * height * channels * frames];
                for (int f = 0; f < frames; f++)
                    for (int c = 0; c < channels; c++)
                        for (int i = 0; i < width * height; i++)
                        {
                            Color color = pages[f][i];
                            // The layout is frame, then channel, then pixel. For example, with 2
                            // pages, 3 channels and 10×10 pixels, the green plane of page 1 starts
                            // at (1 × 3 + 1) × 100 = 400.
                            pixels[(f * channels + c) * width * height + i] = c == 0 ? color.R : c == 1 ? color.G : color.B;
                        }
                // The data is stored as 8 bits per channel, and the image is flagged RGB exactly
                // when it was not grey.
                return AddImage(pixels, width, height, channels, frames, pagesAreT, pixelSize, 8, !grey);
            }
        }

        /// <summary>
        /// Adds a ROI in pixel coordinates of the shown image to the quantification set (or another set).
        /// ROIs of the background set are named "Background n" (the ratio calculators find them by name).
        /// </summary>
        public SingleROI AddROI(EROIType type, params PointF[] points)
        {
            return AddROI(QuantificationROIs, type, points);
        }

        public SingleROI AddROI(ROISet set, EROIType type, params PointF[] points)
        {
            // The number is the set's count before the Add, plus one, so the third ROI added to an
            // empty quantification set is named "ROI 3".
            SingleROI roi = new SingleROI((set == BackgroundROIs ? SelectorName.BackGroundROILabel : "ROI") + " " + (set.Count + 1), type, points, ImageDescription);
            set.Add(roi);
            SubjectManager.Update();
            return roi;
        }

        public void ClearROIs()
        {
            // Each set is emptied by removing index 0 until it is empty, which avoids enumerating
            // a set while it changes. A single Update follows all four sets.
            foreach (ROISet set in new[] { QuantificationROIs, ColocalizationROIs, BackgroundROIs, ScalingROIs })
                while (set.Count > 0)
                    set.Remove((ROI)set[0]);
            SubjectManager.Update();
        }

        /// <summary>
        /// Selects a tool: line, histogram, psf, stack, coloc, motion, tracking or fullframe.
        /// </summary>
        public void SelectTool(string tool)
        {
            // An unknown name throws ArgumentException before any Update; the other cases set
            // their entries and share the single Update at the end.
            QuanificationLogic.SQuantifySubjectEntries entries = QuanificationLogic.Instance.QuantifyEntries;
            switch (tool)
            {
                case "line": SelectIntensityTool(EQuantifyIntensityToolType.eLineProfile); break;
                case "histogram": SelectIntensityTool(EQuantifyIntensityToolType.eHistogram); break;
                case "psf": SelectIntensityTool(EQuantifyIntensityToolType.ePSF); break;
                case "stack": SelectIntensityTool(EQuantifyIntensityToolType.eStackProfile); break;
                case "coloc": entries.QuantificationType.Value = EQuantification.eColocalization; break;
                case "motion":
                case "tracking":
                    // "motion" selects the vector tool and "tracking" the object tool, both under
                    // the motion quantification type.
                    entries.CurrentMotionTool.Value = tool == "motion" ? EQuantifyMotionToolType.eVector : EQuantifyMotionToolType.eObject;
                    entries.QuantificationType.Value = EQuantification.eMotion;
                    break;
                case "fullframe":
                    // Full frame only creates the operation client and leaves QuantificationType
                    // unchanged.
                    if (m_FullFrameClient == null)
                        m_FullFrameClient = QuanificationLogic.Instance.FullFrameHistogram.CreateOperationRequiredClient();
                    break;
                default: throw new ArgumentException("unknown tool " + tool);
            }
            SubjectManager.Update();
        }

        private void SelectIntensityTool(EQuantifyIntensityToolType tool)
        {
            // The quantification type is set before the tool, and both values are published by the
            // one Update in SelectTool.
            QuanificationLogic.Instance.QuantifyEntries.QuantificationType.Value = EQuantification.eIntensity;
            QuanificationLogic.Instance.QuantifyEntries.CurrentIntensityTool.Value = tool;
        }

        /// <summary>
        /// One pass of the Windows Forms and the WPF message loops of this thread.
        /// </summary>
        private static void Pump()
        {
            // DoEvents empties the Windows Forms queue. The pushed DispatcherFrame then runs WPF
            // work until the queued Background-priority callback clears Continue, so work above
            // that priority that is already queued runs first.
            Application.DoEvents();
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Runs the updates and the message loops until the results have not changed for a while.
        /// </summary>
        public void Settle(int quietMilliseconds = 300)
        {
            SubjectManager.Update();
            // These handlers are fetched once, and each pass asks whether they still have
            // subscribers.
            PostMessageEvent timer = MessageDecoupler.GetHandler(typeof(PostMessage_QuantificationTimer));
            PostMessageEvent tracking = MessageDecoupler.GetHandler(typeof(PostMessage_ObjectTrackChange));
            DateTime start = DateTime.Now, quietSince = start;
            ulong last = Signature();
            // Settle gives up after 60 seconds without reporting anything, even if results are
            // still changing.
            while (DateTime.Now - start < TimeSpan.FromSeconds(60))
            {
                Pump();
                SubjectManager.Update();
                ulong now = Signature();
                // A change in the signature, or subscribers on either handler, restarts the quiet
                // period. With the default of 300 ms and stable results, Settle returns about 300
                // ms after the last change.
                if (now != last || timer.HasEventSubscribers() || tracking.HasEventSubscribers())
                {
                    last = now;
                    quietSince = DateTime.Now;
                }
                else if (DateTime.Now - quietSince > TimeSpan.FromMilliseconds(quietMilliseconds))
                    return;
                // Each pass pumps, updates and checks, then sleeps 10 ms.
                Thread.Sleep(10);
            }
        }

        private ulong Signature()
        {
            ulong sum = 0;
            foreach (QuantificationResultsCollection collection in Collections())
                foreach (QuantificationResults results in collection.GetExistingQuantificationResults())
                    foreach (ResultObject result in results.Select(new Hashtable(), ""))
                        sum += result.SubjectEntry.Status + 1;
            return sum;
        }

        private static QuantificationResultsCollection[] Collections()
        {
            QuanificationLogic q = QuanificationLogic.Instance;
            // The seven collections are read whichever tool is selected, including the full-frame
            // histogram.
            return new[] { q.LineProfileResults, q.HistogramResults, q.PSFResults, q.StackProfileResults, q.ColocalizationResults,
                           q.TrackingResultsCollection, q.FullFrameHistogram.ResultsCollection };
        }

        /// <summary>
        /// Acquires the shown T series live, frame by frame (time points one second apart on the live
        /// clock): the acquired image is the viewed one, each frame is scanned line by line (in-frame
        /// position, viewer on the frame), and a completed frame counts as one live cycle.
        /// </summary>
        public void FeedLive(int frames)
        {
            // The acquired image ID is the viewer's input element, which is the series rather than
            // the image when Show was given a series.
            AcquiredImageID.Value = (uint)InputElementID.Value;
            // The line count is the element count of dimension 1 when the image has more than one
            // dimension; otherwise it is 1.
            uint lines = ImageDescription.NumberOfDimensions > 1 ? ImageDescription.GetDimDescription(1).NumberOfElements : 1;
            for (uint f = 0; f < frames; f++)
            {
                FrameNr.Value = f;
                // The live clock runs in one-second steps equal to the frame number.
                LiveClock.Value = f;
                DimPositions.Value = ImageDescription.CalculateDimPositions(f);
                // In-frame positions go from 1 to the line count, with an Update after each. A
                // 64-line image fed for 5 frames therefore makes 320 such Updates.
                for (uint line = 1; line <= lines; line++)
                {
                    InFramePos.Value = line;
                    SubjectManager.Update();
                }
                // The live cycle is increased only after every line of the frame, and Settle(100)
                // then waits for the results to calm before the next frame.
                ++LiveCycle.Value;
                Settle(100);
            }
        }

        /// <summary>
        /// Prints every result object of the collection: graphs as x/y pairs, tables as rows.
        /// </summary>
        public static void Print(TextWriter output, QuantificationResultsCollection collection)
        {
            foreach (QuantificationResults results in collection.GetExistingQuantificationResults())
                Print(output, results);
        }

        public static void Print(TextWriter output, QuantificationResults results)
        {
            foreach (ResultObject result in results.Select(new Hashtable(), ""))
                {
                    output.WriteLine("[" + result.CalculatorName + "] " + result.Name);
                    // Graphs are tested first, then tables, then lists, so an object that matches
                    // several types is printed in the first matching form. Anything else that is
                    // not null is printed with ToString.
                    if (result.Object is IGraph graph)
                    {
                        output.WriteLine("  " + graph.Label + " (" + graph.Axis.Unit + " / " + graph.Unit + ")");
                        for (uint i = 0; i < graph.Count; i++)
                        {
                            PhysicalGraphValue value = graph.GetPhysValAt(i);
                            output.WriteLine("  " + value.AxisValue + "\t" + value.Value);
                        }
                    }
                    else if (result.Object is Table table)
                    {
                        for (int i = 0; i < table.Count; i++)
                        {
                            // Each row is cast to TableEntry_Common, so a row of another type
                            // throws InvalidCastException.
                            TableEntry_Common row = (TableEntry_Common)table[i];
                            output.WriteLine("  " + row.Name + ": " + row.ValueAsString);
                        }
                    }
                    else if (result.Object is IList list)
                        foreach (object item in list)
                            output.WriteLine("  " + item);
                    else if (result.Object != null)
                        output.WriteLine("  " + result.Object);
                }
        }
    }
}
