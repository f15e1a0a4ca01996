/*
 * Checks that the library's SQL functions work on a plain in-memory SQLite connection once its
 * assembly is loaded. They cover culture-aware UPPER and LOWER on umlauts and ß, CHARINDEX with an
 * optional 1-based start that returns 0 when nothing is found, and NOCASE comparison of non-ASCII
 * letters.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System.Data.SQLite;
    using Xunit;

    public class SqliteFunctionTests
    {
        private static object Scalar(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void CultureFunctionsAndCollationRunInSql()
        {
            // Loading the library's assembly registers its [SQLiteFunction] classes.
            typeof(SQLiteFunctionUpper).Assembly.GetTypes();
            using (var connection = new SQLiteConnection("Data Source=:memory:"))
            {
                connection.Open();
                Assert.Equal("ÄÖÜ", Scalar(connection, "SELECT UPPER('äöü')"));
                Assert.Equal("straße", Scalar(connection, "SELECT LOWER('STRAßE')"));
                Assert.Equal(3L, Scalar(connection, "SELECT CHARINDEX('c', 'abcabc')"));
                // A start of 4 begins the search at the second "abc", so the "c" at position 6 is
                // found. A start of 7, past the end, and a negative start both give 0.
                Assert.Equal(6L, Scalar(connection, "SELECT CHARINDEX('c', 'abcabc', 4)"));
                Assert.Equal(0L, Scalar(connection, "SELECT CHARINDEX('x', 'abcabc')"));
                Assert.Equal(0L, Scalar(connection, "SELECT CHARINDEX('c', 'abcabc', 7)"));
                Assert.Equal(0L, Scalar(connection, "SELECT CHARINDEX('c', 'abcabc', -1)"));
                Assert.Equal(1L, Scalar(connection, "SELECT 'Ärger' = 'äRGER' COLLATE NOCASE"));
            }
        }
    }
}
