/*
 * Holds the cache entry for one clipboard format and the list that matches entries, plus byte
 * codecs for the drop-file header and the file-descriptor record. FormatCache.Lookup is the
 * matching rule that every cache read and write in ProxyDataObject goes through. DropFiles and
 * FileDescriptor read and write fields at fixed offsets with BitConverter, so the byte layout and
 * the sizes below must stay in step with each other.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// Stores the properties of a clipboard format
    /// </summary>
    public class FormatEtc
    {
        public ushort   format_;
        public string   name_;
        public uint     aspect_;
        public uint     tymed_ ;
        /// <summary>
        /// Byte size announced for the format; a zero here makes RenderDataViaDataset return 1
        /// without fetching anything.
        /// </summary>
        public uint     size_;
        /// <summary>
        /// Rendered bytes, null until CacheData stores them; for FileContents requests the caller
        /// puts the UTF-16 file name here instead.
        /// </summary>
        public byte[]   data_;
        /// <summary>
        /// -1 means no index, and Lookup treats -1 and 0 as the same index.
        /// </summary>
        public int      index_ = -1;
        public bool     local_ = true;

        public const uint DVASPECT_CONTENT = 1;

        public FormatEtc()
        {
        }
        /// <param name="local">local is the site where the datum is rendered from, either the VM reading the clipboard or the VM rendering on a paste</param>
        public FormatEtc(ushort Fmt , String Name="", int Index = -1, bool local=true, Tymed Tymed = PrxDataObject.Tymed.TYMED_HGLOBAL, uint Aspect = DVASPECT_CONTENT)
        {
            format_ = Fmt;
            // The name is kept only for registered formats, so Fmt 13 with Name "UnicodeText"
            // stores "" while Fmt 0xC002 keeps its name.
            name_ = (format_ >= (ushort)ClipboardFormat.CF_REGISTERED ) ? Name:"";
            index_ = Index;
            local_ = local;
            tymed_ = (uint)Tymed;
            aspect_ = Aspect;
        }
        public void Copy(FormatEtc other)
        {
            format_  = other.format_;
            name_    = other.name_;
            aspect_  = other.aspect_;
            tymed_   = other.tymed_;
            size_    = other.size_;
            // Cached bytes are dropped rather than copied, so refreshing an existing entry through
            // DelayRenderData discards any data already rendered for it.
            data_    = null;
            index_   = other.index_;
            local_   = other.local_;
        }
    }

    /// <summary>
    /// 
    /// List the cached format entries in the clipboard object
    /// </summary>
    public class FormatCache : List<FormatEtc>
    {
        /// <summary>
        /// Returns the first entry with the same format and aspect whose tymed shares at least one
        /// bit with the query, and whose index is equal or lies in {-1, 0} on both sides. For
        /// example, a cached entry with tymed 1 and index -1 matches a query with tymed 5 and index
        /// 0. Returns null when nothing matches.
        /// </summary>
        public FormatEtc Lookup(FormatEtc format)
        {
            return Find(f =>f.format_==format.format_
                        && (f.tymed_ & format.tymed_) != 0
                        && f.aspect_ == format.aspect_
                        &&( f.index_ == format.index_ || 
                            ((f.index_ == -1 || f.index_ == 0) 
                             && 
                             (format.index_ == -1 || format.index_ == 0))));
        }
    }

    public struct DropFiles
    {
        public uint pFiles;
        public int pt_x;
        public int pt_y;
        public int fNC;
        public int fWide;
        public string[] names;
        /// <summary>
        /// Five 4-byte header fields, giving 20 bytes.
        /// </summary>
        public static uint SizeBytes()
        {
            return (5 * 4);
        }
        /// <summary>
        /// Only the 20-byte header is written; names is not serialised.
        /// </summary>
        public byte[] GetBytes()
        {
            Byte[] bytes = new byte[SizeBytes()];
            int idx = 0;
            BitConverter.GetBytes(pFiles).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(pt_x).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(pt_y).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(fNC).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(fWide).CopyTo(bytes, idx); idx += 4;
            return bytes;
        }

        public static DropFiles GetDropFiles(byte[] data)
        {
            DropFiles drop = new DropFiles();
            int idx = 0;
            drop.pFiles = BitConverter.ToUInt32(data, idx); idx += 4;
            drop.pt_x = BitConverter.ToInt32(data, idx); idx += 4;
            drop.pt_y = BitConverter.ToInt32(data, idx); idx += 4;
            drop.fNC = BitConverter.ToInt32(data, idx); idx += 4;
            drop.fWide = BitConverter.ToInt32(data, idx); idx += 4;

            List<string> names = new List<string>();

            // Names are read from byte 20 onward, each ending in a zero byte, whatever pFiles
            // holds. The loop stops at an empty name, that is two zeros in a row, or when no
            // further zero is found. For example, "a\0b\0\0" yields "a" and "b".
            for ( int n = Array.IndexOf(data, (byte)'\0', idx); n > idx ; idx = (n+1),n = Array.IndexOf(data, (byte)'\0', idx))
            {
                // Each name is decoded as UTF-8, regardless of fWide.
                names.Add(Encoding.UTF8.GetString(data, idx, (n-idx) ));
            }
            drop.names = names.ToArray();
            return drop;
        }
    }

    public struct FileDescriptor
    {
        public UInt32 dwFlags;
        public Guid clsid;
        public int sizel_cx;
        public int sizel_cy;
        public int pointl_x;
        public int pointl_y;
        public UInt32 dwFileAttributes;
        public Int64 ftCreationTime;
        public Int64 ftLastAccessTime;
        public Int64 ftLastWriteTime;
        public UInt32 nFileSizeHigh;
        public UInt32 nFileSizeLow;
        public string cFileName;
        public const int FD_CLSID = 0x00000001;                 //  The clsid field is valid and the storage object location
                                                                //  should use a value provided by the caller when
                                                                //  IDataObject::GetDataHere is called for this attachment.
        public const int FD_SIZEPOINT = 0x00000002;             //  The sizel/pointl fields are valid. Most clients do not use this.
        public const int FD_ATTRIBUTES = 0x00000004;            //  The dwFileAttributes field is valid.
        public const int FD_CREATETIME = 0x00000008;            //  The ftCreationTime field is valid.
        public const int FD_ACCESSTIME = 0x00000010;            //  The ftLastAccessTime field is valid.
        public const int FD_WRITESTIME = 0x00000020;            //  The ftLastWriteTime field is valid.
        public const int FD_FILESIZE = 0x00000040;              //  The nFileSize fields are valid.
        public const int FD_PROGRESSUI = 0x00004000;            //  Display the Progress UI for this attachment (for Drag/Drop operations).
        public const int FD_LINKUI = 0x00008000;                //  Process client's Drag/Drop request to prefer to create a shortcut.

        public static FileDescriptor FromData(Byte[] Data)
        {
            FileDescriptor file = new FileDescriptor();
            int idx = 0;
            file.dwFlags = BitConverter.ToUInt32(Data, idx); idx += 4;
            // The 16 GUID bytes are passed to the Guid(byte[]) constructor, which is the inverse
            // of the ToByteArray call in GetBytes.
            file.clsid = new Guid(new ArraySegment<Byte>(Data, idx, 16).ToArray());
            idx += 16;
            file.sizel_cx = BitConverter.ToInt32(Data, idx); idx += 4;
            file.sizel_cy = BitConverter.ToInt32(Data, idx); idx += 4;
            file.pointl_x = BitConverter.ToInt32(Data, idx); idx += 4;
            file.pointl_y = BitConverter.ToInt32(Data, idx); idx += 4;
            file.dwFileAttributes = BitConverter.ToUInt32(Data, idx); idx += 4;
            file.ftCreationTime = BitConverter.ToInt64(Data, idx); idx += 8;
            file.ftLastAccessTime = BitConverter.ToInt64(Data, idx); idx += 8;
            file.ftLastWriteTime = BitConverter.ToInt64(Data, idx); idx += 8;
            file.nFileSizeHigh = BitConverter.ToUInt32(Data, idx); idx += 4;
            file.nFileSizeLow = BitConverter.ToUInt32(Data, idx); idx += 4;

            // The file name field is 260 UTF-16 code units, or 520 bytes, and is cut at the first
            // NUL; when there is no NUL, all 260 units are kept.
            string fname = Encoding.Unicode.GetString(Data, idx, 260 * 2);
            int nullterm = fname.IndexOf('\0');
            file.cFileName = (nullterm >= 0) ? fname.Substring(0, nullterm) : fname;
            return file;
        }
        public byte[] GetBytes()
        {
            Byte[] bytes = new byte[SizeBytes()];
            int idx = 0;
            BitConverter.GetBytes(dwFlags).CopyTo(bytes, idx); idx += 4;
            clsid.ToByteArray().CopyTo(bytes, idx); idx += 16;

            BitConverter.GetBytes(sizel_cx).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(sizel_cy).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(pointl_x).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(pointl_y).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(dwFileAttributes).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(ftCreationTime).CopyTo(bytes, idx); idx += 8;
            BitConverter.GetBytes(ftLastAccessTime).CopyTo(bytes, idx); idx += 8;
            BitConverter.GetBytes(ftLastWriteTime).CopyTo(bytes, idx); idx += 8;
            BitConverter.GetBytes(nFileSizeHigh).CopyTo(bytes, idx); idx += 4;
            BitConverter.GetBytes(nFileSizeLow).CopyTo(bytes, idx); idx += 4;
            // The name goes into the zero-filled tail of the buffer, so a shorter name stays
            // NUL-terminated. It has to fit in the 520 bytes that remain after offset 72.
            Encoding.Unicode.GetBytes(cFileName).CopyTo(bytes, idx);
            return bytes;
        }

        public static uint SizeBytes()
        {
            // 4 + 16 + 4×4 + 4 + 3×8 + 4 + 4 = 72 bytes of fixed fields, plus 520 bytes of name,
            // makes 592.
            return 592;
        }
    }
}
