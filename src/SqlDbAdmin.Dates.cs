/*
 * Reads the creation date stored as text in a schema. The text may come from DateTime.ToString()
 * in the current culture, so that culture is tried first and the invariant one second; null or
 * unreadable text gives the current time.
 */
using System;
using System.Globalization;

namespace XmlDbAdapter
{
    public partial class SqlDbAdmin
    {
        public static DateTime DateParse(string s)
        {
            DateTime d;
            if (s != null && (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)))
                return d;
            return DateTime.Now;
        }
    }
}
