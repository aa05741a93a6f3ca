/*
 * Checks the data object's in-memory cache: how DelayRenderData entries take each other's place
 * and in what order they enumerate, and how CacheData treats data, including cutting the CF_HTML
 * header. WithHtmlHeader builds the same header as the example and is reused by the peer tests.
 */
using System.Collections.Generic;
using System.Text;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Stubs;
using Xunit;

namespace Proxy.Mono.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// for "&lt;b&gt;pasted&lt;/b&gt;" (13 bytes) this gives StartHTML 55 and EndHTML 68.
        /// </summary>
        public static byte[] WithHtmlHeader(string html)
        {
            string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\n";
            int start = string.Format(header, 0, 0).Length;
            return Encoding.UTF8.GetBytes(string.Format(header, start, start + Encoding.UTF8.GetByteCount(html)) + html);
        }

        [Fact]
        public void DelayRenderDataReplacesTheMatchingEntryAndEnumeratesInOrder()
        {
            var obj = new PlatformDataObject(".");
            uint text = (uint)ClipboardFormat.CF_TEXT, hglobal = (uint)Tymed.TYMED_HGLOBAL;
            // on a fresh object, enumerating before BeginEnumFormats yields nothing.
            Assert.False(obj.EnumNext(out FormatEtc none));

            // six calls leave five entries. The second call takes the first one's place at the
            // front with size 9, lindex 0 and not local, and the other four follow in call order.
            obj.DelayRenderData(text, "", 1, hglobal, 5, -1, true);
            obj.DelayRenderData(text, "", 1, (uint)Tymed.TYMED_UNIVERSAL, 9, 0, false);
            obj.DelayRenderData(text, "", 1, (uint)Tymed.TYMED_FILE, 7, -1, true);
            obj.DelayRenderData(text, "", 4, hglobal, 8, -1, true);
            obj.DelayRenderData(text, "", 1, hglobal, 6, 1, true);
            obj.DelayRenderData((uint)ClipboardFormat.CF_UNICODETEXT, "", 1, hglobal, 4, -1, true);

            Assert.True(obj.BeginEnumFormats());
            var entries = new List<FormatEtc>();
            while (obj.EnumNext(out FormatEtc fmt))
                entries.Add(fmt);
            // the sizes serve as tags to show which calls survived and in what order.
            Assert.Equal(new uint[] { 9, 7, 8, 6, 4 }, entries.ConvertAll(f => f.size_));
            Assert.Equal(0, entries[0].index_);
            Assert.False(entries[0].local_);
            // past the last entry EnumNext keeps returning false.
            Assert.False(obj.EnumNext(out none));
        }

        [Fact]
        public void CacheDataCutsTheHtmlHeaderOnlyAndKeepsOnlyCachedFormats()
        {
            var obj = new PlatformDataObject(".");
            var html = new FormatEtc((ushort)ClipboardFormat.CF_HTML, ClipboardFormatNames.Html);
            var text = new FormatEtc((ushort)ClipboardFormat.CF_TEXT);
            var dib = new FormatEtc((ushort)ClipboardFormat.CF_DIB);
            obj.DelayRenderData(html);
            obj.DelayRenderData(text);

            // with a header, only the bytes from StartHTML to EndHTML are kept.
            obj.CacheData(html, WithHtmlHeader("<b>pasted</b>"));
            Assert.Equal("<b>pasted</b>", Encoding.UTF8.GetString(obj.RetrieveData(html)));
            byte[] bare = Encoding.UTF8.GetBytes("<p>no header</p>");
            obj.CacheData(html, bare);
            // data with no header is stored as the same array instance, not copied.
            Assert.Same(bare, obj.RetrieveData(html));

            byte[] plain = Encoding.UTF8.GetBytes("Version:0.9\r\nStartHTML:0000000002\r\n");
            // header-like bytes under a non-HTML format are kept untouched, so the cut applies
            // only to HTML.
            obj.CacheData(text, plain);
            Assert.Same(plain, obj.RetrieveData(text));

            // DIB was never delay-rendered, so CacheData keeps nothing for it and RetrieveData
            // gives null.
            obj.CacheData(dib, plain);
            Assert.Null(obj.RetrieveData(dib));
        }
    }
}
