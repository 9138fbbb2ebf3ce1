using System;
using System.Collections;
using SoftwarePatterns;

namespace Quantification
{
    /// <summary>
    /// to inherit from ResultObject objects conatining a CommonDataStructures::IGraph (Graph)
    /// this class hold all observer bags that observes the concrete graph representation .
    /// </summary>
    /// <param name="QResults"> the quantification reults sets  </param>
    public class QuantificationResultsObserver : IDisposable
    {
        /// <summary>
        /// QResults must be a QuantificationResults. Otherwise the cast yields null and Register
        /// throws.
        /// </summary>
        public QuantificationResultsObserver(IQuantificationResults QResults)
        {
            m_Results = QResults as QuantificationResults;
            // this class is more a linker between the UI-Quantification-Quantification-Calculation model and less a user of a Quantification resutls. 
            // So the UI is not informed when Items are added or the Maximal calculationvalues has changed
            m_Observer = SubjectManager.CreateObserver("QuantificationResultsObserver");
            m_Observer.UpdateEvent += OnUpdate;
            m_Observer.Register(m_Results.SubjectEntry);

            // Builds the initial table at once instead of waiting for the first change
            // notification.
            UpdateTableResults();
        }

        private void OnUpdate(object source, EventArgs e)
        {
            // Reacts only to changes of the observed results, not to other entries reaching this
            // observer.
            if (m_Observer.HasEntryChanged(m_Results.SubjectEntry))
            {
                UpdateTableResults();
            }
        }

        /// <summary>
        /// Reconciles one object observer per graph result with the current result objects. The key
        /// is the selector values followed by the calculator name, for example "Ch1" + "R2" +
        /// "Mean" gives "Ch1R2Mean". A matching observer is kept and pointed at the current object,
        /// a new key gets a new observer, and observers whose key is gone are disposed.
        /// </summary>
        private void UpdateTableResults()
        {
            Hashtable oldResults = new Hashtable();

            foreach (DictionaryEntry entry in m_TableResults)
            {
                oldResults.Add(entry.Key, entry.Value);
            }
            m_TableResults.Clear();

            // Use the QResults to itereate over al ResultObjects an show all result objects holding graph objects which are not shown.
            ArrayList list = m_Results.GetAllResultObjects();
            foreach (ResultObject obj in list)
            {
                // Only results whose Object is a graph get an observer; all other result objects
                // are left out of the table.
                if (obj.Object is CommonDataStructures.IGraph)
                {
                    String key = String.Empty;

                    foreach (String selKey in obj.SelectorMap.Values)
                    {
                        key += selKey;
                    }
                    key += obj.CalculatorName;

                    if (oldResults.ContainsKey(key))
                    {
                        QuantificationResultObjectObserver myObserver = ((QuantificationResultObjectObserver) oldResults[key]);

                        // The result object behind a key may have been replaced, so the kept
                        // observer is retargeted instead of recreated.
                        myObserver.ObservedObject = obj;
                        m_TableResults.Add(key, oldResults[key]);
                        oldResults.Remove(key);
                    }
                    else
                    {
                        try
                        {
                            var tmpObserver = new QuantificationResultObjectObserver(obj, m_Results);
                            m_TableResults.Add(key, tmpObserver);
                        }
                        catch (Exception e)
                        {
                            // A failed observer is logged and left out; the other results are
                            // still processed.
                            SoftwarePatterns.LMSTrace.Exception(e);
                        }
                    }
                }
            }

            foreach (DictionaryEntry entry in oldResults)
            {
                QuantificationResultObjectObserver currObserver = entry.Value as QuantificationResultObjectObserver;

                if (currObserver != null)
                    currObserver.Dispose();
            }

        }

        /// <summary>
        /// Another Clean up method for own and kind of objects!
        /// </summary>
        public void Dispose()
        {
            if (m_TableResults != null)
            {
                foreach (QuantificationResultObjectObserver observer in m_TableResults.Values)
                {
                    observer.Dispose();
                }
            }

            if (m_Observer != null)
            {
                // The handler is detached before the observer is disposed, so no update reaches
                // this object afterwards.
                m_Observer.UpdateEvent -= OnUpdate;
                m_Observer.Dispose();
                m_Observer = null;
            }
        }

        protected IObserver m_Observer;

        protected QuantificationResults m_Results = null;

        protected Hashtable m_TableResults = new Hashtable();
    }

    /// <summary>
    /// Tjis node conatins the subject for the UI representation of the selection for Quantification
    /// object used only by Trace Server
    /// </summary>
    public sealed class QuantificationSubjectNode : SubjectNode
    {
        /// <summary>
        /// Use this property in order to get the only instance of this class.
        /// </summary>
        public static QuantificationSubjectNode Instance
        {
            // The single instance is created by the static field initializer, so every caller
            // shares the same display switches.
            get { return m_Instance; }
        }

        private QuantificationSubjectNode()
            : base("QuantificationSubjectNode")
        {
            InitializeEntries();
        }

        private static readonly QuantificationSubjectNode m_Instance = new QuantificationSubjectNode();

