// Working replacement of the host's CommonDataStructures library (attachments and events): the
// attachments stored with data-container elements (data fits, do-not-evaluate ranges, acquisition
// events, stack histograms), the hardware-settings reader, and acquisition event markers.
// The data container copies attachments field by field (DMObject.GetAttachment/SetAttachment).
using System;
using System.Collections.Generic;
using System.Xml;
using LMSDataContainerWrapper;

namespace CommonDataStructures
{
    public enum EventMarkerType
    {
        /// <summary>Trigger-out event of the acquisition settings.</summary>
        OutTrigger,
        /// <summary>Marker produced by the PSF calculator.</summary>
        Lambda
    }

    /// <summary>Event marker on the time axis of an acquisition.</summary>
    public class AcquisitionEvent : ICloneable
    {
        public class TimeInfo
        {
            /// <summary>Time in axis units.</summary>
            public double RelativeTime { get; set; }
        }

        private List<TimeInfo> m_ExtraTimeStamps = new List<TimeInfo>();

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Shows the marker only for the result of this name (null = all).</summary>
        public string ShowForResultName { get; set; }
        /// <summary>Absolute time (DateTime.ToFileTime).</summary>
        public long FileTime { get; set; }
        /// <summary>Position in axis units (seconds from the first time stamp).</summary>
        public double RelativeTime { get; set; }
        public EventMarkerType Type { get; set; }

        /// <summary>Additional time points of the event.</summary>
        public List<TimeInfo> ExtraTimeStamps
        {
            get { return m_ExtraTimeStamps; }
        }

        public object Clone()
        {
            AcquisitionEvent copy = (AcquisitionEvent)MemberwiseClone();
            copy.m_ExtraTimeStamps = new List<TimeInfo>();
            foreach (TimeInfo info in m_ExtraTimeStamps)
                copy.m_ExtraTimeStamps.Add(new TimeInfo { RelativeTime = info.RelativeTime });
            return copy;
        }
    }
}

namespace CommonDataStructures.Attachments
{
    /// <summary>One stored data fit: the fitted values at the x positions of its 1-D image.</summary>
    public class DataFitDescription
    {
        public DataFitDescription(string name, double[] values)
        {
            Name = name;
            Values = values;
        }

        public string Name { get; private set; }
        public double[] Values { get; private set; }
    }

    /// <summary>Data fits stored with a 1-D image (fit i belongs to channel i).</summary>
    public class DataFitAttachment
    {
        private List<DataFitDescription> m_DataFits;

        /// <param name="dataFits">The fits; null for an attachment to be filled by GetAttachment.</param>
        public DataFitAttachment(List<DataFitDescription> dataFits)
        {
            m_DataFits = dataFits;
        }

        public string Name
        {
            get { return "DataFit"; }
        }

        /// <summary>The fits (null when none).</summary>
        public List<DataFitDescription> ListDataFits
        {
            get { return m_DataFits; }
        }
    }

    /// <summary>Frame range that must not be evaluated for the channels in ChannelMask (e.g. bleach frames).</summary>
    public class DoNotEvaluateAttachment
    {
        private int m_StartPos;
        private int m_NumberOfFrames;
        private bool m_IsSequential;
        private LMSBitArray m_ChannelMask = new LMSBitArray(false);

        /// <summary>Key under which the attachment is stored on an axis.</summary>
        public string Name
        {
            get { return "DoNotEvaluate"; }
        }

        public int StartPos { get { return m_StartPos; } set { m_StartPos = value; } }
        /// <summary>Length of the range; 0 = a pause only.</summary>
        public int NumberOfFrames { get { return m_NumberOfFrames; } set { m_NumberOfFrames = value; } }
        public bool IsSequential { get { return m_IsSequential; } set { m_IsSequential = value; } }
        public LMSBitArray ChannelMask { get { return m_ChannelMask; } set { m_ChannelMask = value; } }
    }

    /// <summary>Acquisition events of an image or collection.</summary>
    public class AcquisitionEventsAttachment
    {
        private List<AcquisitionEvent> m_EventList = new List<AcquisitionEvent>();

        public List<AcquisitionEvent> EventList
        {
            get { return m_EventList; }
            set { m_EventList = value; }
        }
    }

    /// <summary>Marks an image whose x axis holds histogram counts.</summary>
    public class StackHistogramAttachment
    {
    }

    /// <summary>Reads the hardware settings stored in an image's XML properties.</summary>
    public class XMLAnalysator_HardwareSettings
    {
        private readonly XmlDocument m_Document;

        public XMLAnalysator_HardwareSettings(DMImage image)
        {
            m_Document = new XMLImageProperties(image).Document;
        }

        /// <summary>True if the properties hold an IsSequential attribute or element with value true/1.</summary>
        public bool GetIsSequential()
        {
            XmlNode node = m_Document.SelectSingleNode("//@IsSequential | //IsSequential");
            if (node == null)
                return false;
            string text = node.InnerText.Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
