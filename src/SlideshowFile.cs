/*
 * Maps one slideshow entry for Entity Framework as three non-nullable Int64 columns: its own key,
 * the slideshow it belongs to and the file it shows. Unlike PlaylistFile, it holds no position and
 * no cached file entity.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity for one entry of a slideshow: the file it shows.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="SlideshowFile")]
    public class SlideshowFile : EntityBase
    {
        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKSlideshowFile
        {
            get
            {
                return _PKSlideshowFile;
            }
            set
            {
                ReportPropertyChanging("PKSlideshowFile");
                _PKSlideshowFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKSlideshowFile");
            }
        }
        private global::System.Int64 _PKSlideshowFile;

        /// <summary>
        /// Holds the value of Slideshow.PKSlideshow for the slideshow this entry belongs to; like
        /// every setter here, it reports the change before and after storing the new value.
        /// </summary>
        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int64 FKSlideshow
        {
            get
            {
                return _FKSlideshow;
            }
            set
            {
                ReportPropertyChanging("FKSlideshow");
                _FKSlideshow = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKSlideshow");
            }
        }
        private global::System.Int64 _FKSlideshow;

        /// <summary>
        /// Holds the key of the shown file; setting it changes only the key, since this class keeps
        /// no file entity.
        /// </summary>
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

        #endregion
    }
}
