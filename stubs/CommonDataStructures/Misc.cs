// Working replacement of the host's CommonDataStructures library (misc): experiment tree nodes over
// the data container, change descriptions and change helpers, the equality base class and the
// application environment.
using System;
using System.Collections;
using System.Collections.Generic;
using LMSDataContainerWrapper;
using SoftwarePatterns;

namespace CommonDataStructures
{
    /// <summary>Value of "something changed" entries; Object is the object that changed.</summary>
    public class ObjectChangeDescription
    {
        public ObjectChangeDescription(object changedObject)
        {
            Object = changedObject;
        }

        public object Object { get; private set; }
    }

    /// <summary>Owns a change entry on behalf of an owner object and fires it when the owner changes.</summary>
    public class ChangeHelper : IDisposable
    {
        private readonly object m_Owner;
        private readonly ISubject m_Subject;

        public ChangeHelper(object owner)
        {
            m_Owner = owner;
            m_Subject = SubjectManager.CreateSubject(owner.GetType().Name);
            SubjectEntry = m_Subject.CreateEntry("Changed", new ObjectChangeDescription(owner));
        }

        public ITSubjectEntry<ObjectChangeDescription> SubjectEntry { get; private set; }

        /// <summary>Signals a change of the owner (the entry's Status changes).</summary>
        public void ChangeSubjectEntry()
        {
            SubjectEntry.Value = new ObjectChangeDescription(m_Owner);
        }

        /// <summary>Releases the entry (it becomes invalid).</summary>
        public void Dispose()
        {
            m_Subject.Dispose();
        }
    }

    /// <summary>Base of value objects compared field by field.</summary>
    public abstract class EqualityBase
    {
        public abstract bool Equals(EqualityBase other);

        /// <summary>Common pre-check: other is not null and of the same runtime type.</summary>
        protected bool BaseEqualTest(EqualityBase other)
        {
            return !ReferenceEquals(other, null) && other.GetType() == GetType();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EqualityBase);
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }
    }

    public static class AppEnvironment
    {
        /// <summary>Default export directory: the user's documents folder.</summary>
        public static string GetDefaultSavePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    /// <summary>
    /// Node of the experiment tree: one data-container element. State, DataStatus and MemoryStatus
    /// are change entries of the element (a host bumps them, e.g. State.Value++, when the element's
    /// content, data or memory changes).
    /// </summary>
    public class DCNode
    {
        private readonly ISubject m_Subject;

        internal DCNode(int elementID)
        {
            ElementID = elementID;
            m_Subject = SubjectManager.CreateSubject("DCNode " + elementID);
            State = m_Subject.CreateEntry("State", 0u);
            DataStatus = m_Subject.CreateEntry("DataStatus", 0u);
            MemoryStatus = m_Subject.CreateEntry("MemoryStatus", 0u);
        }

        public int ElementID { get; private set; }
        public ITSubjectEntry<uint> State { get; private set; }
        public ITSubjectEntry<uint> DataStatus { get; private set; }
        public ITSubjectEntry<uint> MemoryStatus { get; private set; }

        /// <summary>Opens the element (a new caller-owned wrapper).</summary>
        public DMObject GetDataContainerElement()
        {
            return DataContainerClient.Instance().GetFactory().GetElement(ElementID);
        }

        /// <summary>Runtime type of the element wrapper (typeof(DMImage), typeof(DMCollection)).</summary>
        public Type Type
        {
            get { return GetDataContainerElement().GetType(); }
        }

        /// <summary>Description of an image element; null for other elements.</summary>
        public DMImageDescription ImageDescription
        {
            get
            {
                DMImage image = GetDataContainerElement() as DMImage;
                return image == null ? null : image.GetImageDescription();
            }
        }

        public DMTriggerOutValues TriggerOutValues
        {
            get { return GetDataContainerElement().TriggerOutValues; }
        }

        /// <summary>Acquisition time stamps (DateTime) of an image element; empty for others.</summary>
        public ArrayList TimeStampList
        {
            get
            {
                DMImage image = GetDataContainerElement() as DMImage;
                return image == null ? new ArrayList() : image.GetTimeStampList();
            }
        }
    }

    /// <summary>Access to the experiment tree of data-container elements.</summary>
    public static class ExperimentManager
    {
        private static readonly Dictionary<int, DCNode> s_Nodes = new Dictionary<int, DCNode>();

        /// <summary>Node of an element (the same object on every call); null if there is no such element.</summary>
        public static DCNode GetNode(int elementID)
        {
            if (elementID == 0)
                return null;
            try
            {
                if (DataContainerClient.Instance().GetFactory().GetElement(elementID) == null)
                    return null;
            }
            catch (DMException)
            {
                return null;
            }
            lock (s_Nodes)
            {
                DCNode node;
                if (!s_Nodes.TryGetValue(elementID, out node))
                {
                    node = new DCNode(elementID);
                    s_Nodes.Add(elementID, node);
                }
                return node;
            }
        }

        /// <summary>
        /// The element itself if it is of <paramref name="elementType"/>, otherwise its children of that
        /// type in creation order (with <paramref name="recursive"/> also those further down).
        /// </summary>
        public static List<DCNode> CreateInputList(int elementID, Type elementType, bool recursive)
        {
            List<DCNode> list = new List<DCNode>();
            DCNode node = GetNode(elementID);
            if (node == null)
                return list;
            if (elementType.IsAssignableFrom(node.Type))
            {
                list.Add(node);
                return list;
            }
            foreach (int childID in DataContainerClient.Instance().GetFactory().GetChildIDs(elementID))
            {
                DCNode child = GetNode(childID);
                if (child != null && elementType.IsAssignableFrom(child.Type))
                    list.Add(child);
                else if (child != null && recursive)
                    list.AddRange(CreateInputList(childID, elementType, true));
            }
            return list;
        }
    }
}
