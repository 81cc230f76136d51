using System;
using System.Threading;

namespace cytaVio.Licensing.Internal
{
	/// <summary>
	/// Singleton object that manages access to a <see cref="WorkerThread"/> instance
	/// for processing work requests scheduled by the licensing component code.
	/// </summary>
	internal sealed class LicensingWorkerThreadSingleton
	{
		/// <summary>
		/// Guards lazy creation of the singleton; it is separate from the per-instance mutex so
		/// getting the instance and counting references never share a lock.
		/// </summary>
		private static readonly object instanceCreateMutex = new object();
		private static LicensingWorkerThreadSingleton instance;
		private readonly object _workerThreadMutex;
		private int _workerThreadReferenceCount;
		private WorkerThread _workerThread;

		/// <summary>
		/// Get a worker thread handle corresponding to the licensing worker thread singleton instance.
		/// Each client of the worker thread singleton should get their own worker thread handle to ensure
		/// that the singleton's worker thread is transiently alive while the client's operation requests
		/// are being processed.
		/// </summary>
		/// <returns> Handle to singleton worker thread object. </returns>
		public static IWorkerThreadHandle GetWorkerThreadHandle()
		{
			// Each call creates a new handle and adds one reference, so each handle must be
			// disposed exactly once to let the worker thread stop.
			return new WorkerThreadHandle(Instance);
		}

		/// <summary>
		/// Licensing worker thread singleton instance.
		/// </summary>
		private static LicensingWorkerThreadSingleton Instance
		{
			get
			{
				// Locking on every access keeps two threads from each creating their own singleton
				// and splitting the reference count between them.
				lock (instanceCreateMutex)
				{
					if (instance == null)
					{
						instance = new LicensingWorkerThreadSingleton();
					}

					return instance;
				}
			}
		}

		/// <summary>
		/// Construct a new instance of a licensing worker thread singleton.
		/// </summary>
		private LicensingWorkerThreadSingleton()
		{
			_workerThreadMutex = new object();
			_workerThreadReferenceCount = 0;
			_workerThread = null;
		}

		/// <summary>
		/// Increment the reference count keeping track of the number of clients that
		/// have a requirement for the singleton worker thread.
		/// </summary>
		private void IncrementWorkerThreadReferenceCount()
		{
			lock (_workerThreadMutex)
			{
				++_workerThreadReferenceCount;

				// After an increment the count is always at least 1, so this check always passes;
				// the thread is created only on the change from zero clients to one.
				if (_workerThreadReferenceCount > 0)
				{
					if (_workerThread == null)
					{
						// Creating the thread inside the same lock means a handle never sees a
						// null thread between its increment and its first enqueue.
						_workerThread = new WorkerThread();
					}
				}
			}
		}

		/// <summary>
		/// Decrement the reference count keeping track of the number of clients that have
		/// a requirement for the singleton worker thread.
		/// </summary>
		private void DecrementWorkerThreadReferenceCount()
		{
			lock (_workerThreadMutex)
			{
				--_workerThreadReferenceCount;

				// The count is clamped at zero, so an extra decrement cannot push it negative and
				// delay the next thread creation.
				if (_workerThreadReferenceCount <= 0)
				{
					_workerThreadReferenceCount = 0;

					if (_workerThread != null)
					{
						try
						{
							// Dispose runs while the lock is held, so concurrent increments wait
							// until the old thread is fully stopped before a new one is created.
							_workerThread.Dispose();
							_workerThread = null;
						}
						catch (ThreadAbortException)
						{
							// Do not attempt to call Dispose() on ThreadAbortException as the resulting Join() will
							// just simply re-throw the ThreadAbortException.  Instead just let the worker thread
							// instance fall out of scope so that it gets finalized later.
							_workerThread = null;
							// The abort is rethrown so the thread keeps unwinding; the reference
							// is already cleared so the next client gets a fresh thread.
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Enqueue an asynchronous work function in the worker thread.
		/// </summary>
		/// <param name="workFunc"> Asynchronous work function to enqueue in the worker thread. </param>
		private void EnqueueWorkFunc(Action workFunc)
		{
			// Not locked and not null-checked; it depends on the caller holding a live handle,
			// which keeps the count above zero and the thread alive.
			_workerThread.EnqueueWorkFunc(workFunc);
		}

		/// <summary>
		/// Interface to access the worker thread singleton.  Each client of the worker thread singleton should
		/// get their own worker thread handle instance to ensure that the singleton's worker thread is transiently
		/// alive while the client's operation requests are being processed.
		/// </summary>
		public interface IWorkerThreadHandle : IDisposable
		{
			/// <summary>
			/// Enqueue an asynchronous work function in the worker thread.
			/// </summary>
			/// <param name="workFunc"> Asynchronous work function to enqueue in the worker thread. </param>
			void EnqueueWorkFunc(Action workFunc);
		}

		/// <summary>
		/// Object that provides access to a licensing worker thread singleton instance.  Each client of the worker
		/// thread singleton instance should get their own worker thread handle instance as the mechanism of keeping
		/// track of outstanding worker thread handles is reference counting.
		/// </summary>
		private class WorkerThreadHandle : IWorkerThreadHandle
		{
			private LicensingWorkerThreadSingleton _workerThreadSingleton;

			/// <summary>
			/// Construct a new worker thread handle instance.
			/// </summary>
			/// <param name="workerThreadSingleton"> Licensing worker thread singleton instance. </param>
			public WorkerThreadHandle(LicensingWorkerThreadSingleton workerThreadSingleton)
			{
				_workerThreadSingleton = workerThreadSingleton;
				workerThreadSingleton.IncrementWorkerThreadReferenceCount();
			}

			/// <summary>
			/// Enqueue an asynchronous work function in the worker thread.
			/// </summary>
			/// <param name="workFunc"> Asynchronous work function to enqueue in the worker thread. </param>
			public void EnqueueWorkFunc(Action workFunc)
			{
				// A disposed handle is rejected here, because its reference no longer counts and
				// the thread may already be gone.
				if (_workerThreadSingleton == null)
				{
					throw new InvalidOperationException(
						"Trying to enqueue work function using licensing worker thread " +
						"singleton worker thread handle that has already been disposed");
				}

				_workerThreadSingleton.EnqueueWorkFunc(workFunc);
			}

			/// <summary>
			/// Dispose of the worker thread handle.
			/// </summary>
			public void Dispose()
			{
				// Clearing the singleton reference makes a second Dispose do nothing, so one
				// handle can never decrement the count twice.
				if (_workerThreadSingleton != null)
				{
					_workerThreadSingleton.DecrementWorkerThreadReferenceCount();
					_workerThreadSingleton = null;
				}
			}
		}
	}
}
