/*
 * String helpers for word counting, case-insensitive comparison and searching, and splitting
 * without empty parts.
 */
using System;

namespace PELRAVEL.CentralServer
{
    public static class StringExtensions
    {
        public static int WordCount(this String str)
        {
            // Only spaces separate words, and runs of spaces add no empty words. For example, "  a
            // b " gives 2, while "a\tb" gives 1.
            return SplitRemoveEmptyEntries(str, ' ').Length;
        }

        public static Boolean IgnoreCaseEquals(this String str, String strToCompare)
        {
            // Uses an ordinal comparison, whereas IgnoreCaseIndexOf uses the invariant culture, so
            // the two can treat some characters differently.
            return str.Equals(strToCompare, StringComparison.OrdinalIgnoreCase);
        }

        public static Int32 IgnoreCaseIndexOf(this String str, String strToSearch)
        {
            return str.IndexOf(strToSearch, StringComparison.InvariantCultureIgnoreCase);
        }

        public static String[] SplitRemoveEmptyEntries(this String str, params Char[] separators)
        {
            return str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns true only if every search string is found, so an empty array gives true. An
        /// empty search string counts as found because IndexOf returns 0 for it.
        /// </summary>
        public static Boolean IgnoreCaseContains(this string str, string[] strToSearch)
        {
            var containsAll = true;
            foreach (var s in strToSearch)
            {
                if(!(str.IgnoreCaseIndexOf(s) < 0))
                {
                    continue;
                }
                containsAll = false;
            }
            return containsAll;
        }
    }
}
