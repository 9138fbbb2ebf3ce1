// Working replacement of the host's data container wrapper (LMSDataContainerWrapper): the element
// wrappers handed out by the factory (images, sub-images sharing the parent's memory, collections),
// pixel memory access, attachments, time stamps and XML image properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace LMSDataContainerWrapper
{
    public interface IImage
    {
        /// <summary>A fresh, independent copy of the description.</summary>
        DMImageDescription GetImageDescription();
        /// <summary>Access to the pixel memory; the pointer addresses the first byte of this (sub-)image.</summary>
        MemoryAccess GetMemory(bool writeAccess);
        /// <summary>View on the same memory starting <paramref name="byteOffset"/> bytes further, read with <paramref name="description"/>.</summary>
        IImage GetSubImage(ulong byteOffset, DMImageDescription description);
    }

    /// <summary>
    /// Pointer to pixel memory. The memory is unmanaged and lives as long as its element, so the
    /// pointer stays valid; Dispose only ends this access.
    /// </summary>
    public unsafe class MemoryAccess : IDisposable
    {
        private byte* m_Ptr;

        internal MemoryAccess(byte* ptr) { m_Ptr = ptr; }

        public void* GetMemoryPtr() { return m_Ptr; }

        public void Dispose() { m_Ptr = null; }
    }

    /// <summary>
    /// Caller-owned wrapper of one container element (each GetElement call makes a new one).
    /// </summary>
    public class DMObject : IDisposable
    {
        internal readonly ElementRecord m_Record;

        internal DMObject(ElementRecord record) { m_Record = record; }

        public int ElementID { get { return m_Record.ID; } }
        public int GetElementID() { return m_Record.ID; }
        public string GetName() { return m_Record.Name; }

        /// <summary>Trigger-out settings of the acquisition that made this element (lines -1 = none).</summary>
        public DMTriggerOutValues TriggerOutValues
        {
            get { return m_Record.TriggerOutValues; }
            set { m_Record.TriggerOutValues = value; }
        }

        /// <summary>
        /// Fills <paramref name="attachment"/> with a copy of the stored attachment of the same type;
        /// false (and the object unchanged) when the element has none.
        /// </summary>
        public bool GetAttachment(object attachment)
        {
            object stored;
            lock (m_Record)
            {
                if (!m_Record.Attachments.TryGetValue(attachment.GetType(), out stored))
                    return false;
                CopyFields(stored, attachment);
            }
            return true;
        }

        /// <summary>
        /// Stores a copy of <paramref name="attachment"/> (replacing one of the same type); with
        /// <paramref name="notify"/> a PostMessage_DataContainerChange naming this element is posted.
        /// </summary>
        public void SetAttachment(object attachment, bool notify)
        {
            object copy = FormatterServices.GetUninitializedObject(attachment.GetType());
            CopyFields(attachment, copy);
            lock (m_Record)
            {
                m_Record.Attachments[attachment.GetType()] = copy;
            }
            if (notify)
                PostMessage_DataContainerChange.Post(m_Record.ID);
        }

        /// <summary>The wrapper holds no resources of its own; the element stays in the container.</summary>
        public void Dispose() { }

        /// <summary>Copies all instance fields; lists and cloneable values are copied, not shared.</summary>
        private static void CopyFields(object from, object to)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from)));
            }
        }

        private static object CopyValue(object value)
        {
            if (value is string || value == null)
                return value;
            if (value is IList && !(value is Array))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                    copy.Add(CopyValue(item));
                return copy;
            }
            ICloneable cloneable = value as ICloneable;
            return cloneable != null ? cloneable.Clone() : value;
        }
    }

    public class DMCollection : DMObject
    {
        internal DMCollection(ElementRecord record) : base(record) { }

        public bool HasTimeStamp() { return m_Record.TimeStamp.HasValue; }

        /// <summary>Start time of the collection; DateTime.MinValue when it has none.</summary>
        public DateTime GetTimeStamp() { return m_Record.TimeStamp ?? DateTime.MinValue; }
    }

    public class DMImage : DMObject, IImage
    {
        internal DMImage(ElementRecord record) : base(record) { }

        public DMImageDescription GetImageDescription()
        {
            return (DMImageDescription)m_Record.Description.Clone();
        }

        public unsafe MemoryAccess GetMemory(bool writeAccess)
        {
            return new MemoryAccess((byte*)m_Record.Memory);
        }

        public IImage GetSubImage(ulong byteOffset, DMImageDescription description)
        {
            return new SubImage(this, byteOffset, description);
        }

        /// <summary>Whether the image comes from a scanning acquisition (its properties carry scanner settings); null without properties.</summary>
        public bool? IsConfocalImage()
        {
            XmlDocument doc = m_Record.Properties;
            if (doc.DocumentElement == null || !doc.DocumentElement.HasChildNodes)
                return null;
            return doc.SelectSingleNode("//ScannerSetting") != null;
        }

        /// <summary>One time stamp (DateTime) per frame, in frame order.</summary>
        public ArrayList GetTimeStampList()
        {
            return GetTimeStampList(0, null, EDimIdentifier.EDimNone);
        }

        /// <summary>
        /// Time stamps along <paramref name="alongDim"/> from element <paramref name="start"/> on, with the
        /// other frame dimensions at <paramref name="fixedPositions"/> (0 where not given). EDimNone gives
        /// all frames. Empty when the dimension does not enumerate frames; shorter when stamps are missing.
        /// </summary>
        public ArrayList GetTimeStampList(int start, Dictionary<EDimIdentifier, ulong> fixedPositions, EDimIdentifier alongDim)
        {
            ArrayList list = new ArrayList();
            List<DateTime> stamps = m_Record.TimeStamps;
            DMImageDescription desc = m_Record.Description;
            if (alongDim == EDimIdentifier.EDimNone)
            {
                for (int i = start; i < stamps.Count; i++)
                    list.Add(stamps[i]);
                return list;
            }

            ulong baseFrame = 0, factor = 1, alongFactor = 0;
            uint alongCount = 0;
            for (int i = 2; i < desc.NumberOfDimensions; i++)
            {
                DMDimensionDescription d = desc.GetDimDescription(i);
                ulong pos;
                if (d.DimID == alongDim)
                {
                    alongFactor = factor;
                    alongCount = d.NumberOfElements;
                }
                else if (fixedPositions != null && fixedPositions.TryGetValue(d.DimID, out pos))
                {
                    baseFrame += Math.Min(pos, d.NumberOfElements - 1u) * factor;
                }
                factor *= d.NumberOfElements;
            }
            for (ulong e = (ulong)start; e < alongCount; e++)
            {
                ulong frame = baseFrame + e * alongFactor;
                if (frame < (ulong)stamps.Count)
                    list.Add(stamps[(int)frame]);
            }
            return list;
        }

        /// <summary>Time stamps of the frames whose position along <paramref name="dim"/> is <paramref name="position"/>.</summary>
        public ArrayList GetReducedTimeStampList(int start, EDimIdentifier dim, ulong position, bool unused)
        {
            ArrayList list = new ArrayList();
            DMImageDescription desc = m_Record.Description;
            ulong factor = 1, count = 1;
            for (int i = 2; i < desc.NumberOfDimensions; i++)
            {
                if (desc.GetDimDescription(i).DimID == dim)
                {
                    count = desc.GetDimDescription(i).NumberOfElements;
                    break;
                }
                factor *= desc.GetDimDescription(i).NumberOfElements;
            }
            List<DateTime> stamps = m_Record.TimeStamps;
            for (int f = start; f < stamps.Count; f++)
            {
                if (count <= 1 || ((ulong)f / factor) % count == position)
                    list.Add(stamps[f]);
            }
            return list;
        }
    }

    /// <summary>
    /// Part of an image (frame, channel, pair of frames...) on the parent's memory.
    /// </summary>
    public class SubImage : IImage
    {
        private readonly ulong m_Offset;
        private readonly DMImageDescription m_Description;

        internal SubImage(DMImage parent, ulong offset, DMImageDescription description)
        {
            Parent = parent;
            m_Offset = offset;
            m_Description = (DMImageDescription)description.Clone();
        }

        /// <summary>The root image the sub-image was cut from.</summary>
        public DMImage Parent { get; private set; }

        public DMImageDescription GetImageDescription()
        {
            return (DMImageDescription)m_Description.Clone();
        }

        public unsafe MemoryAccess GetMemory(bool writeAccess)
        {
            return new MemoryAccess((byte*)Parent.m_Record.Memory + m_Offset);
        }

        public IImage GetSubImage(ulong byteOffset, DMImageDescription description)
        {
            return new SubImage(Parent, m_Offset + byteOffset, description);
        }
    }

    /// <summary>
    /// The XML properties (metadata) of an image. Document is the element's own document: changes
    /// made to it are kept.
    /// </summary>
    public class XMLImageProperties
    {
        public XMLImageProperties(DMImage image)
        {
            Document = image.m_Record.Properties;
        }

        public XmlDocument Document { get; private set; }
    }
}
