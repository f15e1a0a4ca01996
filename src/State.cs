/*
 * Enumerates three states: Scheduled, Running and Finished.
 */
namespace Ellemex.MediaLibrary
{
    public enum State
    {
        Scheduled,
        Running,
        Finished
    }
}
