/*
 * Passes null as the first base argument and, when executed, does nothing but block the executing
 * thread for two seconds.
 */
using System;
using System.Threading;

namespace Ellemex.MediaLibrary
{
    internal class IdleTask : ScanningTask
    {
        public IdleTask(MediaLibrary mediaLibrary) : base(null, mediaLibrary)
        {
        }

        protected override void InternalExecute()
        {
            Thread.Sleep(TimeSpan.FromSeconds(2));
        }
    }
}
