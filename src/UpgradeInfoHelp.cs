namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ellemex.Framework.MediaLibrary;

    /// <summary>
    /// Help to check whether a library need to be upgraged.
    /// </summary>
    public class UpgradeInfoHelp
    {
        /// <summary>
        /// The folder tag upgraded config content.
        /// </summary>
        private const string FolderTagUpgradedConfig = "LibraryUpgrade.FolderTagUpgraded.Bool";

        /// <summary>
        /// The thumbnail upgraded config content,
        /// </summary>
        private const string ThumbnailUpgradedConfig = "LibraryUpgrade.ThumbnailUpgraded.Bool";

        /// <summary>
        /// The item create time upgraded config content.
        /// </summary>
        private const string ItemCreateTimeUpgradedConfig = "LibraryUpgrade.ItemCreateTimeUpgraded.Bool";

        /// <summary>
        /// The user tag upgraded config content.
        /// </summary>
        public const string UserTagUpgradedConfig = "LibraryUpgrade.UserTagUpgraded.Bool";

        /// <summary>
        /// The mime type upgraded config content.
        /// </summary>
        private const string MimeTypeUpgradedConfig = "LibraryUpgrade.MimeTypeUpgradedConfig.Bool";

        /// <summary>
        /// The face upgraded config content.
        /// </summary>
        public const string FaceUpgradeConfig = "LibraryUpgrade.FaceUpgradeConfig.Bool";

        /// <summary>
        /// The gps info upgraded config content.
        /// </summary>
        private const string GPSInfoUpgradedConfig = "LibraryUpgrade.GPSInfoUpgraded.Bool";

        /// <summary>
        /// The Watch Folder upgraded config content.
        /// </summary>
        private const string WatchFolderUpgradedConfig = "LibraryUpgrade.WatchFolderUpgraded.Bool";

        /// <summary>
        /// The album upgraded config content.
        /// </summary>
        private const string AlbumUpgradedConfig = "LibraryUpgrade.AlbumUpgraded.Bool";

        /// <summary>
        /// The place upgraded config content.
        /// </summary>
        private const string PlaceTypeUpgradedConfig = "LibraryUpgrade.PlaceTypeUpgraded.Bool";

        /// <summary>
        /// The smart album upgraded config content.
        /// </summary>
        private const string SmartAlbumUpgradedConfig = "LibraryUpgrade.SmartAlbumUpgraded.Bool";

        /// <summary>
        /// The NewTagUpgradedConfig content.
        /// </summary>
        private const string NewTagUpgradedConfig = "LibraryUpgrade.NewTagUpgraded.Bool";

        /// <summary>
        /// The RemoveUnsupportedFiles content.
        /// </summary>
        private const string RemoveUnsupportedFilesConfig = "LibraryUpgrade.RemoveUnsupportedFiles.Bool";

        /// <summary>
        /// Use FIR Face Engine Upgrade Config
        /// </summary>
        public const string FaceFirUpgradeConfig = "LibraryUpgrade.FaceFIRUpgradeConfig.Bool";

        /// <summary>
        /// The IPTCUpgradeConfig content
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "IPTC")]
        public const string IPTCUpgradeConfig = "LibraryUpgrade.IPTCUpgradeConfig.Bool";

        /// <summary>
        /// Indicates whether it is need to update face as there has a new upgrade content.
        /// </summary>
        private static bool isFaceNeededUpgrade = false;

        /// <summary>
        /// content locker.
        /// </summary>
        private object dictLocker = new object();

        /// <summary>
        /// library upgraded content dict.
        /// </summary>
        private Dictionary<LibraryAdapter, List<UpgradeContent>> libraryDict = new Dictionary<LibraryAdapter, List<UpgradeContent>>();

        /// <summary>
        /// Gets the UpgradeContent object from the configuration data.
        /// </summary>
        /// <param name="configName">configuration name</param>
        /// <returns>Upgrade content.</returns>
        private static UpgradeContent GetUpgradeContent(string configName)
        {
            // This is the reverse of GetConfigName and has to map the same eleven keys.
            // FaceUpgradeConfig, FaceFirUpgradeConfig, UserTagUpgradedConfig and IPTCUpgradeConfig
            // are not mapped and throw here.
            if (configName == FolderTagUpgradedConfig)
            {
                return UpgradeContent.Tag;
            }

            if (configName == ThumbnailUpgradedConfig)
            {
                return UpgradeContent.Thumbnail;
            }

            if (configName == ItemCreateTimeUpgradedConfig)
            {
                return UpgradeContent.ItemCreateTime;
            }

            if (configName == MimeTypeUpgradedConfig)
            {
                return UpgradeContent.MimeType;
            }

            if (configName == GPSInfoUpgradedConfig)
            {
                return UpgradeContent.GPSInfo;
            }

            if (configName == WatchFolderUpgradedConfig)
            {
                return UpgradeContent.WatchFolder;
            }

            if (configName == AlbumUpgradedConfig)
            {
                return UpgradeContent.Album;
            }

            if (configName == PlaceTypeUpgradedConfig)
            {
                return UpgradeContent.Place;
            }

            if (configName == SmartAlbumUpgradedConfig)
            {
                return UpgradeContent.SmartAlbum;
            }

            if (configName == NewTagUpgradedConfig)
            {
                return UpgradeContent.NewTag;
            }

            if (configName == RemoveUnsupportedFilesConfig)
            {
                return UpgradeContent.RemoveUnsupportedFile;
            }

            // A key with no mapping throws. The reload query in LibraryUpgrade filters on the same
            // eleven keys, so it never sends any other key.
            throw new ArgumentException("Unknown configName");
        }

        /// <summary>
        /// Get the configuration name based on the given UpgradeContent
        /// </summary>
        /// <param name="content">upgrade content.</param>
        /// <returns>configuration name.</returns>
        private static string GetConfigName(UpgradeContent content)
        {
            // Every enum value either sets result or throws, so the empty start value is never
            // returned.
            string result = string.Empty;

            switch (content)
            {
                case UpgradeContent.Thumbnail:
                    result = ThumbnailUpgradedConfig;
                    break;
                case UpgradeContent.Tag:
                    result = FolderTagUpgradedConfig;
                    break;
                case UpgradeContent.ItemCreateTime:
                    result = ItemCreateTimeUpgradedConfig;
                    break;
                case UpgradeContent.MimeType:
                    result = MimeTypeUpgradedConfig;
                    break;
                case UpgradeContent.GPSInfo:
                    result = GPSInfoUpgradedConfig;
                    break;
                case UpgradeContent.WatchFolder:
                    result = WatchFolderUpgradedConfig;
                    break;
                case UpgradeContent.Album:
                    result = AlbumUpgradedConfig;
                    break;
                case UpgradeContent.Place:
                    result = PlaceTypeUpgradedConfig;
                    break;
                case UpgradeContent.SmartAlbum:
                    result = SmartAlbumUpgradedConfig;
                    break;
                case UpgradeContent.NewTag:
                    result = NewTagUpgradedConfig;
                    break;
                case UpgradeContent.RemoveUnsupportedFile:
                    result = RemoveUnsupportedFilesConfig;
                    break;
                default:
                    // A new UpgradeContent value must be added here, in GetUpgradeContent(string)
                    // and in the reload filter of LibraryUpgrade. If it is missing, this line
                    // throws.
                    throw new ArgumentException("Unknown content");
            }

            return result;
        }

        /// <summary>
        /// Get the upgrade content.
        /// </summary>
        /// <param name="oldOne">Old version.</param>
        /// <param name="newOne">New version.</param>
        /// <param name="libraryType">library type.</param>
        /// <returns>Upgrade content</returns>
        public static IEnumerable<UpgradeContent> GetUpgradeContent(Version oldOne, Version newOne, LibraryType libraryType)
        {
            // Version's comparison operators accept null, so without these checks a null would be
            // silently treated as older or newer instead of raising an error.
            if (oldOne == null)
            {
                throw new ArgumentNullException("oldOne");
            }

            if (newOne == null)
            {
                throw new ArgumentNullException("newOne");
            }

            List<UpgradeContent> result = new List<UpgradeContent>();
            // A same or newer stored version gives an empty list, so LibraryUpgrade takes its
            // reload branch and does not write new flags.
            if (oldOne >= newOne)
            {
                return result;
            }

            // Each check looks only at the old version, so a library several versions behind
            // collects every task since its version. For example, 1.10 to 3.3 gives
            // ItemCreateTime, MimeType, GPSInfo, the five 3.0 tasks and RemoveUnsupportedFile.
            if (oldOne < new Version(1, 4))
            {
                result.Add(UpgradeContent.Thumbnail);

                // Only upgrade tag on the local library.
                if (libraryType == LibraryType.Local)
                {
                    result.Add(UpgradeContent.Tag);
                }
            }

            // Both ends are exclusive, so 1.2 itself and 1.17 itself get no ItemCreateTime task.
            // Version 1.2.5 is above 1.2 and does get it.
            if (oldOne > new Version(1, 2) && oldOne < new Version(1, 17))
            {
                result.Add(UpgradeContent.ItemCreateTime);
            }

            // Setting this static flag here is what makes LibraryUpgrade later reset the face
            // configuration.
            if (oldOne < new Version(1, 20))
            {
                result.Add(UpgradeContent.MimeType);

                // new content add, check face again.
                isFaceNeededUpgrade = true;
            }

            if (oldOne < new Version(1, 22))
            {
                result.Add(UpgradeContent.GPSInfo);
            }

            if (oldOne < new Version(3, 0))
            {
                result.Add(UpgradeContent.WatchFolder);
                result.Add(UpgradeContent.Album);
                result.Add(UpgradeContent.Place);
                result.Add(UpgradeContent.NewTag);
                result.Add(UpgradeContent.SmartAlbum);
            }

            if (oldOne < new Version(3, 3))
            {
                result.Add(UpgradeContent.RemoveUnsupportedFile);
            }

            return result;
        }

        /// <summary>
        /// Upgrade the library
        /// </summary>
        /// <param name="library">library instance</param>
        /// <param name="upgradeContent">the content need to upgraded</param>
        /// <param name="additionalConfigName">additional config name.</param>
        public void LibraryUpgrade(LibraryAdapter library, IEnumerable<UpgradeContent> upgradeContent, string additionalConfigName)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            // A null or empty sequence means the stored flags are reloaded instead of new ones
            // being written.
            if (upgradeContent != null && upgradeContent.Any())
            {
                // Each pending task is saved as a configuration row valued "false", and the same
                // rows are read back when no content is passed in. The save and the dictionary
                // update are two separate steps.
                library.Invoke(
                    (MediaLibrary mediaLibrary) =>
                    {
                        foreach (var content in upgradeContent)
                        {
                            mediaLibrary.Entities.AddToConfiguration(Configuration.CreateConfiguration(GetConfigName(content), "false"));
                        }

                        // The additional key is saved as "false" next to the known flags, but it
                        // is not in the reload filter, so it never reaches the in-memory list.
                        if (!string.IsNullOrEmpty(additionalConfigName))
                        {
                            mediaLibrary.Entities.AddToConfiguration(Configuration.CreateConfiguration(additionalConfigName, "false"));
                        }

                        mediaLibrary.Save();
                    });

                // The content is copied into a new list, so a lazy or changing sequence from the
                // caller cannot change the stored tasks later.
                var contents = new List<UpgradeContent>(upgradeContent);
                lock (this.dictLocker)
                {
                    if (this.libraryDict.ContainsKey(library))
                    {
                        this.libraryDict[library] = contents;
                    }
                    else
                    {
                        this.libraryDict.Add(library, contents);
                    }
                }
            }
            else
            {
                library.Invoke(
                    (MediaLibrary mediaLibrary) =>
                    {
                        // Only keys still valued "false" count as pending, so a task marked "true"
                        // by OnContentUpgraded is not reloaded on the next start. The flag keys
                        // are read into memory before the conversion to UpgradeContent, so
                        // GetUpgradeContent(string) runs in memory and not inside the database
                        // query.
                        var contents = mediaLibrary.Entities.Configuration.Where(config => config.Value == "false" && (config.Key == ThumbnailUpgradedConfig || config.Key == FolderTagUpgradedConfig || config.Key == ItemCreateTimeUpgradedConfig || config.Key == MimeTypeUpgradedConfig || config.Key == GPSInfoUpgradedConfig || config.Key == WatchFolderUpgradedConfig || config.Key == AlbumUpgradedConfig || config.Key == PlaceTypeUpgradedConfig || config.Key == SmartAlbumUpgradedConfig || config.Key == NewTagUpgradedConfig || config.Key == RemoveUnsupportedFilesConfig)).Select(config => config.Key).ToList().Select(name => GetUpgradeContent(name)).ToList();
                        // When no flag is pending, the dictionary entry for this library is left
                        // as it was, and IsLibraryUpgraded then reports true unless an earlier
                        // entry exists.
                        if (!contents.Any())
                        {
                            return;
                        }

                        lock (this.dictLocker)
                        {
                            if (this.libraryDict.ContainsKey(library))
                            {
                                this.libraryDict[library] = contents;
                            }
                            else
                            {
                                this.libraryDict.Add(library, contents);
                            }
                        }
                    });
            }

            // isFaceNeededUpgrade is static, so once any library gets a MimeType task, the next
            // call on this helper writes the face flag once, whichever library and content it has.
            if (isFaceNeededUpgrade)
            {
                isFaceNeededUpgrade = false;

                // change the configuration to let face engine process all items again
                library.Invoke(
                   (MediaLibrary mediaLibrary) =>
                   {
                       // The value "false" makes the face engine treat every item as unprocessed,
                       // so all items go through it again.
                       mediaLibrary.Entities.AddToConfiguration(Configuration.CreateConfiguration(FaceUpgradeConfig, "false"));
                       mediaLibrary.Save();
                   });
            }
        }

        /// <summary>
        /// Get upgraded content
        /// </summary>
        /// <param name="library">library instance</param>
        /// <returns>Upgraded content</returns>
        public IEnumerable<UpgradeContent> GetUpgradeContent(LibraryAdapter library)
        {
            // Without this check, TryGetValue would throw on a null key from inside the lock.
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            List<UpgradeContent> result = null;
            lock (this.dictLocker)
            {
                this.libraryDict.TryGetValue(library, out result);
            }

            // Returns null, not an empty list, when the library has no pending content. The stored
            // list is returned as is, so a caller that changes it also changes this helper's
            // state.
            return result;
        }

        /// <summary>
        /// Check whether the library is upgraded by checking the upgrade content
        /// </summary>
        /// <param name="library">library instance</param>
        /// <returns>Upgrade status</returns>
        public bool IsLibraryUpgraded(LibraryAdapter library)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            lock (this.dictLocker)
            {
                List<UpgradeContent> content = null;
                this.libraryDict.TryGetValue(library, out content);
                // A library with no entry counts as upgraded, just like one whose entry is an
                // empty list.
                return content == null || !content.Any();
            }
        }

        /// <summary>
        /// Invoke on library upgraded
        /// </summary>
        /// <param name="library">library instance</param>
        public void OnLibraryUpgraded(LibraryAdapter library)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            lock (this.dictLocker)
            {
                // Removing the entry makes IsLibraryUpgraded return true, whatever the
                // configuration rows still say.
                this.libraryDict.Remove(library);
            }
        }

        /// <summary>
        /// Invoke when a notified content was upgraded.
        /// </summary>
        /// <param name="library">library instance</param>
        /// <param name="content">upgraded content.</param>
        public static void OnContentUpgraded(LibraryAdapter library, UpgradeContent content)
        {
            if (library == null)
            {
                throw new ArgumentNullException("library");
            }

            library.Invoke(
                    (MediaLibrary mediaLibrary) =>
                    {
                        var configName = GetConfigName(content);
                        // If no row exists for this content, nothing is written and the call does
                        // nothing.
                        var value = mediaLibrary.Entities.Configuration.Where(item => item.Key == configName).FirstOrDefault();
                        if (value != null)
                        {
                            // Only the stored flag changes. The in-memory list kept by this helper
                            // still holds the content until OnLibraryUpgraded removes the library.
                            value.Value = "true";
                            mediaLibrary.Save();
                        }
                    });
        }
    }
}
