/*
 * Turns a text value into an integer by reading its first run of digits, and returns 0 when the
 * value is not a non-empty string or holds no digits.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ellemex.MediaLibrary
{
    internal class DiskNumberConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value)
        {
            var source = value as string;
            if (!String.IsNullOrEmpty(source))
            {
                // Only the first digit run counts, so '2/3' yields 2 and 'Disc 10' yields 10.
                var regex = new Regex(@"(\d+)");
                var match = regex.Match(source);
                if (match.Success)
                {
                    return Int32.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }

            return 0;
        }

        #endregion
    }
}
