/*
 * Runs a PlatformDataObject against a ClipboardPeer over loopback TCP, end to end. Each test
 * offers entries, then calls Paste once, because the peer serves one connection and tcp_ connects
 * once. xUnit makes a fresh instance per test, and Dispose closes the socket and deletes that
 * test's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Stubs;
using Proxy.Mono.Transport.MsgServer;
using Xunit;

namespace Proxy.Mono.Tests
{
    public class PeerTests : IDisposable
    {
        private readonly ClipboardPeer peer_ = new ClipboardPeer();
        private readonly TcpClient tcp_ = new TcpClient();
        /// <summary>
        /// FILECONTENTS renders are written into this per-test folder.
        /// </summary>
        private readonly string folder_ = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            tcp_.Dispose();
            Directory.Delete(folder_, true);
        }

        private void Offer(int format, string name, int lindex, byte[] data)
        {
            peer_.entries_.Add(new FormatEtc((ushort)format, name, lindex) { data_ = data });
        }

        private async Task<PlatformDataObject> Paste()
        {
            tcp_.Connect(peer_.Start());
            var obj = new PlatformDataObject(folder_);
            // the peer's format list must load with result 0 before any test can go on.
            Assert.Equal(0, await obj.DelayRenderDataset(new MessageServer(tcp_.GetStream())));
            return obj;
        }

        [Fact]
        public async Task DelayRenderDatasetCachesThePeersFormatsUnderLocalNumbers()
        {
            // the peer's own numbers above 0xC000 mean nothing locally; as ClipboardPeer.Find
            // shows, the name picks the entry.
            Offer(13, "", -1, new byte[4]);
            Offer(0xC0F0, ClipboardFormatNames.Html, -1, new byte[7]);
            Offer(0, "", -1, new byte[2]);
            Offer(0xC0F1, "Peer Format", -1, new byte[1]);
            Offer(0xC0F2, ClipboardFormatNames.CFSTR_FILECONTENTS, 1, new byte[3]);

            PlatformDataObject obj = await Paste();

            var cached = new List<string>();
            obj.BeginEnumFormats();
            while (obj.EnumNext(out FormatEtc fmt))
                cached.Add(string.Format("{0:X} {1} {2} {3} {4}", fmt.format_, fmt.name_, fmt.index_, fmt.size_, fmt.local_));
            // format 13 keeps its number and HTML and FileContents map by name to their local
            // numbers. The nameless format 0 is dropped. "Peer Format" was unknown locally, so
            // RegisterFormat gave it the next free number after CF_ASYNCFLAG. Nothing is marked
            // local.
            Assert.Equal(new[] { "D  -1 4 False", "C002 HTML Format -1 7 False", "C009 Peer Format -1 1 False",
                                 "C005 FileContents 1 3 False" }, cached);
        }

        [Fact]
        public async Task RenderDataViaDatasetFetchesDataIntoMemory()
        {
            // 4100 UTF-16 characters make 8200 bytes, which the peer sends as chunks of 4096, 4096
            // and 8, so the render must join them in order.
            byte[] text = Encoding.Unicode.GetBytes(new string('x', ClipboardPeer.ChunkBytes) + "end\0");
            Offer((int)ClipboardFormat.CF_UNICODETEXT, "", -1, text);
            Offer(0xC0F0, ClipboardFormatNames.Html, -1, CacheTests.WithHtmlHeader("<i>peer</i>"));
            PlatformDataObject obj = await Paste();
            var unicode = new FormatEtc((ushort)ClipboardFormat.CF_UNICODETEXT);
            var html = new FormatEtc((ushort)ClipboardFormat.CF_HTML);

            Assert.Equal(0, await obj.RenderDataViaDataset(unicode));
            Assert.Equal(text, obj.RetrieveData(unicode));
            Assert.Equal(0, await obj.RenderDataViaDataset(html));
            // data fetched from the peer has its CF_HTML header cut just as CacheData does.
            Assert.Equal("<i>peer</i>", Encoding.UTF8.GetString(obj.RetrieveData(html)));
        }

        [Fact]
        public async Task RenderDataViaDatasetWritesFileContentsIntoTheFolder()
        {
            byte[] contents = Encoding.UTF8.GetBytes("file on the peer");
            Offer(0xC0F2, ClipboardFormatNames.CFSTR_FILECONTENTS, 0, contents);
            PlatformDataObject obj = await Paste();
            obj.BeginEnumFormats();
            obj.EnumNext(out FormatEtc fmt);
            // a contents render needs the target file name in data_, as UTF-16.
            fmt.data_ = Encoding.Unicode.GetBytes("pasted.txt");

            Assert.Equal(0, await obj.RenderDataViaDataset(fmt));
            Assert.Equal(contents, File.ReadAllBytes(Path.Combine(folder_, "pasted.txt")));
        }

        [Fact]
        public async Task RenderDataViaDatasetLeavesEmptyAndMissingDataUncached()
        {
            Offer((int)ClipboardFormat.CF_TEXT, "", -1, new byte[0]);
            PlatformDataObject obj = await Paste();
            var text = new FormatEtc((ushort)ClipboardFormat.CF_TEXT);
            var dib = new FormatEtc((ushort)ClipboardFormat.CF_DIB) { size_ = 10 };
            obj.DelayRenderData(dib);

            // the peer answers with no chunks and result 0, yet an empty render gives 1.
            Assert.Equal(1, await obj.RenderDataViaDataset(text));
            // DIB is delay-rendered locally but the peer lacks it, so the peer's DV_E_FORMATETC
            // comes back and nothing is cached.
            Assert.Equal(ClipboardPeer.DV_E_FORMATETC, await obj.RenderDataViaDataset(dib));
            Assert.Null(obj.RetrieveData(dib));
        }
    }
}
