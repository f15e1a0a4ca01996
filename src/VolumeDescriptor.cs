/*
 * Wraps a string-to-string dictionary of volume identification data from NMCoFoundationLib. It
 * exposes the volume label and id, builds instances from a drive name, a DriveInfo or a volume
 * URI, and converts to and from XML. The factory methods get the dictionary from
 * VolumeIdPathMapper and return null when the drive is not ready, the name cannot be parsed, or
 * the component raises COM errors. Serialize writes one namespaced data element per key/value pair
 * under a volume_descriptor root, and Deserialize reads that form back. Comparison is delegated to
 * VolumeIdPathMapper.
 */
using Ellemex.Framework.Foundation;
using Ellemex.Library;
using NMCoFoundationLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Represents the perfect volume identification utilizing the media
    /// services component.
    /// </summary>
    public class VolumeDescriptor
    {
        /// <summary>
        /// Deserialize only finds root and data elements in this namespace, so Serialize must write
        /// them with it.
        /// </summary>
        private const string NamespaceUri = "http://www.mediavendor.example/2009/volumedescriptor";
        private const string NamespacePrefix = "nmds";

        private const string VolumeDescriptorTag = "volume_descriptor";
        private const string DataTag = "data";
        private const string KeyAttribute = "key";
        private const string ValueAttribute = "value";

        /// <summary>
        /// Key/value pairs for the volume; the two properties read fixed keys, while Serialize and
        /// CompareTo use the whole set.
        /// </summary>
        private INMCFConstStringStringDictionary dictionary;

        private VolumeDescriptor(INMCFConstStringStringDictionary dictionary)
        {
            this.dictionary = dictionary;
        }

        public string VolumeLabel
        {
            get
            {
                // Both properties fall back to an empty string when no dictionary is held.
                if (dictionary != null)
                {
                    return dictionary.GetValue("NMDS.Vid.VolumeName");
                }
                return string.Empty;
            }
        }

        public string VolumeId
        {
            get
            {
                if (dictionary != null)
                {
                    return dictionary.GetValue("NMDS.Vid.PerfectIdentificator");
                }
                return string.Empty;
            }
        }

        public static string GetVolumeId(string driveName)
        {
            // Null or empty names, and names for which no descriptor can be built, give an empty
            // string here rather than null.
            if (string.IsNullOrEmpty(driveName))
            {
                return string.Empty;
            }

            var vd = FromDriveName(driveName);
            if (vd != null)
            {
                return vd.VolumeId;
            }

            return string.Empty;
        }

        public static VolumeDescriptor FromDriveName(string driveName)
        {
            // Unlike GetVolumeId, this method throws on a null name.
            if (driveName == null)
            {
                throw new ArgumentNullException("driveName");
            }

            try
            {
                // A local drive name is a path root, with or without its separator: "C:", "/".
                if (Path.IsPathRooted(driveName + Path.DirectorySeparatorChar))
                {
                    // Mono gives the mount that holds a path that is not mounted itself: only the named drive counts.
                    var driveInfo = new DriveInfo(driveName + Path.DirectorySeparatorChar);
                    // The drive is accepted only if its root name equals the given name, ignoring
                    // case and trailing separators. For example, "c:" and "C:\" both trim to a
                    // match; any other mount gives null.
                    return string.Equals(driveInfo.Name.TrimEnd(Path.DirectorySeparatorChar), driveName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ? FromDriveInfo(driveInfo) : null;
                }

                // Names that are not path roots are treated as volume URIs. A one-character name
                // is rejected, and the ArgumentException handler below turns that rejection into
                // null.
                if (driveName.Length < 2)
                {
                    throw new ArgumentException("Invalid format", "driveName");
                }

                // Text that new Uri cannot parse throws UriFormatException, which is also caught
                // below.
                return FromVolumeUri(new Uri(driveName));
            }
            catch (UriFormatException)
            {
                // Ignore invalid format: returning null.
            }
            catch (ArgumentException)
            {
                // Ignore invalid format: returning null.
            }

            // Reached only after one of the handled exceptions.
            return null;
        }

        public static VolumeDescriptor FromDriveInfo(DriveInfo driveInfo)
        {
            if (driveInfo == null)
            {
                throw new ArgumentNullException("driveInfo");
            }

            try
            {
                // A drive that is not ready gives null without calling the mapper.
                if (driveInfo.IsReady)
                {
                    // UriBuilder with port -1 leaves the port out of the file URI built from the
                    // drive root.
                    var volumeInfo = VolumeIdPathMapper.GetVolumeInfo(new UriBuilder(Uri.UriSchemeFile, string.Empty, -1, driveInfo.Name).Uri);
                    if (volumeInfo != null)
                    {
                        return new VolumeDescriptor(volumeInfo);
                    }
                }
            }
            catch (COMException)
            {
                // Ignore COM exceptions: returning null.
            }

            return null;
        }

        private static VolumeDescriptor FromVolumeUri(Uri volumeUri)
        {
            try
            {
                var volumeInfo = VolumeIdPathMapper.GetVolumeInfo(volumeUri);
                if (volumeInfo != null)
                {
                    return new VolumeDescriptor(volumeInfo);
                }
                return null;
            }
            catch (Exception ex)
            {
                // Ignore COM or file not found exceptions: returning null.
                if (ex.IsComException() || (ex is FileNotFoundException))
                {
                    return null;
                }

                throw;
            }
        }

        public static VolumeDescriptor Deserialize(string xml)
        {
            var dictionary = new NMCFStringStringDictionaryClass();
            var document = new XmlDocument();
            // A null XmlResolver stops LoadXml from resolving external entities or DTDs.
            document.XmlResolver = null;
            try
            {
                document.LoadXml(xml);
            }
            catch (XmlException)
            {
                // Malformed XML is logged and gives null instead of an exception.
                Trace.TraceError("Invalid XML for a volume descriptor.");
                return null;
            }

            // Only the first volume_descriptor element in the namespace is read; elements with the
            // same name in another namespace are ignored.
            var volumeDescriptorNodes = document.GetElementsByTagName(VolumeDescriptorTag, NamespaceUri);
            if (volumeDescriptorNodes.Count == 0)
            {
                return null;
            }
            var volumeDescriptorElement = volumeDescriptorNodes[0] as XmlElement;
            if (volumeDescriptorElement == null)
            {
                return null;
            }

            // GetElementsByTagName searches all descendants. A descriptor with no data elements
            // gives null, not an empty instance.
            var dataNodes = volumeDescriptorElement.GetElementsByTagName(DataTag, NamespaceUri);
            if (dataNodes.Count == 0)
            {
                return null;
            }

            foreach (var dataNode in dataNodes)
            {
                var dataElement = dataNode as XmlElement;
                if (dataElement == null)
                {
                    continue;
                }

                // GetAttribute returns an empty string for a missing key or value attribute, and
                // that empty string is stored.
                var key = dataElement.GetAttribute(KeyAttribute);
                var value = dataElement.GetAttribute(ValueAttribute);
                dictionary.SetValue(key, value);
            }

            return new VolumeDescriptor(dictionary);
        }

        public string Serialize()
        {
            var document = new XmlDocument();
            // The prefix and namespace are the ones Deserialize searches for, so the output reads
            // back.
            var volumeDescriptorElement = document.CreateElement(NamespacePrefix, VolumeDescriptorTag, NamespaceUri);

            // An empty dictionary produces a root with no data children, which Deserialize then
            // reads back as null.
            var enumerator = dictionary.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var dataElement = document.CreateElement(NamespacePrefix, DataTag, NamespaceUri);
                dataElement.SetAttribute(KeyAttribute, enumerator.GetKey());
                dataElement.SetAttribute(ValueAttribute, enumerator.GetValue());
                volumeDescriptorElement.AppendChild(dataElement);
            }

            document.AppendChild(volumeDescriptorElement);

            // No XML declaration node is created, so OuterXml returns only the root element's
            // markup.
            return document.OuterXml;
        }

        public int CompareTo(VolumeDescriptor other)
        {
            if (other != null)
            {
                // The result comes from the mapper's comparison of the two dictionaries.
                return VolumeIdPathMapper.CompareVolumeDescriptors(this.dictionary, other.dictionary);
            }

            // A null other returns the fixed value -999 instead of throwing.
            return -999;
        }

        public override string ToString()
        {
            // Returns the XML form, at the same cost as Serialize.
            return Serialize();
        }
    }
}
