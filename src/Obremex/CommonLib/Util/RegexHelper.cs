using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Obremex.CommonLib.Util
{
    public class RegexHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MatchCollection Match(string text, string pattern, RegexOptions options)
        {
            return Regex.Matches(text, pattern, options);
        }

        //
        // 摘要:
        //     The first group of the first match across lines; empty when nothing matches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MatchOnceMultiLine(string text, string pattern)
        {
            return Regex.Match(text, pattern, RegexOptions.Multiline).Groups[1].Value;
        }
    }
}
