// Stands in for the maker's Ellemex.License, which is not available: only the ids of the licence
// limitations that StreamLicenseLimitations maps stream formats to. They are lookup keys; no licence
// check lives here.

namespace Ellemex.License
{
    /// <summary>
    /// Identifies a limitation of the licence.
    /// </summary>
    public enum LicenseLimitationId
    {
        MediaHomeServerDivxStreamed,
        MediaHomeServerMpeg1Streamed,
        MediaHomeServerMpeg2Streamed,
        MediaHomeServerMpeg4H263Streamed,
        MediaHomeServerMpeg4H264Streamed,
        MediaHomeServerVp6Streamed,
        MediaHomeServerAacStreamed,
        MediaHomeServerDolbyDigitalStreamed,
        MediaHomeServerFlacStreamed,
        MediaHomeServerApeStreamed,
        MediaHomeServerMpegStreamed,
        MediaHomeServerMp3Streamed
    }
}
