// Stand-in for the clipboard proxy on the other machine: it holds what its clipboard offers, as its caller puts it
// there, and answers RemoteTable's requests for the formats and their data in the message server's wire format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Stubs
{
    public class ClipboardPeer
    {
        public const int DV_E_FORMATETC = unchecked((int)0x80040064);
        public const int ChunkBytes = 4096;

        /// <summary>
        /// what the peer's clipboard offers: each entry's format number, name, lindex and data
        /// </summary>
        public List<FormatEtc> entries_ = new List<FormatEtc>();

        /// <summary>
        /// listens on a port of its own on this machine, serves the first connection in the background and gives the endpoint
        /// </summary>
        public IPEndPoint Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    Serve(client.GetStream());
                }
            });
            return (IPEndPoint)listener.LocalEndpoint;
        }

        /// <summary>
        /// answers requests until the stream ends
        /// </summary>
        public void Serve(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
            while (true)
            {
                string dataset;
                try
                {
                    dataset = reader.ReadString();
                }
                catch (EndOfStreamException)
                {
                    return;
                }
                string name = reader.ReadString();
                int result = 0;
                if (dataset == "format")
                {
                    foreach (FormatEtc entry in entries_)
                    {
                        writer.Write(6);
                        WriteInt(writer, entry.format_);
                        writer.Write('s');
                        writer.Write(entry.name_ ?? "");
                        WriteInt(writer, (int)entry.aspect_);
                        WriteInt(writer, (int)entry.tymed_);
                        WriteInt(writer, entry.data_.Length);
                        WriteInt(writer, entry.index_);
                    }
                }
                else
                {
                    FormatEtc entry = (dataset == "data") ? Find(name) : null;
                    if (entry == null)
                        result = DV_E_FORMATETC;
                    for (int at = 0; entry != null && at < entry.data_.Length; at += ChunkBytes)
                    {
                        int count = Math.Min(ChunkBytes, entry.data_.Length - at);
                        writer.Write(1);
                        writer.Write('p');
                        writer.Write(count);
                        writer.Write(entry.data_, at, count);
                    }
                }
                writer.Write(-1);
                writer.Write(result);
                writer.Flush();
            }
        }

        private static void WriteInt(BinaryWriter writer, int value)
        {
            writer.Write('i');
            writer.Write(value);
        }

        /// <summary>
        /// "fmt", "fmt\name" or "fmt\name\lindex": the number is the asking side's own, so a given name picks the entry
        /// </summary>
        private FormatEtc Find(string name)
        {
            string[] parts = name.Split('\\');
            if (parts.Length == 1)
                return entries_.Find(e => e.format_.ToString() == parts[0]);
            return entries_.Find(e => e.name_ == parts[1] && (parts.Length < 3 || e.index_.ToString() == parts[2]));
        }
    }
}
