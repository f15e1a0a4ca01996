/*
 * Two Entity Framework queries compiled once, when the class is first used: one returns every
 * folder, the other the files whose FKFolder equals the folder key passed in.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.Entity.Core.Objects;
    using System.Linq;

    /// <summary>
    /// Compiled queries over folders and files.
    /// </summary>
    internal static class MediaLibraryQueries
    {
        internal static readonly Func<Entities, IQueryable<Folder>> CompiledFolderQuery =
            CompiledQuery.Compile((Entities entities) => entities.Folder);

        internal static readonly Func<Entities, long, IQueryable<File>> CompiledFileByFolderKeyQuery =
            CompiledQuery.Compile((Entities entities, long folderKey) => entities.File.Where(file => file.FKFolder == folderKey));
    }
}
