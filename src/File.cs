using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.Foundation;
using Ellemex.Library;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// There are no comments for Ellemex.MediaLibrary.File in the schema.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    [EdmEntityType(NamespaceName = "Model", Name = "File")]
    public class File : EntityBase
    {
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private long _PKFile;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private long _FKFolder;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _FileName;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Extension;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private long _FileSize;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private DateTime _FileModificationTime;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private DateTime _FileCreationTime;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _MediaKindString;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _EventName;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private DateTime? _ItemCreationTime;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Artist;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _AlbumArtist;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Album;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Title;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Genre;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private long? _Duration = 0L;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _TrackNumber = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _ProductionYear = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _Width = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _Height = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private bool? _IsFavorite = false;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _Guid;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private DateTime _RecordAddedTime;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private DateTime? _RecordUpdatedTime;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private bool? _IsHidden = false;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _ScanSource = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _MetaDataExtraction = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int _ThumbnailStateInternal;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int _EditSteps;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int _ErrorState;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private float _AspectRatio;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private int? _DiskNumber = 0;
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private string _HashValueAtImport;

        private Folder folder;

        private int sourceUpdatingCounter;

        /// <summary>
        /// Occurs when <see cref="IsHidden"/> changes.
        /// </summary>
        public static event EventHandler<EventArgs> IsHiddenChanged;

        /// <summary>
        /// Occurs when a file is about to be renamed. The event handler may prevent the
        /// actual file rename on OS file system level.
        /// </summary>
        public static event EventHandler<FileRenameEventArgs> FileRenaming;

        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public static File CreateFile(long pKFile, long fKFolder, string fileName, string extension, long fileSize, DateTime fileModificationTime, DateTime fileCreationTime, string mediaKindString, string eventName, string guid, DateTime recordAddedTime)
        {
            return new File
            {
                PKFile = pKFile,
                FKFolder = fKFolder,
                FileName = fileName,
                Extension = extension,
                FileSize = fileSize,
                FileModificationTime = fileModificationTime,
                FileCreationTime = fileCreationTime,
                MediaKindString = mediaKindString,
                EventName = eventName,
                Guid = guid,
                RecordAddedTime = recordAddedTime
            };
        }

        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public long PKFile
        {
            get { return _PKFile; }
            set
            {
                ReportPropertyChanging("PKFile");
                _PKFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKFile");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public long FKFolder
        {
            get { return _FKFolder; }
            set
            {
                ReportPropertyChanging("FKFolder");
                _FKFolder = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKFolder");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string FileName
        {
            get { return _FileName; }
            set
            {
                OnFileNameChanging(value);
                ReportPropertyChanging("FileName");
                _FileName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("FileName");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Extension
        {
            get { return _Extension; }
            set
            {
                ReportPropertyChanging("Extension");
                _Extension = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Extension");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public long FileSize
        {
            get { return _FileSize; }
            set
            {
                ReportPropertyChanging("FileSize");
                _FileSize = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FileSize");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public DateTime FileModificationTime
        {
            get { return _FileModificationTime; }
            set
            {
                ReportPropertyChanging("FileModificationTime");
                _FileModificationTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FileModificationTime");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public DateTime FileCreationTime
        {
            get { return _FileCreationTime; }
            set
            {
                ReportPropertyChanging("FileCreationTime");
                _FileCreationTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FileCreationTime");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string MediaKindString
        {
            get { return _MediaKindString; }
            set
            {
                ReportPropertyChanging("MediaKindString");
                _MediaKindString = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("MediaKindString");
                OnMediaKindStringChanged();
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string EventName
        {
            get { return _EventName; }
            set
            {
                ReportPropertyChanging("EventName");
                _EventName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("EventName");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public DateTime? ItemCreationTime
        {
            get { return _ItemCreationTime; }
            set
            {
                ReportPropertyChanging("ItemCreationTime");
                _ItemCreationTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ItemCreationTime");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Artist
        {
            get { return _Artist; }
            set
            {
                ReportPropertyChanging("Artist");
                _Artist = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Artist");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string AlbumArtist
        {
            get { return _AlbumArtist; }
            set
            {
                ReportPropertyChanging("AlbumArtist");
                _AlbumArtist = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("AlbumArtist");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Album
        {
            get { return _Album; }
            set
            {
                ReportPropertyChanging("Album");
                _Album = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Album");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Title
        {
            get { return _Title; }
            set
            {
                ReportPropertyChanging("Title");
                _Title = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Title");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Genre
        {
            get { return _Genre; }
            set
            {
                ReportPropertyChanging("Genre");
                _Genre = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Genre");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public long? Duration
        {
            get { return _Duration; }
            set
            {
                ReportPropertyChanging("Duration");
                _Duration = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Duration");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? TrackNumber
        {
            get { return _TrackNumber; }
            set
            {
                ReportPropertyChanging("TrackNumber");
                _TrackNumber = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TrackNumber");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? ProductionYear
        {
            get { return _ProductionYear; }
            set
            {
                ReportPropertyChanging("ProductionYear");
                _ProductionYear = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ProductionYear");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? Width
        {
            get { return _Width; }
            set
            {
                ReportPropertyChanging("Width");
                _Width = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Width");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? Height
        {
            get { return _Height; }
            set
            {
                ReportPropertyChanging("Height");
                _Height = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Height");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public bool? IsFavorite
        {
            get { return _IsFavorite; }
            set
            {
                ReportPropertyChanging("IsFavorite");
                _IsFavorite = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsFavorite");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string Guid
        {
            get { return _Guid; }
            set
            {
                ReportPropertyChanging("Guid");
                _Guid = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Guid");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public DateTime RecordAddedTime
        {
            get { return _RecordAddedTime; }
            set
            {
                ReportPropertyChanging("RecordAddedTime");
                _RecordAddedTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("RecordAddedTime");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public DateTime? RecordUpdatedTime
        {
            get { return _RecordUpdatedTime; }
            set
            {
                ReportPropertyChanging("RecordUpdatedTime");
                _RecordUpdatedTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("RecordUpdatedTime");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public bool? IsHidden
        {
            get { return _IsHidden; }
            set
            {
                OnIsHiddenChanging(value);
                ReportPropertyChanging("IsHidden");
                _IsHidden = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsHidden");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? ScanSource
        {
            get { return _ScanSource; }
            set
            {
                ReportPropertyChanging("ScanSource");
                _ScanSource = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ScanSource");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? MetaDataExtraction
        {
            get { return _MetaDataExtraction; }
            set
            {
                ReportPropertyChanging("MetaDataExtraction");
                _MetaDataExtraction = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("MetaDataExtraction");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int ThumbnailStateInternal
        {
            get { return _ThumbnailStateInternal; }
            internal set
            {
                ReportPropertyChanging("ThumbnailStateInternal");
                _ThumbnailStateInternal = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ThumbnailStateInternal");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int EditSteps
        {
            get { return _EditSteps; }
            set
            {
                ReportPropertyChanging("EditSteps");
                _EditSteps = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("EditSteps");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int ErrorState
        {
            get { return _ErrorState; }
            set
            {
                ReportPropertyChanging("ErrorState");
                _ErrorState = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ErrorState");
            }
        }

        [EdmScalarProperty(IsNullable = false)]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public float AspectRatio
        {
            get { return _AspectRatio; }
            set
            {
                ReportPropertyChanging("AspectRatio");
                _AspectRatio = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("AspectRatio");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public int? DiskNumber
        {
            get { return _DiskNumber; }
            set
            {
                ReportPropertyChanging("DiskNumber");
                _DiskNumber = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("DiskNumber");
            }
        }

        [EdmScalarProperty]
        [GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        [DataMember]
        public string HashValueAtImport
        {
            get { return _HashValueAtImport; }
            set
            {
                ReportPropertyChanging("HashValueAtImport");
                _HashValueAtImport = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("HashValueAtImport");
            }
        }

        /// <summary>
        /// Gets the folder the file is in. Will attempt to load if there is no folder.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/></exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> is not retrievable from the database</exception>
        public Folder Folder
        {
            get
            {
                if (folder == null)
                {
                    folder = LoadFolder();
                }
                return folder;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Folder entity required.");
                }

                if (value.PKFolder == 0)
                {
                    throw new ArgumentNullException("value", "Folder entity must be stored to database first.");
                }

                if (folder == value)
                {
                    return;
                }

                if (FKFolder != value.PKFolder)
                {
                    FKFolder = value.PKFolder;
                }
                folder = value;
                OnPropertyChanged("Folder");
            }
        }

        public ThumbnailState ThumbnailState
        {
            get { return (ThumbnailState)ThumbnailStateInternal; }
            set { ThumbnailStateInternal = (int)value; }
        }

        public MetadataState MetadataExtractionState
        {
            get { return (MetadataState)MetaDataExtraction.Value; }
            set { MetaDataExtraction = (int)value; }
        }

        /// <summary>
        /// Gets the actual path of the file.
        /// </summary>
        public Uri Uri
        {
            get { return new Uri(Folder.Drive.DriveName + Folder.FolderName + FileName + Extension); }
        }

        /// <summary>
        /// Gets the actual path of the thumbnail for the file.
        /// </summary>
        public Uri ThumbnailUri
        {
            get { return new Uri(InternalContext.MediaLibrary.GetThumbnailPath(Guid, ThumbnailSize.Large)); }
        }

        /// <summary>
        /// Gets the actual path of the thumbnail for the file.
        /// </summary>
        public Uri SmallThumbnailUri
        {
            get { return new Uri(InternalContext.MediaLibrary.GetThumbnailPath(Guid, ThumbnailSize.Small)); }
        }

        public MediaKind MediaKind
        {
            get { return (MediaKind)Enum.Parse(typeof(MediaKind), MediaKindString, true); }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase",
            Justification = "lower case needed for backward compatibility")]
        private void OnMediaKindStringChanged()
        {
            var value = MediaKindString.ToLowerInvariant();
            if (value != MediaKindString)
            {
                MediaKindString = value;
            }
        }

        public bool NeedsExplicitThumbnail
        {
            get
            {
                var pictureFileExtensionsSupportingInternalThumbnail = new[]
                    {
                        ".BMP", ".GIF", ".JPG", ".JPEG", ".PNG", ".TIF", ".TIFF"
                    };

                string fileExtension = Extension.ToUpperInvariant();
                MediaKind mediaKind = MediaKind;

                if (fileExtension == ".ICO")
                {
                    return false;
                }

                if ((mediaKind == MediaKind.Pictures)
                    && (FileSize < 20000)
                    && pictureFileExtensionsSupportingInternalThumbnail.Any(item => item == fileExtension))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Saves the library that holds this file.
        /// </summary>
        public void Save()
        {
            this.MediaLibrary.Save();
        }

        public bool IsSourceUpdating
        {
            get { return sourceUpdatingCounter > 0; }
        }

        internal string OldName { get; set; }

        private void OnFileNameChanging(string value)
        {
            // Fix previously saved wrong data where null name has been preserved i.e the file meta data is incomplete.
            if(FileName != null)
            {
                if(OldName == null)
                {
                    OldName = FileName;
                }

                var eh = FileRenaming;
                if (eh != null)
                {
                    eh(this, new FileRenameEventArgs(this, FileName, value));
                }
            }
        }

        private static readonly QueryAdapter1<Entities, long, File> FileByKeyQuery =
            new QueryAdapter1<Entities, long, File>((entities, key) =>
             (from item in entities.File
              where item.PKFile == key
              select item).FirstOrDefault());

        /// <summary>
        /// If the file with given primary key does not exist a dummy file entity
        /// with IsDeleted flag set will be returned.
        /// </summary>
        public static File GetFile(Entities entities, long primaryKey)
        {
            File file = FileByKeyQuery.Invoke(entities, primaryKey);
            if (file == null)
            {
                file = CreateFile(-1, -1, String.Empty, String.Empty, 0, new DateTime(), new DateTime(), "Unspecified", String.Empty, String.Empty, new DateTime());
                file.IsDeleted = true;
            }
            return file;
        }

        private static readonly QueryAdapter1<Entities, long, IQueryable<PlaylistFile>> PlaylistFileByFileKeyQuery =
            new QueryAdapter1<Entities, long, IQueryable<PlaylistFile>>((entities, key) =>
             (from item in entities.PlaylistFile
              where item.FKFile == key
              select item));

        /// <summary>
        /// Must be called before any source update in progress.
        /// </summary>
        public void SourceUpdating()
        {
            Interlocked.Increment(ref sourceUpdatingCounter);
        }

        public void SourceUpdated(MediaLibrary mediaLibrary, SourceUpdatedOptions options)
        {
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }
            Trace.Assert(IsSourceUpdating, "You must call SourceUpdating before calling SourceUpdated!");

            try
            {
                UpdateMetadata();

                if ((options & SourceUpdatedOptions.DeferThumbnailCreation) == 0)
                {
                    ThumbnailState = UpdateThumbnail();
                }

                mediaLibrary.Save();
            }
            finally
            {
                Interlocked.Decrement(ref sourceUpdatingCounter);
            }
        }

        public ThumbnailState UpdateThumbnail(Uri uri)
        {
            if (uri == null || IsDeleted)
            {
                return ThumbnailState.ExtractionFailed;
            }

            if (NeedsExplicitThumbnail)
            {
                return CreateThumbnail(uri);
            }
            return RemoveExistingThumbnail();
        }


        public void UpdateMetadataFrom(MetadataProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            Artist = provider.Artist;
            AlbumArtist = provider.AlbumArtist;
            Title = provider.Title;
            Album = provider.Album;
            Genre = provider.Genre;
            Duration = TimeSpan.FromSeconds(provider.Duration).Ticks;
            TrackNumber = provider.TrackNumber;
            ProductionYear = provider.ProductionYear;
            Width = (int)provider.Resolution.Width;
            Height = (int)provider.Resolution.Height;
            AspectRatio = provider.AspectRatio;
            ItemCreationTime = provider.ItemCreationTime;
            FileModificationTime = provider.FileModificationTime;
            FileSize = provider.FileSize;
            RecordUpdatedTime = DateTime.Now;
            DiskNumber = provider.DiskNumber;
        }

        public void UpdateMetadataFrom(IMediaItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            Artist = item.Artist;
            AlbumArtist = item.AlbumArtist;
            Title = item.Title;
            Album = item.Album;
            Genre = item.Genre;
            Duration = item.Duration.Ticks;
            TrackNumber = item.TrackNumber;
            ProductionYear = item.ProductionYear;
            Width = item.Width;
            Height = item.Height;
            ItemCreationTime = item.ItemCreationTime;
            FileModificationTime = item.FileModificationTime;
            FileSize = item.FileSize;
            RecordUpdatedTime = DateTime.Now;
            DiskNumber = item.DiskNumber;
        }

        public void UpdateMetadata()
        {
            UpdateMetadataFrom(MetadataProvider.Create(Uri));
        }

        protected override void OnRemoveDependentEntitiesFromContext(System.Data.Entity.Core.Objects.ObjectStateEntry stateEntry)
        {
            base.OnRemoveDependentEntitiesFromContext(stateEntry);
            RemovePlaylistFiles();
        }

        /// <summary>
        /// Called before the IsHidden field changes.
        /// </summary>
        /// <param name="value">IsHidden Value</param>
        private void OnIsHiddenChanging(bool? value)
        {
            bool hasHiddenStateChanged = value != _IsHidden;

            // if the IsHidden has changed, publish an event
            if(hasHiddenStateChanged)
            {
                var eventHandler = IsHiddenChanged;
                if (eventHandler != null)
                {
                    Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() => eventHandler(this, EventArgs.Empty)));
                }
            }
        }

        internal ThumbnailState CreateThumbnail()
        {
            return CreateThumbnail(Uri);
        }

        internal ThumbnailState CreateThumbnail(Uri uri)
        {
            try
            {
                return ThumbnailExtractor.CreateThumbnail(uri, ThumbnailUri, SmallThumbnailUri, MediaKind);
            }
            catch (Exception x)
            {
                string message = "Error writing thumbnail\n\tPKFile:" + PKFile
                    + "\n\turi:" + (uri != null ? uri.ToString() : "(null)")
                    + "\n\tThumbnailUri" + (ThumbnailUri != null ? ThumbnailUri.ToString() : "(null)")
                    + "\n\tSmallThumbnailUri" + (SmallThumbnailUri != null ? SmallThumbnailUri.ToString() : "(null)")
                    + "\n\tException:" + x;
                Trace.TraceError(message);

                // any IO related errors should be ignored since some files might be too large / broken / otherwise marginal
                // under all circumstances these must not crash the server! (ML_CRASHREPORTS00003016)
                if (!x.IsIORelatedException())
                {
                    // re-throw
                    throw;
                }
                return ThumbnailState.ExtractionCrashed;
            }
        }

        /// <returns>The new thumbnail state of the item.</returns>
        private ThumbnailState UpdateThumbnail()
        {
            return NeedsExplicitThumbnail
                    ? CreateThumbnail(Uri)
                    : RemoveExistingThumbnail();
        }

        private ThumbnailState RemoveExistingThumbnail()
        {
            if (ThumbnailState == ThumbnailState.HasThumbnail)
            {
                try
                {
                    string thumbnailPath = ThumbnailUri.LocalPath;
                    if (FileOperations.Exists(thumbnailPath))
                    {
                        FileOperations.Delete(thumbnailPath);
                    }

                    string smallThumbnailPath = SmallThumbnailUri.LocalPath;
                    if (FileOperations.Exists(smallThumbnailPath))
                    {
                        FileOperations.Delete(smallThumbnailPath);
                    }
                }
                catch(Exception x)
                {
                    Trace.Fail("RemoveExistingThumbnail: " + x.ToString());

                    // any IO related errors should be ignored since some files might be too large / broken / otherwise marginal
                    // under all circumstances these must not crash the server! (ML_CRASHREPORTS00003016)
                    if (!x.IsIORelatedException())
                    {
                        // re-throw
                        throw;
                    }
                }
            }
            return ThumbnailState.NoThumbnail;
        }

        private Folder LoadFolder()
        {
            return Folder.GetFolder(Context, FKFolder);
        }

        private void RemovePlaylistFiles()
        {
            var playlistFiles = PlaylistFileByFileKeyQuery.Invoke(Context, PKFile).ToList();

            foreach (var playlistFile in playlistFiles)
            {
                playlistFile.RemoveFromContext();
            }

            // Detached entries are not among the deleted ones that the save reports.
            if (playlistFiles.Any())
            {
                this.MediaLibrary.ReportPlaylistFilesChanged(playlistFiles);
            }
        }
    }
}
