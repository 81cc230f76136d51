namespace cytaVio.Licensing.Internal {
    using System;
    using System.Threading;
    using System.Collections.Generic;

    using cytaVio.Logging;

    /// <summary>
    /// Class that spins up a thread and executes funcs on this thread.
    /// This class helps to avoid race conditions when calling out to functions on the native licensing library
    /// from native threads.  Because callbacks registered with the licensing library can come in on arbitrary
    /// native threads, some API calls can mysteriously fail when these callbacks call back into the library API.
    /// This class uses work func chaining instead of blocking calling API threads to ensure that the API is
    /// not blocked while callbacks are executing.
    /// </summary>
    /// <remarks>
    /// To gracefully shut down the worker thread, this class can no longer be used.  Create a new instance of
    /// this class to spawn a new worker thread.
    /// </remarks>
    internal class WorkerThread : IDisposable {
        private const int DisposeWorkThreadJoinTimeoutMilliseconds = 5000;

        private static readonly DebugLogger Debug = Log.Debug(typeof(WorkerThread));

        private Queue<Action>   _workQueue;
        private object          _workQueueMonitor;
        private bool            _isWorkQueueShutDown;

        private object  _workThreadMutex;
        private Thread  _workThread;
        private bool    _isWorkThreadShutDown;

        public WorkerThread() {
            _workQueue        = new Queue<Action>();
            _workQueueMonitor = new object();

            _workThreadMutex = new object();
            // A single thread runs every job, so jobs never run concurrently with one another.
            _workThread      = new Thread(() => WorkThreadMain());

            _workThread.Start();
        }

        /// <summary>
        /// Enqueue a work function to be executed on the worker thread.
        /// </summary>
        /// <param name="workFunc">
        /// Function to execute on the worker thread.  This may not be null.
        /// </param>
        public void EnqueueWorkFunc(Action workFunc) {
            // Callers may not pass null, since null is reserved as the internal shutdown signal.
            if(null == workFunc) {
                throw new ArgumentNullException("Trying to enqueue a null work function");
            }

            EnqueueWorkFuncInternal(workFunc);
        }

        public void Dispose() {
            // Serializes Dispose calls so the thread is shut down at most once; later calls return
            // at once.
            lock(_workThreadMutex) {
                //Already cleaned up...
                if(_isWorkThreadShutDown) {
                    return;
                }

                //If we're trying to shut down the thread from the worker thread itself, just abort the thread
                if(_workThread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId) {
                    // The flag is set before Abort because Abort on the current thread throws and
                    // nothing after it runs.
                    _isWorkThreadShutDown = true;
                    _workThread.Abort();
                    return;
                }

                //Attempt to gracefully shut down the worker thread...
                bool wasShutdownRequestSent = false;
                try {
                    //Enqueue a null work function to indicate to the worker thread to exit
                    EnqueueWorkFuncInternal(null);
                    wasShutdownRequestSent = true;
                } catch(Exception e) {
                    Debug.LogError("Failed to request graceful shutdown of worker thread.  Aborting worker thread instead.  Exception details:");
                    Debug.LogException(e);
                }

                //Wait for the thread to exit...
                if(wasShutdownRequestSent) {
                    // A job that runs longer than 5000 ms keeps the sentinel from being reached;
                    // after that wait the thread is aborted.
                    if(false == _workThread.Join(DisposeWorkThreadJoinTimeoutMilliseconds)) {
                        Debug.LogError("Failed to join worker thread after requesting thread to shut down gracefully.  Aborting worker thread...");
                        _workThread.Abort();
                    }
                }
                //If we failed to gracefully shut down the worker thread, simply abort it...
                else {
                    _workThread.Abort();
                }

                _isWorkThreadShutDown = true;
            }
        }

        public void EnqueueWorkFuncInternal(Action workFunc) {
            lock(_workQueueMonitor) {
                if(_isWorkQueueShutDown) {
                    throw new InvalidOperationException("Trying to enqueue work function on worker thread that is shut down");
                }

                Debug.LogVerbose("Enqueuing work func...");

                // A null entry is the shutdown sentinel; it is queued like any job, so jobs
                // enqueued before it still run first, in FIFO order.
                _workQueue.Enqueue(workFunc);

                // PulseAll is called while the lock is held, so the waiting worker only resumes
                // after this method releases the lock.
                Monitor.PulseAll(_workQueueMonitor);

                Debug.LogVerbose("Finished enqueuing work func.");

                // The shutdown flag is set under the same lock as the enqueue, so no job can ever
                // be queued behind the sentinel and left unrun.
                if(null == workFunc) {
                    _isWorkQueueShutDown = true;
                    Debug.LogVerbose("Enqueued null work function.  Marking work queue as shut down so that no other work functions can be enqueued in the future.");
                }
            }
        }

        private Action DequeueWorkFunc() {
            lock(_workQueueMonitor) {
                // Loop rather than a single wait, because PulseAll wakes every waiter and the
                // queue must be rechecked before dequeuing.
                while(0 >= _workQueue.Count) {
                    Debug.LogVerbose("No work funcs in work func queue.  Waiting until a work func is queued...");

                    Monitor.Wait(_workQueueMonitor);

                    Debug.LogVerbose("Received signal that there may be a work func queued.  Checking...");
                }

                Debug.LogVerbose("Found a queued work func.  Dequeuing...");

                return _workQueue.Dequeue();
            }
        }

        private void WorkThreadMain() {
            try {
                while(true) {
                    Debug.LogVerbose("Dequeuing work func on worker thread...");

                    var workFunc = DequeueWorkFunc();

                    //If we're told to shut down, then exit the worker thread...
                    if(null == workFunc) {
                        Debug.LogVerbose("Got null work func.  Exiting worker thread.");
                        break;
                    }

                    Debug.LogVerbose("Executing work func on worker thread...");

                    workFunc();

                    Debug.LogVerbose("Finished executing work func on worker thread.");
                }
            } catch(ThreadAbortException e) {
                Debug.Log(LogLevel.Info, new {
                    Message = "Licensing worker thread aborted",
                    Exception = e
                });

                // Marks the queue shut down after an abort so later enqueues throw rather than
                // queue jobs no thread will run.
                lock(_workQueueMonitor) {
                    _isWorkQueueShutDown = true;
                }
            } catch(Exception e) {
                Debug.LogError(new {
                    Message = "Exception propagated to top-level of licensing worker thread",
                    Exception = e
                });

                Debug.Fail("Exception propagated to top-level of licensing worker thread");
            }
        }
    }
}
