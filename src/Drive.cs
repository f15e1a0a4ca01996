/*
 * Defines the Drive entity, which is mapped through Entity Framework's ObjectContext API and holds
 * a key, a required name, a connection flag, an optional volume id and a slow-device flag. Every
 * property setter brackets its assignment with ReportPropertyChanging and ReportPropertyChanged so
 * the context's change tracker sees the edit. Static query adapters, invoked with the entity's own
 * Context, look up a drive by key and its folders by key, name or name prefix. When the drive is
 * removed from the context, its folders and then its folder configurations are removed too.
 * BestMatch picks the stored drive whose volume id scores highest against a descriptor, and
 * renaming a drive records the first old name and raises a static event.
 */
namespace Ellemex.MediaLibrary {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using Ellemex.Library.Extensions;

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="Drive")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class Drive : EntityBase {

        #region Factory Method

        /// <summary>
        /// Create a new Drive object.
        /// </summary>
        /// <param name="pKDrive">Initial value of the PKDrive property.</param>
        /// <param name="driveName">Initial value of the DriveName property.</param>
        /// <param name="isConnected">Initial value of the IsConnected property.</param>
        /// <param name="isSlowDevice">Initial value of the IsSlowDevice property.</param>
        public static Drive CreateDrive(long pKDrive, global::System.String driveName, global::System.Boolean isConnected, global::System.Boolean isSlowDevice) {
            // Values go through the property setters, so change reporting runs. Because DriveName
            // is still null on the new object, OnDriveNameChanging neither sets OldName nor raises
            // DriveRenaming here.
            return new Drive() {
                PKDrive = pKDrive, 
                DriveName = driveName, 
                IsConnected = isConnected, 
                IsSlowDevice = isSlowDevice
            };
        }

        #endregion

        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PKDrive {
            get {
                return _PKDrive;
            }
            set {
                ReportPropertyChanging("PKDrive");
                // For a value type SetValidValue simply returns the value; the surrounding Report
                // calls are what matter to change tracking.
                _PKDrive = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKDrive");
            }
        }
        private long _PKDrive;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string DriveName {
            get {
                return _DriveName;
            }
            set {
                // Called before the field changes, so handlers see the current name as the old one
                // and the incoming value as the new one.
                OnDriveNameChanging(value);
                ReportPropertyChanging("DriveName");
                // The false flag marks the name as non-nullable, so assigning null makes
                // SetValidValue throw instead of storing it.
                _DriveName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("DriveName");
            }
        }
        private string _DriveName;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool IsConnected {
            get {
                return _IsConnected;
            }
            set {
                ReportPropertyChanging("IsConnected");
                _IsConnected = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsConnected");
            }
        }
        private bool _IsConnected;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public string VolumeId {
            get {
                return _VolumeId;
            }
            set {
                ReportPropertyChanging("VolumeId");
                // Nullable, unlike DriveName; BestMatch deserializes whatever string is stored
                // here.
                _VolumeId = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("VolumeId");
            }
        }
        private string _VolumeId;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool IsSlowDevice {
            get {
                return _IsSlowDevice;
            }
            set {
                ReportPropertyChanging("IsSlowDevice");
                _IsSlowDevice = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsSlowDevice");
            }
        }
        private bool _IsSlowDevice;

        #endregion

        #region Compiled Queries

        /// <summary>
        /// FirstOrDefault makes a lookup for an unknown key yield null rather than throw.
        /// </summary>
        private static QueryAdapter1<Entities, long, Drive> DriveByKeyQuery =
            new QueryAdapter1<Entities, long, Drive>(
                (entities, key) => entities.Drive.Where(item => item.PKDrive == key).FirstOrDefault());

        /// <summary>
        /// Yields a deferred query; nothing runs until the result is enumerated.
        /// </summary>
        private static QueryAdapter1<Entities, long, IQueryable<Folder>> FoldersByDriveKeyQuery =
            new QueryAdapter1<Entities, long, IQueryable<Folder>>(
                (entities, key) => entities.Folder.Where(item => item.FKDrive == key));

        /// <summary>
        /// Exact name match within one drive; null when no folder of that drive has the name.
        /// </summary>
        private static QueryAdapter2<Entities, long, string, Folder> FolderByDriveKeyAndNameQuery =
            new QueryAdapter2<Entities, long, string, Folder>(
                (entities, driveKey, folderName) => entities.Folder
                    .Where(item => item.FKDrive == driveKey)
                    .Where(item => item.FolderName == folderName)
                    .FirstOrDefault());

        /// <summary>
        /// StartsWith matching: with drive key 7 and "Music/", folders "Music/" and "Music/Rock/"
        /// on drive 7 match but "Musical/" does not. That is why callers pass a trailing separator.
        /// </summary>
        private static QueryAdapter2<Entities, long, string, IQueryable<Folder>> FolderAndSubfoldersByDriveKeyAndNameQuery =
            new QueryAdapter2<Entities, long, string, IQueryable<Folder>>(
                (entities, driveKey, folderName) => entities.Folder
                    .Where(item => item.FKDrive == driveKey)
                    .Where(item => item.FolderName.StartsWith(folderName)));

        #endregion

        /// <summary>
        /// Set only on the first rename of an already named drive, so after renaming "A" to "B" and
        /// then to "C" it still holds "A".
        /// </summary>
        internal string OldName { get; set; }

        /// <summary>
        /// Runs the base removal first, then removes folders before the drive's folder
        /// configurations.
        /// </summary>
        protected override void OnRemoveDependentEntitiesFromContext(ObjectStateEntry stateEntry) {
            base.OnRemoveDependentEntitiesFromContext(stateEntry);
            RemoveFolders();
            RemoveFolderConfigurations();
        }

        // Primary key methods

        public static Drive GetDrive(Entities entities, long primaryKey) {
            // Returns null when no drive has the given key.
            return DriveByKeyQuery.Invoke(entities, primaryKey);
        }


        #region Association Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public IQueryable<Folder> Folders {
            get {
                // Re-runs the query against the current Context and PKDrive on every access, so a
                // changed key or context is reflected.
                return FoldersByDriveKeyQuery.Invoke(Context, PKDrive);
            }
        }

        /// <summary>
        /// Return a single folder that directly belongs to this drive by name.
        /// </summary>
        public Folder GetFolder(string folderName) {
            Folder folder = FolderByDriveKeyAndNameQuery.Invoke(Context, PKDrive, folderName);
            if(folder != null) {
                // Points the returned folder's navigation property at this instance; null results
                // are passed through untouched.
                folder.Drive = this;
            }
            return folder;
        }

        /// <summary>
        /// Returns the folder and all its subfolders that belong to this drive.
        /// </summary>
        /// <param name="folderName">Must end with trailing slash</param>
        public IQueryable<Folder> GetFoldersRecursive(string folderName) {
            // A null name throws, while an empty name skips the separator check and, since every
            // string starts with "", returns every folder of the drive.
            if(folderName == null)
                throw new ArgumentNullException("folderName");
            if(!string.IsNullOrEmpty(folderName))
                Trace.Assert(folderName.HasAnyTrailingDirectorySeparator(), "folder path must end with slash!");

            // If the assertion fails it is only reported through Trace, and the prefix query still
            // runs with the given name.
            return FolderAndSubfoldersByDriveKeyAndNameQuery.Invoke(Context, PKDrive, folderName);
        }
        #endregion

        #region EntityBase stuff

        private void RemoveFolderConfigurations() {
            // Fetches the configurations by this drive's key and removes each one from the
            // context.
            var folderConfigurations = FolderConfiguration.CompiledFolderConfigurationByDriveKeyQuery.Invoke(Context, PKDrive);
            foreach(var folderConfiguration in folderConfigurations) {
                folderConfiguration.RemoveFromContext();
            }
        }

        private void RemoveFolders() {
            //Workaround: wir können im Folgenden weder EntityMethod.RemoveFolder(folder) noch folder.Drive = null verwenden, da alle folgende Instruktionen dann mit
            // System.NotSupportedException wegen Storage-Model-Level Computed-Properties wie AlphabeticalOrden in Folder fehlschlägt
            var folders = Folders;
            foreach(var folder in folders) {
                folder.Drive = this; //damit OnDrive_FKDriveChanging gefeuert wird, welches die Verzeichniskonfiguration entfernt
                folder.RemoveFromContext();
            }
        }
        #endregion

        /// <summary>
        /// Scores each drive by comparing the descriptor with its deserialized VolumeId and keeps
        /// only positive scores. Scores 0, 3 and 5 return the drive scoring 5. Because ordering in
        /// LINQ to Objects is stable, equal top scores resolve to the earlier drive in the list.
        /// </summary>
        public static Drive BestMatch(IList<Drive> drives, VolumeDescriptor volumeDescriptor) {
            var query = from item in drives
                        let score = volumeDescriptor.CompareTo(VolumeDescriptor.Deserialize(item.VolumeId))
                        where score > 0
                        orderby score descending
                        select item;
            // Null when the list is empty or no drive scores above zero.
            return query.FirstOrDefault();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private void OnDriveNameChanging(string value) {
            // A null current name means the drive is just being initialized, so no old name is
            // recorded and no event is raised. There is no equality check, so assigning the same
            // name still raises the event.
            if(DriveName != null) {
                if(OldName == null)
                    OldName = DriveName;
                //fire global DriveRenaming event
                var tmp = DriveRenaming;
                if(tmp != null)
                    tmp(this, new DriveRenameEventArgs(this, DriveName, value));
            }
        }

        /// <summary>
        /// Static, so one subscription receives renames of every Drive instance; the sender is the
        /// drive being renamed.
        /// </summary>
        public static event EventHandler<DriveRenameEventArgs> DriveRenaming;
    }
}
