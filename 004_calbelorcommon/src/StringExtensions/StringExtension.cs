/*
 * Encodes a string as UTF-8 without a BOM, gzips it and returns the result as Base64.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace calbelor.common.StringExtensions
{
    public static class StringExtension
    {
        /// <summary>
        /// UTF-8のバイト列をgzip圧縮してBase64文字列にする
        /// </summary>
        public static string CompressString(this string source)
        {
            var bytes = UsefulEncoding.UTF8.GetBytes(source);
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ms.ToArray, because disposing writes the
                // final compressed block and trailer.
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    gz.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
