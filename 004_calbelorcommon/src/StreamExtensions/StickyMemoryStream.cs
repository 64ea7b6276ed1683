/*
 * Disposing only rewinds Position to 0, so a closed writer or reader leaves the data readable
 * again; ManualDispose does the real release.
 */
using System.IO;

namespace calbelor.common.StreamExtensions
{
    /// <summary>
    /// StreamWriter/StreamReaderに閉じられても解放されず、先頭に巻き戻るだけのMemoryStream。
    /// 解放はManualDisposeで行う。
    /// </summary>
    public class StickyMemoryStream : MemoryStream
    {
        public StickyMemoryStream(int capacity) : base(capacity)
        {
        }

        protected override void Dispose(bool disposing)
        {
            Position = 0;
        }

        public void ManualDispose()
        {
            base.Dispose(true);
        }
    }
}
