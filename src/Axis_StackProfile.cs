/*
 * Stores a profile axis as a list of doubles whose minimum and maximum are recomputed lazily.
 * Writes through the indexer or AddIndexRange set a changed flag, and the next read of Min or Max
 * rescans the list and clears that flag. The axis also carries a unit, an expected count that
 * falls back to the real count, named attachments and extra pause info. Two structs hold ROI
 * statistics, and StackProfileValue adds the axis index and ROI state they belong to.
 */
using System;
using System.Collections.Generic;
using LMSDataContainerWrapper;
using ImageProcessing;
using SoftwarePatterns;
using CommonDataStructures;
using CommonDataStructures.ROIs;

namespace Quantification
{
    public class Axis_StackProfile : IAxis
    {
        private double m_Min = 0;
        private double m_Max = 0;
        /// <summary>
        /// Set by every write through the indexer or AddIndexRange, and cleared only when
        /// CheckMinMax rescans a non-empty list.
        /// </summary>
        private bool m_bAxisChanged = false;
        private List<double> m_Values = new List<double>();
        private uint m_ExpectedCount = 0;
        private string m_Unit = "";
        private Dictionary<string, object> m_Attachments = new Dictionary<string, object>();
        private ExtraPauseInfo m_ExtraPause = new ExtraPauseInfo(-1, new LMSBitArray(false));
        public ExtraPauseInfo ExtraPause { get { return m_ExtraPause; } set { m_ExtraPause = value; } }

        public Axis_StackProfile()
        {
        }

        public double Min 
        { 
            get 
            {
                CheckMinMax();
                return m_Min;
            }
        }

        public double Max 
        { 
            get 
            {
                CheckMinMax();
                return m_Max;
            }
        }

        /// <summary>
        /// With an empty list the flag stays set and Min and Max keep their last values, which are
        /// 0 at first. Example: values 3, -1, 7 give Min -1 and Max 7.
        /// </summary>
        private void CheckMinMax()
        {
            if (!m_bAxisChanged)
            {
                // No changed axis values
                return;
            }

            if (m_Values.Count < 1)
            {
                return;
            }

            m_bAxisChanged = false;
            m_Min = m_Max = m_Values[0];

            foreach (double pv in m_Values)
            {
                if (pv > m_Max)
                {
                    m_Max = pv;
                }
                if (pv < m_Min)
                {
                    m_Min = pv;
                }
            }
        }

        public string Unit
        {
            get
            {
                return m_Unit;
            }
            set
            {
                m_Unit = value;
            }

        }

        public uint Count
        {
            get { return (uint)m_Values.Count; }
        }
        
        /// <summary>
        /// A stored value of 0 means unset, so the getter reports the current Count instead.
        /// </summary>
        public uint ExpectedCount
        {
            get { return m_ExpectedCount == 0 ? Count : m_ExpectedCount; }
            set { m_ExpectedCount = value; }
        }

        public double this[uint index]
        {
            get { return m_Values[(int)index]; }
            set { m_bAxisChanged = true; m_Values[(int)index] = value; }
        }

        /// <summary>
        /// Adding under a name that already exists replaces the earlier attachment.
        /// </summary>
        public void AddAttachment(string Name, object Attachment)
        {
            m_Attachments[Name] = Attachment;
        }

        /// <summary>
        /// Returns null for names that were never added.
        /// </summary>
        public object GetAttachment(string Name)
        {
            if (!m_Attachments.ContainsKey(Name))
            {
                return null;
            }
            return m_Attachments[Name];
        }

        /// <summary>
        /// Appends Number zeros. A zero or negative Number adds nothing but still marks the axis as
        /// changed.
        /// </summary>
        public void AddIndexRange(int Number)
        {
            m_bAxisChanged = true;
            while (Number > 0)
            {
                m_Values.Add(0.0);
                Number--;
            }
        }
    }

    public struct StackProfileAnalyseResult
    {
        public double MeanValue;
        public double PixelCount;
        public double PixelSum;
        public double RoiArea;
        public double RoiPixelCount;
        public void Reset()
        {
            this.MeanValue = 0.0;
            this.PixelCount = 0.0;
            this.PixelSum = 0.0;
            this.RoiArea = 0.0;
            this.RoiPixelCount = 0.0;
        }
    }

    public struct StackProfileValue
    {
        public double MeanValue;
        public double PixelCount;
        public double PixelSum;
        public double RoiArea;
        public double RoiPixelCount;
        public uint AxisIndex;
        public ulong LastROIState;
        public void Reset(uint theAxisIndex)
        {
            this.MeanValue = 0.0;
            this.PixelCount = 0.0;
            this.PixelSum = 0.0;
            this.RoiArea = 0.0;
            this.RoiPixelCount = 0.0;
            this.AxisIndex = theAxisIndex;
            this.LastROIState = 0;
        }
        /// <summary>
        /// Copies the five statistics and records the axis index and ROI state they were measured
        /// for. Reset clears the same fields and sets LastROIState to 0.
        /// </summary>
        public void Set(uint theAxisIndex, ulong theLastROIState, ROIStatistics Statistics)
        {
            this.MeanValue = Statistics.MeanValue;
            this.PixelCount = Statistics.PixelCount;
            this.PixelSum = Statistics.PixelSum;
            this.RoiArea = Statistics.RoiArea;
            this.RoiPixelCount = Statistics.RoiPixelCount;
            this.AxisIndex = theAxisIndex;
            this.LastROIState = theLastROIState;
        }
    }
}
