/*
 * Replaces SQLite's NOCASE collation with a case-insensitive comparison in the current culture,
 * ordering null or empty strings after all non-empty ones.
 */
namespace Ellemex.MediaLibrary
{
    using System.Data.SQLite;
    using System.Globalization;

    [SQLiteFunction(FuncType = FunctionType.Collation, Name = "NOCASE")]    
    public class SQLiteCollationNoCase : SQLiteFunction
    {
        private static readonly CultureInfo culture = CultureInfo.CurrentCulture;
        
        public override int Compare(string param1, string param2)
        {
            // An empty left side sorts after any non-empty right side and equals another empty
            // one.
            if (string.IsNullOrEmpty(param1))
            {
                if (!string.IsNullOrEmpty(param2))
                {
                    return 1;
                }
                return 0;
            }

            if (string.IsNullOrEmpty(param2))
            {
                return -1;
            }

            return string.Compare(param1, param2, true, SQLiteCollationNoCase.culture);
        }
    }
}
