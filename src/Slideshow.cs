/*
 * Maps one slideshow row for Entity Framework; only its key is held here, and its entries point
 * back to it through SlideshowFile.FKSlideshow.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity for one slideshow. Its entries are the SlideshowFile rows that carry its key.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="Slideshow")]
    public class Slideshow : EntityBase
    {
        #region Primitive Properties

        /// <summary>
        /// The non-nullable Int64 entity key; its setter reports the change before and after the
        /// store, so change tracking can record both values.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKSlideshow
        {
            get
            {
                return _PKSlideshow;
            }
            set
            {
                ReportPropertyChanging("PKSlideshow");
                _PKSlideshow = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKSlideshow");
            }
        }
        private global::System.Int64 _PKSlideshow;

        #endregion
    }
}
