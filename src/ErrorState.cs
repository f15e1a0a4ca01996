namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Values of File.ErrorState; CrashProtection stores 1 (file corrupt) for a file that crashed.
    /// </summary>
    public static class ErrorState
    {
        public const int NoError = 0;
    }

    /// <summary>
    /// The same File.ErrorState values under the name the update task uses.
    /// </summary>
    public static class FileErrorState
    {
        public const int NoError = ErrorState.NoError;
    }
}
