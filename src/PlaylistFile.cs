/*
 * Maps one playlist entry for Entity Framework: its own key, the keys of its playlist and of its
 * file, and its place in the playlist. The file entity is read lazily from FKFile and cached.
 * Setting it through File keeps FKFile in step. Delete marks the entry deleted in the context and
 * in IsDeleted, which PlaylistExtensions reads to skip it.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity for one entry of a playlist: the file at a position of the playlist.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="PlaylistFile")]
    public class PlaylistFile : EntityBase
    {
        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKPlaylistFile
        {
            get
            {
                return _PKPlaylistFile;
            }
            set
            {
                // The key is an Int64 that cannot be null; each setter announces the change before
                // and after storing it, so change tracking keeps both values.
                ReportPropertyChanging("PKPlaylistFile");
                _PKPlaylistFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKPlaylistFile");
            }
        }
        private global::System.Int64 _PKPlaylistFile;

        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int64 FKPlaylist
        {
            get
            {
                return _FKPlaylist;
            }
            set
            {
                ReportPropertyChanging("FKPlaylist");
                _FKPlaylist = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKPlaylist");
            }
        }
        private global::System.Int64 _FKPlaylist;

        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int64 FKFile
        {
            get
            {
                return _FKFile;
            }
            set
            {
                ReportPropertyChanging("FKFile");
                _FKFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKFile");
            }
        }
        private global::System.Int64 _FKFile;

        /// <summary>
        /// PlaylistExtensions.Reposition numbers the live entries from 1 in this order, closing the
        /// gaps that removed entries leave.
        /// </summary>
        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int32 Position
        {
            get
            {
                return _Position;
            }
            set
            {
                ReportPropertyChanging("Position");
                _Position = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Position");
            }
        }
        private global::System.Int32 _Position;

        #endregion

        private File file;

        /// <summary>
        /// The file of this entry, looked up by FKFile on first read and then cached; a file that
        /// is no longer stored gives the deleted dummy of File.GetFile.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null or not stored yet.</exception>
        public File File
        {
            get
            {
                // The cache is filled once; setting FKFile directly does not clear it, so only the
                // File setter keeps the two in step.
                if (file == null)
                {
                    file = Ellemex.MediaLibrary.File.GetFile(Context, FKFile);
                }

                return file;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "File entity required.");
                }

                if (value.PKFile == 0)
                {
                    throw new ArgumentNullException("value", "File entity must be stored to database first.");
                }

                // Comparing as object tests for the same instance; setting the entry's current
                // file again changes nothing and raises no event.
                if ((object)file == (object)value)
                {
                    return;
                }

                // FKFile is written only when it differs, so setting another instance of the same
                // file reports no key change.
                if (FKFile != value.PKFile)
                {
                    FKFile = value.PKFile;
                }

                file = value;
                // File is no mapped scalar, so it is announced by OnPropertyChanged alone, without
                // the changing report that the mapped properties send.
                OnPropertyChanged("File");
            }
        }

        /// <summary>
        /// Marks the entry deleted in its context; the next save removes it and reports it.
        /// </summary>
        public static void Delete(PlaylistFile playlistFile)
        {
            if (playlistFile == null)
            {
                throw new ArgumentNullException("playlistFile");
            }

            // DeleteObject runs before the flag is set, so if it throws, the entry is not marked
            // deleted.
            playlistFile.Context.DeleteObject(playlistFile);
            playlistFile.IsDeleted = true;
        }
    }
}
