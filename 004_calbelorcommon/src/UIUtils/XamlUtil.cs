/*
 * Writes an opening and closing tag around content produced by a callback and returns the same
 * builder, so calls can nest.
 */
using System;
using System.Linq;
using System.Text;

namespace calbelor.common.UIUtils
{
    public static class XamlUtil
    {
        // tagで囲むのと渡された文字列を出力する
        public static StringBuilder AppendTag(
               StringBuilder s,
               string tag,
               Action<StringBuilder> contentBuilder)
        {
            s.Append("<");
            s.Append(tag);
            s.Append(">");
            // Tag and content are appended as given; AppendTag(s, "Run", b => b.Append("x")) adds
            // <Run>x</Run>.
            contentBuilder(s);
            s.Append("</");
            s.Append(tag);
            s.Append(">");
            return s;
        }
    }
}
