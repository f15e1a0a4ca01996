/*
 * Keeps two fixed lists of known stream format codes, one for audio and one for video, and answers
 * whether a given code belongs to either list. The static constructor fills and sorts both arrays
 * once, before first use. The two lookups then run a binary search over the matching array.
 */
using System;

namespace Ellemex.MediaLibrary
{
    internal static class StreamFormats
    {
        #region Ctor

        static StreamFormats()
        {
            StreamFormats.audioFormats = new[] 
            { 
                "AAC", "AC3", "DTS", "DTS_HD", "DTS_HD_Lossless", "FLAC", "MLP", "MONKEYSAUDIO", "MPEG", "MPEG1_L1",
                "MPEG1_L2", "MPEG1_L3", "MPEG25_L1", "MPEG25_L2", "MPEG25_L3", "MPEG2_L1", "MPEG2_L2", "MPEG2_L3", "MPEG4_ALS", "NSLA", 
                "VORBIS", "MULAW", "PCM", "QCELP", "QCLEP", "QDM1", "QDM2", "SDDS", "SMV", "TRUESPEECH", "WMA",
                "WMA_LL", "WMA_VOICE9", "ENCA", "EVRC", "G719", "G726", "GSM0610", "LPCM", "MIDI", "ACELP",
                "ADPCM", "ALAC", "ALAW", "AMR", "AMR-WB", "DRA"
            };

            StreamFormats.videoFormats = new[]
            {
                "DIVX", "MPEG1", "MPEG2", "MPEG4_H263", "MPEG4_H264", "MPEG4_P2", "VC1", "VP6", "XVID", "DVSD", "APPLE_RLE",
                "ROADPIZZA", "AVCP", "CINEFORM_HD", "CINEPAK", "DIRAC", "DVCPRO_HD", "ENCV", "FFV1", 
                "FLIC", "INTEL_INDEO", "MATROX_105", "MJPEG", "MPEG4_H261", "MS_RLE", "MS_VIDEO1", 
                "SHEER", "SMV_JPEG", "SVQ1", "SVQ3", "THEORA", "UNCOMPRESSED", "VOODDO_UNCOMPRESSED", "WMV"
            };

            // for faster binary search
            Array.Sort(StreamFormats.audioFormats);
            // BinarySearch needs an array sorted by the same comparer it searches with. Sort and
            // BinarySearch here both use the default string comparer, so lookups stay correct
            // however the lists above are ordered.
            Array.Sort(StreamFormats.videoFormats);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks wether the specified <paramref name="format"/> is a (known) audio format. 
        /// </summary>
        public static bool IsAudioStream(string format)
        {
            // A non-negative index means an exact, case-sensitive match, so 'AAC' is found but
            // 'aac' is not.
            return Array.BinarySearch(StreamFormats.audioFormats, format) >= 0;
        }

        /// <summary>
        /// Checks wether the specified <paramref name="format"/> is a (known) video format. 
        /// </summary>
        public static bool IsVideoStream(string format)
        {
            return Array.BinarySearch(StreamFormats.videoFormats, format) >= 0;
        }

        #endregion

        #region Fields

        private static string[] audioFormats;
        private static string[] videoFormats;

        #endregion
    }
}
