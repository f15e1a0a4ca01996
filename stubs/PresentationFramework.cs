// Stands in for the one member of the PresentationFramework assembly (not available under Mono) that
// the library calls: Application.GetResourceStream for pack URIs of the form
// pack://application:,,,/<Assembly>;component/<path>, which opens the manifest resource named exactly
// <path> in assembly <Assembly>.

namespace System.Windows
{
    using System.IO;
    using System.Reflection;
    using System.Windows.Resources;

    public static class Application
    {
        private const string ComponentMarker = ";component/";

        /// <summary>
        /// Opens the resource that the pack URI names, or returns null when the assembly has no such
        /// resource.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            if (uriResource == null)
            {
                throw new ArgumentNullException("uriResource");
            }

            string text = Uri.UnescapeDataString(uriResource.OriginalString);
            int marker = text.IndexOf(ComponentMarker, StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                throw new ArgumentException("Not a pack URI of an assembly resource: " + text, "uriResource");
            }

            string assemblyName = text.Substring(0, marker);
            assemblyName = assemblyName.Substring(assemblyName.LastIndexOf('/') + 1);
            Stream stream = Assembly.Load(assemblyName).GetManifestResourceStream(text.Substring(marker + ComponentMarker.Length));
            return stream == null ? null : new StreamResourceInfo(stream);
        }
    }
}

namespace System.Windows.Resources
{
    using System.IO;

    /// <summary>
    /// A resource stream returned by Application.GetResourceStream.
    /// </summary>
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream)
        {
            this.Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}
