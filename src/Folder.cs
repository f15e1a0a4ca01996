/*
 * Folder is an Entity Framework entity for one folder row, holding its own key, the key of its
 * drive and its name, and it reads related drives and files through the inherited Context. The
 * Drive navigation is loaded lazily and cached, and assigning it keeps FKDrive in step with the
 * drive's key. File lookups go through static precompiled query adapters shared by all instances,
 * filtered by this folder's PKFolder. When the folder is removed from its context, its files are
 * removed too and reported to the owning MediaLibrary. Renames raise a static FolderRenaming event
 * before the new name is stored.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;
    using System.Threading;

    [Serializable()]
    [DataContract(IsReference=true)]
    [EdmEntityType(NamespaceName="Model", Name="Folder")]
    public class Folder : EntityBase
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new Folder object.
        /// </summary>
        /// <param name="pKFolder">Initial value of the PKFolder property.</param>
        /// <param name="fKDrive">Initial value of the FKDrive property.</param>
        /// <param name="folderName">Initial value of the FolderName property.</param>
        public static Folder CreateFolder(global::System.Int64 pKFolder, global::System.Int64 fKDrive, global::System.String folderName)
        {
            // Object initializer runs the property setters, so FolderName goes through
            // OnFolderNameChanging; with FolderName still null, no rename event is raised.
            return new Folder
            {
                PKFolder = pKFolder, 
                FKDrive = fKDrive, 
                FolderName = folderName, 
            };
        }

        #endregion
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
                // The ReportPropertyChanging and ReportPropertyChanged calls around each
                // assignment let the context's change tracking record the modification.
                ReportPropertyChanging("PKFolder");
                _PKFolder = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PKFolder");
            }
        }
        private global::System.Int64 _PKFolder;
    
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
                // Runs before the field changes, so handlers still read the old name from
                // FolderName.
                OnFolderNameChanging(value);
                ReportPropertyChanging("FolderName");
                // Passing false marks the string as non-nullable, so assigning null is rejected by
                // SetValidValue.
                _FolderName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("FolderName");
            }
        }
        private global::System.String _FolderName;

        #endregion

        private Drive drive;

        public Drive Drive
        {
            get
            {
                // A null result from LoadDrive is not cached, so the next read queries again.
                if (drive == null)
                {
                    drive = LoadDrive();
                }

                return drive;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Drive entity required.");
                }

                // A key of 0 means the drive has no stored key yet, and copying it into FKDrive
                // would point at no row.
                if (value.PKDrive == 0L)
                {
                    throw new ArgumentNullException("value", "Drive entity must be stored to database first.");
                }

                // Reference comparison: assigning the cached instance again skips the key update
                // and the change notification.
                if (drive == value)
                {
                    return;
                }

                if (FKDrive != value.PKDrive)
                {
                    FKDrive = value.PKDrive;
                }

                drive = value;

                OnPropertyChanged("Drive");
            }
        }

        /// <summary>
        /// Keeps the first name seen before any rename: "A" renamed to "B" and then to "C" leaves
        /// OldName as "A".
        /// </summary>
        internal string OldName
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null when no folder has the given key.
        /// </summary>
        private static QueryAdapter1<Entities, long, Folder> FolderByKeyQuery = new QueryAdapter1<Entities, long, Folder>(
                    (entities, key) => entities.Folder.Where(item => item.PKFolder == key).FirstOrDefault());

        public static Folder GetFolder(Entities entities, long primaryKey)
        {
            if (entities == null)
            {
                throw new ArgumentNullException("entities");
            }

            return FolderByKeyQuery.Invoke(entities, primaryKey);
        }

        private static QueryAdapter1<Entities, long, IQueryable<File>> FilesByFolderKeyQuery =
                new QueryAdapter1<Entities, long, IQueryable<File>>(
                    (entities, key) => entities.File.Where(item => item.FKFolder == key));

        /// <summary>
        /// Matches on folder key, file name and extension together; the first match is returned, or
        /// null when there is none.
        /// </summary>
        private static QueryAdapter3<Entities, long, string, string, File> FileByFolderKeyQuery = new QueryAdapter3<Entities, long, string, string, File>(
                    (entities, key, name, extension)
                    => entities.File
                               .Where(item => item.FKFolder == key)
                               .Where(item => item.FileName == name)
                               .Where(item => item.Extension == extension)
                               .FirstOrDefault());

        public File GetFile(Uri fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // The Uri is split by MediaLibrary helpers into the name and extension parts the query
            // compares against.
            return FileByFolderKeyQuery.Invoke(Context, PKFolder, Ellemex.MediaLibrary.MediaLibrary.GetFileNamePart(fileName), 
                Ellemex.MediaLibrary.MediaLibrary.GetExtensionPart(fileName));
        }

        public IQueryable<File> Files
        {
            get
            {
                // Builds a new deferred query on each access, so it reflects the current Context
                // and PKFolder.
                return FilesByFolderKeyQuery.Invoke(Context, PKFolder);
            }
        }

        protected override void OnRemoveDependentEntitiesFromContext(System.Data.Entity.Core.Objects.ObjectStateEntry stateEntry)
        {
            // The base removal runs first, then this folder's files are removed from the context.
            base.OnRemoveDependentEntitiesFromContext(stateEntry);

            RemoveFiles();
        }

        private void RemoveFiles()
        {
            // ToList fixes the set of files before any of them is removed, and the same list is
            // reported afterwards.
            List<File> removedItems = FilesByFolderKeyQuery.Invoke(Context, PKFolder).ToList();

            foreach (var item in removedItems)
            {
                // Each file is pointed at this folder instance before it is removed from the
                // context.
                item.Folder = this;
                item.RemoveFromContext();
            }

            // No change report is sent when the folder had no files.
            if (removedItems.Any())
            {
                this.MediaLibrary.ReportFilesChanged(null, null, removedItems, DateTime.Now);
            }
        }

        private Drive LoadDrive()
        {
            if (Context == null)
            {
                // Without a context the drive cannot be queried, so reading Drive on a detached
                // folder throws here.
                throw new InvalidOperationException("Context not set.");
            }

            return Ellemex.MediaLibrary.Drive.GetDrive(Context, FKDrive);
        }

        /// <summary>
        /// Static, so one set of subscribers receives renames from every Folder instance.
        /// </summary>
        private static EventHandler<FolderRenameEventArgs> foldernamechanging;

        public static event EventHandler<FolderRenameEventArgs> FolderRenaming
        {
            add
            {
                EventHandler<FolderRenameEventArgs> prevHandler;
                EventHandler<FolderRenameEventArgs> newHandler;
                do
                {
                    prevHandler = foldernamechanging;
                    newHandler = (EventHandler<FolderRenameEventArgs>)Delegate.Combine(prevHandler, value);
                }
                while (Interlocked.CompareExchange(ref foldernamechanging, newHandler, prevHandler) != prevHandler);
            }
            remove
            {
                EventHandler<FolderRenameEventArgs> prevHandler;
                EventHandler<FolderRenameEventArgs> newHandler;
                do
                {
                    prevHandler = foldernamechanging;
                    newHandler = (EventHandler<FolderRenameEventArgs>)Delegate.Remove(prevHandler, value);
                }
                while (Interlocked.CompareExchange(ref foldernamechanging, newHandler, prevHandler) != prevHandler);
            }
        }

        private void OnFolderNameChanging(string value)
        {
            // The first assignment, when the name is still null, is treated as initialisation and
            // raises no event.
            if (FolderName != null)
            {
                if (OldName == null)
                {
                    OldName = FolderName;
                }

                // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
                // between the check and the call.
                var eventHandler = foldernamechanging;
                if (eventHandler != null)
                {
                    eventHandler(this, new FolderRenameEventArgs(this, FolderName, value));
                }
            }
        }
    }
}
