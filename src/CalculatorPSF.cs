/*
 * Builds an averaged intensity profile across each rectangular ROI for each channel, plus a PSF
 * table of up to three peaks found in that profile. CalculatorPSF creates one SubCalculatorPSF per
 * image through CreateSubCalculator. The sub calculator's CreateOutputs clips the ROI to the
 * image, builds the physical position axis in m_CurrentAxis, splits the image into single-channel
 * sub images and calls CalculatePSF for each one. CalculatePSF sums raw pixel memory line by line
 * into a Graph, runs PSFAnalyse on it, fills a Table_PSF and appends markers to the shared
 * EventMarkers list. ResetROItoChannelMap replaces that list with an empty one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using CommonDataStructures;
using SoftwarePatterns;
using ResLibrary.ViewModel;
using LMSDataContainerWrapper;
using ROIs = CommonDataStructures.ROIs;

namespace Quantification
{
    /// <summary>
    /// Area ROI calculator that builds one intensity profile graph and one PSF table per channel
    /// and ROI.
    /// </summary>
    public class CalculatorPSF : CalculatorSingleFrame
    {
        /// <summary>
        /// Prefix of the result names; the sub calculator appends " Graph" and " Table" to it.
        /// </summary>
        public static string CalculatorResultName = "PSF";
        private QuantifyPSFSubjectNode m_Params;

        /// <summary>
        /// Uses the area ROI logic of the base class. The parameter node is kept so that every sub
        /// calculator created below reads the same projection, peak finder and display settings.
        /// </summary>
        public CalculatorPSF(CalculatorSourceData ResourceInfoData, QuantificationResults Results, QuantifyPSFSubjectNode Params, ITSubjectEntry<bool> preventUpdateEntry = null)
            : base(QuanificationLogic.AreaQuantificationROIs, ResourceInfoData, Results, preventUpdateEntry, false)
        {
            m_Params = Params;

            // We register the css entries that influence the Calculator here
            ArrayList l_OtherEntries = new ArrayList();
            l_OtherEntries.Add(m_Params.AverProjectionMode);
            l_OtherEntries.Add(m_Params.PeakFinder_Threshold);
            l_OtherEntries.Add(m_Params.PeakFinder_Width);
            l_OtherEntries.Add(m_Params.Show_HalfMaxima);
            l_OtherEntries.Add(m_Params.Show_Threshold);
            l_OtherEntries.Add(m_Params.Show_Weight);
            RegisterOtherEntries(l_OtherEntries);
        }
        protected override SubCalculatorSingleFrame CreateSubCalculator(int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID, DimensionVector<ulong> currentDimePos, CommonDataStructures.SISystem.LMSQuantityConfiguration systemOfUnits)
        {
            return new SubCalculatorPSF(m_Params, multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits);
        }

        /// <summary>
        /// Besides the base reset, this starts a new empty event list, since CalculatePSF only ever
        /// appends markers to the shared list.
        /// </summary>
        protected override void ResetROItoChannelMap()
        {
            base.ResetROItoChannelMap();
            Results.OwnerCollection.EventMarkers.Events = new List<AcquisitionEvent>();
        }
    }

    public class SubCalculatorPSF : SubCalculatorSingleFrame
    {
        /// <summary>
        /// Position axis for the ROI being processed. CreateOutputs must build it before
        /// CalculatePSF runs, and all channels of that ROI share it.
        /// </summary>
        private Axis m_CurrentAxis;
        private QuantifyPSFSubjectNode m_Params;

        public SubCalculatorPSF(QuantifyPSFSubjectNode psfParams, int multiImageIndex, int multiImageCount, QuantificationResults results, int currentImageID, DimensionVector<ulong> currentDimePos, CommonDataStructures.SISystem.LMSQuantityConfiguration systemOfUnits)
            : base(multiImageIndex, multiImageCount, results, currentImageID, currentDimePos, systemOfUnits)
        {
            m_Params = psfParams;
        }

        public override string CalculatorTypeGraphName
        {
            get
            {
                return CalculatorPSF.CalculatorResultName + " Graph";
            }
        }
        public override string CalculatorTypeTableName
        {
            get
            {
                return CalculatorPSF.CalculatorResultName + " Table";
            }
        }

        /// <summary>
        /// Averages each line of the clipped region into one graph point, then analyses the graph
        /// for peaks. Pixels are read straight from image memory using the byte increments of the
        /// two dimensions: DimInfoPixels steps within a line and DimInfoLines steps from line to
        /// line.
        /// </summary>
        unsafe private void CalculatePSF(IImage SingleChannelImage, DMDimensionDescription DimInfoPixels, DMDimensionDescription DimInfoLines, int MinPixel, int NumPixels, int MinLine, int NumLines, ResultObject GraphResult, ResultObject TableResult)
        {
            Graph TheGraph = new Graph(m_CurrentAxis);
            DMImageDescription l_ImageDescription = SingleChannelImage.GetImageDescription();
            MemoryAccess l_MemoryAccess = SingleChannelImage.GetMemory(false);

            DMChannelDescription l_ChannelDescription = l_ImageDescription.GetChannelDescription(0);
            TheGraph.Label = LanguageService.Instance.GetLocalizedString("ID_CalculatorHistogram_Label");

            // Calculate BytesPerPixel
            uint BytesPerPixel = l_ChannelDescription.Resolution / 8;
            // Rounds the bit resolution up to whole bytes. For example, 12 bits gives 1 byte, plus
            // 1 for the remainder, so 2 bytes.
            if ((l_ChannelDescription.Resolution % 8) > 0)

            {
                BytesPerPixel++;
            }

            unsafe
            {
                byte* pMemStart = (byte*)l_MemoryAccess.GetMemoryPtr();
                // Moves the start pointer to the first pixel of the clipped region: MinLine steps
                // of the line increment plus MinPixel steps of the pixel increment.
                ulong ByteOffset = ((DimInfoLines.MemoryIncrement.BytesInc * (uint)MinLine) + (DimInfoPixels.MemoryIncrement.BytesInc * (uint)MinPixel));
                pMemStart = pMemStart + ByteOffset;

                uint Sum = 0;
                uint LineIndex;
                byte* pCurrentPixel;
                uint PixelIndex;
                for (LineIndex = 0; LineIndex < NumLines; LineIndex++)
                {
                    Sum = 0;
                    pCurrentPixel = pMemStart;
                    for (PixelIndex = 0; PixelIndex < NumPixels; PixelIndex++, pCurrentPixel = pCurrentPixel + DimInfoPixels.MemoryIncrement.BytesInc)
                    {
                        // Only 1-byte and 2-byte pixels are read. For any other width the sum
                        // stays 0, so every profile point becomes 0.
                        switch (BytesPerPixel)
                        {
                            case 1:
                                Sum = Sum + (*pCurrentPixel);
                                break;

                            case 2:
                                Sum = Sum + (*(ushort*)(pCurrentPixel));
                                break;

                        }
                    }
                    GraphValue l_GraphValue;
                    l_GraphValue.AxisIndex = LineIndex;
                    // Each point is the line mean rounded to two decimals; for example, a sum of
                    // 1000 over 3 pixels gives 333.33. The point index matches the axis index
                    // built in CreateOutputs.
                    l_GraphValue.Value = Math.Round((double)Sum / (double)NumPixels, 2);
                    TheGraph.Add(l_GraphValue);
                    // Advances one line. The inner loop restarts from this pointer, so pixel
                    // stepping never carries over from one line to the next.
                    pMemStart = pMemStart + DimInfoLines.MemoryIncrement.BytesInc;
                }
            }
            l_MemoryAccess.Dispose();

            GraphResult.Object = TheGraph;

            // Create PSF result
            Table_PSF l_Table = new Table_PSF();

            double Threshold = m_Params.PeakFinder_Threshold.Get();
            uint Width = m_Params.PeakFinder_Width.Get();
            EventMarkers l_EventMarkers = Results.OwnerCollection.EventMarkers;
            List<AcquisitionEvent> l_Events = Results.OwnerCollection.EventMarkers.Events;
            // PSFAnalyse finds the runs at or above Threshold that are at least Width points long,
            // and keeps at most three of them.
            PSFAnalyse l_PSFAnalyse = new PSFAnalyse(TheGraph, Threshold, Width);

            bool Show_Weight = m_Params.Show_Weight.Get();
            bool Show_Threshold = m_Params.Show_Threshold.Get();
            bool Show_HalfMaxima = m_Params.Show_HalfMaxima.Get();

            AcquisitionEvent l_Event = null;
            int l_Index = 0;

            // Peaks come out of the analysis ordered by width; keying them by weight position
            // orders them left to right along the profile. Two peaks with the same weight position
            // would make Add throw, and that exception ends up in the catch in CreateOutputs.
            SortedList SortedPeaks = new SortedList();
            foreach (PSFPeakInfo Peak in l_PSFAnalyse.Result)
            {
                SortedPeaks.Add(Peak.WeightPos, Peak);
            }

            foreach (PSFPeakInfo Peak in SortedPeaks.Values)
            {
                // The main peak is the one whose weight position equals the position recorded for
                // the highest value found inside any peak.
                bool IsMainPeak = (Peak.GlobalMaxPos == Peak.WeightPos);

                // GraphResult.Name is the CalculatorData Name e.g. "Channel 1" and "ROI 1" all in PSF.Graph
                // there is only one EventMarkers object per PSF childnode which holds a list of AcquisitionEvents
                // each with a ShowForResultName property such as PSF.Graph which store only one event per name which counts its usage
                // GraphResult.Name is used for that to make events display only for a specific Calculator Data combi shared in one result node
 
                // only render first 3 peaks in the table
                if (l_Index < 3)
                {
                    Table_PSF.PeakTable l_PeakTable = l_Table.Peaks[l_Index];
                    if (IsMainPeak)
                    {
                        l_PeakTable.Description.Set(LanguageService.Instance.GetLocalizedString("PSF_MainPeakOrder"));
                    }
                    else
                    {
                        // A non-main peak that comes first in position order lies left of the main
                        // peak; any later non-main peak is labelled as right.
                        if (l_Index == 0)
                            l_PeakTable.Description.Set(LanguageService.Instance.GetLocalizedString("PSF_FirstOrderLeft"));
                        else
                            l_PeakTable.Description.Set(LanguageService.Instance.GetLocalizedString("PSF_FirstOrderRight"));
                    }

                    CommonDataStructures.SISystem.LMSQuantityConfiguration l_QuantityConfig = this.SystemOfUnits;

                    // Width of peak, if we have the halfmaxima
                    if (IsMainPeak && Peak.HalfFullLeftPos >= 0 && Peak.HalfFullRightPos >= 0)
                    {                        
                        // Half maximum positions are fractional, and the casts truncate them to
                        // the axis index below; for example, 4.6 reads the axis at 4. The axis
                        // holds distances from the first line, so the difference is a physical
                        // width in the axis unit.
                        l_PeakTable.FWHM.SetValue(Math.Abs(m_CurrentAxis[(uint)Peak.HalfFullLeftPos] - m_CurrentAxis[(uint)Peak.HalfFullRightPos]), m_CurrentAxis.Unit, 1, l_QuantityConfig);
                    }
                    else
                    {
                        l_PeakTable.FWHM.Set("-");
                    }

                    l_PeakTable.MaxValue.SetValue(Peak.Max, "", 1, l_QuantityConfig);

                    // other values, only available if not main peak 
                    if (IsMainPeak == false)
                    {
                        // Relative hight of peak to main peak, relative to ground intensity caused by crosstalk
                        double l_ratio = 0;
                        if (Peak.GlobalMax - Peak.Min > 0)
                        {
                            // Both heights are measured above the baseline Min. For example, Max
                            // 60, Min 10 and GlobalMax 110 give 50 / 100 * 100 = 50 %. A
                            // non-positive main height leaves the ratio at 0.
                            l_ratio = ((Peak.Max - Peak.Min) / (Peak.GlobalMax - Peak.Min)) * 100.0d;
                        }

                        l_PeakTable.RatioToMainPeak.SetValue(l_ratio, "%", 1, l_QuantityConfig);

                        // distance to main peak
                        if (Peak.WeightPos >= 0 && Peak.GlobalMaxPos >= 0)
                        {
                            double l_Distance = Math.Abs(m_CurrentAxis[(uint)Peak.WeightPos] - m_CurrentAxis[(uint)Peak.GlobalMaxPos]);
                            l_PeakTable.DistanceToMainPeak.SetValue(l_Distance, m_CurrentAxis.Unit, 1, l_QuantityConfig);
                            // The same distance, counted in profile samples rather than physical
                            // units.
                            l_PeakTable.DistanceToMainInPixel.Set(Math.Abs(Peak.GlobalMaxPos - Peak.WeightPos));
                        }
                    }
                    else
                    {                        
                        l_PeakTable.RatioToMainPeak.Set("-");
                        l_PeakTable.DistanceToMainPeak.Set("-");  
                        l_PeakTable.DistanceToMainInPixel.Set("-"); 
                    }
                }

                // create events for this peak
                if (Show_Weight)
                {
                    if (Peak.WeightPos >= 0)
                    {
                        // Each event carries the graph result name, so markers in the shared list
                        // show only on the graph of this ROI and channel. RelativeTime holds the
                        // axis position of the marked point.
                        l_Event = CreateEvent(GraphResult.Name);
                        l_Event.Name = LanguageService.Instance.GetLocalizedString("PSF_Weight");
                        l_Event.RelativeTime = m_CurrentAxis[(uint)Peak.WeightPos];
                        l_Events.Add(l_Event);
                    }
                }
                if (Show_Threshold)
                {
                    if (Peak.StartPos >= 0)
                    {
                        l_Event = CreateEvent(GraphResult.Name);
                        l_Event.Name = LanguageService.Instance.GetLocalizedString("PSF_Threshold");
                        l_Event.RelativeTime = m_CurrentAxis[(uint)Peak.StartPos];
                        l_Events.Add(l_Event);
                    }

                    if (Peak.StartPos >= 0 && Peak.Length > 0)
                    {
                        //PSF Widht + Threshold
                        l_Event = CreateEvent(GraphResult.Name);
                        l_Event.Name = LanguageService.Instance.GetLocalizedString("PSF_Threshold");
                        // Marks the last sample of the above-threshold run, which is one before
                        // StartPos + Length.
                        l_Event.RelativeTime = m_CurrentAxis[(uint)(Peak.StartPos + Peak.Length - 1 )];
                        l_Events.Add(l_Event);
                    }
                }

                if (Show_HalfMaxima)
                {
                    if (Peak.HalfFullLeftPos >= 0)
                    {
                        l_Event = CreateEvent(GraphResult.Name);
                        l_Event.Name = LanguageService.Instance.GetLocalizedString("PSF_HalfFullLeft");
                        l_Event.RelativeTime = m_CurrentAxis[(uint)Peak.HalfFullLeftPos];
                        l_Events.Add(l_Event);
                    }
                    if (Peak.HalfFullRightPos >= 0)
                    {
                        l_Event = CreateEvent(GraphResult.Name);
                        l_Event.Name = LanguageService.Instance.GetLocalizedString("PSF_HalfFullRight");
                        l_Event.RelativeTime = m_CurrentAxis[(uint)Peak.HalfFullRightPos];
                        l_Events.Add(l_Event);
                    }
                }

                l_Index++;
            }

            l_EventMarkers.Events = l_Events;

            TableResult.Object = l_Table;
        }

        /// <summary>
        /// Every marker this calculator creates is of the Lambda type and is bound to one result
        /// name.
        /// </summary>
        private AcquisitionEvent CreateEvent(string resultName)
        {
            return new AcquisitionEvent()
            {
                ShowForResultName = resultName,
                Type = EventMarkerType.Lambda             
            };
        }

        /// <summary>
        /// Handles only SingleROI instances; any other ROI type produces no output.
        /// </summary>
        protected override void CreateOutputs(int multiImageIndex, ROIs.ROI roi, ROIToChannelInfo Info)
        {
            if (roi as ROIs.SingleROI == null)
            {
                return;
            }
            DMImageDescription l_ImageDescription = m_CurrentSubImage.GetImageDescription();
            DMDimensionDescription l_DimInfoX = l_ImageDescription.GetDimDescription(0);
            DMDimensionDescription l_DimInfoY = l_ImageDescription.GetDimDescription(1);
            // Maps the physical world rectangle of the image onto pixel indices, with the Y origin
            // at the bottom left, so the ROI bounds can be turned into pixel columns and rows.
            ScaleTransform l_Trans = new ScaleTransform();
            l_Trans.DrawingArea = new RectangleF(0.0f, 0.0f, (float)l_DimInfoX.NumberOfElements, (float)l_DimInfoY.NumberOfElements);
            l_Trans.YStart = EnumYOrigin.BotLeft;
            l_Trans.WorldCoordinates = new RectangleF((float)(-l_DimInfoX.Origin - l_DimInfoX.Length / 2), (float)(l_DimInfoY.Origin - l_DimInfoY.Length / 2), (float)l_DimInfoX.Length, (float)l_DimInfoY.Length);
            ROIs.SingleROI theRect = (ROIs.SingleROI)roi;
            RectangleF ROIBounds = theRect.TransformedBounds.BoundingRect;

            ROIBounds = l_Trans.TransWorldToScreen(ROIBounds);
            // The transform can flip the rectangle, so Min and Max put left below right and top
            // below bottom before truncating to pixel indices.
            int RectLeft = (int)Math.Min(ROIBounds.Left, ROIBounds.Right);
            int RectRight = (int)Math.Max(ROIBounds.Left, ROIBounds.Right);
            int RectTop = (int)Math.Min(ROIBounds.Top, ROIBounds.Bottom);
            int RectBottom = (int)Math.Max(ROIBounds.Top, ROIBounds.Bottom);

            //Check range:
            RectLeft = Math.Max(0, RectLeft);
            if (RectLeft >= l_DimInfoX.NumberOfElements)
            {
                //No Image data at this ROI-Area.
                return;
            }
            if (RectRight <= 0)
            {
                //No Image data at this ROI-Area.
                return;
            }

            // Clamps to the last column so the pixel range never reaches past the image width. For
            // example, columns -3 to 700 on a 512-wide image become 0 to 511.
            RectRight = Math.Min(RectRight, (int)l_DimInfoX.NumberOfElements - 1);

            RectTop = Math.Max(0, RectTop);
            if (RectTop >= l_DimInfoY.NumberOfElements)
            {
                //No Image data at this ROI-Area.
                return;
            }
            if (RectBottom <= 0)
            {
                //No Image data at this ROI-Area.
                return;
            }

            // Applies the same clamping to rows, using the image height.
            RectBottom = Math.Min(RectBottom, (int)l_DimInfoY.NumberOfElements - 1);

            DMDimensionDescription DimInfoPixels, DimInfoLines;
            int MinPixel, NumPixels, MinLine, NumLines;
            EPSFAverageProjectionMode l_Mode = m_Params.AverProjectionMode.Get();

            // In the horizontal mode each profile point averages a row across X, and the profile runs along Y.
            // The other mode swaps the axes.
            if (l_Mode == EPSFAverageProjectionMode.eHorizontal)
            {
                // Example: columns 10 to 19 and rows 5 to 8 give 10 pixels per line and 4 lines,
                // which makes a 4-point profile.
                MinPixel = RectLeft;
                NumPixels = RectRight - RectLeft + 1;
                MinLine = RectTop;
                NumLines = RectBottom - RectTop + 1;
                DimInfoPixels = l_DimInfoX;
                DimInfoLines = l_DimInfoY;
            }
            else
            {
                MinPixel = RectTop;
                NumPixels = RectBottom - RectTop + 1;
                MinLine = RectLeft;
                NumLines = RectRight - RectLeft + 1;
                DimInfoPixels = l_DimInfoY;
                DimInfoLines = l_DimInfoX;
            }

            // Axis values are distances from the first profile line, so the axis starts at 0. For
            // example, physical positions 2.0, 2.5 and 3.0 give 0, 0.5 and 1.0.
            m_CurrentAxis = new Axis();
            // Create Graph for ROI-Intervall
            double LastPixelPosition = DimInfoLines.GetPhysicalValueOfElement((ulong)MinLine);
            double CurrentPixelPosition;

            int i;
            for (i = 0; i < NumLines; i++)
            {
                CurrentPixelPosition = DimInfoLines.GetPhysicalValueOfElement((ulong)(i + MinLine));
                CurrentPixelPosition = Math.Abs(CurrentPixelPosition - LastPixelPosition);
                m_CurrentAxis.Add(CurrentPixelPosition);
            }

            // The unit of the line dimension becomes the unit of the FWHM and distance values in
            // the table.
            m_CurrentAxis.Unit = DimInfoLines.Unit;

            // Stores the ROI status in Info alongside the results computed for it.
            Info.LastROISate = roi.SubjectEntry.Status;
            

            int NumberOfChannels = l_ImageDescription.NumberOfChannels;
            // One clone of the description is reused for every channel and stripped down to the
            // current channel. Its memory offset is set to 0 because the sub image already starts
            // at that channel's byte offset.
            DMImageDescription l_NewImageDescription = (DMImageDescription)l_ImageDescription.Clone();

            for (int ChannelNum = 0; ChannelNum < NumberOfChannels; ChannelNum++)
            {
                l_NewImageDescription.RemoveAllChannelDescriptions();
                DMChannelDescription l_ChannelDescription = l_ImageDescription.GetChannelDescription(ChannelNum);
                DMChannelDescription l_NewChanDesc = (DMChannelDescription)l_ChannelDescription.Clone();
                l_NewChanDesc.MemoryOffset.BytesInc = 0;
                l_NewImageDescription.AddChannelDescription(l_NewChanDesc, true);
                IImage TheImage = m_CurrentSubImage.GetSubImage(l_ChannelDescription.MemoryOffset.BytesInc, l_NewImageDescription);
                // Result objects are created on the first pass only and reused afterwards.
                // Appending them in channel order keeps the list index equal to the channel
                // number.
                if (Info.ChannelGraphResults.Count <= ChannelNum)
                {
                    //Create ResultObject
                    Hashtable l_Names = new Hashtable();
                    string l_ROIName = roi.UniqueIDName;
                    l_Names.Add(SelectorName.ROIs, l_ROIName);
                    l_Names.Add(SelectorName.Channels, CalculatorBase.CreateChannelSelectorValue(multiImageIndex, ChannelNum, false));
                    ResultObject l_ResultObject1 = Results.CreateResultObject(l_Names, this.CalculatorTypeGraphName);
                    l_ResultObject1.SetSelectorColor(SelectorName.ROIs, roi.ROIColor);
                    l_ResultObject1.SetSelectorColor(SelectorName.Channels, ChannelColorAnalyser.GetChannelColor(m_CurrentSubImage, ChannelNum, this.MultiImageIndex, this.MultiImageCount));
                    // The line style cycles through five dash styles; for example, channel 6 gets
                    // style 1.
                    l_ResultObject1.SetSelectorLineStyle(SelectorName.Channels, (System.Drawing.Drawing2D.DashStyle)(ChannelNum % 5));
                    Info.ChannelGraphResults.Add(l_ResultObject1);

                    ResultObject l_ResultObject2 = Results.CreateResultObject(l_Names, this.CalculatorTypeTableName);
                    l_ResultObject2.SetSelectorColor(SelectorName.ROIs, roi.ROIColor);
                    l_ResultObject2.SetSelectorColor(SelectorName.Channels, ChannelColorAnalyser.GetChannelColor(m_CurrentSubImage, ChannelNum, this.MultiImageIndex, this.MultiImageCount));
                    Info.ChannelTableResults.Add(l_ResultObject2);
                }
                ResultObject GraphResult = (ResultObject)Info.ChannelGraphResults[ChannelNum];
                ResultObject TableResult = (ResultObject)Info.ChannelTableResults[ChannelNum];
                try
                {
                    CalculatePSF(TheImage, DimInfoPixels, DimInfoLines, MinPixel, NumPixels, MinLine, NumLines, GraphResult, TableResult);
                }
                catch (Exception e)
                {
                    DebugTracer debug = new DebugTracer();
                    debug.Write(e);
                    debug.Trace();


                    // On failure the result objects of this channel are removed and disposed, and
                    // the remaining channels are skipped for this pass.
                    Info.ChannelGraphResults.RemoveAt(ChannelNum);
                    Info.ChannelTableResults.RemoveAt(ChannelNum);
                    GraphResult.Dispose();
                    TableResult.Dispose();
                    break;
                }
            }
        }
    }
}
