/*
 * Provides a shared UTF-8 encoding that writes no byte order mark.
 */
using System.Text;

namespace calbelor.common.StringExtensions
{
    public static class UsefulEncoding
    {
        /// <summary>
        /// BOMなしのUTF-8
        /// </summary>
        public static readonly Encoding UTF8 = new UTF8Encoding(false);
    }
}
