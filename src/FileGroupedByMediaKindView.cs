/*
 * Maps one row of the store view that counts a folder's files per media kind and edited flag onto
 * an Entity Framework entity. The key is the triple PKFolder, MediaKindString and IsEdited, so a
 * folder has at most one row per kind and flag. ItemCount holds that row's count. Each setter
 * reports the change before and after storing the value, so the object context can track it.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;

    /// <summary>
    /// Read-only row of the store view that counts the files of a folder by media kind and by
    /// whether they are edited. Nothing adds or changes these rows.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="FileGroupedByMediaKindView")]
    internal class FileGroupedByMediaKindView : EntityBase
    {
        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKFolder
        {
            get
            {
                return _PKFolder;
            }
            set
            {
                ReportPropertyChanging("PKFolder");
                // For a value type SetValidValue returns the value as given; the calls around it
                // are what the context observes.
                _PKFolder = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKFolder");
            }
        }
        private global::System.Int64 _PKFolder;

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.String MediaKindString
        {
            get
            {
                return _MediaKindString;
            }
            set
            {
                ReportPropertyChanging("MediaKindString");
                // Passing false marks the string as not nullable, so assigning null throws instead
                // of storing it.
                _MediaKindString = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("MediaKindString");
            }
        }
        private global::System.String _MediaKindString;

        /// <summary>
        /// 1 for the edited files of the group, 0 for the others.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 IsEdited
        {
            get
            {
                return _IsEdited;
            }
            set
            {
                ReportPropertyChanging("IsEdited");
                _IsEdited = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsEdited");
            }
        }
        private global::System.Int64 _IsEdited;

        /// <summary>
        /// For a folder with 3 edited and 5 unedited pictures the view yields two rows: IsEdited 1
        /// with ItemCount 3, and IsEdited 0 with ItemCount 5.
        /// </summary>
        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int64 ItemCount
        {
            get
            {
                return _ItemCount;
            }
            set
            {
                ReportPropertyChanging("ItemCount");
                _ItemCount = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ItemCount");
            }
        }
        private global::System.Int64 _ItemCount;

        #endregion
    }
}
