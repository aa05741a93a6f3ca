using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// one field of a dataset's schema: 'i' integer, 's' string, 'p' bytes
    /// </summary>
    public class SchemaField
    {
        public string name;
        public char type;
        public uint key;

        public SchemaField(string name, char type, uint key)
        {
            this.name = name;
            this.type = type;
            this.key = key;
        }
    }

    /// <summary>
    /// one record's fields, by key
    /// </summary>
    public class Record
    {
        /// <summary>
        /// Fields are keyed by their position in the reply: key 0 is the first field read.
        /// </summary>
        private readonly List<object> fields_;

        public Record(List<object> fields)
        {
            fields_ = fields;
        }
        private object Field(uint key)
        {
            // A key past the last field gives null rather than throwing.
            return (key < fields_.Count) ? fields_[(int)key] : null;
        }
        public void GetField(uint key, out uint value)
        {
            // A missing or non-integer field gives 0; a negative integer wraps, so -1 gives
            // 0xFFFFFFFF.
            value = (uint)(Field(key) as int? ?? 0);
        }
        public void GetField(uint key, out int value)
        {
            value = Field(key) as int? ?? 0;
        }
        public void GetField(uint key, out string value)
        {
            value = Field(key) as string;
        }
        public void GetField(uint key, out byte[] value)
        {
            value = Field(key) as byte[];
        }
    }

    public class RecordSet : List<Record>
    {
    }

    /// <summary>
    /// called for each record of an enumeration
    /// </summary>
    public abstract class TableCB
    {
        public abstract void Callback(Record record);
    }

    /// <summary>
    /// copies each record's data field into the buffer, one after the other
    /// </summary>
    public class GlobalDataHandler : TableCB
    {
        private readonly byte[] data_;
        private int offset_;

        public GlobalDataHandler(ref byte[] data)
        {
            data_ = data;
        }
        /// <summary>
        /// Field 0 of every record must be a 'p' field and the buffer must hold all chunks
        /// together, or CopyTo throws; offset_ never resets, so one handler serves one transfer.
        /// </summary>
        public override void Callback(Record record)
        {
            record.GetField(0, out byte[] chunk);
            chunk.CopyTo(data_, offset_);
            offset_ += chunk.Length;
        }
    }

    /// <summary>
    /// writes each record's data field to the stream
    /// </summary>
    public class StreamDataHandler : TableCB
    {
        private readonly Stream stream_;

        public StreamDataHandler(Stream stream)
        {
            stream_ = stream;
        }
        public override void Callback(Record record)
        {
            record.GetField(0, out byte[] chunk);
            stream_.Write(chunk, 0, chunk.Length);
        }
    }

    /// <summary>
    /// the connection to the peer; one request at a time goes over it
    /// </summary>
    public class MessageServer
    {
        private readonly BinaryReader reader_;
        private readonly BinaryWriter writer_;
        /// <summary>
        /// Lets one request at a time use the stream, so two callers' requests and replies never
        /// interleave.
        /// </summary>
        private readonly SemaphoreSlim busy_ = new SemaphoreSlim(1, 1);

        public MessageServer(Stream stream)
        {
            reader_ = new BinaryReader(stream, Encoding.UTF8, true);
            writer_ = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        /// <summary>
        /// asks the peer for a dataset, hands each record of the reply on and returns the peer's result
        /// </summary>
        public async Task<int> RequestAsync(string dataset, string name, Action<Record> each)
        {
            await busy_.WaitAsync().ConfigureAwait(false);
            try
            {
                // The request is the dataset, then the name, each a length-prefixed UTF-8 string.
                writer_.Write(dataset);
                writer_.Write(name);
                writer_.Flush();
                // The reply is records, each an Int32 field count and that many fields. A count of
                // -1 ends them and is followed by the Int32 result; a count of 0 gives an empty
                // record.
                for (int count = reader_.ReadInt32(); count != -1; count = reader_.ReadInt32())
                {
                    List<object> fields = new List<object>();
                    for (int i = 0; i < count; i++)
                        fields.Add(ReadField());
                    // each runs while the semaphore is held, and SemaphoreSlim is not reentrant,
                    // so calling RequestAsync from it waits forever.
                    each(new Record(fields));
                }
                return reader_.ReadInt32();
            }
            finally
            {
                busy_.Release();
            }
        }
        private object ReadField()
        {
            // A field is a one-char type tag, then an Int32, a length-prefixed string, or an Int32
            // length and that many bytes.
            char type = reader_.ReadChar();
            switch (type)
            {
                case 'i': return reader_.ReadInt32();
                case 's': return reader_.ReadString();
                case 'p': return reader_.ReadBytes(reader_.ReadInt32());
                default: throw new InvalidDataException(string.Format("field type '{0}'", type));
            }
        }
    }

    /// <summary>
    /// a dataset on the peer, enumerated over the message server
    /// </summary>
    public class RemoteTable
    {
        private readonly MessageServer server_;
        private string dataset_ = "";
        private string name_ = "";

        /// <summary>
        /// 0, or the HRESULT with which the peer ended the last enumeration
        /// </summary>
        public int Result { get; private set; }

        public RemoteTable(MessageServer server)
        {
            server_ = server;
        }
        public void SetDataset(string dataset, string name)
        {
            dataset_ = dataset;
            name_ = name;
        }
        public async Task<RecordSet> EnumerateAsync()
        {
            RecordSet rs = new RecordSet();
            Result = await server_.RequestAsync(dataset_, name_, rs.Add).ConfigureAwait(false);
            return rs;
        }
        /// <summary>
        /// Hands records on as they arrive, where EnumerateAsync holds the whole reply in memory;
        /// Result is overwritten either way.
        /// </summary>
        public async Task EnumerateWithCallbackAsync(TableCB cb)
        {
            Result = await server_.RequestAsync(dataset_, name_, cb.Callback).ConfigureAwait(false);
        }
    }
}
