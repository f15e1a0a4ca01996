// Stands in for the dispatcher part of the WindowsBase assembly (System.Windows.Threading and
// System.Windows.IWeakEventListener), which does not run this code under Mono: one work queue per
// thread, run in priority order (first in, first out within a priority) by Dispatcher.Run on the
// owning thread. Only the members the library calls are here.

namespace System.Windows
{
    /// <summary>
    /// A listener that receives events through a weak reference.
    /// </summary>
    public interface IWeakEventListener
    {
        bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e);
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Threading;

    /// <summary>
    /// The order in which queued work runs; higher values run first, Inactive never runs.
    /// </summary>
    public enum DispatcherPriority
    {
        Invalid = -1,
        Inactive = 0,
        SystemIdle = 1,
        ApplicationIdle = 2,
        ContextIdle = 3,
        Background = 4,
        Input = 5,
        Loaded = 6,
        Render = 7,
        DataBind = 8,
        Normal = 9,
        Send = 10,
    }

    /// <summary>
    /// The work queue of one thread.
    /// </summary>
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher current;

        private readonly Thread thread = Thread.CurrentThread;
        private readonly Queue<DispatcherOperation>[] queues = new Queue<DispatcherOperation>[(int)DispatcherPriority.Send + 1];
        private readonly object sync = new object();
        private volatile bool hasShutdownStarted;
        private volatile bool hasShutdownFinished;

        private Dispatcher()
        {
            for (int i = 0; i < this.queues.Length; i++)
            {
                this.queues[i] = new Queue<DispatcherOperation>();
            }
        }

        /// <summary>
        /// Gets the dispatcher of the calling thread, creating it on first use.
        /// </summary>
        public static Dispatcher CurrentDispatcher
        {
            get
            {
                if (current == null)
                {
                    current = new Dispatcher();
                }

                return current;
            }
        }

        public bool HasShutdownStarted
        {
            get { return this.hasShutdownStarted; }
        }

        public bool HasShutdownFinished
        {
            get { return this.hasShutdownFinished; }
        }

        /// <summary>
        /// Runs the queue of the calling thread's dispatcher until it is shut down.
        /// </summary>
        public static void Run()
        {
            CurrentDispatcher.Pump();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == this.thread;
        }

        public void VerifyAccess()
        {
            if (!this.CheckAccess())
            {
                throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
            }
        }

