using System.Collections.Generic;

namespace System
{
    /// <summary>
    /// Compares strings with their digit runs taken as numbers, so "In2" comes before "In10".
    /// </summary>
    public class NumberedStringComparer : IComparer<string>
    {
        private readonly StringComparison _comparison;

        public NumberedStringComparer() : this(true)
        {
        }

        public NumberedStringComparer(bool ignoreCase)
        {
            _comparison = ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture;
        }

        public int Compare(string x, string y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    var a = x.Substring(si, i - si).TrimStart('0');
                    var b = y.Substring(sj, j - sj).TrimStart('0');
                    var c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (c != 0)
                        return c;
                }
                else
                {
                    var c = string.Compare(x, i, y, j, 1, _comparison);
                    if (c != 0)
                        return c;
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
