// Working replacement of the host's data container wrapper (LMSDataContainerWrapper): the in-process
// data container (elements by int ID, unmanaged pixel memory, experiment tree links), its client and
// element factory, change messages, trigger-out values and the container exception.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using SoftwarePatterns;

namespace LMSDataContainerWrapper
{
    public class DMException : Exception
    {
        public DMException(string message) : base(message) { }
    }

    /// <summary>Trigger-out settings of an acquisition; output lines are -1 when unused.</summary>
    public class DMTriggerOutValues
    {
        public int OutTriggerOnSeriesStart { get; set; } = -1;
        public double OutTriggerOnStartDeltaTime { get; set; }
        public int OutTrigger { get; set; } = -1;
        public int SyncOutTriggerStartOffset { get; set; } = 1;
        public int SyncOutTriggerPulseCount { get; set; } = -1;
        public int SyncOutTriggerCycle { get; set; } = 1;
        public double SyncOutTriggerDeltaTime { get; set; }
        public int OutTriggerOnSeriesEnd { get; set; } = -1;
    }

    /// <summary>
    /// Posted (through MessageDecoupler) when elements are created or their attachments change.
    /// </summary>
    public class PostMessage_DataContainerChange : IPostMessage
    {
        public PostMessage_DataContainerChange(IEnumerable<int> ids)
        {
            IDTable = new List<int>(ids);
        }

        public static PostMessageEvent GetHandler()
        {
            return MessageDecoupler.GetHandler(typeof(PostMessage_DataContainerChange));
        }

        /// <summary>IDs of the changed elements.</summary>
        public List<int> IDTable { get; private set; }

        public void OnEventFired() { }

        internal static void Post(params int[] ids)
        {
            MessageDecoupler.PostMessage(new PostMessage_DataContainerChange(ids));
        }
    }

    /// <summary>Storage of one element (image or collection).</summary>
    internal class ElementRecord
    {
        public int ID;
        public int ParentID;
        public string Name;
        public List<int> Children = new List<int>();
        public Dictionary<Type, object> Attachments = new Dictionary<Type, object>();
        public DMTriggerOutValues TriggerOutValues = new DMTriggerOutValues();
        public XmlDocument Properties = new XmlDocument();
        public DateTime? TimeStamp;                 // collections
        public DMImageDescription Description;      // images (null for collections)
        public IntPtr Memory;                       // images: unmanaged, never moved
        public List<DateTime> TimeStamps = new List<DateTime>();

        public ElementRecord()
        {
            Properties.AppendChild(Properties.CreateElement("Data"));
        }
    }

    /// <summary>Process-wide client of the data container.</summary>
    public class DataContainerClient
    {
        private static readonly DataContainerClient s_Instance = new DataContainerClient();
        private readonly DMFactory m_Factory = new DMFactory();

        public static DataContainerClient Instance() { return s_Instance; }

        public DMFactory GetFactory() { return m_Factory; }
    }

    /// <summary>
    /// Creates and looks up container elements. IDs start at 1; 0 means "no element".
    /// </summary>
    public class DMFactory
    {
        private readonly Dictionary<int, ElementRecord> m_Elements = new Dictionary<int, ElementRecord>();
        private int m_LastID;

        /// <summary>
        /// A new caller-owned wrapper (DMImage or DMCollection) of element <paramref name="elementID"/>;
        /// null for 0, DMException for an unknown ID.
        /// </summary>
        public DMObject GetElement(int elementID)
        {
            if (elementID == 0)
                return null;
            ElementRecord r = Find(elementID);
            if (r.Description != null)
                return new DMImage(r);
            return new DMCollection(r);
        }

        /// <summary>ID of the parent element (0 for top-level elements).</summary>
        public int GetParentID(int elementID)
        {
            return Find(elementID).ParentID;
        }

        /// <summary>IDs of the child elements in creation order.</summary>
        public int[] GetChildIDs(int elementID)
        {
            lock (m_Elements)
            {
                return Find(elementID).Children.ToArray();
            }
        }

