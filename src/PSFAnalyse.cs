/*
 * Finds peaks in a profile graph. FindPeaks collects runs of samples at or above a threshold, and
 * the constructor keeps the widest three that are long enough. Analyse then computes, for each
 * peak, an intensity-weighted centre, the shared baseline and global maximum, and fractional
 * half-maximum positions on both sides. Peaks with a non-negative weight position end up in
 * Result, still in width order.
 */
using System;
using System.Collections;
using CommonDataStructures;

namespace Quantification
{
    /// <summary>
    /// Positions are sample indices into the graph; the half-maximum positions are fractional and
    /// lie between samples.
    /// </summary>
    public class PSFPeakInfo
    {
        public int StartPos;
        public int Length;
        public double Max;
        public int LeftMaxPos;
        public int RightMaxPos;
        public double Average;
        public int WeightPos;
        public int GlobalMaxPos;
        public double Min;
        public double GlobalMax;
        public double HalfFullLeftPos;
        public double HalfFullRightPos;
        public PSFPeakInfo()
        {
            Length = 0;
            GlobalMax = Max = 0.0;
            Min = 0.0;
            Average = 0.0;
            // -1 marks positions that have not been found yet.
            StartPos = LeftMaxPos = RightMaxPos = GlobalMaxPos = -1;
            HalfFullLeftPos = HalfFullRightPos = WeightPos - 1;
        }
    }
    class PSFPeakMap
    {
        private ArrayList m_List = new ArrayList();

        public PSFPeakMap()
        {
        }
        /// <summary>
        /// Keeps the list ordered by Length, widest first. A peak is placed before the first
        /// shorter one, so equal lengths keep their insertion order. For example, lengths 8 and 5
        /// plus a new 6 give 8, 6, 5.
        /// </summary>
        public void Insert(PSFPeakInfo Info)
        {
            Boolean DirectInsert = false;
            for (int i = 0; i < m_List.Count; i++)
            {
                PSFPeakInfo CurrentInfo = (PSFPeakInfo)m_List[i];
                if (CurrentInfo.Length < Info.Length)
                {
                    DirectInsert = true;
                    m_List.Insert(i, Info);
                    break;
                }
            }
            if (!DirectInsert)
            {
                m_List.Add(Info);
            }
        }
        public int Count
        {
            get { return m_List.Count; }
        }
        public PSFPeakInfo this[int index]
        {
            get { return (PSFPeakInfo)m_List[index]; }
        }
    }

    class PSFAnalyse
    {
        public ArrayList Result = new ArrayList();

        public PSFAnalyse(IGraph TheGraph, double Threshold, uint Width)
        {
            Result.Clear();

            // Find peaks according to threshold and edge
            PSFPeakMap Peaks = FindPeaks(TheGraph, Threshold, Width);

            // Sorts peaks by its widths, most wide peaks are considered first:
            PSFPeakMap SortedPeaks = new PSFPeakMap();
            for (int i = 0; i < Peaks.Count; i++)
            {
                PSFPeakInfo Info = Peaks[i];
                if (Info.Length < Width)
                {
                    // discard to small peaks
                    break;
                }
                SortedPeaks.Insert(Info);

                // At most three peaks go on to the analysis.
                if (SortedPeaks.Count >= 3)
                {
                    break;
                }
            }

            double Min = 0;
            double Max = 0;
            double ValScaleFactor = 1;
            // Only the minimum is used, as the baseline when no gap between peaks gets scanned.
            GetMinMax(TheGraph, out Min, out Max);                                    
            Analyse(TheGraph, Min, ValScaleFactor, SortedPeaks);


            for (int i = 0; i < SortedPeaks.Count; i++)
            {
                PSFPeakInfo Info = SortedPeaks[i];
                if (Info.WeightPos >= 0)
                {
                    Result.Add(Info);
                }
            }
        }

