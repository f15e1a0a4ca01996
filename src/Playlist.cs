/*
 * Maps one playlist row for Entity Framework; the class holds only its key, and entries find their
 * playlist through PlaylistFile.FKPlaylist.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity for one playlist. Its entries are the PlaylistFile rows that carry its key.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="Playlist")]
    public class Playlist : EntityBase
    {
        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKPlaylist
        {
            get
            {
                return _PKPlaylist;
            }
            set
            {
                // The changing and changed reports bracket the store so change tracking sees the
                // old and the new key; the key is an Int64 and is never null.
                ReportPropertyChanging("PKPlaylist");
                _PKPlaylist = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKPlaylist");
            }
        }
        private global::System.Int64 _PKPlaylist;

        #endregion
    }
}