        /// <summary>Creates a collection (series/experiment node) under <paramref name="parentID"/> (0 = top level).</summary>
        public int CreateCollection(string name, int parentID, DateTime? timeStamp = null)
        {
            ElementRecord r = new ElementRecord { Name = name, TimeStamp = timeStamp };
            return Add(r, parentID);
        }

        /// <summary>Creates a 16-bit image; see the byte[] overload.</summary>
        public unsafe int CreateImage(DMImageDescription description, ushort[] pixels, string name, int parentID, DateTime[] timeStamps = null)
        {
            fixed (ushort* p = pixels)
            {
                return CreateImage(description, (byte*)p, 2, pixels.Length, name, parentID, timeStamps);
            }
        }

        /// <summary>
        /// Creates an image element from pixels and a description and returns its ID.
        /// When no dimension of the description has a MemoryIncrement, the pixels are laid out
        /// [frame][channel][y][x] (frames enumerate dimensions 2.. with the lower index fastest) and
        /// strides and channel offsets are filled in; otherwise the description's layout is used as is.
        /// <paramref name="timeStamps"/> holds one time per frame.
        /// </summary>
        public unsafe int CreateImage(DMImageDescription description, byte[] pixels, string name, int parentID, DateTime[] timeStamps = null)
        {
            fixed (byte* p = pixels)
            {
                return CreateImage(description, p, 1, pixels.Length, name, parentID, timeStamps);
            }
        }

        private unsafe int CreateImage(DMImageDescription description, byte* pixels, uint bytesPerSample, int count,
                                       string name, int parentID, DateTime[] timeStamps)
        {
            DMImageDescription desc = (DMImageDescription)description.Clone();
            ulong size = (ulong)count * bytesPerSample;
            bool hasLayout = false;
            for (int i = 0; i < desc.NumberOfDimensions; i++)
                hasLayout |= desc.GetDimDescription(i).MemoryIncrement.BytesInc != 0;
            if (!hasLayout)
            {
                uint stride = bytesPerSample;
                for (int i = 0; i < desc.NumberOfDimensions; i++)
                {
                    desc.GetDimDescription(i).MemoryIncrement.BytesInc = stride;
                    stride *= desc.GetDimDescription(i).NumberOfElements;
                    if (i == 1 || desc.NumberOfDimensions == 1)
                    {
                        for (int c = 0; c < desc.NumberOfChannels; c++)
                            desc.GetChannelDescription(c).MemoryOffset.BytesInc = (ulong)c * stride;
                        stride *= (uint)Math.Max(1, desc.NumberOfChannels);
                    }
                }
                if (size < stride)
                    throw new ArgumentException("The pixel array holds " + size + " bytes, the description needs " + stride + ".");
            }
            ElementRecord r = new ElementRecord { Name = name, Description = desc };
            r.Memory = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1));
            Buffer.MemoryCopy(pixels, (void*)r.Memory, size, size);
            if (timeStamps != null)
                r.TimeStamps.AddRange(timeStamps);
            return Add(r, parentID);
        }

        private int Add(ElementRecord r, int parentID)
        {
            lock (m_Elements)
            {
                if (parentID != 0)
                    Find(parentID).Children.Add(m_LastID + 1);
                r.ID = ++m_LastID;
                r.ParentID = parentID;
                m_Elements.Add(r.ID, r);
            }
            if (parentID != 0)
                PostMessage_DataContainerChange.Post(r.ID, parentID);
            else
                PostMessage_DataContainerChange.Post(r.ID);
            return r.ID;
        }

        private ElementRecord Find(int elementID)
        {
            ElementRecord r;
            lock (m_Elements)
            {
                if (!m_Elements.TryGetValue(elementID, out r))
                    throw new DMException("Element " + elementID + " does not exist.");
            }
            return r;
        }
    }
}
