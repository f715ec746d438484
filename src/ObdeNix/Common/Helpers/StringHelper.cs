using System.Linq;

namespace ObdeNix.Common.Helpers
{
    public static class StringHelper
    {
        /// <summary>
        /// Keeps letters, digits, '_' and '-', and spaces when keepSpace is set, so the text can
        /// serve as a file name.
        /// </summary>
        public static string RemoveSpecialCharacters(string text, bool keepSpace)
        {
            return new string((text ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || (keepSpace && c == ' ')).ToArray());
        }
    }
}
