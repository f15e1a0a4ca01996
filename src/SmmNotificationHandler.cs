namespace Ellemex.MediaLibrary
{
    using System;
    using System.Windows.Threading;



    /// <summary>
    /// Handles Oasis External Media Changed Events, in where notify can come in bursts like 10-20 notifications
    /// in 1 second.
    /// 
    /// Oasis might send multiple events for the same change, or cause multiple notifications. This class 
    /// attempts to accommodate these issue properly.
    /// </summary>
    public class SmmNotificationHandler
    {
        /// <summary>
        /// The timer ticks only after 1.5 s with no new notice, and at ApplicationIdle priority, so
        /// a burst never interrupts UI work.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer(
            DispatcherPriority.ApplicationIdle)
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };

        /// <summary>
        /// Private constructor for singleton support.
        /// </summary>
        private SmmNotificationHandler()
        {
            this.timer.Tick += this.timer_Tick;
            // The singleton never unsubscribes, so this handler stays attached for the whole
            // process lifetime.
            SmmComponents.SimpleIpc.MessageReceived += this.SimpleIpc_MessageReceived;
        }

        /// <summary>
        /// Handles the MessageReceived event of the SimpleIpc control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Ellemex.Framework.SmmContracts.ISimpleIpcEventArgs"/> instance containing the event data.</param>
        private void SimpleIpc_MessageReceived(object sender, Ellemex.Framework.SmmContracts.ISimpleIpcEventArgs e)
        {
            // Notices sent by this process are ignored, so its own library changes never echo back
            // as outside updates.
            if (e.Message == Ellemex.Framework.SmmContracts.SimpleIpcMessage.OasisExternalMediaLibraryUpdated &&
                e.SenderId != SmmComponents.SimpleIpc.SenderId)
            {
                // Restarting resets the interval. Twenty notices within 1 s therefore raise one
                // event 1.5 s after the last of them.
                timer.Stop();
                timer.Start();
            }
        }

        /// <summary>
        /// Handles the Tick event of the timer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each quiet period raise exactly one event.
            this.timer.Stop();

            // The local copy keeps a handler that unsubscribes between the check and the call from
            // causing a null call.
            var target = this.ExternalMediaLibraryUpdate;
            if (target != null)
            {
                target(this, new EventArgs());
            }
        }

        /// <summary>
        /// DispatcherTimer binds to the current thread's dispatcher. The event therefore fires on
        /// whichever thread first touches this type, which must be the UI thread.
        /// </summary>
        private static SmmNotificationHandler instance = new SmmNotificationHandler();

        /// <summary>
        /// Static property returning singleton instance.
        /// </summary>
        public static SmmNotificationHandler Instance
        {
            get { return SmmNotificationHandler.instance; }
        }

        /// <summary>
        /// Event is raised on the UI thread.
        /// </summary>
        public event EventHandler<EventArgs> ExternalMediaLibraryUpdate;
    }
}
