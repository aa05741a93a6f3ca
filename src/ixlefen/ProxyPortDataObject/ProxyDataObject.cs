/*
 * Caches the clipboard formats announced by a remote side and renders their bytes on demand
 * through a RemoteTable built over a MessageServer. DelayRenderDataset loads the announced format
 * list into formats_. RenderDataViaDataset later fetches one format's bytes, or streams file
 * contents to a file, and stores them with CacheData. RetrieveData then returns them. The methods
 * that change formats_ or the enumeration cursor hold crit_, and subclasses supply format
 * registration, naming and file streams through the abstract members.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.MsgServer;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// interface definition of a proxy dataobject
    /// </summary>
    public abstract partial class ProxyDataObject
    {
        /// <summary>
        /// Guards formats_ and enumerator_ in the methods that wrap their work in SimpleLock.
        /// </summary>
        protected PrxCriticalSection crit_;

        /// <summary>
        /// cached record of every format that's been delay rendered
        /// </summary>
        protected FormatCache formats_;
        /// <summary>
        /// Set by DelayRenderDataset and reused by RenderDataViaDataset, so the dataset call must
        /// come first.
        /// </summary>
        protected MessageServer msgserver_;

        public ProxyDataObject()
        {
            crit_ = new PrxCriticalSection();
            formats_ = new FormatCache();
        }


        /// <summary>
        /// Looks up a field's key by name; with ClipboardFormatSchema, "lindex" gives 5.
        /// </summary>
        public static uint GetFieldIndex(SchemaField[] Schema, string s)
		{
			return Array.Find(Schema, f=>s==f.name).key;
		}
        public static SchemaField[] ClipboardFormatSchema =
        {
            new SchemaField( "format",          'i', 0),
            new SchemaField( "formatname",      's', 1),
            new SchemaField( "aspect",          'i', 2),
            new SchemaField( "tymed",           'i', 3),
            new SchemaField( "sizebytes",       'i', 4),
            new SchemaField( "lindex",          'i', 5)
        };
        public static SchemaField[] ClipboardDataSchema =
        {
            new SchemaField( "data",            'p', 0),
        };
        public static SchemaField[] ClipboardErrorSchema =
        {
            new SchemaField( "message",         's', 0),
            new SchemaField( "hresult",         'i', 0),
        };

        /// <summary>
        /// Enumeration cursor; -1 means BeginEnumFormats has not been called, so EnumNext returns
        /// false.
        /// </summary>
        protected int enumerator_ = -1;

        public abstract uint FormatFromName(string format);

        /// <summary>
        /// Loads the remote "format" dataset and adds one cache entry per record, marked non-local.
        /// Named records are re-mapped to the id that RegisterFormat returns. Ids of 0, or of
        /// int.MaxValue and above, are logged and skipped. It returns 0 in every case, including
        /// when msgserver is null.
        /// </summary>
        public async Task<int> DelayRenderDataset(MessageServer msgserver)
        { 
			msgserver_ = msgserver;
			if ( msgserver_ != null)
			{
				RemoteTable remotetable = new RemoteTable(msgserver_);	//	ugh! this is going to wipe out the current one
				remotetable.SetDataset("format","");
				uint Ifmt 		= GetFieldIndex(ClipboardFormatSchema, "format");
				uint Iname 		= GetFieldIndex(ClipboardFormatSchema, "formatname");
				uint Iaspect	= GetFieldIndex(ClipboardFormatSchema, "aspect");
				uint Itymed 	= GetFieldIndex(ClipboardFormatSchema, "tymed");
				uint Isize 		= GetFieldIndex(ClipboardFormatSchema, "sizebytes");
    			uint Iindex 	= GetFieldIndex(ClipboardFormatSchema, "lindex");

				RecordSet rs = await remotetable.EnumerateAsync().ConfigureAwait(false);

				foreach ( var rec in rs)
				{
                    uint 	fmt;
                    uint 	aspect;
                    string 	name;
                    uint 	tymed;
                    uint 	size;
                    int 	index;
    	    		rec.GetField(Ifmt,out fmt);
	    	    	rec.GetField(Iname,out name);
                    rec.GetField(Iaspect, out aspect);
                    rec.GetField(Itymed, out tymed);
                    rec.GetField(Isize, out size);
                    if (Iindex > 0)
                        rec.GetField(Iindex, out index);
                    else
                        index = -1;

					// A non-empty name takes priority over the numeric id in the record.
					if (name!=null && name.Length > 0)
					{
						fmt = RegisterFormat(name);
					}
					if (fmt > 0 && fmt < int.MaxValue)
					{
						DelayRenderData(fmt, name, aspect, tymed, size, index, false);
                        Log.WriteInfo(0x80000000UL, "DelayRenderDataset: cached fmt={0}, name={1}, size={2}, index={3}", fmt, name, size, index);
					}
                    else
                    {
                        Log.WriteInfo(0x80000000UL, "DelayRenderDataset: ignored fmt={0}, name={1}, size={2}, index={3}", fmt, name, size, index);
                    }
			
				}
				
			}

			return 0;
		}

        /// <summary>
        /// Fetches the bytes for one cached format from the remote "data" dataset and caches them.
        /// It returns 1 when the format is not cached or its size is 0, returns the exception's
        /// HResult if the buffer allocation throws, and otherwise returns the table's Result.
        /// </summary>
        public async Task<int> RenderDataViaDataset(FormatEtc fmtetc)
        {
			ushort format = fmtetc.format_;
            
            UInt32 	sizeb 	= 0;
            string 	name 	= "";
            Int32 	lindex 	= -1;

            FormatEtc fmtcache = formats_.Lookup(fmtetc);
            if (fmtcache != null)
            {
                sizeb = fmtcache.size_;
                name = fmtcache.name_;
                lindex = fmtcache.index_;
            }
            Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: fmt={0}, type={1}, index={2}, size={3}", format, name, lindex, sizeb);
            // fmtcache is non-null past this check, because sizeb stays 0 when Lookup finds
            // nothing.
            if (sizeb == 0)
			{
				return 1;
			}
			Byte[] data = null;
            if (name != ClipboardFormatNames.CFSTR_FILECONTENTS)
            {
                try
                {
                    data = new byte[sizeb];
                }
                catch (Exception e)
                {
                    Log.WriteError(0x80000000UL, "RenderDataViaDatase: new byet[{0}] threw exception e", sizeb, e);
                    return e.HResult;
                }
			}
			
			RemoteTable 	remotetable = new RemoteTable(msgserver_);	//	ugh! this is going to wipe out the current one
			string remotename = "";
            // Dataset names are "format\name\index", "format\name" or "format". For example,
            // 49157, "FileContents" and 2 give "49157\FileContents\2", and format 13 with no name
            // gives "13".
            if ( name != null && name.Length > 0 && lindex >= 0)
            {
                remotename = string.Format("{0}\\{1}\\{2}", format, name, lindex);
			}
			else if ( name != null && name.Length > 0)
			{
				remotename = string.Format("{0}\\{1}", format, name);
			}
			else
			{
				remotename = string.Format("{0}", format);
			}

            remotetable.SetDataset("data", remotename);
            
            Stream stream = null;
            TableCB cb ;
            if (name == ClipboardFormatNames.CFSTR_FILECONTENTS)
            {
                // For file contents, fmtetc.data_ must already hold the target file name as
                // UTF-16; the remote bytes are written to that file rather than to memory.
                string filename = Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Length);
                stream = GetWriteStreamForFile (filename);
                if ( stream == null)
                {
                    Log.WriteError(0x80000000UL, "RenderDataViaDataset: GetWriteStreamForFile({0}) failed", filename);
                    return 1;
                }
                
                  cb = new StreamDataHandler(stream);
                // The name bytes are what gets cached for this entry, not the file's contents.
                data = fmtetc.data_;    //  we need to write the name into the data

            }
            else
            {
	            cb = new GlobalDataHandler(ref data);
            }
            
            Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: about to enumerate data");

			await remotetable.EnumerateWithCallbackAsync(cb).ConfigureAwait(false);
			
			Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: resuming from enumerate, result {0}, data size {1}", remotetable.Result, (data==null) ? 0 : data.Count() );
            
            // Data is cached only on success; a non-zero Result leaves the entry's data_ as it
            // was.
            if ( remotetable.Result == 0 && data != null)
			{
				CacheData ( fmtcache, data);
			}
            if (stream != null)
                stream.Dispose();

			return remotetable.Result;
		}

        public abstract object FormatValue(FormatEtc fmtetc);

        /// <summary>
        /// register a format with the operating system
        /// </summary>
        /// <param name="formatName"></param>
        /// <returns></returns>
        public abstract uint RegisterFormat(string formatName);
        public abstract byte[] DataFromObject(UInt32 format, Object obj);

        public abstract String FormatName(uint format);
        public abstract Stream GetWriteStreamForFile(string filename);

        /// <summary>
        /// Builds a FormatEtc from the parts given, with no data, and adds or refreshes it in the
        /// cache.
        /// </summary>
        public int DelayRenderData( uint format, string name, uint aspect, uint tymed, uint sizebytes, int index, bool local)
        {
            FormatEtc fmt = new FormatEtc();
            fmt.format_ = (ushort)format;
            fmt.name_ = name;
            fmt.aspect_ = aspect;
            fmt.tymed_ = tymed;
            fmt.size_ = sizebytes;
            fmt.index_ = index;
            fmt.data_ = null;
            fmt.local_ = local;

            return DelayRenderData(fmt);

        }
        public int DelayRenderData(FormatEtc fmtetc)
        {

            // Adds the entry or refreshes a matching one. Refreshing goes through Copy, which also
            // clears that entry's cached data.
            using (new SimpleLock(ref crit_, true))
            {
                FormatEtc exist = formats_.Lookup(fmtetc);
                if (exist != null)
                    exist.Copy(fmtetc);
                else
                    formats_.Add(fmtetc);
            }
            return 0;
        }

        /// <summary>
        /// Reads the decimal after "StartHTML:", up to the next CR, LF or space, and uses it as a
        /// character index into the UTF-8-decoded text. For example, "StartHTML:000097\r\n…"
        /// returns the text from index 97. Data without the marker or a delimiter is returned
        /// unchanged.
        /// </summary>
        private byte[] StripWindowsHTMLFormatHeader(byte[] data)
        {
            string str = Encoding.UTF8.GetString(data);
            int startHTMLIndex = str.IndexOf("StartHTML:");
            if (startHTMLIndex != -1)
            {
                 startHTMLIndex += 10;
                int crlf = str.IndexOfAny(new[] { '\n', '\r', ' ' }, startHTMLIndex);
                if ( crlf != -1) 
                {
                    int offset = Int32.Parse(str.Substring(startHTMLIndex, crlf - startHTMLIndex));
                    return Encoding.UTF8.GetBytes(str.Substring(offset));
                }
                return data;
            }
            return data;
        }
        /// <summary>
        /// Stores the bytes on the matching cache entry under the lock, and does nothing if there
        /// is no match. Any exception is swallowed, such as a header that fails to parse or HTML
        /// data shorter than four bytes, and 0 is returned in every case.
        /// </summary>
        public int CacheData(FormatEtc format, byte[] data)
        {
            try
            {
                using (new SimpleLock(ref crit_, true))
                {
                    FormatEtc fmt = formats_.Lookup(format);
                    if (fmt != null)
                    {
                        // The header is stripped only when the caller's entry is named "HTML
                        // Format" and the bytes begin with "Vers".
                        if (format.name_ == ClipboardFormatNames.Html && data[0] == 'V' && data[1] == 'e' && data[2] == 'r' && data[3] == 's')
                            fmt.data_ = StripWindowsHTMLFormatHeader(data);
                        else
                            fmt.data_ = data;

                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Returns null both when no entry matches and when the matching entry has no data yet.
        /// </summary>
        public Byte[] RetrieveData( FormatEtc fmtetc)
        {
            FormatEtc etc = formats_.Lookup(fmtetc);
            return (etc == null ) ? null: etc.data_;
        }
        public FormatEtc GetCacheEntry(FormatEtc fmtetc)
        {
            return formats_.Lookup(fmtetc);
        }
        /// <summary>
        /// begin enumerating the size of the delay render data contained in this object
        /// </summary>
        /// <returns></returns>
        public bool BeginEnumFormats()
		{
            // Resets the cursor to the first cached entry; EnumNext then walks formats_ in
            // insertion order.
            using (new SimpleLock(ref crit_, true))
            {
                enumerator_ = 0;
            }
			return true;
		}

        /// <summary>
        /// enum
        /// </summary>
        /// <param name="fmtetc"></param>
        /// <returns></returns>
        public bool EnumNext(out FormatEtc fmtetc)
        {
            using (new SimpleLock(ref crit_, true))
            {
                // Entries added during an enumeration are seen, since the count is checked on each
                // call.
                if (enumerator_ != -1 && enumerator_ < formats_.Count)
                {
                    fmtetc = formats_.ElementAt(enumerator_++);
                    return true;
                }
            }
            fmtetc = null;
            return false;
        }

        /// <summary>
        /// Builds a bitmask with bit n set for each standard id n from 1 to 31 that FormatFromName
        /// returns; for example, id 13 sets 0x2000. When Map is given, it also records the first
        /// name seen for each id above 0xC000.
        /// </summary>
        protected uint MapFormats(string[] Formats, Dictionary<uint, string> Map=null)
        {
            uint mask = 0;
            foreach (var f in Formats)
            {
                uint key = FormatFromName(f);
                if (key > 0 && key < 32)
                {
                    mask |= (1u << (int)key);
                }
                if (key > (uint)ClipboardFormat.CF_REGISTERED && Map != null && !Map.ContainsKey(key))
                {
                    Map.Add(key, f);
                }
            }
            return mask;
        }
        /// <summary>
        /// Tests whether fmt's bit is set in a mask built by MapFormats or RecordFormat; ids of 32
        /// and above are never reported as duplicates.
        /// </summary>
        protected bool IsDuplicateFormat(uint fmt, uint formats)
        {
            if ((fmt < 32) && ((1 << (int)fmt) & formats) != 0)
                return true;
            return false;
        }
        /// <summary>
        /// Ids of 32 and above are not recorded.
        /// </summary>
        protected void RecordFormat(ref uint DuplicateFormats, uint Fmt)
        {
            if ( Fmt < 32)
                DuplicateFormats |= (1u << (int)Fmt);
        }
        
        /// <summary>
        /// CF_BITMAP is redundant when the mask already holds CF_DIB's bit, 0x100. Any other format
        /// except CF_FILEDESCRIPTOR is redundant when Map contains the CF_FILEDESCRIPTOR id,
        /// 0xC004. Everything else is not redundant.
        /// </summary>
        protected bool IsRedundantFormat(uint fmt, uint formats, Dictionary<uint, string> Map = null)
        {
            if (fmt == (uint)ClipboardFormat.CF_BITMAP)
            {
                if ((formats & (1u << (int)ClipboardFormat.CF_DIB)) == 0)
                    return false;
                else
                    return true;
            }
            else if (fmt == (uint)ClipboardFormat.CF_FILEDESCRIPTOR || Map == null || !Map.ContainsKey((uint)ClipboardFormat.CF_FILEDESCRIPTOR))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Together these cover bits 1, 4, 32 and 64; TYMED_FILE (2), TYMED_ISTORAGE (8), TYMED_GDI
        /// (16) and TYMED_NULL (0) are not supported.
        /// </summary>
        private static readonly Tymed[] SupportedMedia = {Tymed.TYMED_HGLOBAL, Tymed.TYMED_ISTREAM, Tymed.TYMED_ENHMF, Tymed.TYMED_MFPICT };

        /// <summary>
        /// True when tymed shares any bit with a supported medium, so a combined value such as 3
        /// (HGLOBAL|FILE) counts as supported.
        /// </summary>
        public static bool IsSupportedMedium(Tymed tymed)
        { 
            return SupportedMedia.Any(t=>(t&tymed)!=0);
        }
    }
}
