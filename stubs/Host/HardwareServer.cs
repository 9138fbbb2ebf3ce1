// Working replacement of the host's TCSLIB hardware state server (a device): a stand-in state tree
// whose ATL mode entry holds EATLUIMode.None (no hardware, no ATL mode) unless someone sets it.
using SoftwarePatterns;

namespace TCSLIB
{
    public enum EATLUIMode
    {
        None,
        ESTED
    }

    public static class HWServerConnection
    {
        public class ServerStateNode_Root
        {
            private static readonly ServerStateNode_Root s_Instance = new ServerStateNode_Root();

            public static ServerStateNode_Root Instance
            {
                get { return s_Instance; }
            }

            public AcquireNode Acquire { get; } = new AcquireNode();
        }

        public class AcquireNode
        {
            public ATLNode ATL { get; } = new ATLNode();
        }

        public class ATLNode : SubjectNode
        {
            public ATLNode()
                : base("ATL")
            {
                ATLMode = m_Subject.CreateEntry("ATLMode", (int)EATLUIMode.None);
            }

            /// <summary>
            /// Current ATL mode as (int)EATLUIMode.
            /// </summary>
            public ITSubjectEntry<int> ATLMode { get; private set; }
        }
    }
}