        /// <summary>
        /// Tracks one run at a time: a sample below Threshold ends the run, and runs of at least
        /// MinWidth are stored. For example, threshold 10 and values 5, 12, 15, 11, 4 give one run
        /// with StartPos 1, Length 3 and Max 15.
        /// </summary>
        private PSFPeakMap FindPeaks(IGraph Graph, double Threshold, uint MinWidth)
        {
            PSFPeakMap Map = new PSFPeakMap();
            double Max = 0;
            uint Width = 0;
            int Index = 0;
            for (Index = 0; Index < Graph.Count; Index++)
            {
                double Value = Graph[(uint)Index].Value;
                if (Value >= Threshold)
                {
                    if (Width == 0 || Value > Max)
                    {
                        Max = Value;
                    }
                    Width++;
                }
                else
                {
                    if (Width >= MinWidth)
                    {
                        PSFPeakInfo Info = new PSFPeakInfo();
                        // Index is the first sample below the threshold here, so subtracting the
                        // run length gives the run's first sample.
                        Info.StartPos = Index - (int)Width;
                        Info.Length = (int)Width;
                        Info.Max = (uint)Max;
                        Map.Insert(Info);
                    }
                    Max = 0;
                    Width = 0;
                }
            }
            // A run still open at the end of the graph is stored too; Index equals Graph.Count
            // after the loop.
            if (Width >= MinWidth)
            {
                PSFPeakInfo Info = new PSFPeakInfo();
                Info.StartPos = Index - (int)Width;
                Info.Length = (int)Width;
                Info.Max = (uint)Max;
                Map.Insert(Info);
            }
            return Map;
        }

        /// <summary>
        /// On an empty graph both outputs are 0 and the method returns false.
        /// </summary>
        private bool GetMinMax(IGraph Graph, out double Min, out double Max)
        {
            Min = 0;
            Max = 0;
            if (Graph.Count == 0)
            {
                return false;
            }
            double Value = Graph[0].Value;
            Min = Max = Value;

            for (int Index = 0; Index < Graph.Count; Index++)
            {
                Value = Graph[(uint)Index].Value;
                if (Value > Max)
                {
                    Max = Value;
                }
                if (Value < Min)
                {
                    Min = Value;
                }
            }
            return true;
        }