        /// <summary>
        /// Runs the delegate on this dispatcher's thread and returns its result; on the owning thread it
        /// runs at once. The delegate's own exception is rethrown. Returns null when the dispatcher shut
        /// down before the work ran.
        /// </summary>
        public object Invoke(Delegate method, params object[] args)
        {
            return this.Send(DispatcherPriority.Send, method, args).GetResult();
        }

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            return this.Post(DispatcherPriority.Normal, method, args);
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            return this.Post(priority, method, new object[0]);
        }

        public DispatcherOperation BeginInvoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            return this.Post(priority, method, args);
        }

        /// <summary>
        /// Ends Run once the running work item returns; work still queued is aborted.
        /// </summary>
        public void InvokeShutdown()
        {
            lock (this.sync)
            {
                this.hasShutdownStarted = true;
                Monitor.PulseAll(this.sync);
            }
        }

        /// <summary>
        /// Runs the work synchronously: at once on the owning thread, otherwise queued and waited for.
        /// </summary>
        internal DispatcherOperation Send(DispatcherPriority priority, Delegate method, object[] args)
        {
            var operation = new DispatcherOperation(priority, method, args) { HasWaiter = true };
            if (this.CheckAccess())
            {
                operation.Execute();
            }
            else
            {
                this.Enqueue(operation);
                operation.Wait();
            }

            return operation;
        }

        private DispatcherOperation Post(DispatcherPriority priority, Delegate method, object[] args)
        {
            var operation = new DispatcherOperation(priority, method, args);
            this.Enqueue(operation);
            return operation;
        }

        private void Enqueue(DispatcherOperation operation)
        {
            if (operation.Priority <= DispatcherPriority.Invalid || operation.Priority > DispatcherPriority.Send)
            {
                throw new ArgumentOutOfRangeException("priority");
            }

            lock (this.sync)
            {
                if (!this.hasShutdownStarted)
                {
                    this.queues[(int)operation.Priority].Enqueue(operation);
                    Monitor.PulseAll(this.sync);
                    return;
                }
            }

            operation.Abort();
        }

        private void Pump()
        {
            while (true)
            {
                DispatcherOperation operation = null;
                lock (this.sync)
                {
                    while (!this.hasShutdownStarted && (operation = this.Dequeue()) == null)
                    {
                        Monitor.Wait(this.sync);
                    }
                }

                if (operation == null)
                {
                    break;
                }

                try
                {
                    operation.Execute();
                }
                catch (Exception ex)
                {
                    // Work nobody waits for has nobody to hand its failure to: it is reported and
                    // the loop goes on.
                    Trace.TraceError("Unhandled exception on dispatcher thread {0}: {1}", this.thread.Name, ex);
                }
            }

            var pending = new List<DispatcherOperation>();
            lock (this.sync)
            {
                foreach (var queue in this.queues)
                {
                    pending.AddRange(queue);
                    queue.Clear();
                }

                this.hasShutdownFinished = true;
            }

            pending.ForEach(operation => operation.Abort());
        }

        private DispatcherOperation Dequeue()
        {
            for (int i = (int)DispatcherPriority.Send; i > (int)DispatcherPriority.Inactive; i--)
            {
                if (this.queues[i].Count > 0)
                {
                    return this.queues[i].Dequeue();
                }
            }

            return null;
        }
    }

    /// <summary>
    /// A work item queued on a dispatcher.
    /// </summary>
    public sealed class DispatcherOperation
    {
        private readonly Delegate method;
        private readonly object[] args;
        private ExceptionDispatchInfo exception;
        private bool isDone;

        internal DispatcherOperation(DispatcherPriority priority, Delegate method, object[] args)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            this.Priority = priority;
            this.method = method;
            this.args = args ?? new object[0];
        }

        /// <summary>
        /// Raised on the dispatcher's thread after the work ran without an exception.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Gets the value the delegate returned (null until it ran).
        /// </summary>
        public object Result { get; private set; }

        internal DispatcherPriority Priority { get; private set; }

        internal bool HasWaiter { get; set; }

        internal bool IsAborted { get; private set; }

        /// <summary>
        /// Runs the work; an exception of work nobody waits for is thrown on.
        /// </summary>
        internal void Execute()
        {
            try
            {
                this.Result = this.method.DynamicInvoke(this.args);
            }
            catch (Exception ex)
            {
                // The delegate's own exception, not the reflection wrapper around it.
                var invocationException = ex as TargetInvocationException;
                this.exception = ExceptionDispatchInfo.Capture((invocationException != null && ex.InnerException != null) ? ex.InnerException : ex);
            }

            this.SetDone();
            if (this.exception == null)
            {
                var handler = this.Completed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            else if (!this.HasWaiter)
            {
                this.exception.Throw();
            }
        }

        internal void Abort()
        {
            this.IsAborted = true;
            this.SetDone();
        }

        internal void Wait()
        {
            lock (this)
            {
                while (!this.isDone)
                {
                    Monitor.Wait(this);
                }
            }
        }

        /// <summary>
        /// Returns the result, or rethrows the delegate's exception.
        /// </summary>
        internal object GetResult()
        {
            if (this.exception != null)
            {
                this.exception.Throw();
            }

            return this.Result;
        }

        private void SetDone()
        {
            lock (this)
            {
                this.isDone = true;
                Monitor.PulseAll(this);
            }
        }
    }

    /// <summary>
    /// An object bound to the dispatcher of the thread that created it.
    /// </summary>
    public abstract class DispatcherObject
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public Dispatcher Dispatcher
        {
            get { return this.dispatcher; }
        }

        public bool CheckAccess()
        {
            return this.dispatcher.CheckAccess();
        }

        public void VerifyAccess()
        {
            this.dispatcher.VerifyAccess();
        }
    }

    /// <summary>
    /// A timer whose Tick runs on the dispatcher of the thread that created it, every Interval while
    /// it is enabled. Start and Stop may be called from any thread; Start on a running timer does not
    /// restart its countdown.
    /// </summary>
    public class DispatcherTimer
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private readonly DispatcherPriority priority;
        private readonly object sync = new object();
        private TimeSpan interval;
        private Timer timer;
        private bool isEnabled;
        private bool isTickQueued;
        private int generation;

        public DispatcherTimer()
            : this(DispatcherPriority.Background)
        {
        }

        public DispatcherTimer(DispatcherPriority priority)
        {
            this.priority = priority;
        }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get
            {
                return this.interval;
            }

            set
            {
                lock (this.sync)
                {
                    this.interval = value;
                    if (this.isEnabled)
                    {
                        this.Restart();
                    }
                }
            }
        }

        public void Start()
        {
            lock (this.sync)
            {
                if (!this.isEnabled)
                {
                    this.isEnabled = true;
                    this.Restart();
                }
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                this.isEnabled = false;
                this.generation++;
                if (this.timer != null)
                {
                    this.timer.Dispose();
                    this.timer = null;
                }
            }
        }

        private void Restart()
        {
            int current = ++this.generation;
            if (this.timer != null)
            {
                this.timer.Dispose();
            }

            this.timer = new Timer(state => this.Elapsed(current), null, this.interval, this.interval);
        }

        private void Elapsed(int timerGeneration)
        {
            lock (this.sync)
            {
                // One tick at a time is queued, so a busy dispatcher does not pile them up.
                if (!this.isEnabled || timerGeneration != this.generation || this.isTickQueued)
                {
                    return;
                }

                this.isTickQueued = true;
            }

            this.dispatcher.BeginInvoke(this.priority, new Action(() =>
            {
                lock (this.sync)
                {
                    this.isTickQueued = false;
                    if (!this.isEnabled || timerGeneration != this.generation)
                    {
                        return;
                    }
                }

                var handler = this.Tick;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }));
        }
    }
}
