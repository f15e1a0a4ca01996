namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Entity for one folder the user has added to the library: the folder name on a drive. The
    /// scanner watches every configured folder of a connected drive.
    /// </summary>
    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="FolderConfiguration")]
    public class FolderConfiguration : EntityBase
    {
        #region Factory Method

        /// <summary>
        /// Create a new FolderConfiguration object for the given drive, or null when no drive is
        /// given.
        /// </summary>
        /// <param name="drive">The stored drive the folder is on.</param>
        /// <param name="folderName">The folder name without the drive part.</param>
        public static FolderConfiguration CreateFolderConfiguration(Drive drive, string folderName)
        {
            if (drive == null)
            {
                return null;
            }

            return new FolderConfiguration
            {
                FKDrive = drive.PKDrive,
                FolderName = folderName
            };
        }

        #endregion
        #region Primitive Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKFolderConfiguration
        {
            get
            {
                return _PKFolderConfiguration;
            }
            set
            {
                ReportPropertyChanging("PKFolderConfiguration");
                _PKFolderConfiguration = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKFolderConfiguration");
            }
        }
        private global::System.Int64 _PKFolderConfiguration;

        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.Int64 FKDrive
        {
            get
            {
                return _FKDrive;
            }
            set
            {
                ReportPropertyChanging("FKDrive");
                _FKDrive = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKDrive");
            }
        }
        private global::System.Int64 _FKDrive;

        [EdmScalarProperty(IsNullable=false)]
        [DataMember()]
        public global::System.String FolderName
        {
            get
            {
                return _FolderName;
            }
            set
            {
                ReportPropertyChanging("FolderName");
                _FolderName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("FolderName");
            }
        }
        private global::System.String _FolderName;

        #endregion

        private Drive drive;

        /// <summary>
        /// The drive of this configuration, looked up by FKDrive on first read and then cached.
        /// </summary>
        public Drive Drive
        {
            get
            {
                if (drive == null)
                {
                    drive = Ellemex.MediaLibrary.Drive.GetDrive(Context, FKDrive);
                }

                return drive;
            }
        }

        /// <summary>
        /// All configurations of the drive with the given key.
        /// </summary>
        internal static QueryAdapter1<Entities, long, IQueryable<FolderConfiguration>> CompiledFolderConfigurationByDriveKeyQuery =
                new QueryAdapter1<Entities, long, IQueryable<FolderConfiguration>>(
                    (entities, key) => entities.FolderConfiguration.Where(item => item.FKDrive == key));
    }
}
