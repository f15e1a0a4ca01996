/*
 * Watches Windows library definition files (*.library-ms) in the libraries known folder and
 * collapses bursts of file system events into one callback. Each Changed, Created, Deleted or
 * Renamed event starts a half-second dispatcher timer. When the timer ticks, it is stopped and
 * WindowsLibraryChanged is raised, which calls the onChanged action given to the constructor.
 * Where libraries are not supported, neither the watcher nor the timer is created, so the event
 * never fires.
 */
using Ellemex.Library;
using System;
using System.IO;
using System.Windows.Threading;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// Watches for changes in library definitions of Windows(R).
    /// </summary>
    public class WindowsLibrariesWatcher : IDisposable
    {
        private FileSystemWatcher libraryDefinitionWatcher;
        private DispatcherTimer timer;

        public event EventHandler<EventArgs> WindowsLibraryChanged;

        public WindowsLibrariesWatcher(Action onChanged)
        {
            // The callback is wired before the support check, so it is attached even when no
            // watching is set up.
            this.WindowsLibraryChanged += (sender, e) => onChanged();

            if (!WindowsLibraryHelper.AreLibrariesSupported)
            {
                return;
            }

            // This timer will filter events in the file system watcher: it triggers each 500ms.
            timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromSeconds(.5),
            };
            timer.Tick += new EventHandler(timer_Event);

            libraryDefinitionWatcher = new FileSystemWatcher(WindowsLibraryHelper.LibrariesKnownFolder.Path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                Filter = "*.library-ms",
            };

            libraryDefinitionWatcher.Changed += new FileSystemEventHandler(libraryDefinitionWatcher_Changed);
            libraryDefinitionWatcher.Created += new FileSystemEventHandler(libraryDefinitionWatcher_Changed);
            libraryDefinitionWatcher.Deleted += new FileSystemEventHandler(libraryDefinitionWatcher_Changed);
            // RenamedEventArgs derives from FileSystemEventArgs, so one handler serves all four
            // events.
            libraryDefinitionWatcher.Renamed += new RenamedEventHandler(libraryDefinitionWatcher_Changed);
            libraryDefinitionWatcher.EnableRaisingEvents = true;
        }

        private void libraryDefinitionWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            timer.Start();
        }

        private void timer_Event(object sender, EventArgs e)
        {
            // Stopping first makes each tick raise the event once; the next file event starts the
            // timer again.
            timer.Stop();
            // Copying the delegate to a local keeps the null check and the call on the same
            // handler list.
            var handler = WindowsLibraryChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        public void Dispose()
        {
            // Both fields stay null when libraries are unsupported; the watcher check also covers
            // the timer, which the constructor creates just before it.
            if (libraryDefinitionWatcher != null)
            {
                libraryDefinitionWatcher.Dispose();
                timer.Stop();
            }
        }
    }
}
