/*
 * Registers UPPER, LOWER and a CHARINDEX search as SQLite scalar functions; UPPER and LOWER use
 * the current culture, and CHARINDEX takes its case sensitivity from the collation sequence of its
 * call.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Data.SQLite;
    using System.Globalization;

    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "UPPER", Arguments = 1)]
    public class SQLiteFunctionUpper : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args.Length != 1)
            {
                throw new ArgumentException("Invalid number of arguments");
            }

            // The argument is turned to text before uppercasing, so a number such as 12 returns
            // "12".
            return args[0].ToString().ToUpper(CultureInfo.CurrentCulture);
        }
    }

    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "LOWER", Arguments = 1)]
    public class SQLiteFunctionLower : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args.Length != 1)
            {
                throw new ArgumentException("Invalid number of arguments");
            }

            return args[0].ToString().ToLower(CultureInfo.CurrentCulture);
        }
    }

    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "CHARINDEX", Arguments = 2)]
    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "CHARINDEX", Arguments = 3)]
    public class SQLiteFunctionCharIndex : SQLiteFunctionEx
    {
        public override object Invoke(object[] args)
        {
            // Case is ignored when the active collation treats "a" and "A" as equal.
            bool ignoreCase = GetCollationSequence().Compare("a", "A") == 0;
            // The value false casts to 0, StringComparison.CurrentCulture, and true casts to 1,
            // StringComparison.CurrentCultureIgnoreCase.
            StringComparison comparison = (StringComparison)Convert.ToInt32(ignoreCase);
            switch (args.Length)
            {
                case 2:
                    // The first argument is sought in the second; IndexOf's -1 for no match
                    // becomes 0, and CHARINDEX('b', 'abc') gives 1 + 1 = 2.
                    return args[1].ToString().IndexOf(args[0].ToString(), comparison) + 1;
                case 3:
                    // The third argument is a zero-based start index passed straight to IndexOf,
                    // while the result stays 1-based. A start outside the text finds nothing.
                    int startIndex = Convert.ToInt32(args[2], CultureInfo.InvariantCulture);
                    if (startIndex < 0 || startIndex > args[1].ToString().Length)
                    {
                        return 0;
                    }
                    return
                        args[1].ToString().IndexOf(args[0].ToString(), startIndex, comparison) +
                        1;
                default:
                    // The attributes register only the 2- and 3-argument forms, so any other count
                    // is rejected here.
                    throw new ArgumentException("Invalid number of arguments");
            }
        }
    }
}
