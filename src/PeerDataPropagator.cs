/*
 * Sends queued dataset updates to every active peer on one background thread. QueueDataToPropagate
 * adds an item under a lock and signals an auto-reset event. The worker waits on either that event
 * or the shutdown event, drains the whole queue, pushes each item to each peer through a new
 * proxy, and disposes the item afterwards. The constructor starts the thread, so an instance
 * accepts work as soon as it is built. Shutdown sets a flag, signals the worker and waits up to
 * two seconds for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Diagnostics;
using Maestro.Library.Networking;


namespace Maestro.Service
{
    class PeerDataPropagator
    {
        #region Constructor

        public PeerDataPropagator()
        {
            _filterProperties["Peers.Source"] = MaestroService.ComputerGuid;

            // The array positions must match EVENT_SHUTDOWN and EVENT_PROPAGATE, because the index
            // that WaitAny returns is used directly in the switch.
            _waitHandles[EVENT_SHUTDOWN] = _shutdownEvent;
            _waitHandles[EVENT_PROPAGATE] = _propagateDataEvent;

            _threadPropagateData = new Thread(new ThreadStart(DoDataPropagation));
            // As a background thread it does not keep the process alive if Shutdown is never
            // called.
            _threadPropagateData.IsBackground = true;
            _threadPropagateData.Start();
        }

        #endregion Constructor

        #region Public Members

        public void QueueDataToPropagate(UpdateNetworkDataSetParameters parameters)
        {
            lock (_dataQueue)
            {
                _dataQueue.Enqueue(parameters);
            }

            // Several Sets before the worker wakes collapse into one signal, which is enough
            // because each wake drains the whole queue.
            _propagateDataEvent.Set();
        }

        public void Shutdown()
        {
            // Signal the shutdown event
            _shuttingDown = true;
            // The flag stops a worker that is between waits; the event wakes a worker that is
            // blocked in WaitAny.
            _shutdownEvent.Set();

            // Give the thread 2 sec to shutdown
            _threadPropagateData.Join(2000);
        }

        #endregion Public Members

        #region Private Members

        private void DoDataPropagation()
        {
            while (!_shuttingDown)
            {
                int index = WaitHandle.WaitAny(_waitHandles);
                switch (index)
                {
                    case EVENT_SHUTDOWN:
                        return;
                    case EVENT_PROPAGATE:
                        {
                            // This count, read outside the lock, is only a hint; the check under
                            // the lock below guards against the queue emptying in between.
                            while (_dataQueue.Count > 0)
                            {
                                UpdateNetworkDataSetParameters dataToPropagate = null;

                                lock (_dataQueue)
                                {
                                    if (_dataQueue.Count > 0)
                                    {
                                        dataToPropagate = _dataQueue.Dequeue();
                                    }
                                }

                                if (null != dataToPropagate)
                                {
                                    try
                                    {
                                        PropagateData(dataToPropagate);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (MaestroService.TraceLevelSwitch.TraceError)
                                        {
                                            Trace.TraceError("PeerDataPropagator.DoDataPropagation    Exception Message: {0}\n", ex.Message);
                                        }
                                    }
                                    finally
                                    {
                                        // Disposed whether or not sending succeeded, so the
                                        // propagator owns each item once it is queued.
                                        dataToPropagate.Dispose();
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        private void PropagateData(UpdateNetworkDataSetParameters dataToPropagate)
        {
            // The peer list is fetched again for every item, so peers that join or leave take
            // effect from the next item.
            StringCollection activePeerList = MaestroService.GetActivePeers(PeerIdentifierType.byName);
            {
                foreach (string peer in activePeerList)
                {
                    try
                    {
                        // A failing peer is traced and skipped without a retry; the remaining
                        // peers are still sent the same data.
                        PrintManagerProxy printManagerProxy = new PrintManagerProxy(peer, PrintManagerProxy.UserCredentials.LoggedInUser, false);
                        printManagerProxy.UpdateNetworkDataSet(dataToPropagate.NetworkDataSet, dataToPropagate.NetworkDataType, dataToPropagate.FilterProperties);
                    }
                    catch (Exception ex)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceError)
                        {
                            Trace.TraceError("PeerDataPropagator.PropagateData    Peer: {0}   Exception Message: {1}\n", peer, ex.Message);
                        }
                    }
                }
            }
        }

        #endregion Private Members

        #region Member Variables

        /// <summary>
        /// Indexes into _waitHandles; WaitAny returns the lowest signalled index, so shutdown wins
        /// when both events are set.
        /// </summary>
        private const int EVENT_SHUTDOWN = 0;
        private const int EVENT_PROPAGATE = 1;

        private Thread _threadPropagateData;

        private bool _shuttingDown = false;
        private Queue<UpdateNetworkDataSetParameters> _dataQueue = new Queue<UpdateNetworkDataSetParameters>();
        private EventWaitHandle[] _waitHandles = new EventWaitHandle[2];
        private AutoResetEvent _shutdownEvent = new AutoResetEvent(false);
        private AutoResetEvent _propagateDataEvent = new AutoResetEvent(false);
        Hashtable _filterProperties = new Hashtable();

        #endregion Member Variables
    }
}
