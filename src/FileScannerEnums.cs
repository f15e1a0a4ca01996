namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Whether a task has been scheduled, is running or has finished.
    /// </summary>
    public enum TaskState
    {
        Scheduled, Running, Finished
    }

    /// <summary>
    /// Foreground or Background priority for a task.
    /// </summary>
    public enum TaskPriority
    {
        Foreground, Background,

        // The name ProcessImmediately uses for the tasks it puts first.
        Immediate = Foreground
    }

    /// <summary>
    /// Overall state of processing: Idle, Running or Finished.
    /// </summary>
    public enum ProcessingState
    {
        Idle, Running, Finished
    }

    /// <summary>
    /// Message type which is reported when a file is scanned
    /// </summary>
    public enum MediaLibraryFileScanAction
    {
        /// <summary>
        /// No operation
        /// </summary>
        None,
        /// <summary>
        /// An entry is added
        /// </summary>
        Add,
        /// <summary>
        /// An entry is removed
        /// </summary>
        Remove,
        /// <summary>
        /// An entry is updated (e.g. thumbnail)
        /// </summary>
        Update,
        /// <summary>
        /// The changes are saved
        /// </summary>
        ChangesSaved,
        /// <summary>
        /// The scan is started
        /// </summary>
        Started,
        /// <summary>
        /// The scan is stopped
        /// </summary>
        Finished,
    }
}
