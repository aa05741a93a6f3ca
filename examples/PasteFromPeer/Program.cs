using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Stubs;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Examples
{
    /// <summary>
    /// pastes what the peer's clipboard offers: TEXT as UnicodeText and HTML, and the FILEs into OUTDIR
    /// </summary>
    public static class PasteFromPeer
    {
        public static async Task<int> Main(string[] args)
        {
            // OUTDIR and TEXT are required and FILEs are optional, so a call with no files offers
            // only the two text formats.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PasteFromPeer OUTDIR TEXT [FILE...]");
                return 2;
            }
            ClipboardPeer peer = new ClipboardPeer();
            // the text is HTML-encoded so it cannot add markup: "a<b" becomes "<p>a&lt;b</p>".
            string html = "<p>" + WebUtility.HtmlEncode(args[1]) + "</p>";
            // the offsets are fixed at 10 digits, so formatting with 0, 0 gives the same length as
            // the real header. That length (55 ASCII characters, so 55 bytes) is where the
            // fragment starts. For TEXT "hi" the fragment "<p>hi</p>" is 9 bytes, so StartHTML is
            // 55 and EndHTML is 64.
            string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\n";
            int start = string.Format(header, 0, 0).Length;
            // the terminating NUL is part of the offered bytes and is trimmed again when the text
            // is printed.
            Offer(peer, ClipboardFormat.CF_UNICODETEXT, "", -1, Encoding.Unicode.GetBytes(args[1] + "\0"));
            Offer(peer, ClipboardFormat.CF_HTML, ClipboardFormatNames.Html, -1,
                Encoding.UTF8.GetBytes(string.Format(header, start, start + Encoding.UTF8.GetByteCount(html)) + html));

            string[] files = args.Skip(2).ToArray();
            // the group starts with a 4-byte file count in the machine's byte order, then one
            // descriptor per file; the lookup inside the loop skips those 4 bytes.
            List<byte> group = new List<byte>(BitConverter.GetBytes((uint)files.Length));
            foreach (string file in files)
            {
                FileDescriptor fd = new FileDescriptor();
                // only FD_FILESIZE is flagged, so of all the fields just the low size word and the
                // name are meaningful.
                fd.dwFlags = FileDescriptor.FD_FILESIZE;
                fd.nFileSizeLow = (uint)new FileInfo(file).Length;
                fd.cFileName = Path.GetFileName(file);
                group.AddRange(fd.GetBytes());
            }
            // with no files, no descriptor group is offered at all.
            if (files.Length > 0)
                Offer(peer, ClipboardFormat.CF_FILEDESCRIPTOR, ClipboardFormatNames.CFSTR_FILEDESCRIPTORW, -1, group.ToArray());
            // lindex i names the i-th descriptor of the group, which the lookup inside the loop
            // relies on to find the file name.
            for (int i = 0; i < files.Length; i++)
                Offer(peer, ClipboardFormat.CF_FILECONTENTS, ClipboardFormatNames.CFSTR_FILECONTENTS, i, File.ReadAllBytes(files[i]));

            // FILECONTENTS renders are written as files into this folder.
            PlatformDataObject obj = new PlatformDataObject(args[0]);
            using (TcpClient tcp = new TcpClient())
            {
                // Start listens on a free loopback port and serves this one connection on a
                // background task.
                tcp.Connect(peer.Start());
                await obj.DelayRenderDataset(new MessageServer(tcp.GetStream()));
                obj.BeginEnumFormats();
                while (obj.EnumNext(out FormatEtc fmt))
                {
                    // a FILECONTENTS render needs the target file name in data_, taken here from
                    // the descriptor at this entry's index_. For index 1 that is the bytes after 4
                    // + SizeBytes.
                    if (fmt.name_ == ClipboardFormatNames.CFSTR_FILECONTENTS)
                    {
                        // this relies on the descriptor group having been enumerated and rendered
                        // earlier in this loop, as it is offered before any contents entry.
                        byte[] descriptors = obj.RetrieveData(new FormatEtc((ushort)ClipboardFormat.CF_FILEDESCRIPTOR));
                        byte[] descriptor = descriptors.Skip(4 + fmt.index_ * (int)FileDescriptor.SizeBytes()).ToArray();
                        fmt.data_ = Encoding.Unicode.GetBytes(FileDescriptor.FromData(descriptor).cFileName);
                    }
                    // 0 is success; a nonzero result is only printed, and the loop goes on to the
                    // next format.
                    int result = await obj.RenderDataViaDataset(fmt);
                    string line = string.Format("{0} {1} lindex={2} size={3} result={4}",
                        fmt.format_, obj.FormatName(fmt.format_), fmt.index_, fmt.size_, result);
                    // text and HTML are shown only for renders that succeeded.
                    if (result == 0 && fmt.format_ == (ushort)ClipboardFormat.CF_UNICODETEXT)
                        line += " text=" + Encoding.Unicode.GetString(obj.RetrieveData(fmt)).TrimEnd('\0');
                    else if (result == 0 && fmt.format_ == (ushort)ClipboardFormat.CF_HTML)
                        line += " html=" + Encoding.UTF8.GetString(obj.RetrieveData(fmt));
                    Console.WriteLine(line);
                }
            }
            // returns 0 even when some renders failed.
            return 0;
        }

        /// <summary>
        /// entries are kept in call order, which is the order the peer reports its formats in.
        /// </summary>
        private static void Offer(ClipboardPeer peer, ClipboardFormat format, string name, int lindex, byte[] data)
        {
            peer.entries_.Add(new FormatEtc((ushort)format, name, lindex) { data_ = data });
        }
    }
}
