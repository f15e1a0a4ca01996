/*
 * Runs CPU-heavy work on background threads. MulticoreWorkerBase owns one thread that keeps
 * calling Process until Process returns false, the stop callback returns true, or an exception is
 * traced; a ManualResetEvent gates each pass to allow suspend and resume. MulticoreWorkerSet
 * splits a collection into contiguous chunks, one per chosen core, hands each chunk to a
 * factory-made worker and starts it. Reset stops and disposes the previous workers before building
 * new ones, and Clear or Dispose tears them down. Suspend, Resume and IsRunning read the current
 * worker list once into a local before fanning out over it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Represents a base item that can be processed in a thread
    /// </summary>
    public abstract class MulticoreWorkerBase : IDisposable
    {
        /// <summary>
        /// Starts signaled, so a new worker runs at once; Reset pauses the loop before the next
        /// Process call and Set lets it continue. Stop nulls this field, after which Suspend and
        /// Resume do nothing.
        /// </summary>
        private ManualResetEvent suspendHandle;
        private Thread thread;

        public bool IsRunning
        {
            get;
            private set;
        }

        public Func<bool> StopCallback
        {
            get;
            private set;
        }

        protected MulticoreWorkerBase(Func<bool> stopCallback)
        {
            suspendHandle = new ManualResetEvent(true);
            // A null callback becomes one that never asks to stop, so the loop can invoke it
            // without a null check.
            StopCallback = stopCallback ?? new Func<bool>(() => false);
        }

        /// <summary>
        /// Executed at the start of the thread
        /// </summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// Executed at the end of the thread
        /// </summary>
        protected virtual void OnCompleted()
        {
        }

        /// <summary>
        /// Processes an item: it should take care about intensive
        /// operations, such as reading a file and parsing its content
        /// returns false to break the loop and terminate the thread
        /// </summary>
        protected abstract bool Process();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Start()
        {
            // A repeated Start is ignored while a thread exists; after Stop the field is null
            // again but the handle is gone, so a new thread would run only OnStart and
            // OnCompleted.
            if (thread != null)
            {
                return;
            }

            IsRunning = true;
            thread = new Thread(() =>
            {
                OnStart();
                try
                {
                    // Copied so that a Stop nulling the field during the loop cannot turn the
                    // WaitOne call into a null dereference.
                    var suspendHandle = this.suspendHandle;
                    if (suspendHandle != null)
                    {
                        while (suspendHandle.WaitOne() && !StopCallback.Invoke())
                        {
                            if (!this.Process())
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the loop are traced and not rethrown, so the thread ends
                    // normally; OnStart runs outside the try and is not covered.
                    MHStackTrace.Instance.Trace(ex);
                }
                finally
                {
                    // OnCompleted runs before IsRunning turns false, so a caller seeing false
                    // knows completion work has finished.
                    OnCompleted();
                    IsRunning = false;
                }
            })
            {
                // Background threads do not keep the process alive when the application exits.
                Name = GetType().ToString(),
                IsBackground = true
            };
            thread.Start();
        }

        public void Stop()
        {
            // Stop does not wait for the thread to finish; it only releases any suspended wait and
            // disposes the event.
            if (Interlocked.Exchange(ref thread, null) != null) // Only dispose the first time Stop is executed
            {
                var suspendHandle = this.suspendHandle;
                this.suspendHandle = null;
                if (suspendHandle != null)
                {
                    suspendHandle.Set(); // a suspended thread would otherwise wait on the disposed handle forever
                    suspendHandle.Dispose();
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Suspend()
        {
            var suspendHandle = this.suspendHandle;
            if (suspendHandle != null)
            {
                suspendHandle.Reset();
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Resume()
        {
            var suspendHandle = this.suspendHandle;
            if (suspendHandle != null)
            {
                suspendHandle.Set();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        #endregion
    }

    /// <summary>
    /// T must be a reference type; the set owns every worker it creates and disposes them on Reset,
    /// Clear or Dispose.
    /// </summary>
    public class MulticoreWorkerSet<T> : IDisposable where T : class
    {
        private List<MulticoreWorkerBase> workerList;

        /// <summary>
        /// Create a set of worker's items, also named thread-items
        /// </summary>
        /// <param name="collection">The collection to be distributed among the thread-items</param>
        /// <param name="isMulticoreSupport">true for multicore, false for a specific thread</param>
        /// <param name="itemFactory">The worker-item object factory</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
        public MulticoreWorkerSet(IEnumerable<T> collection, bool isMulticoreSupport, Func<IEnumerable<T>, MulticoreWorkerBase> itemFactory)
        {
            IsMulticoreSupport = isMulticoreSupport;
            ItemFactory = itemFactory;
            if (collection != null)
            {
                ResetInternal(collection);
            }
        }

        public MulticoreWorkerSet(Func<IEnumerable<T>, MulticoreWorkerBase> itemFactory)
            : this(null, true, itemFactory)
        {
        }

        public bool IsMulticoreSupport
        {
            get;
            set;
        }

        private Func<IEnumerable<T>, MulticoreWorkerBase> ItemFactory
        {
            get;
            set;
        }

        public IEnumerable<MulticoreWorkerBase> Workers
        {
            get { return workerList; }
        }

        public bool IsRunning
        {
            get
            {
                var list = workerList;
                return (list != null) && list.Any(item => item.IsRunning);
            }
        }

        public void Reset(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            ResetInternal(collection);
        }

        private void ResetInternal(IEnumerable<T> collection)
        {
            var cores = 1;
            var itemCount = collection.Count();

            // TryParse sets cores to 0 on failure, so a missing or non-numeric variable is reset
            // to one core; without multicore support cores stays 1.
            if (IsMulticoreSupport && int.TryParse(Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"), out cores) == false)
            {
                cores = 1;
            }

            // Leaves one processor free and makes no more workers than items: 8 processors and 5
            // items give min(7, 5) = 5. With two processors no clamp applies, so one item yields
            // two workers, the second given an empty list.
            if (cores > 2)
                cores = Math.Min(cores - 1, itemCount);

            // A 32-bit operating system always gets a single worker.
            if (!Environment.Is64BitOperatingSystem)
            {
                cores = 1;
            }

            // Keeps cores at least 1 when the collection is empty or the variable is zero or
            // negative, so the division below cannot divide by zero.
            cores = Math.Max(1, cores);

            // Ceiling division: 10 items over 3 cores gives length 4, so chunks of 4, 4 and 2.
            var length = (itemCount + cores - 1) / cores;

            // Detached atomically, so readers see either the old full list or null; the later
            // Dispose calls Stop again, which the Exchange in Stop turns into a no-op.
            var workers = Interlocked.Exchange(ref workerList, null);
            if (workers != null)
            {
                foreach (var worker in workers)
                {
                    worker.Stop();
                    worker.Dispose();
                }
            }

            // An empty collection leaves workerList null, so IsRunning is false and Suspend and
            // Resume return early.
            if (collection.Any())
            {
                workerList = new List<MulticoreWorkerBase>();

                for (var i = 0; i < cores; i++)
                {
                    // The source is enumerated again for Count, Any and each chunk, so it must
                    // yield the same sequence every time; ToList gives each worker its own fixed
                    // chunk.
                    var item = ItemFactory(collection.Skip(i * length).Take(length).ToList());
                    item.Start();
                    workerList.Add(item);
                }
            }
        }

        public void Suspend()
        {
            var list = workerList;
            if (list == null)
            {
                return;
            }

            foreach (var worker in list)
            {
                worker.Suspend();
            }
        }

        public void Resume()
        {
            var list = workerList;
            if (list == null)
            {
                return;
            }

            foreach (var worker in list)
            {
                worker.Resume();
            }
        }

        public void Clear()
        {
            // Same detach as in Reset, but only Dispose is called since it already runs Stop;
            // threads are not awaited.
            var workers = Interlocked.Exchange(ref workerList, null);
            if (workers != null)
            {
                foreach (var worker in workers)
                {
                    worker.Dispose();
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(false) does nothing, as the class has no finalizer and no unmanaged state of its
        /// own.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }

        #endregion
    }
}