        /// <summary>
        /// The first loop sets each peak's centre and the global maximum. From the second peak on,
        /// it also lowers the baseline to the smallest value between consecutive peak starts. The
        /// second loop copies the shared baseline and maximum into every peak and searches for the
        /// half maxima.
        /// </summary>
        private bool Analyse(IGraph Graph, double GlobalMin, double ValScaleFactor, PSFPeakMap SortedResult)
        {
            uint BeginPos = 0;
            uint EndPos = 0;
            uint Level = 0;
            double Min = GlobalMin;
            double GlobalMax = 0;
            int GlobalMaxPos = -1;
            double GroundSignalValue = 0;

            for (int i = 0; i < SortedResult.Count; i++)
            {
                PSFPeakInfo Info = SortedResult[i];
                // EndPos carries the previous peak's start, so each scan covers the samples
                // between two peak starts.
                BeginPos = EndPos;
                EndPos = (uint)Info.StartPos;
                if (Level > 0)
                {
                    if (Level == 1)
                    {
                        Min = Graph[BeginPos].Value;
                    }
                    // Peaks are visited in width order, not by position: the gap is scanned between
                    // the two peak starts whichever comes first.
                    for (uint CurrentPos = Math.Min(BeginPos, EndPos); CurrentPos <= Math.Max(BeginPos, EndPos); CurrentPos++)
                    {
                        double Value = Graph[CurrentPos].Value;
                        if (Value < Min)
                        {
                            Min = Value;
                        }
                    }

                    // The baseline is stored squared here and restored with a square root after
                    // the loop. It stays 0 when only one peak exists, which keeps the baseline at
                    // GlobalMin.
                    GroundSignalValue = Min * Min;
                }

                Level++;
                double LineTotalValue = 0;
                double AvgVsWeightPos = 0;
                bool AskedFirst = true;
                Info.LeftMaxPos = -1;
                Info.RightMaxPos = -1;
                bool GlobalFound = false;
                for (int i1 = 0; i1 < Info.Length; i1++)
                {
                    double CurrentValue = Graph[(uint)(i1 + Info.StartPos)].Value;
                    LineTotalValue += CurrentValue;
                    // Weights each offset by its value to get the centre of intensity.
                    AvgVsWeightPos += i1 * CurrentValue;

                    // Samples equal to the run maximum set the left and right ends of a flat top.
                    if (CurrentValue >= Info.Max)
                    {
                        if (CurrentValue > GlobalMax)
                        {
                            GlobalMax = CurrentValue;
                            GlobalFound = true;// is global max.
                        }
                        if (AskedFirst)
                        {
                            Info.LeftMaxPos = i1 + Info.StartPos;
                        }
                        AskedFirst = false;
                        Info.RightMaxPos = i1 + Info.StartPos;
                    }
                }

                // Add movement of energy weighting pos to weight axis pos
                double CalculatedWeightPos = 0;
                if (LineTotalValue != 0)
                {
                    CalculatedWeightPos = AvgVsWeightPos / LineTotalValue;
                }

                Info.Average = LineTotalValue / Info.Length;
                // Rounds half up. For example, values 2, 6, 2 starting at StartPos 10 give 10 / 10
                // = 1.0, so WeightPos is 11.
                Info.WeightPos = Info.StartPos + (int)(CalculatedWeightPos + 0.5);

                if (GlobalFound)
                {
                    // The centre of the peak holding the highest value seen so far becomes
                    // GlobalMaxPos for all peaks.
                    GlobalMaxPos = Info.WeightPos;
                }
            }

            if (GroundSignalValue > 0)
            {
                Min = Math.Sqrt(GroundSignalValue);
            }
            for (int i = 0; i < SortedResult.Count; i++)
            {
                PSFPeakInfo Info = SortedResult[i];
                Info.Min = Min;
                Info.GlobalMax = GlobalMax;
                Info.GlobalMaxPos = GlobalMaxPos;
                // The level halfway between baseline and peak maximum, plus 0.5. For example, Max
                // 100 and Min 20 give 60.5.
                double wantedHalfFullValue = (Info.Max - Min) / 2.0 + Min + 0.5;
                int CurrentPos = 0;


                // Find half maxima
                int DirectionPos = Info.LeftMaxPos > 0 ? Info.LeftMaxPos : Info.WeightPos;
                double LastVal = Graph[(uint)DirectionPos].Value;
                // Walks left from the left end of the top, or from the centre when LeftMaxPos is
                // not above 0, until a sample falls to the wanted level. If none does,
                // HalfFullLeftPos keeps its initial value.
                for (CurrentPos = DirectionPos; CurrentPos >= 0; CurrentPos--)
                {
                    double Val = Graph[(uint)CurrentPos].Value;
                    if (Val <= wantedHalfFullValue)
                    {
                        double Offset = CalcHalfFullPosOffset(LastVal, Val, wantedHalfFullValue);
                        // Example: LastVal 80, Val 40 and wanted 60.5 give an Offset of 0.4875, so
                        // the position is CurrentPos + 0.5125.
                        Info.HalfFullLeftPos = CurrentPos + (1 - Offset);
                        break;
                    }
                    LastVal = Val;
                }

                DirectionPos = Info.RightMaxPos > 0 ? Info.RightMaxPos : Info.WeightPos;
                LastVal = Graph[(uint)DirectionPos].Value;
                // Mirrors the left search, walking right up to the end of the graph.
                for (CurrentPos = DirectionPos; CurrentPos < Graph.Count; CurrentPos++)
                {
                    double Val = Graph[(uint)CurrentPos].Value;
                    if (Val <= wantedHalfFullValue)
                    {
                        double Offset = CalcHalfFullPosOffset(LastVal, Val, wantedHalfFullValue);
                        Info.HalfFullRightPos = CurrentPos - (1 - Offset);
                        break;
                    }
                    LastVal = Val;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the fraction of the step from LastVal to Val at which Wanted is reached. Equal
        /// values return 0, which avoids dividing by zero.
        /// </summary>
        private double CalcHalfFullPosOffset(double LastVal, double Val, double Wanted)
        {
            if (LastVal == Val)
                return 0.0;

            double Diff = Val - LastVal;
            return (Wanted - LastVal) / Diff;
        }
    }
}
