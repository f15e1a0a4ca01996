// Stands in for the maker's Ellemex.TaskSchedulerLib, which is not available. The library makes one
// scheduler per adapter and shuts it down when the adapter closes; nothing in the library queues work on
// it, so this stand-in has only those two members.

namespace Ellemex.TaskSchedulerLib
{
    /// <summary>
    /// The scheduler of background tasks that a library adapter owns.
    /// </summary>
    public class TaskScheduler
    {
        /// <summary>
        /// Stops the scheduler. No task is ever queued on this stand-in, so there is nothing to stop
        /// or wait for.
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
