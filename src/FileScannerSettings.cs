using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Two settings compare equal when both flags match; the size thresholds are fixed and take no
    /// part in equality.
    /// </summary>
    public class FileScannerSettings : IEquatable<FileScannerSettings>
    {
        private static readonly String picture = MediaLibrary.MediaKindPictureString;
        private static readonly String music = MediaLibrary.MediaKindMusicString;
        private static readonly String video = MediaLibrary.MediaKindVideoString;
        /// <summary>
        /// Built once in the static constructor; compiled on first use by the adapter.
        /// </summary>
        private static QueryAdapter3<Entities, long, long, long, System.Linq.IQueryable<File>> CompiledSmallFilesQuery;

        /// <summary>
        /// Sizes are in bytes: 102400 is 100 KB for pictures, 512000 is 500 KB for music and video.
        /// </summary>
        public static readonly long ImageSizeThreshold = 102400;
        public static readonly long MusicSizeThreshold = 512000;
        public static readonly long VideoSizeThreshold = 512000;

        public FileScannerSettings(bool skipSmallFiles, bool includeWindowsLibrary)
        {
            SkipSmallFiles = skipSmallFiles;
            IncludeWindowsLibrary = includeWindowsLibrary;
        }

        /// <summary>
        /// The settings that the library holds, or those stored in its configuration when it
        /// holds none.
        /// </summary>
        public FileScannerSettings(MediaLibrary mediaLibrary)
        {
            var held = mediaLibrary.FileScannerSettings ?? Load(mediaLibrary);
            SkipSmallFiles = held.SkipSmallFiles;
            IncludeWindowsLibrary = held.IncludeWindowsLibrary;
        }

        public bool SkipSmallFiles { get; private set; }

        /// <summary>
        /// While small files are skipped, those already in the library are removed.
        /// </summary>
        public bool RemoveSmallFiles
        {
            get { return SkipSmallFiles; }
        }

        /// <summary>
        /// While small files are not skipped, the folders are scanned again to add those skipped
        /// before.
        /// </summary>
        public bool RescanFiles
        {
            get { return !SkipSmallFiles; }
        }

        public bool IncludeWindowsLibrary { get; private set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as FileScannerSettings);
        }

        public override int GetHashCode()
        {
            // Combines both flags as text, e.g. "TrueFalse", so settings that are equal get equal
            // hash codes.
            return (SkipSmallFiles.ToString() + IncludeWindowsLibrary.ToString()).GetHashCode();
        }

        public bool Equals(FileScannerSettings other)
        {
            if (other == null)
            {
                return false;
            }
            return (this.SkipSmallFiles == other.SkipSmallFiles
                && this.IncludeWindowsLibrary == other.IncludeWindowsLibrary);
        }

        public static bool operator ==(FileScannerSettings left, FileScannerSettings right)
        {
            if (ReferenceEquals(left, null))
            {
                return ReferenceEquals(right, null);
            }
            return left.Equals(right);
        }

        public static bool operator !=(FileScannerSettings left, FileScannerSettings right)
        {
            return !(left == right);
        }

        public bool IsTooSmall(BasicMetadataProvider metadata)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }
            return IsTooSmall(metadata.FileSize, metadata.MediaKind);
        }

        public bool IsTooSmall(IMediaItem mediaItem)
        {
            if (mediaItem == null)
            {
                throw new ArgumentNullException("mediaItem");
            }
            return IsTooSmall(mediaItem.FileSize, mediaItem.MediaKind);
        }

        /// <summary>
        /// With SkipSmallFiles off nothing is too small. A size equal to the threshold is kept: a
        /// 102400-byte image is not too small, 102399 is.
        /// </summary>
        public bool IsTooSmall(long fileSize, MediaKind mediaKind)
        {
            if (!SkipSmallFiles)
            {
                return false;
            }
            switch (mediaKind)
            {
                case MediaKind.Image:
                    return fileSize < ImageSizeThreshold;
                case MediaKind.Music:
                    return fileSize < MusicSizeThreshold;
                case MediaKind.Video:
                    return fileSize < VideoSizeThreshold;
                // Presentations and image documents are never excluded by size.
                case MediaKind.Presentation:
                case MediaKind.ImageDocument:
                    return false;
                // Any other kind is never too small, as in the query that removes small files.
                default:
                    return false;
            }
        }

        public IList<File> GetExcludedFiles(MediaLibrary mediaLibrary)
        {
            // The null check only runs when skipping is on; with it off a null library returns an
            // empty list.
            if (SkipSmallFiles)
            {
                if (mediaLibrary == null)
                {
                    throw new ArgumentNullException("mediaLibrary");
                }
                // The query also requires an empty import hash and zero edit steps, so it can
                // return fewer files than IsTooSmall would flag.
                return CompiledSmallFilesQuery.Invoke(mediaLibrary.Entities, ImageSizeThreshold, MusicSizeThreshold, VideoSizeThreshold).ToList<File>();
            }
            return new File[] {};
        }

        internal static FileScannerSettings Load(MediaLibrary mediaLibrary)
        {
            // Both settings default to true when no configuration entry exists.
            bool skipSmallFiles = true;
            bool includeWindowsLibrary = true;

            var allConfigurations = Configuration.GetConfigurations(mediaLibrary);
            foreach (var config in allConfigurations)
            {
                // The three small-file keys share one flag; if their stored values differ, the
                // last one enumerated wins.
                switch (config.Key)
                {
                    case "Exclude.SmallImageFiles.Bool":
                    case "Exclude.SmallVideoFiles.Bool":
                    case "Exclude.SmallMusicFiles.Bool":
                        skipSmallFiles = config.ToBoolean();
                        break;
                    case "Include.WindowsLibraries.Bool":
                        includeWindowsLibrary = config.ToBoolean();
                        break;
                }
            }
            return new FileScannerSettings(skipSmallFiles, includeWindowsLibrary);
        }

        public void SaveConfiguration(MediaLibrary mediaLibrary)
        {
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }
            Entities entities = mediaLibrary.Entities;
            // The same flag is written under all three keys so Load reads a consistent value
            // whichever key it meets last.
            SaveValue(entities, "Exclude.SmallImageFiles.Bool", SkipSmallFiles);
            SaveValue(entities, "Exclude.SmallMusicFiles.Bool", SkipSmallFiles);
            SaveValue(entities, "Exclude.SmallVideoFiles.Bool", SkipSmallFiles);
            SaveValue(entities, "Include.WindowsLibraries.Bool", IncludeWindowsLibrary);
            // Nothing reaches the database until this Save; SaveValue only changes tracked
            // entities.
            mediaLibrary.Save();
        }

        private static void SaveValue(Entities entities, String key, bool value)
        {
            var configuration = Configuration.GetEntryForSmallFileExclusion(entities, key);
            if (configuration == null)
            {
                // A new entry starts as false and is then overwritten with the actual value below.
                configuration = Configuration.CreateConfiguration(key, bool.FalseString);
                entities.AddToConfiguration(configuration);
            }
            configuration.Value = value.ToString();
        }
        /// <summary>
        /// The small-files query is built by hand as an expression tree so that Entity Framework
        /// can translate and compile it with the thresholds as parameters.
        /// </summary>
        static FileScannerSettings()
        {
            ParameterExpression entities = Expression.Parameter(typeof(Entities), "entities");
            ParameterExpression minSizeImage = Expression.Parameter(typeof(Int64), "minSizeImage");
            ParameterExpression minSizeAudio = Expression.Parameter(typeof(Int64), "minSizeAudio");
            ParameterExpression minSizeVideo = Expression.Parameter(typeof(Int64), "minSizeVideo");

            // Picks Queryable.Where(IQueryable<T>, Expression<Func<T,bool>>), excluding the
            // overload whose predicate also takes an index; Single throws if the match is not
            // exactly one.
            var whereMethod = (from m in typeof(System.Linq.Queryable).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)
                               let ps = m.GetParameters()
                               let gas = m.GetGenericArguments()
                               where m.Name == "Where"
                                  && gas.Length == 1
                                  && ps.Length == 2
                                  && ps[0].ParameterType.IsGenericType && ps[0].ParameterType.GetGenericTypeDefinition() == typeof(System.Linq.IQueryable<>) && gas.SequenceEqual(ps[0].ParameterType.GetGenericArguments())
                                  && ps[1].ParameterType.IsGenericType && ps[1].ParameterType.GetGenericTypeDefinition() == typeof(System.Linq.Expressions.Expression<>) && ps[1].ParameterType.GetGenericArguments()[0].IsGenericType && ps[1].ParameterType.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(Func<,>) && ps[1].ParameterType.GetGenericArguments()[0].GetGenericArguments()[1] == typeof(bool)
                               select m).Single().MakeGenericMethod(typeof(File));
            // Predicate: kind is picture, music or video and its size is below that kind's
            // threshold, and the file has no import hash and no edit steps.
            ParameterExpression file = Expression.Parameter(typeof(File), "file");
            var query = Expression.Call(
                null,
                whereMethod,
                new Expression[] 
                {
                    Expression.Property(entities, typeof(Entities).GetProperty("File")),
                    Expression.Quote(
                        Expression.Lambda<Func<File, bool>>(
                            Expression.AndAlso(
                                Expression.OrElse(
                                    Expression.OrElse(
                                        Expression.AndAlso(
                                            Expression.Equal(
                                                Expression.Property(file, typeof(File).GetProperty("MediaKindString")),
                                                Expression.Field(null, typeof(FileScannerSettings).GetField("picture", BindingFlags.Static | BindingFlags.NonPublic))
                                            ),
                                            Expression.LessThan(
                                                Expression.Property(file, typeof(File).GetProperty("FileSize")),
                                                minSizeImage
                                            )
                                        ),
                                        Expression.AndAlso(
                                            Expression.Equal(
                                                Expression.Property(file, typeof(File).GetProperty("MediaKindString")),
                                                Expression.Field(null, typeof(FileScannerSettings).GetField("music", BindingFlags.Static | BindingFlags.NonPublic))
                                            ),
                                            Expression.LessThan(
                                                Expression.Property(file, typeof(File).GetProperty("FileSize")),
                                                minSizeAudio
                                            )
                                        )
                                    ),
                                    Expression.AndAlso(
                                        Expression.Equal(
                                            Expression.Property(file, typeof(File).GetProperty("MediaKindString")),
                                            Expression.Field(null, typeof(FileScannerSettings).GetField("video", BindingFlags.Static | BindingFlags.NonPublic))
                                        ),
                                        Expression.LessThan(
                                            Expression.Property(file, typeof(File).GetProperty("FileSize")),
                                            minSizeVideo
                                        )
                                    )
                                ),
                                Expression.AndAlso(
                                    Expression.Call(
                                        null,
                                        typeof(string).GetMethod("IsNullOrEmpty", new Type[]{typeof(string)}),
                                        new Expression[]{Expression.Property(file, typeof(File).GetProperty("HashValueAtImport"))}
                                    ),
                                    Expression.Equal(
                                        Expression.Property(file, typeof(File).GetProperty("EditSteps")),
                                        Expression.Constant(0)
                                    )
                                )
                            ),
                            new ParameterExpression[] { file }
                        )
                   )
                }
            );
            // The lambda's parameter order must match the Invoke arguments: entities, then image,
            // music and video thresholds.
            CompiledSmallFilesQuery = new QueryAdapter3<Entities, long, long, long, IQueryable<File>>(
                Expression.Lambda<Func<Entities, long, long, long, IQueryable<File>>>(
                    query,
                    new ParameterExpression[] { entities, minSizeImage, minSizeAudio, minSizeVideo }
                )
            );
        }
    }
}
