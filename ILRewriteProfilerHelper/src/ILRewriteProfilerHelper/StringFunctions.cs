namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// C-style character search: the rest of the string from the first (StrChr) or last (StrRChr)
    /// occurrence of the character, or null when it does not occur.
    /// </summary>
    public static class StringFunctions
    {
        public static string StrChr(string str, char ch)
        {
            int idx = str.IndexOf(ch);
            return idx < 0 ? null : str.Substring(idx);
        }

        public static string StrRChr(string str, char ch)
        {
            int idx = str.LastIndexOf(ch);
            return idx < 0 ? null : str.Substring(idx);
        }
    }
}
