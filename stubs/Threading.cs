// Stand-in for the maker's framework threading helpers (Seagull.Framework.Threading): a working
// replacement of the worker thread and message queue that PerformancePublisher uses.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Seagull.Framework.Threading
{
    public interface IThreadWorker
    {
        bool NeedsReset { get; }
        bool Initialize(TemplateThread context);
        bool Execute(TemplateThread context);
        bool Reset(TemplateThread context);
        bool Shutdown(TemplateThread context);
        void OnException(Exception ex);
    }

    /// <summary>
    /// Runs a worker on a background thread: Initialize once, then Execute each time a wait
    /// handle is signalled or SyncroTimeout passes, until shutdown or Execute returns false.
    /// </summary>
    public class TemplateThread
    {
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly List<WaitHandle> _waitHandles = new List<WaitHandle>();
        private Thread _thread;

        public TemplateThread()
        {
            SyncroTimeout = Timeout.InfiniteTimeSpan;
        }

        public IThreadWorker Worker { get; set; }

        public TimeSpan SyncroTimeout { get; set; }

        /// <summary>
        /// The handle that woke the last Execute; null after a time-out.
        /// </summary>
        public WaitHandle TriggeredHandle { get; private set; }

        public bool IsAlive
        {
            get { return _thread != null && _thread.IsAlive; }
        }

        /// <summary>
        /// Adds a handle that wakes the worker. The second argument is kept for the callers'
        /// signature; every handle is waited on alike.
        /// </summary>
        public void AddWaitHandle(WaitHandle handle, bool exclusive)
        {
            lock (_waitHandles)
            {
                _waitHandles.Add(handle);
            }
        }

        public bool Start()
        {
            if (Worker == null)
                return false;

            _shutdownEvent.Reset();
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Start();
            return true;
        }

        public void Stop(TimeSpan timeout)
        {
            _shutdownEvent.Set();
            if (_thread != null)
                _thread.Join(timeout);
        }

        public bool ShutdownSignaled()
        {
            return _shutdownEvent.WaitOne(0);
        }

        private void Run()
        {
            try
            {
                if (!Worker.Initialize(this))
                    return;

                while (true)
                {
                    WaitHandle[] handles;
                    lock (_waitHandles)
                    {
                        handles = new WaitHandle[_waitHandles.Count + 1];
                        handles[0] = _shutdownEvent;
                        _waitHandles.CopyTo(handles, 1);
                    }

                    int index = WaitHandle.WaitAny(handles, SyncroTimeout);
                    if (index == 0)
                        break;

                    TriggeredHandle = (index == WaitHandle.WaitTimeout) ? null : handles[index];
                    if (!Worker.Execute(this))
                    {
                        if (!(Worker.NeedsReset && Worker.Reset(this)))
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Worker.OnException(ex);
            }
            finally
            {
                Worker.Shutdown(this);
            }
        }
    }

    /// <summary>
    /// A thread-safe FIFO queue whose MessageAvailable handle is signalled while messages wait.
    /// </summary>
    public class ThreadMessageQueue<T> where T : class
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly ManualResetEvent _messageAvailable = new ManualResetEvent(false);

        public WaitHandle MessageAvailable
        {
            get { return _messageAvailable; }
        }

        public void Send(T message)
        {
            lock (_queue)
            {
                _queue.Enqueue(message);
                _messageAvailable.Set();
            }
        }

        /// <summary>
        /// Returns the oldest message, or null when the queue is empty.
        /// </summary>
        public T Receive()
        {
            lock (_queue)
            {
                if (_queue.Count == 0)
                {
                    _messageAvailable.Reset();
                    return null;
                }
                T message = _queue.Dequeue();
                if (_queue.Count == 0)
                    _messageAvailable.Reset();
                return message;
            }
        }

        public void Clear()
        {
            lock (_queue)
            {
                _queue.Clear();
                _messageAvailable.Reset();
            }
        }
    }
}
