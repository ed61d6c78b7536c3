/*
 * Runs queued callbacks one at a time on a single dedicated thread. QueueUserWorkItem enqueues a
 * callback, argument and handler under _lock and signals _mre. ThreadMain dequeues under the same
 * lock and runs the callback, then the handler, outside the lock; on an empty queue it resets _mre
 * and blocks. ExecuteUserWorkItem queues an item and blocks its caller until the handler fires or
 * the timeout passes. Stop sets a flag and wakes the thread, and items still queued when the loop
 * next checks the flag are never run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalbevio.Iris.ClientWrapper
{
    using System;
    using System.Threading;
    using Common.Logging;

    /// <summary>
    /// Passed to an item's completion handler, carrying back the callback and argument of the item
    /// that just ran.
    /// </summary>
    public class UserWorkItemEventArgs : EventArgs
    {
        public WaitCallback WaitCallback { get; set; }
        public Object Arg { get; set; }
    }

    public class WorkerThread
    {
        #region Private Fields
        private static readonly ILog _log = LogManager.GetLogger(typeof(WorkerThread));
        private Thread _thread;
        /// <summary>
        /// Each entry holds the callback in ValueA, the argument in ValueB.ValueA and the optional
        /// completion handler in ValueB.ValueB.
        /// </summary>
        private Queue<TypedPair<WaitCallback, TypedPair<Object, EventHandler<UserWorkItemEventArgs>>>> _userWorkItems;
        private Boolean _stop;
        private object _lock;
        /// <summary>
        /// Set by QueueUserWorkItem and Stop; reset by the worker only while holding _lock with the
        /// queue empty. That ordering means a Set made by a producer under the same lock cannot be
        /// lost before WaitOne.
        /// </summary>
        private ManualResetEvent _mre;
        private ThreadState _state;

        public enum ThreadState
        {
            NotStarted,
            Idle,
            Working,
            Finished
        }
        #endregion

        #region Constructor
        public WorkerThread(String name)
        {
            _userWorkItems = new Queue<TypedPair<WaitCallback, TypedPair<Object, EventHandler<UserWorkItemEventArgs>>>>();
            // The thread is created here but does not run until Start is called.
            _thread = new Thread(new ThreadStart(ThreadMain));
            _thread.Name = name;
            _state = ThreadState.NotStarted;
            _stop = false;
            _lock = new object();
            _mre = new ManualResetEvent(false);
            _mre.Reset();
        }
        #endregion

        #region Private Methods
        private void ThreadMain()
        {
            if (_log.IsTraceEnabled)
                _log.Trace(String.Format("ThreadMain: IN"));

            try
            {
                TypedPair<WaitCallback, TypedPair<Object, EventHandler<UserWorkItemEventArgs>>> pair;

                while (!_stop)
                {
                    lock (_lock)
                    {
                        if (_userWorkItems.Count != 0)
                        {
                            pair = _userWorkItems.Dequeue();
                        }
                        else
                        {
                            pair = null;
                            _mre.Reset();
                        }
                    }

                    if (pair != null)
                    {
                        try
                        {
                            // Status stays Working across consecutive items and returns to Idle
                            // only once the queue is empty.
                            _state = ThreadState.Working;
                            // A throwing callback is logged, and its handler below still runs, so
                            // an ExecuteUserWorkItem caller is released even when the work fails.
                            pair.ValueA(pair.ValueB.ValueA);
                        }
                        catch (Exception e)
                        {
                            _log.Error(String.Format("ThreadMain: Exception invoking work item"), e);
                        }

                        try
                        {
                            if (pair.ValueB.ValueB != null)
                                pair.ValueB.ValueB(this, new UserWorkItemEventArgs { WaitCallback = pair.ValueA, Arg = pair.ValueB.ValueA });
                        }
                        catch (Exception e)
                        {
                            _log.Error(String.Format("ThreadMain: Exception invoking callback"), e);
                        }

                        // Skips the wait so the next queued item is taken without blocking.
                        continue;
                    }

                    _state = ThreadState.Idle;
                    // Blocks until QueueUserWorkItem or Stop sets the event, then rechecks _stop.
                    _mre.WaitOne();
                }
            }
            catch (Exception e)
            {
                _log.Error(String.Format("ThreadMain: Loop Error"), e);
            }

            // Reached whether the loop ended through Stop or an error; from here
            // ExecuteUserWorkItem rejects new items.
            _state = ThreadState.Finished;

            if (_log.IsTraceEnabled)
                _log.Trace(String.Format("ThreadMain: OUT"));
        }
        #endregion

        #region Public Methods
        public void Start()
        {
            // Set before the thread runs, so an ExecuteUserWorkItem right after Start is accepted.
            _state = ThreadState.Idle;
            _thread.Start();
        }

        public ThreadPriority Priority
        {
            get
            {
                return _thread.Priority;
            }
            set
            {
                _thread.Priority = value;
            }
        }

        public void Join()
        {
            // Stop comes first so the join cannot hang on an idle wait; an item already running
            // still finishes.
            Stop();
            _thread.Join();
        }

        public Boolean Join(Int32 millisecondsTimeout)
        {
            Stop();
            // Returns false if the thread has not ended within the timeout.
            return _thread.Join(millisecondsTimeout);
        }

        public void Stop()
        {
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("Stop: IN"));

            _stop = true;
            _mre.Set();

            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("Stop: OUT"));
        }

        public void QueueUserWorkItem(WaitCallback callback)
        {
            QueueUserWorkItem(callback, null, null);
        }

        public void QueueUserWorkItem(WaitCallback callback, EventHandler<UserWorkItemEventArgs> handler)
        {
            QueueUserWorkItem(callback, null, handler);
        }

        public void QueueUserWorkItem(WaitCallback callback, Object arg)
        {
            QueueUserWorkItem(callback, arg, null);
        }

        public void QueueUserWorkItem(WaitCallback callback, Object arg, EventHandler<UserWorkItemEventArgs> handler)
        {
            lock (_lock)
            {
                _userWorkItems.Enqueue(new TypedPair<WaitCallback, TypedPair<Object, EventHandler<UserWorkItemEventArgs>>>(callback, new TypedPair<Object, EventHandler<UserWorkItemEventArgs>>(arg, handler)));
                _mre.Set();
            }
        }

        public void ExecuteUserWorkItem(WaitCallback callback, Int32 timeoutMs)
        {
            ExecuteUserWorkItem(callback, null, timeoutMs);
        }

        public void ExecuteUserWorkItem(WaitCallback callback, Object arg, Int32 timeoutMs)
        {
            if (Status == ThreadState.NotStarted)
            {
                throw new ArgumentException("Cannot execute work item if thread has not been started");
            }
            else if (Status == ThreadState.Finished)
            {
                throw new ArgumentException("Cannot execute work item if thread has not been stopped");
            }

            ManualResetEvent mre = new ManualResetEvent(false);
            // The handler only sets a per-call event, so an exception in the callback does not
            // reach this caller; the call returns normally.
            QueueUserWorkItem(callback, arg, delegate(Object o, UserWorkItemEventArgs a) { mre.Set(); });

            // Example: with timeoutMs 500 and the item queued behind a 2-second one, this throws
            // TimeoutException after 500 ms, and the item still runs later. Called from the worker
            // thread itself, the wait blocks the only thread that could run the item.
            bool success = mre.WaitOne(timeoutMs);
            if (!success)
            {
                throw new TimeoutException(string.Format("User Work Item failed to finish within the {0} ms timeout", timeoutMs));
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Counts only waiting items; an item being run has already been dequeued.
        /// </summary>
        public Int32 QueueCount
        {
            get
            {
                Int32 count;

                lock (_lock)
                {
                    count = _userWorkItems.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Read without the lock, so the value may trail the worker by a moment.
        /// </summary>
        public ThreadState Status
        {
            get
            {
                return _state;
            }
        }
        #endregion
    }
}