        private void InitializeEntries()
        {
            // Defaults: both selection kinds visible, range markers inactive but locked, data
            // picker inactive, measurement hidden, export flag false.
            ChannelRoiSelectionVisible =
                m_Subject.CreateEntry<bool>("ChannelRoiSelectionVisible", true);
            OtherGraphsSelectionVisible =
                m_Subject.CreateEntry<bool>("OtherGraphsSelectionVisible", true);

            RangeMarkerActiveState =
                m_Subject.CreateEntry<bool>("RangeMarkerActiveState", false);

            LockRangeMarkersState =
                    m_Subject.CreateEntry<bool>("LockRangeMarkersState", true);

            DataPickerActiveState =
                m_Subject.CreateEntry<bool>("DataPickerActiveState", false);

            MeasurementVisible =
                m_Subject.CreateEntry<bool>("MeasurementVisible", false);

            CVSExportInENEncoding =
                m_Subject.CreateEntry<bool>("CVSExportInENEncoding", false);

        }

        /// <summary>
        /// Shows the selection of results which are samples of a geometry element graphs (x, y value pair).
        /// </summary>
        public ITSubjectEntry<Boolean> ChannelRoiSelectionVisible;

        /// <summary>
        /// Shows the selection of other calculator results, which are any element graphs but not like x, y value pair.
        /// </summary>
        public ITSubjectEntry<Boolean> OtherGraphsSelectionVisible;

        /// <summary>
        /// Limits the selection range to all the graphs which refareces to the instance of the range marker class
        /// The value 'true' means the range marker is acitve.
        /// </summary>
        public ITSubjectEntry<Boolean> RangeMarkerActiveState;

        /// <summary>
        /// Specifies the state of the range marker lock functionality, which syncs the dedicated marker over all range marker instances. 
        /// Is the value true, then the markers (all instances) are synced and locked.
        /// </summary>
        public ITSubjectEntry<Boolean> LockRangeMarkersState;

        /// <summary>
        /// If the value is true, then the user is allowed to pick a data point over the quantification UI (Graph Viewer)
        /// and the value is in the range of the available data.
        /// If the value is not true, then the data selector has inactive behavior.
        /// </summary>
        public ITSubjectEntry<Boolean> DataPickerActiveState;

        /// <summary>
        /// The value shows the current state (true == visible ) of the measurement UI (graph viewer).
        /// </summary>
        public ITSubjectEntry<Boolean> MeasurementVisible;

        /// <summary>
        /// Holds the encoding flag ('true' == UTF-8 Unicode, 'false' == EN-coding) for the CVS file export.
        /// </summary>
        public ITSubjectEntry<Boolean> CVSExportInENEncoding;
    }

    public class PostMessage_QuantificationTimer : IPostMessage, IPostMessageFireControl
    {
        #region IPostMessageFireControl Members

        /// <summary>
        /// The first call starts the timer thread. After SwitchTimerOff the next call starts a new
        /// one. The lock makes the started thread's own call wait until s_Timer is assigned, so it
        /// starts no second timer.
        /// </summary>
        static public PostMessageEvent GetHandler()
        {
            lock (s_Lock)
            {
                if (s_Timer == null)
                    s_Timer = new QuantificationTimer();
            }

            return MessageDecoupler.GetHandler(typeof(PostMessage_QuantificationTimer));
        }

        static public void SwitchTimerOff()
        {
            // Dispose blocks until the timer thread has left its loop.
            if (s_Timer != null)
                s_Timer.Dispose();

            s_Timer = null;
        }

        public void Fire()
        {
            MessageDecoupler.PostMessage(this);
        }

        #endregion

        #region IPostMessage Members

        /// <summary>
        /// Runs when the posted message is handled. It wakes the timer, which is waiting for this
        /// before it fires again.
        /// </summary>
        public void OnEventFired()
        {
            if (s_Timer != null)
                s_Timer.OnMessageFired();
        }

        static private QuantificationTimer s_Timer;
        static private readonly object s_Lock = new object();
        #endregion
    }

    /// <summary>
    /// Background thread that repeatedly posts the calculation message while anyone is subscribed.
    /// It waits for each message to be handled before posting the next.
    /// </summary>
    public class QuantificationTimer : IDisposable
    {
        public QuantificationTimer()
        {
            m_Thread = new System.Threading.Thread(ThreadProc);
            m_Thread.Start();
        }

        ~QuantificationTimer()
        {
            try
            {
                Dispose(false);
            }
            catch
            {
            }
        }

        public void OnMessageFired()
        {
             m_Event.Set();
        }

        private void ThreadProc()
        {
            PostMessageEvent messageEvent = PostMessage_QuantificationTimer.GetHandler();
            while (!m_bShutdown)
            {
                // Clears any leftover signal from the previous round before the next message is
                // posted.
                m_Event.Reset();
                // Each round starts with 50 ms of sleep, so messages are posted at most about
                // every 50 ms.
                System.Threading.Thread.Sleep(50);
                if (messageEvent.HasEventSubscribers())
                {
                    Message.Fire();
                    if (!m_bShutdown)
                    {
                        // Waits up to 10 s for OnMessageFired. On a timeout it only logs and goes
                        // on with the next round.
                        if (m_Event.WaitOne(10000, false) == false)
                            DebugSystem.Trace("SP Calculation Fire Timeout!");
                    }

                }
                else
                {
                    // wait a while so that this thread doesn´t eat to much CPU
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                m_bShutdown = true;
                // Wakes a pending 10 s wait so the thread sees the shutdown flag without delay.
                m_Event.Set();
                // Blocks until the thread exits, which can take one sleep of up to about 150 ms.
                m_Thread.Join();
                m_Event.Close();
            }

        }

        #endregion
    
        System.Threading.Thread m_Thread;
        System.Threading.ManualResetEvent m_Event = new System.Threading.ManualResetEvent(false);
        PostMessage_QuantificationTimer Message = new PostMessage_QuantificationTimer();

        private bool m_bShutdown;
    }

}
