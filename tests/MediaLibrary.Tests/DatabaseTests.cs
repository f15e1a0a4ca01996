/*
 * Checks the store a test adapter creates: a new store gets user_version 1 and configuration
 * version "1.0", its folder configuration row is read back by a second adapter, loading the
 * library from another thread while a database-thread job waits on it still finishes, and a store
 * marked version 2 is refused.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class DatabaseTests
    {
        [Fact]
        public void NewStoreGetsSchemaVersionOneKeepsItsRowsAndNewerStoreIsRefused()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            adapter.Invoke(library => library.CreateFolderConfiguration(folder));
            adapter.Close();

            var path = Path.Combine(MediaLibrary.LibraryFolder, adapter.Prefix + ".1.db");
            Assert.Equal(1L, Scalar(path, "PRAGMA user_version;"));
            Assert.Equal("1.0", Scalar(path, "SELECT [Value] FROM [Configuration] WHERE [Key] = 'Database.Version.Version';"));

            // A job on the database thread loads the library while another thread is loading it.
            adapter = new TestAdapter(adapter.Prefix, TestHost.DefaultFeatures);
            // The gate holds the job on the database thread until the second load has started; the
            // sleeps give each task time to begin, and the 30-second bound turns a hang into a
            // failed assertion.
            var gate = new ManualResetEventSlim();
            var job = Task.Run(() => adapter.Invoke(() => { gate.Wait(); Assert.NotNull(adapter.Library); }));
            Thread.Sleep(200);
            var load = Task.Run(() => adapter.Library);
            Thread.Sleep(200);
            gate.Set();
            Assert.True(Task.WaitAll(new Task[] { job, load }, TimeSpan.FromSeconds(30)));
            Assert.Equal(1, adapter.Invoke(library => library.Entities.FolderConfiguration.Count()));
            adapter.Close();

            // As a newer version of the program leaves it.
            Scalar(path, "PRAGMA user_version = 2;");
            Scalar(path, "UPDATE [Configuration] SET [Value] = '2.0' WHERE [Key] = 'Database.Version.Version';");
            var newer = new TestAdapter(adapter.Prefix, TestHost.DefaultFeatures);
            Assert.Throws<InvalidDatabaseException>(() => newer.Library);
            newer.Close();
        }

        /// <summary>
        /// Opens a new connection for each statement and returns the first column of the first row,
        /// or null; writes ignore the result.
        /// </summary>
        private static object Scalar(string path, string sql)
        {
            using (var connection = new SQLiteConnection("data source=\"" + path + "\""))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
