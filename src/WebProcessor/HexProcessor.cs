using System.Web;

namespace WebProcessor
{
    public static class HexProcessor
    {
        /// <summary>
        /// Decodes percent-escaped UTF-8, and '+' as a space, into output.
        /// </summary>
        public static void fromUTF8toString(string input, ref string output)
        {
            output = HttpUtility.UrlDecode(input);
        }
    }
}
