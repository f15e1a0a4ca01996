namespace Ellemex.MediaLibrary
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using NMCoFoundationLib;

    /// <summary>
    /// Maps volume URIs to local paths and identifies the mounted volumes. The facts come from
    /// DriveInfo, the mount table (/proc/self/mountinfo) and the device database of udev
    /// (/run/udev/data), where these exist.
    /// </summary>
    internal static class VolumeIdPathMapper
    {
        private const string VolumeNameKey = "NMDS.Vid.VolumeName";
        private const string IdentificatorKey = "NMDS.Vid.PerfectIdentificator";

        /// <summary>
        /// Gets the root of a URI: the path root of a file URI; scheme and host of any other URI,
        /// where the host names the volume.
        /// </summary>
        public static string GetRootPath(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            return uri.IsFile ? Path.GetPathRoot(uri.LocalPath) : uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        /// <summary>
        /// Translates a URI whose host is the identificator or the name of a mounted volume into a
        /// file URI under that volume's mount point. File URIs are returned as they are; null when
        /// no mounted volume matches.
        /// </summary>
        public static Uri TranslateToFileUri(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            if (uri.IsFile)
            {
                return uri;
            }

            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                var info = GetVolumeInfo(drive);
                if (string.Equals(info.GetValue(IdentificatorKey), uri.Host, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(info.GetValue(VolumeNameKey), uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    var path = Path.Combine(drive.Name, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
                    return new UriBuilder(Uri.UriSchemeFile, string.Empty, -1, path).Uri;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the name and the identificator of the volume that holds the URI.
        /// </summary>
        /// <exception cref="FileNotFoundException">No mounted volume holds the URI.</exception>
        public static INMCFConstStringStringDictionary GetVolumeInfo(Uri uri)
        {
            var fileUri = TranslateToFileUri(uri);
            var path = fileUri == null ? null : fileUri.LocalPath;

            // The volume with the longest mount point that contains the path.
            var drive = path == null ? null : DriveInfo.GetDrives()
                .Where(d => path.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == d.Name.Length || d.Name.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || path[d.Name.Length] == Path.DirectorySeparatorChar))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault();

            if (drive == null || !drive.IsReady)
            {
                throw new FileNotFoundException("No mounted volume holds " + uri, uri.ToString());
            }

            return GetVolumeInfo(drive);
        }

        /// <summary>
        /// Compares two volume descriptions. Greater than zero when both have the same
        /// identificator: 2 when the volume name is the same too, else 1. Zero otherwise.
        /// </summary>
        public static int CompareVolumeDescriptors(INMCFConstStringStringDictionary first, INMCFConstStringStringDictionary second)
        {
            if (first == null || second == null)
            {
                return 0;
            }

            var identificator = first.GetValue(IdentificatorKey);
            if (string.IsNullOrEmpty(identificator) || !string.Equals(identificator, second.GetValue(IdentificatorKey), StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return string.Equals(first.GetValue(VolumeNameKey), second.GetValue(VolumeNameKey), StringComparison.Ordinal) ? 2 : 1;
        }

        /// <summary>
        /// The identificator is the file system UUID that udev knows for the mounted device. Where
        /// there is none, it is built from the mount source, the file system and the size.
        /// </summary>
        private static INMCFConstStringStringDictionary GetVolumeInfo(DriveInfo drive)
        {
            string source = drive.Name;
            string uuid = null;
            string label = null;

            // Fields: id parent major:minor root mount-point options [optional...] - type source ...
            // The last mount on a mount point is the visible one.
            var mount = ReadLines("/proc/self/mountinfo")
                .Select(line => line.Split(' '))
                .LastOrDefault(fields => fields.Length > 4 && Unescape(fields[4]) == drive.Name);
            if (mount != null)
            {
                var separator = Array.IndexOf(mount, "-");
                if (separator > 0 && separator + 2 < mount.Length)
                {
                    source = Unescape(mount[separator + 2]);
                }

                foreach (var line in ReadLines("/run/udev/data/b" + mount[2]))
                {
                    uuid = line.StartsWith("E:ID_FS_UUID=", StringComparison.Ordinal) ? line.Substring(13) : uuid;
                    label = line.StartsWith("E:ID_FS_LABEL=", StringComparison.Ordinal) ? line.Substring(14) : label;
                }
            }

            var info = new NMCFStringStringDictionaryClass();
            info.SetValue(VolumeNameKey, string.IsNullOrEmpty(label) ? drive.VolumeLabel : label);
            info.SetValue(IdentificatorKey, !string.IsNullOrEmpty(uuid) ? uuid :
                string.Join("|", source, drive.DriveFormat, drive.TotalSize.ToString(CultureInfo.InvariantCulture)));
            return info;
        }

        private static string[] ReadLines(string path)
        {
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// The mount table writes space, tab, newline and backslash as octal escapes.
        /// </summary>
        private static string Unescape(string field)
        {
            return Regex.Replace(field, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
        }
    }
}
