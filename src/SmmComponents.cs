/*
 * Resolves shared services from a MEF composition container in the static constructor and hands
 * them out through static properties; six of the seven are Lazy exports made on first read, while
 * the path mapper is created at once. When composition fails and a store database or path mapper
 * error is found in the failure, the container is released, the shared data directory and both
 * data store files are moved aside with a "_bk" suffix, and composition runs again. Any other
 * composition failure is rethrown. Shutdown ends this: its first call releases the container and
 * clears the fields.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using Ellemex.Framework.GlobalMetadataStore;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmAppConfig;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Diagnostics;

namespace Ellemex.MediaLibrary
{
    public static class SmmComponents
    {
        /// <summary>
        /// Set by GetCompositionContainer and cleared by Release; Release shuts it down only while
        /// it is set.
        /// </summary>
        private static SmmDependencyBuilder dependencyBuilder;
        private static CompositionContainer mefContainer;

        /// <summary>
        /// Six services are Lazy exports, created on the first read of Value; the path mapper field
        /// instead holds a value resolved at once.
        /// </summary>
        private static Lazy<IGlobalMetadataProvider> globalMetadataProvider;
        private static Lazy<IGlobalMetadataStore> globalMetadataStore;
        private static Lazy<ISimpleIpc> simpleIpc;
        private static Lazy<IGlobalThumbnailProvider> globalThumbnailProvider;
        private static Lazy<IGlobalStreamThumbnailProvider> globalStreamThumbnailProvider;
        private static IObjectIdPathMapper pathMapper;
        private static Lazy<ISharedIndexedFolderSettings> indexerSettings;

        private static int numberOfCallsToShutdown = 0;
        /// <summary>
        /// Appended to each moved path: a directory "Data" is backed up as "Data_bk".
        /// </summary>
        private const string backSuffix = "_bk";

        /// <summary>
        /// Runs once, before the first use of any member, so every property reads fields that
        /// initialize has filled.
        /// </summary>
        static SmmComponents()
        {
            Trace.SetMark(typeof(SmmComponents).FullName + " (.cctor)");

            try
            {
                initialize();
            }
            catch (System.ComponentModel.Composition.CompositionException ex)
            {
                // If the handler rethrows, the exception leaves the static constructor, and every
                // later use of SmmComponents fails with a TypeInitializationException.
                HandleSmmInitException(ex);
            }
        }

        #region Private methods

        private static void initialize()
        {
            // The container must exist before any export is asked for; GetCompositionContainer
            // also stores the builder that Release later shuts down.
            mefContainer = GetCompositionContainer();
            globalMetadataProvider = mefContainer.GetExport<IGlobalMetadataProvider>();
            globalMetadataStore = mefContainer.GetExport<IGlobalMetadataStore>();
            simpleIpc = mefContainer.GetExport<ISimpleIpc>();
            globalThumbnailProvider = mefContainer.GetExport<IGlobalThumbnailProvider>();
            globalStreamThumbnailProvider = mefContainer.GetExport<IGlobalStreamThumbnailProvider>();
            // GetExportedValue creates the path mapper now, so a failure in it surfaces here
            // rather than on a later read.
            pathMapper = mefContainer.GetExportedValue<IObjectIdPathMapper>();
            indexerSettings = mefContainer.GetExport<ISharedIndexedFolderSettings>();
        }

        /// <summary>
        /// Clears every service field, so after this the properties have nothing to return until
        /// initialize runs again.
        /// </summary>
        private static void Release()
        {
            if (dependencyBuilder != null)
            {
                dependencyBuilder.Shutdown();
                dependencyBuilder = null;
                mefContainer = null;
            }

            globalMetadataProvider = null;
            globalMetadataStore = null;
            simpleIpc = null;
            globalThumbnailProvider = null;
            globalStreamThumbnailProvider = null;
            pathMapper = null;
            indexerSettings = null;
        }

        private static CompositionContainer GetCompositionContainer()
        {
            dependencyBuilder = new SmmDependencyBuilder();
            return dependencyBuilder.CreateCompositionContainer(SmmLocationOverridePolicies.None, PolicyParameters.None);
        }

        #endregion

        #region Public API

        public static IGlobalMetadataProvider GlobalMetadataProvider
        {
            get
            {
                try
                {
                    // A failure while the Lazy creates its service is recovered from, and the
                    // field is read again; it now holds the Lazy that initialize just made. A
                    // second failure on that read is not caught.
                    return globalMetadataProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalMetadataProvider.Value;
                }
            }
        }

        public static IGlobalMetadataStore GlobalMetadataStore
        {
            get
            {
                try
                {
                    return globalMetadataStore.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalMetadataStore.Value;
                }
            }
        }

        /// <summary>
        /// Hands out the Lazy itself, so reading this property creates nothing; the service is made
        /// when the caller reads Value.
        /// </summary>
        public static Lazy<ISimpleIpc> LazySimpleIpc
        {
            get
            {
                try
                {
                    return simpleIpc;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return simpleIpc;
                }
            }
        }

        public static ISimpleIpc SimpleIpc
        {
            get
            {
                try
                {
                    return simpleIpc.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return simpleIpc.Value;
                }
            }
        }

        public static IGlobalThumbnailProvider GlobalThumbnailProvider
        {
            get
            {
                try
                {
                    return globalThumbnailProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalThumbnailProvider.Value;
                }
            }
        }

        public static IGlobalStreamThumbnailProvider GlobalStreamThumbnailProvider
        {
            get
            {
                try
                {
                    return globalStreamThumbnailProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalStreamThumbnailProvider.Value;
                }
            }
        }

        /// <summary>
        /// The path mapper was created in initialize, so this returns the field as it stands.
        /// </summary>
        public static IObjectIdPathMapper PathMapper
        {
            get
            {
                try
                {
                    return pathMapper;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return pathMapper;
                }
            }
        }

        public static ISharedIndexedFolderSettings SharedIndexerSettings
        {
            get
            {
                try
                {
                    return indexerSettings.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return indexerSettings.Value;
                }
            }
        }

        /// <summary>
        /// Only the first call releases the services. Later calls leave the fields as they are;
        /// HandleSmmInitException releases them itself, so a recovery leaves this call in force.
        /// </summary>
        public static void Shutdown()
        {
            // Interlocked.Increment gives each concurrent caller its own count, so two racing
            // calls cannot both see 1.
            if (Interlocked.Increment(ref numberOfCallsToShutdown) == 1)
            {
                Release();
            }
        }

        #endregion

        #region Backup transaction 

        /// <summary>
        /// Renames path to path plus the suffix, deleting any older backup of that name first, so
        /// only the newest backup is kept. A path that does not exist adds nothing to the list;
        /// other exceptions go to the caller.
        /// </summary>
        private static void BackupCorruptedStorage(string path, bool isDirectory, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>> changedFolders)
        {
            try
            {
                string _path = path + backSuffix;
                if (isDirectory)
                {
                    if (Directory.Exists(_path))
                        Directory.Delete(_path, true);

                    Directory.Move(path, _path);
                }
                else
                {
                    if (System.IO.File.Exists(_path))
                        System.IO.File.Delete(_path);

                    System.IO.File.Move(path, _path);
                }

                // Recorded only after the move succeeded, as (original path, (backup path,
                // isDirectory)), so StartBackupTransaction can undo exactly the moves that
                // happened.
                var dest_path = new System.Collections.Generic.KeyValuePair<string, bool>(_path, isDirectory);
                changedFolders.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>(path, dest_path));
            }
            catch (DirectoryNotFoundException)
            {
                // There is nothing to backup but, we dont rethrow smmException because this has nothing to do with why we are here.
            }
            catch (FileNotFoundException)
            {
                // There is nothing to backup but, we dont rethrow smmException because this has nothing to do with why we are here.
            }
        }

        /// <summary>
        /// Moves the shared data directory, then the local data store file, then the device data
        /// store file aside. If the moves succeed, it returns and the caller composes again without
        /// that storage. If one fails with an IOException, the moves already recorded are reversed
        /// and smmException, the database or path mapper error, is thrown.
        /// </summary>
        private static void StartBackupTransaction(Exception smmException)
        {
            var changedFolders = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>>();
            try
            {
                BackupCorruptedStorage(DefaultSettings.BaseDirectoryForSharedData, true, changedFolders);
                BackupCorruptedStorage(MediaLibraries.GetDataStoreFilePath(Ellemex.MediaLibrary.MediaLibraries.LocalFileNamePrefix), false, changedFolders);
                BackupCorruptedStorage(MediaLibraries.GetDataStoreFilePath(Ellemex.MediaLibrary.MediaLibraries.DeviceFileNamePrefix), false, changedFolders);
            }
            catch (IOException)
            {
                // If it is not possible to move all the corrupted files, it's better to restore this state because otherwise it will not be possible to start and index those files.
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>> item in changedFolders)
                {
                    // The flag stored with each move says whether a directory or a file is moved
                    // back to its original path.
                    if (item.Value.Value)
                        Directory.Move(item.Value.Key, item.Key);
                    else
                        System.IO.File.Move(item.Value.Key, item.Key);
                }

                throw smmException; // It has no sense to rinit smm now. We are already in this exception and we are having problems. For that reason we throw it again..
            }
        }

        private static void HandleSmmInitException(System.ComponentModel.Composition.CompositionException ex)
        {
            // A store database error is looked for first, and a path mapper error only when none
            // is found; either one leads to the same recovery.
            var dbException = SmmDependencyBuilder.TryFindException(ex, typeof(GlobalMetadataStoreDatabaseException), false);
            if (dbException == null)
            {
                dbException = SmmDependencyBuilder.TryFindException(ex, typeof(PathMapperException), false);
            }

            if (dbException != null)
            {
                // Release first shuts the old builder down and clears the fields. After the
                // storage is moved aside, initialize composes again and reassigns every field,
                // which the property getters then read.
                SmmComponents.Release();
                SmmComponents.StartBackupTransaction(dbException);
                SmmComponents.initialize();
            }
            else
            {
                throw ex; //throwing this exception we ensure that we exit the application, because we can not handle it..
            }
        }
        #endregion
    }
}
