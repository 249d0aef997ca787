/*
 * Collects performance reports and publishes their totals to six writable Windows performance
 * counters in one single-instance category. Callers post PerformanceMsg objects to a queue. A
 * TemplateThread drives this class as its worker: Initialize registers the queue's handle and
 * creates the category and counters, and Execute drains the queue. Each message is merged into a
 * running entry per ThreadID, and all entries are summed into the counters. Int32.MinValue marks a
 * field that was never reported. Stop halts the thread, drops queued and merged data, disposes the
 * counters and deletes the category.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Seagull.Framework.XML;
using Seagull.Framework.Threading;


namespace Maestro.Service
{
    /// <summary>
    /// One report of counter values. Every field except ThreadID starts at Int32.MinValue, which
    /// UpdateStats and UpdateCounters treat as not reported, so a sender sets only the fields it
    /// knows.
    /// </summary>
    internal class PerformanceMsg
    {
        /// <summary>
        /// ThreadID groups reports: UpdateStats keeps one running entry per distinct value, and a
        /// sender that never sets it reports under 0.
        /// </summary>
        private int m_threadId = 0;
        public int ThreadID
        {
            set { m_threadId = value; }
            get { return m_threadId; }
        }

        private int m_eventsTotal = Int32.MinValue;
        public int EventsTotal
        {
            set { m_eventsTotal = value; }
            get { return m_eventsTotal; }
        }

        private int m_eventsInTable = Int32.MinValue;
        public int EventsInTable
        {
            set { m_eventsInTable = value; }
            get { return m_eventsInTable; }
        }

        private int m_activeJobs = Int32.MinValue;
        public int ActiveJobs
        {
            set { m_activeJobs = value; }
            get { return m_activeJobs; }
        }

        private int m_jobsFinalizedTotal = Int32.MinValue;
        public int JobsFinalizedTotal
        {
            set { m_jobsFinalizedTotal = value; }
            get { return m_jobsFinalizedTotal; }
        }

        private int m_jobsFinalizedNotPurged = Int32.MinValue;
        public int JobsFinalizedNotPurged
        {
            set { m_jobsFinalizedNotPurged = value; }
            get { return m_jobsFinalizedNotPurged; }
        }

        private int m_threadsInPool = Int32.MinValue;
        public int ThreadsInPool
        {
            set { m_threadsInPool = value; }
            get { return m_threadsInPool; }
        }
    
        public PerformanceMsg()
        {
        }
        /// <summary>
        /// With a null rhs, CopyVitals returns at once and the copy keeps its defaults: ThreadID 0
        /// and every other field Int32.MinValue.
        /// </summary>
        public PerformanceMsg(PerformanceMsg rhs)
        {
            this.CopyVitals(rhs);
        }
        public void CopyVitals(PerformanceMsg rhs)
        {
            if (rhs == null)
            {
                return; // nothing to do
            }

            m_threadId = rhs.m_threadId;
            m_activeJobs = rhs.m_activeJobs;
            m_eventsInTable = rhs.m_eventsInTable;
            m_eventsTotal = rhs.m_eventsTotal;
            m_jobsFinalizedTotal = rhs.JobsFinalizedTotal;
            m_jobsFinalizedNotPurged = rhs.m_jobsFinalizedNotPurged;
            m_threadsInPool = rhs.ThreadsInPool;
        }
        /// <summary>
        /// Clear sets fields to zero, not Int32.MinValue, so after Clear every field counts as
        /// reported and can be added to. UpdateCounters relies on this for m_summer.
        /// </summary>
        public void Clear()
        {
            m_threadId = 0;
            m_activeJobs = 0;
            m_eventsInTable = 0;
            m_eventsTotal = 0;
            m_jobsFinalizedTotal = 0;
            m_jobsFinalizedNotPurged = 0;
            m_threadsInPool = 0;
        }
    }

    /// <summary>
    /// Summary description for PerformanceMonitor.
    /// </summary>
    internal class PerformancePublisher : Seagull.Framework.Threading.IThreadWorker
    {
        /// <summary>
        /// CreateCategories registers counters under these names and CreateCounter opens them by
        /// the same names, so the two sets of names must stay identical.
        /// </summary>
        private const string cnsCategory = "Printer Maestro Service";
        private const string cnsEventsTotal = "Total number of events";
        private const string cnsEventsInTable = "Number of events in table";
        private const string cnsActiveJobs = "Number of active jobs";
        private const string cnsJobsFinalizedTotal = "Total number of jobs finalized";
        private const string cnsJobsFinalizedNotPurged = "Number of jobs already finalized in the Jobs tables but not yet purged";
        private const string cnsThreadsInPool = "Threads remaining in threadpool";

        /// <summary>
        /// m_queue carries posted messages to the worker thread. m_stats holds one running entry
        /// per ThreadID. m_summer is scratch space for the totals written to the counters.
        /// </summary>
        private Seagull.Framework.Threading.ThreadMessageQueue<PerformanceMsg> m_queue;
        private List<PerformanceMsg> m_stats;
        private TemplateThread m_thread;
        private PerformanceMsg m_summer;

        private System.Diagnostics.PerformanceCounter m_eventsTotal;
        private System.Diagnostics.PerformanceCounter m_eventsInTable;
        private System.Diagnostics.PerformanceCounter m_activeJobs;
        private System.Diagnostics.PerformanceCounter m_jobsFinalizedTotal;
        private System.Diagnostics.PerformanceCounter m_jobsFinalizedNotPurged;
        private System.Diagnostics.PerformanceCounter m_threadsInPool;

        /// <summary>
        /// m_bEnabled records that TestEnabled has once created the category and counters.
        /// m_bCategoriesCreated lets CreateCategories skip its existence check.
        /// </summary>
        private bool m_bEnabled = false;
        private bool m_bCategoriesCreated = false;

        /// <summary>
        /// The instance is created at type initialization. The constructor only builds the queue
        /// and lists, so nothing is processed until Start is called.
        /// </summary>
        private static readonly PerformancePublisher m_Instance = new PerformancePublisher();

        /// <summary>
        /// Get the singleton instance of PerformancePublisher.
        /// </summary>
        /// <returns></returns>
        public static PerformancePublisher Instance { get { return m_Instance; } }

        /// <summary>
        /// This class is a singleton, the constructor should be private or protected.
        /// </summary>
        protected PerformancePublisher()
        {
            m_queue = new Seagull.Framework.Threading.ThreadMessageQueue<PerformanceMsg>();
            m_stats = new List<PerformanceMsg>();
            m_summer = new PerformanceMsg();
        }

        /// <summary>
        /// Create a thread and invoke it.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // A thread that is already running is left alone and counts as success.
            if (m_thread != null && m_thread.IsAlive)
            {
                return true;
            }

            // A new thread is built only when none exists, which is after construction or after
            // Stop, and this object is attached as its worker before it starts.
            if (m_thread == null)
            {
                m_thread = new Seagull.Framework.Threading.TemplateThread();
                if (m_thread == null)
                    return false;
                m_thread.Worker = this;
            }

            return m_thread.Start();
        }

        /// <summary>
        /// Clear the queue, and stop the thread.
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            if (m_thread == null)
            {
                return true; // nothing to do
            }

            if (m_thread.IsAlive)
            {
                // Waits up to five seconds for the thread to stop. Queued messages and per-thread
                // entries are then discarded, so totals start from nothing after the next Start.
                m_thread.Stop(new TimeSpan(0, 0, 5));
            }

            if (m_queue != null)
            {
                m_queue.Clear();
            }

            if (m_stats != null)
            {
                m_stats.Clear();
            }

            // Clearing the reference makes the next Start build a fresh thread.
            m_thread = null;

            // The counters are released, so the next Start creates them again in the category it
            // creates again.
            foreach (PerformanceCounter counter in new PerformanceCounter[] { m_eventsTotal, m_eventsInTable,
                m_activeJobs, m_jobsFinalizedTotal, m_jobsFinalizedNotPurged, m_threadsInPool })
            {
                if (counter != null)
                    counter.Dispose();
            }
            m_eventsTotal = m_eventsInTable = m_activeJobs = m_jobsFinalizedTotal = m_jobsFinalizedNotPurged = m_threadsInPool = null;

            // A successful delete also resets m_bCategoriesCreated, so the next Initialize creates
            // the category again.
            DeleteCategories();

            return true;
        }

        /// <summary>
        /// Post a result to the performance monitoring queue.
        /// </summary>
        /// <param name="result"></param>
        public void PostResult(PerformanceMsg result)
        {
            if (m_queue == null)
            {
                return;  // no queue
            }

            // PostResult only enqueues; the message is merged into the counters later, on the
            // worker thread. The object itself is queued and may be kept as a running entry, so
            // changes the caller makes to it later can show up in the totals.
            m_queue.Send(result);
        }

        /// <summary>
        /// This thread doesn't need to reset once it has been cancelled.
        /// </summary>
        public bool NeedsReset
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Prepare the thread.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool Initialize(TemplateThread context)
        {
            if (context == null)
              return false; // this should never happen.

            context.SyncroTimeout = new TimeSpan(0, 0, 1);
            // Execute compares TriggeredHandle against this same MessageAvailable handle to tell a
            // new message from any other wake-up.
            context.AddWaitHandle(m_queue.MessageAvailable, false);

            // If the category or counters cannot be made, false is returned to the thread and the
            // failure is traced.
            if (!CreateCategories())
            {
                return false;
            }

            if (!CreateCounters())
            {
                Trace.TraceWarning("PerformanceMonitor: Could not create Perf Counters.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Begin the thread.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool Execute(TemplateThread context)
        {
            if (context == null)
            {
                return false;
            }

            // TestEnabled guarantees that the counters exist before UpdateCounters writes to them.
            if (!TestEnabled())
            {
                return true; // we are not using the performance counters.
            }

            if (context.TriggeredHandle != m_queue.MessageAvailable)
            {
                return true; // could be a timeout condition, that's ok.
            }

            // Messages are drained until Receive returns null. The shutdown signal is checked only
            // once more than 20 messages have been processed since the last check, that is on the
            // 22nd message and then every 21 messages after that. On shutdown the method returns
            // false and leaves any remaining messages queued.
            int loops = 0;
            PerformanceMsg Msg = m_queue.Receive();
            while (Msg != null)
            {
                if (loops > 20 && context.ShutdownSignaled())
                {
                    return false;
                }

                if (loops > 20)
                    loops = 0;

                // The counters are rewritten after every message, not once per batch.
                UpdateStats(Msg);
                UpdateCounters();

                Msg = m_queue.Receive();

                loops++;
            }

            return true;
        }

        /// <summary>
        /// No need to reset this thread.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool Reset(TemplateThread context)
        {
            return false;
        }

        /// <summary>
        /// no special actions required.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool Shutdown(TemplateThread context)
        {
            return true;
        }

        public void OnException(Exception ex)
        {
        }

        /// <summary>
        /// bOn starts as true, so until creation succeeds every call tries again to create the
        /// category and counters. After one success, m_bEnabled makes later calls return at once.
        /// </summary>
        private bool TestEnabled()
        {
            bool bOn = true;

            if (m_bEnabled == bOn)
            {
                return bOn; // no change
            }

            if (bOn)
            {
                bOn = CreateCategories();
                bOn = bOn && CreateCounters();
            }

            m_bEnabled = bOn;

            return bOn;
        }

        /// <summary>
        /// Example: an entry for ThreadID 0 holds EventsTotal 5 and EventsInTable 9. A message with
        /// EventsTotal 1 and EventsInTable 7 leaves 6 and 7. Totals add up, while point-in-time
        /// values are replaced.
        /// </summary>
        private void UpdateStats(PerformanceMsg msg)
        {
            foreach (PerformanceMsg Stat in m_stats)
            {
                if (Stat.ThreadID == msg.ThreadID)
                {
                    // Only EventsTotal and JobsFinalizedTotal accumulate. An entry still at
                    // Int32.MinValue takes the first reported value instead of adding to the
                    // sentinel.
                    if (msg.EventsTotal != Int32.MinValue)
                    {
                        if (Stat.EventsTotal != Int32.MinValue)
                        {
                            Stat.EventsTotal += msg.EventsTotal;
                        }
                        else
                        {
                            Stat.EventsTotal = msg.EventsTotal;
                        }
                    }

                    if (msg.EventsInTable != Int32.MinValue)
                    {
                        Stat.EventsInTable = msg.EventsInTable;
                    }

                    if (msg.ActiveJobs != Int32.MinValue)
                    {
                        Stat.ActiveJobs = msg.ActiveJobs;
                    }

                    if (msg.JobsFinalizedTotal != Int32.MinValue)
                    {
                        if (Stat.JobsFinalizedTotal != Int32.MinValue)
                        {
                            Stat.JobsFinalizedTotal += msg.JobsFinalizedTotal;
                        }
                        else
                        {
                            Stat.JobsFinalizedTotal = msg.JobsFinalizedTotal;
                        }
                    }

                    if (msg.JobsFinalizedNotPurged != Int32.MinValue)
                    {
                        Stat.JobsFinalizedNotPurged = msg.JobsFinalizedNotPurged;
                    }

                    if (msg.ThreadsInPool != Int32.MinValue)
                    {
                        Stat.ThreadsInPool = msg.ThreadsInPool;
                    }

                    return;
                }
            }

            // The posted object itself becomes the running entry for its ThreadID; it is not
            // copied.
            m_stats.Add(msg); // we didnt find one, so add a new one.
        }

        private void UpdateCounters()
        {
            // Clearing first keeps earlier sums from carrying over. With no entries, the method
            // returns before writing, so the counters keep their previous values.
            m_summer.Clear();

            if (m_stats.Count == 0)
            {
                return;
            }

            // Each counter shows the sum over all thread entries; a field still at Int32.MinValue
            // was never reported and adds nothing.
            foreach (PerformanceMsg Stat in m_stats)
            {
                if (Stat.EventsTotal != Int32.MinValue)
                    m_summer.EventsTotal += Stat.EventsTotal;
                if (Stat.EventsInTable != Int32.MinValue)
                    m_summer.EventsInTable += Stat.EventsInTable;
                if (Stat.ActiveJobs != Int32.MinValue)
                    m_summer.ActiveJobs += Stat.ActiveJobs;
                if (Stat.JobsFinalizedTotal != Int32.MinValue)
                    m_summer.JobsFinalizedTotal += Stat.JobsFinalizedTotal;
                if (Stat.JobsFinalizedNotPurged != Int32.MinValue)
                    m_summer.JobsFinalizedNotPurged += Stat.JobsFinalizedNotPurged;
                if (Stat.ThreadsInPool != Int32.MinValue)
                    m_summer.ThreadsInPool += Stat.ThreadsInPool;
            }

            // RawValue sets each counter directly to the computed total. For example, entries with
            // EventsTotal 6 and 4 publish 10, and an entry still at Int32.MinValue adds nothing.
            m_eventsTotal.RawValue = m_summer.EventsTotal;
            m_eventsInTable.RawValue = m_summer.EventsInTable;
            m_activeJobs.RawValue = m_summer.ActiveJobs;
            m_jobsFinalizedTotal.RawValue = m_summer.JobsFinalizedTotal;
            m_jobsFinalizedNotPurged.RawValue = m_summer.JobsFinalizedNotPurged;
            m_threadsInPool.RawValue = m_summer.ThreadsInPool;
        }

        private bool CreateCategories()
        {
            // Once it has succeeded, the category check is not repeated until Stop deletes the
            // category.
            if (m_bCategoriesCreated)
            {
                return true;
            }

            try
            {
                // An existing category of this name is accepted without checking which counters it
                // holds.
                if (PerformanceCounterCategory.Exists(cnsCategory))
                {
                    m_bCategoriesCreated = true;
                    return true;
                }

                CounterCreationDataCollection counters = new CounterCreationDataCollection();

                // Add the first counter to the collection to be created.
                CounterCreationData counterData = new CounterCreationData();
                counterData.CounterName = cnsEventsTotal;
                counterData.CounterHelp = cnsEventsTotal;
                // NumberOfItems32 counters show the last raw value as it is, which suits totals
                // that are written whole.
                counterData.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData);

                //... same for others
                CounterCreationData counterData1 = new CounterCreationData();
                counterData1.CounterName = cnsEventsInTable;
                counterData1.CounterHelp = cnsEventsInTable;
                counterData1.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData1);

                CounterCreationData counterData2 = new CounterCreationData();
                counterData2.CounterName = cnsActiveJobs;
                counterData2.CounterHelp = cnsActiveJobs;
                counterData2.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData2);

                CounterCreationData counterData3 = new CounterCreationData();
                counterData3.CounterName = cnsJobsFinalizedTotal;
                counterData3.CounterHelp = cnsJobsFinalizedTotal;
                counterData3.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData3);

                CounterCreationData counterData4 = new CounterCreationData();
                counterData4.CounterName = cnsJobsFinalizedNotPurged;
                counterData4.CounterHelp = cnsJobsFinalizedNotPurged;
                counterData4.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData4);

                CounterCreationData counterData5 = new CounterCreationData();
                counterData5.CounterName = cnsThreadsInPool;
                counterData5.CounterHelp = cnsThreadsInPool;
                counterData5.CounterType = PerformanceCounterType.NumberOfItems32;
                counters.Add(counterData5);

                // The category is created as single-instance, which is why CreateCounter opens
                // counters without an instance name. If creation throws, for example for lack of
                // administrative rights, the catch traces it and returns false.
                PerformanceCounterCategory.Create(cnsCategory, "Printer Maestro Service Performance Indicators",
                    System.Diagnostics.PerformanceCounterCategoryType.SingleInstance, counters);

                m_bCategoriesCreated = true;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("PerformanceMonitor: Unable to create Performance Categories: " + ex.Message);
                return false;
            }
            return true;
        }

        private void DeleteCategories()
        {
            try
            {
                // With no category there is nothing to delete, and m_bCategoriesCreated is left as
                // it is.
                if (!PerformanceCounterCategory.Exists(cnsCategory))
                {
                    return;
                }

                PerformanceCounterCategory.Delete(cnsCategory);
                m_bCategoriesCreated = false;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("PerformanceMonitor: Unable to remove Performance Categories: " + ex.Message);
            }
        }

        /// <summary>
        /// Only counters that are still null are created, so a retry keeps the ones already made.
        /// The result is true only when all six exist.
        /// </summary>
        private bool CreateCounters()
        {
            if (m_eventsTotal == null)
                m_eventsTotal = CreateCounter(cnsEventsTotal);
            if (m_eventsInTable == null)
                m_eventsInTable = CreateCounter(cnsEventsInTable);

            if (m_activeJobs == null)
                m_activeJobs = CreateCounter(cnsActiveJobs);
            if (m_jobsFinalizedTotal == null)
                m_jobsFinalizedTotal = CreateCounter(cnsJobsFinalizedTotal);
            if (m_jobsFinalizedNotPurged == null)
                m_jobsFinalizedNotPurged = CreateCounter(cnsJobsFinalizedNotPurged);

            if (m_threadsInPool == null)
                m_threadsInPool = CreateCounter(cnsThreadsInPool);

            return (m_eventsTotal != null && m_eventsInTable != null && m_activeJobs != null &&
                    m_jobsFinalizedTotal != null && m_jobsFinalizedNotPurged != null && m_threadsInPool != null);
        }
        private PerformanceCounter CreateCounter(string sName)
        {
            // Passing false for readOnly opens the counter writable, so RawValue can be set; "."
            // selects the local machine.
            PerformanceCounter obj = new PerformanceCounter(cnsCategory, sName, false);
            obj.MachineName = ".";
            return obj;
        }
    }
}
