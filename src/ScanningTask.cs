namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Base class for import, renew and update tasks. 
    /// Provides methods for checking global and folder specific excludes.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Release unmanaged resources in destructor. Avoid complicated logic for explicit calls to Dispose.")]
    public abstract class ScanningTask
    {
        /// <summary>
        /// This target event is set when files should not be scanned anymore.
        /// </summary>
        private readonly ManualResetEvent stopScanning = new ManualResetEvent(false);

        /// <summary>
        /// The file scanner the scanning task belongs to.
        /// </summary>
        private readonly FileScanner scanner;

        /// <summary>
        /// The media library the scanning task belongs to.
        /// </summary>
        private readonly MediaLibrary mediaLibrary;

        /// <summary>
        /// Caches queries for folder configurations.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<FolderConfiguration>> compiledFolderConfigurationQuery;

        /// <summary>
        /// Caches queries for folders.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<Folder>> compiledFolderQuery;

        /// <summary>
        /// Caches queries for files.
        /// </summary>
        private static Func<Entities, FileQueryParameter, IQueryable<File>> compiledFileQuery;

        /// <summary>
        /// Gets event that signals when file scanning should stop.
        /// </summary>
        protected ManualResetEvent StopScanning
        {
            get { return this.stopScanning; }
        }

        /// <summary>
        /// Releases unmanaged resources.
        /// </summary>
        ~ScanningTask()
        {
            // The event is closed only by the finalizer, so its handle lives until the task is
            // collected.
            this.stopScanning.Close();
        }

        /// <summary>
        /// Gets the file scanner the scanning task belongs to.
        /// </summary>
        protected FileScanner Scanner
        {
            get { return this.scanner; }
        }

        /// <summary>
        /// Gets the media library the scanning task belongs to.
        /// </summary>
        protected MediaLibrary MediaLibrary
        {
            get { return this.mediaLibrary; }
        }

        /// <summary>
        /// Initializes a new instance of the ScanningTask class.
        /// </summary>
        /// <param name="scanner">The file scanner the scanning task belongs to.</param>
        /// <param name="mediaLibrary">The media library the scanning task belongs to.</param>
        protected ScanningTask(FileScanner scanner, MediaLibrary mediaLibrary)
        {
            this.mediaLibrary = mediaLibrary;
            this.scanner = scanner;
            // A new task starts as Scheduled; Execute moves it to Running and then Finished.
            this.State = TaskState.Scheduled;
        }

        /// <summary>
        /// Gets the default priority of the task. Background tasks are started when media library is idle.
        /// </summary>
        public virtual TaskPriority Priority
        {
            get { return TaskPriority.Foreground; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether scanning should stop.
        /// </summary>
        public bool StopScanningRequested
        {
            get
            {
                // A zero timeout polls the event without blocking; it returns true once Stop has
                // set it and until it is reset.
                return this.stopScanning.WaitOne(0, false);
            }

            set
            {
                if (value)
                {
                    this.stopScanning.Set();
                }
                else
                {
                    // Resetting lets a stopped task scan again when it is executed another time.
                    this.stopScanning.Reset();
                }
            }
        }

        /// <summary>
        /// Stops the task execution.
        /// </summary>
        public void Stop()
        {
            this.StopScanningRequested = true;            
        }

        /// <summary>
        /// Gets or sets the current state of the task.
        /// </summary>
        public TaskState State { get; set; }

        /// <summary>
        /// Gets a value indicating whether the task is an active background task.
        /// </summary>
        public bool IsActiveBackgroundTask
        {
            // A background task counts as active while scheduled or running, and also after an
            // exception, because Execute then leaves the state at Running.
            get { return this.Priority == TaskPriority.Background && this.State != TaskState.Finished; }
        }

        /// <summary>
        /// Executes the task. No need to implement it in derived classes, implemenet InternalExecute instead.
        /// </summary>
        public virtual void Execute()
        {
            try
            {
                // If InternalExecute throws, the state stays Running; the exception is logged and
                // rethrown with its stack trace kept.
                this.State = TaskState.Running;
                this.InternalExecute();
                this.State = TaskState.Finished;
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Warning: Exception in Scanning.Execute: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Performs the actual work of the task.
        /// </summary>
        protected abstract void InternalExecute();

        /// <summary>
        /// Checks whether a scanning task of a specific scan group is currently executed.
        /// </summary>
        /// <param name="drive">The drive.</param>
        /// <param name="folderName">The folder name.</param>
        /// <returns>True if the task is currently scanning on the specific group, false otherwise.</returns>
        public virtual bool IsScanning(Drive drive, string folderName)
        {
            // By default a task never claims a scan group; derived tasks override this to report
            // folders they are busy with.
            return false;
        }

        /// <summary>
        /// Tests if the file is too small for import/renew
        /// </summary>
        /// <param name="size">Size of the file.</param>
        /// <param name="mediaKind">The media kind.</param>
        /// <returns>True if the file is too small and does not need to be scanned, false otherwise.</returns>
        protected bool IsTooSmall(long size, MediaKind mediaKind)
        {
            return this.Scanner.IsTooSmall(size, mediaKind);
        }

        /// <summary>
        /// Tests if the file is too smal for renew
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="size">Size of the file.</param>
        /// <returns>True if the file is too small and does not need to be scanned, false otherwise.</returns>
        protected bool ExcludeFromScanning(File file, long size)
        {
            // Process as usual with no restrictions posed by file size
            // if the file has edit steps (PC+) or a hash value from import.
            if (file.EditSteps > 0 || !string.IsNullOrEmpty(file.HashValueAtImport))
            {
                // Edited files and files with an import hash are always scanned, whatever their
                // size.
                return false;
            }

            // Otherwise the scanner's size threshold for the file's media kind decides.
            return this.Scanner.IsTooSmall(size, file.MediaKind);
        }

        /// <summary>
        /// Gets the file scanner settings.
        /// </summary>
        protected FileScannerSettings Settings
        {
            get { return this.scanner.Settings; }
        }

        /// <summary>
        /// Tests if the file info differs from the file meta data.
        /// </summary>
        /// <param name="file">The file metadata.</param>
        /// <param name="fileInfo">The file.</param>
        /// <returns>True if the file has changed since the last scan, it was updated with metadata, false otherwise.</returns>
        protected static bool HasChanged(File file, FileInfo fileInfo)
        {
            // Modification times are compared in UTC so that time zone or daylight saving changes
            // do not mark files as changed.
            if (file.FileModificationTime != fileInfo.LastWriteTimeUtc)
            {
                return true;
            }

            // A size difference alone also counts as a change, even when the write time is
            // unchanged.
            if (file.FileSize != fileInfo.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the compiled version of the query.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<FolderConfiguration>> CompiledFolderConfigurationQuery
        {
            get
            {
                if (compiledFolderConfigurationQuery == null)
                {
                    // from folderConfiguration in entities.FolderConfiguration
                    // where folderConfiguration.FKDrive == drive.PKDrive &&
                    // folderConfiguration.FolderName == folderName
                    // select folderConfiguration;

                    ParameterExpression entities = Expression.Parameter(typeof(Entities), "entities");
                    ParameterExpression folderName = Expression.Parameter(typeof(string), "folderName");
                    ParameterExpression drive = Expression.Parameter(typeof(Drive), "drive");

                    // Single throws if zero or several Where overloads match; the checks keep only
                    // Where(IQueryable<T>, Expression<Func<T, bool>>), which is then closed over
                    // FolderConfiguration.
                    MethodInfo whereMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single( m => ( m.Name ==  "Where" && m.IsGenericMethodDefinition == true && m.IsStatic == true && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))} ))).MakeGenericMethod(typeof(FolderConfiguration));

                    // This is string equality, so the folder
                    // configuration must match the folder name exactly, unlike the folder query,
                    // which matches by prefix.
                    MethodInfo equalOperatorMethod = typeof(string).GetMethod("op_Equality", new Type[] { typeof(string), typeof(string) });

                    Expression[] expressions = new Expression[2];
                    expressions[0] = Expression.Property(entities, typeof(Entities).GetMethod("get_FolderConfiguration"));

                    ParameterExpression folderConfiguration = Expression.Parameter(typeof(FolderConfiguration), "folderConfiguration");
                    expressions[1] = Expression.Quote(Expression.Lambda<Func<FolderConfiguration, bool>>(Expression.AndAlso(
                        Expression.Equal(Expression.Property(folderConfiguration, typeof(FolderConfiguration).GetMethod("get_FKDrive")), Expression.Property(drive, typeof(Drive).GetMethod("get_PKDrive"))), 
                        Expression.Equal(Expression.Property(folderConfiguration, typeof(FolderConfiguration).GetMethod("get_FolderName")), folderName, false, equalOperatorMethod)), folderConfiguration));

                    var query = Expression.Call(null, whereMethod, expressions);

                    // The compiled delegate is cached for the process lifetime; the null check is
                    // not synchronized, so two first callers may compile twice with the same
                    // result.
                    compiledFolderConfigurationQuery = CompiledQuery.Compile<Entities, string, Drive, IQueryable<FolderConfiguration>>(Expression.Lambda<Func<Entities, string, Drive, IQueryable<FolderConfiguration>>>( query, entities, folderName, drive));
                }

                 return compiledFolderConfigurationQuery; 
            }
        }

        /// <summary>
        /// Gets the compiled version of the query.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        protected static Func<Entities, string, Drive, IQueryable<Folder>> CompiledFolderQuery
        {
            get
            {
                if (compiledFolderQuery == null)
                {
                    // from folder in entities.Folder
                    // where folder.FolderName.StartsWith(folderName) &&
                    // folder.FKDrive == drive.PKDrive
                    // select folder;

                    ParameterExpression entities = Expression.Parameter(typeof(Entities), "entities");
                    ParameterExpression folderName = Expression.Parameter(typeof(string), "folderName");
                    ParameterExpression drive = Expression.Parameter(typeof(Drive), "drive");

                    // Same single-overload lookup as for folder configurations, closed over Folder
                    // instead.
                    MethodInfo whereMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single(m => m.Name == "Where" && m.IsGenericMethodDefinition == true && m.IsStatic == true && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) })).MakeGenericMethod(typeof(Folder));

                    // Prefix match: a folder name such as a parent path also selects every folder
                    // whose name starts with it, including subfolders and siblings sharing the
                    // prefix.
                    MethodInfo startsWithMethod = typeof(string).GetMethod("StartsWith", new Type[] { typeof(string) });

                    Expression[] expressions = new Expression[2];
                    expressions[0] = Expression.Property(entities, typeof(Entities).GetMethod("get_Folder"));

                    ParameterExpression folder = Expression.Parameter(typeof(Folder), "folder");
                    expressions[1] = Expression.Quote(Expression.Lambda<Func<Folder, bool>>(Expression.AndAlso(
                        Expression.Call(Expression.Property(folder, typeof(Folder).GetMethod("get_FolderName")), startsWithMethod, folderName),
                        Expression.Equal(Expression.Property(folder, typeof(Folder).GetMethod("get_FKDrive")), Expression.Property(drive, typeof(Drive).GetMethod("get_PKDrive")))), folder));

                    var query = Expression.Call(null, whereMethod, expressions);

                    // Cached like the other compiled queries; compiling is deferred to first use.
                    compiledFolderQuery = CompiledQuery.Compile<Entities, string, Drive, IQueryable<Folder>>(Expression.Lambda<Func<Entities, string, Drive, IQueryable<Folder>>>(query, entities, folderName, drive));
                }

                return compiledFolderQuery;
            }
        }

        /// <summary>
        /// Gets the compiled version of the query.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        protected static Func<Entities, FileQueryParameter, IQueryable< File>> CompiledFileQuery
        {
            get
            {
                if (compiledFileQuery == null)
                {
                    // from file in entities.File
                    // from folder in entities.Folder
                    // where file.FileName == parameter.FileName &&
                    //  file.Extension == parameter.FileExtension &&
                    //  folder.FolderName == parameter.FolderName &&
                    //  folder.FKDrive == parameter.Drive.PKDrive &&
                    //  file.FKFolder == folder.PKFolder
                    // select file;

                    ParameterExpression entities = Expression.Parameter(typeof(Entities), "entities");
                    ParameterExpression parameter = Expression.Parameter(typeof(FileQueryParameter), "parameter");
                    
                    // Each reflective lookup must match exactly one overload or Single throws; the
                    // signature checks pick the Expression-taking Queryable overload and exclude
                    // the index-taking variants, and the generic arguments are then closed to
                    // File, Folder and FileFolder.
                    MethodInfo selectMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single(m => ( m.Name == "Select" && m.IsGenericMethodDefinition == true && m.IsStatic == true && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 2 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[1]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], m.GetGenericArguments()[1]))} ))).MakeGenericMethod(typeof(FileFolder), typeof(File));

                    MethodInfo whereMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single(m => ( m.Name == "Where" && m.IsGenericMethodDefinition == true && m.IsStatic == true && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))} ))).MakeGenericMethod(typeof(FileFolder));

                    // Picks the three-argument SelectMany with a collection selector and a result
                    // selector; the selector ignores the file and returns the whole Folder set, so
                    // the join is a cross product filtered by the FKFolder == PKFolder test in the
                    // Where below.
                    MethodInfo selectManyMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Single(m => ( m.Name == "SelectMany" && m.IsGenericMethodDefinition == true && m.IsStatic == true && m.GetGenericArguments().Length == 3 && m.GetParameters().Length == 3 && m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[2]) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(IEnumerable<>).MakeGenericType(m.GetGenericArguments()[1]))), typeof(Expression<>).MakeGenericType(typeof(Func<,,>).MakeGenericType(m.GetGenericArguments()[0], m.GetGenericArguments()[1], m.GetGenericArguments()[2]))} ))).MakeGenericMethod(typeof(File), typeof(Folder), typeof(FileFolder));
                    
                    Expression[] expressions = new Expression[3];
                    expressions[0] = Expression.Property(entities, typeof(Entities).GetMethod("get_File"));

                    ParameterExpression file = Expression.Parameter(typeof(File), "file");
                    expressions[1] = Expression.Quote(Expression.Lambda<Func<File, IEnumerable<Folder>>>(Expression.Property(entities, typeof(Entities).GetMethod("get_Folder")), file));

                    ParameterExpression pairedFile = Expression.Parameter(typeof(File), "file");
                    ParameterExpression folder = Expression.Parameter(typeof(Folder), "folder");
                    ConstructorInfo fileFolderCtor = typeof(FileFolder).GetConstructor(new Type[] { typeof(File), typeof(Folder) });
                    // Passing the getters as members lets the provider map constructor arguments
                    // to the file and folder properties, which the Where and the final Select read
                    // back through get_file and get_folder.
                    NewExpression newFileFolderExpression = Expression.New(fileFolderCtor, new Expression[] { pairedFile, folder }, typeof(FileFolder).GetMethod("get_file"), typeof(FileFolder).GetMethod("get_folder"));
                    expressions[2] = Expression.Quote(Expression.Lambda<Func<File, Folder, FileFolder>>(newFileFolderExpression, pairedFile, folder));

                    MethodInfo equalOperatorMethod = typeof(string).GetMethod("op_Equality", new Type[] { typeof(string), typeof(string) });
                    
                    Expression[] whereArguments = new Expression[2];
                    whereArguments[0] = Expression.Call(null, selectManyMethod, expressions);
                    ParameterExpression fileFolder = Expression.Parameter(typeof(FileFolder), "fileFolder");
                    // The five tests are nested left to right as ((((name && extension) && folder
                    // name) && drive) && folder key); every FileQueryParameter field is read
                    // inside the query, so the parameter object itself must not be null even when
                    // its fields are.
                    whereArguments[1] = Expression.Quote(Expression.Lambda<Func<FileFolder, bool>>(
                        Expression.AndAlso(
                            Expression.AndAlso(
                                Expression.AndAlso(
                                    Expression.AndAlso(
                                        Expression.Equal(Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_file")), typeof(File).GetMethod("get_FileName")), Expression.Field(parameter, typeof(FileQueryParameter).GetField("FileName")), false, equalOperatorMethod), 
                                        Expression.Equal(Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_file")), typeof(File).GetMethod("get_Extension")), Expression.Field(parameter, typeof(FileQueryParameter).GetField("FileExtension")), false, equalOperatorMethod)), 
                                    Expression.Equal(Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_folder")), typeof(Folder).GetMethod("get_FolderName")), Expression.Field(parameter, typeof(FileQueryParameter).GetField("FolderName")), false, equalOperatorMethod)),
                                Expression.Equal(Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_folder")), typeof(Folder).GetMethod("get_FKDrive")), Expression.Property(Expression.Field(parameter, typeof(FileQueryParameter).GetField("Drive")), typeof(Drive).GetMethod("get_PKDrive")))),
                            Expression.Equal(Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_file")), typeof(File).GetMethod("get_FKFolder")), Expression.Property(Expression.Property(fileFolder, typeof(FileFolder).GetMethod("get_folder")), typeof(Folder).GetMethod("get_PKFolder")))), fileFolder));
                    
                    Expression[] selectArguments = new Expression[2];
                    selectArguments[0] = Expression.Call(null, whereMethod, whereArguments);
                    // Projects each pair back to its file, so the compiled query yields File
                    // entities and never FileFolder objects.
                    selectArguments[1] = Expression.Quote((Expression<Func<FileFolder, File>>)(fileAndFolder => fileAndFolder.file));

                    // Compiled once and cached in a static field; the check is not locked, so
                    // concurrent first calls may each compile, and the last assignment wins.
                    compiledFileQuery = CompiledQuery.Compile<Entities, FileQueryParameter, IQueryable< File>>(Expression.Lambda<Func<Entities, FileQueryParameter, IQueryable< File>>>(Expression.Call(null, selectMethod, selectArguments), entities, parameter));
                }

                return compiledFileQuery;
            }
        }

        /// <summary>
        /// Deletes one folder if existing from database.
        /// </summary>
        /// <param name="drive">The drive.</param>
        /// <param name="folderName">The folder name.</param>
        protected void DeleteOneFolder(Drive drive, string folderName)
        {
            // Only the first matching configuration is deleted; any further rows with the same
            // drive and folder name stay.
            FolderConfiguration folderConfiguration = CompiledFolderConfigurationQuery(this.mediaLibrary.Entities, folderName, drive).FirstOrDefault();

            if (folderConfiguration != null)
            {
                // DeleteObject only marks the entity; nothing is removed until the caller saves
                // the Entities context.
                this.mediaLibrary.Entities.DeleteObject(folderConfiguration);
            }

            // Because of the prefix match this marks the named folder and all folders whose names
            // start with it on the same drive.
            IQueryable<Folder> folders = CompiledFolderQuery(this.mediaLibrary.Entities, folderName, drive);
            foreach (var folder in folders)
            {
                this.mediaLibrary.Entities.DeleteObject(folder);
            }
        }

        /// <summary>
        /// Gets a string representation of this instance.
        /// </summary>
        /// <returns>The output value includes the dynamic (may be derived) type, possibly followed by member
        /// variables of interest (e.g., used to control the program flow) in the format
        /// "TypeName [member1 = value1, member2 = value2, ..., memberN = valueN]". Additional derived type specific
        /// members may be added to the end of the output value.</returns>
        public override string ToString()
        {
            // Derived tasks may append their own members to this name.
            return this.GetType().Name;
        }

        /// <summary>
        /// Parameter class that specifies file name, extension, drive and folder to query the files for.
        /// </summary>
        /// <remarks>The instance of the type must not be null, even if it contains only properties that are null. Otherwise the compiled query will fail.</remarks>
        protected class FileQueryParameter
        {
            /// <summary>
            /// The folder name.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Used by compiled query.")]
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used by compiled query.")]
            public string FolderName;

            /// <summary>
            /// The file name.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Used by compiled query.")]
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used by compiled query.")]
            public string FileName;

            /// <summary>
            /// The file extension.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Used by compiled query.")]
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used by compiled query.")]
            public string FileExtension;

            /// <summary>
            /// The drive.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Used by compiled query.")]
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used by compiled query.")]
            public Drive Drive;
        }

        /// <summary>
        /// Pairs a file with a folder inside the file query.
        /// </summary>
        private sealed class FileFolder
        {
            /// <summary>
            /// Initializes a new instance of the FileFolder class.
            /// </summary>
            /// <param name="file">The file.</param>
            /// <param name="folder">The folder.</param>
            public FileFolder(File file, Folder folder)
            {
                this.file = file;
                this.folder = folder;
            }

            /// <summary>
            /// Gets the file.
            /// </summary>
            public File file { get; private set; }

            /// <summary>
            /// Gets the folder.
            /// </summary>
            public Folder folder { get; private set; }
        }
    }
}
