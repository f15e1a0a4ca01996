/*
 * Looks up which license limitation applies to streaming a given media format. The format string
 * is checked first against the video table, then against the audio table, and a format found in
 * neither has no limitation. Several formats share one limitation id, so that id covers every
 * format mapped to it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Ellemex.License;
using Ellemex.MediaLibrary.Properties;

#endregion

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Both tables use the default string comparer, so lookups are case-sensitive and need the
    /// exact uppercase keys; "mpeg2" finds nothing and returns null.
    /// </summary>
    public static class StreamLicenseLimitations
    {
        //Maps a Video Format to a LimitationID
        private static Dictionary<string, LicenseLimitationId> videoFormatLimitationMap
            = new Dictionary<string, LicenseLimitationId>
               {
                   {"DIVX", LicenseLimitationId.MediaHomeServerDivxStreamed},
                   {"MPEG1", LicenseLimitationId.MediaHomeServerMpeg1Streamed},
                   {"MPEG2", LicenseLimitationId.MediaHomeServerMpeg2Streamed},
                   {"MPEG4_H263", LicenseLimitationId.MediaHomeServerMpeg4H263Streamed},
                   {"MPEG4_H264", LicenseLimitationId.MediaHomeServerMpeg4H264Streamed},
                   {"MPEG4_P2", LicenseLimitationId.MediaHomeServerDivxStreamed},
                   {"VP6", LicenseLimitationId.MediaHomeServerVp6Streamed},
                   {"XVID", LicenseLimitationId.MediaHomeServerDivxStreamed}
               };

        // Maps an Audio Format to a LimitationID
        // Must be kept in synch with MediaHome's Enum AUDIO_TYPE in Codectypes.h on line
        // 510
        private static Dictionary<string, LicenseLimitationId> audioFormatLimitationMap
            = new Dictionary<string, LicenseLimitationId>
               {
                   {"AAC", LicenseLimitationId.MediaHomeServerAacStreamed},
                   {"NSLA", LicenseLimitationId.MediaHomeServerAacStreamed},
                   {"AC3", LicenseLimitationId.MediaHomeServerDolbyDigitalStreamed},
                   {"FLAC", LicenseLimitationId.MediaHomeServerFlacStreamed},
                   {"MONKEYSAUDIO", LicenseLimitationId.MediaHomeServerApeStreamed},
                   {"MPEG", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG1_L1", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG1_L2", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG1_L3", LicenseLimitationId.MediaHomeServerMp3Streamed},
                   {"MPEG25_L1", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG25_L2", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG25_L3", LicenseLimitationId.MediaHomeServerMp3Streamed},
                   {"MPEG2_L1", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG2_L2", LicenseLimitationId.MediaHomeServerMpegStreamed},
                   {"MPEG2_L3", LicenseLimitationId.MediaHomeServerMp3Streamed}
               };

        /// <summary>
        /// A null format throws ArgumentNullException from ContainsKey rather than returning null.
        /// </summary>
        public static LicenseLimitationId? GetLimitationForStream(string format)
        {
            // Video is checked first, so a key placed in both tables would map to its video
            // limitation.
            if (videoFormatLimitationMap.ContainsKey(format))
            {
                // E.g. "MPEG2" yields MediaHomeServerMpeg2Streamed, while "MPEG4_P2" shares its
                // limitation with two other video keys.
                return videoFormatLimitationMap[format];
            }
            else if
                (audioFormatLimitationMap.ContainsKey(format))
            {
                // E.g. "MPEG1_L3" yields the Mp3 limitation while "MPEG1_L2" yields the general
                // Mpeg one; "NSLA" shares the Aac limitation.
                return audioFormatLimitationMap[format];
            }
            else
            {
                //No limitation for this format
                return null;
            }
        }
    }
}
