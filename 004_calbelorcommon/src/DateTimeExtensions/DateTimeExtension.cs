/*
 * Formats a DateTime under the invariant culture, so the output does not vary with the machine's
 * culture settings.
 */
using System;
using System.Globalization;

namespace calbelor.common.DateTimeExtensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// カルチャに依存しない書式で日時を文字列にする
        /// </summary>
        public static string ToInvariantCultureString(this DateTime value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
