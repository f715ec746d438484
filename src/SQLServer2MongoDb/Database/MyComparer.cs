using System.Collections;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Orders file paths as people read them: runs of digits by their value, so "file2" comes
    /// before "file10"; other characters ignoring case.
    /// </summary>
    public class MyComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            string a = x as string ?? "";
            string b = y as string ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    int result = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
