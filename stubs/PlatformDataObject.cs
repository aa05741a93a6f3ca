// Stand-in for the platform clipboard layer that subclasses ProxyDataObject: the operating system's
// format registry is a table in memory, and pasted files go to a folder given to the constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Stubs
{
    public class PlatformDataObject : ProxyDataObject
    {
        private readonly string folder_;
        private readonly Dictionary<string, uint> numbers_ = new Dictionary<string, uint>
        {
            { ClipboardFormatNames.Text, (uint)ClipboardFormat.CF_TEXT },
            { ClipboardFormatNames.Bitmap, (uint)ClipboardFormat.CF_BITMAP },
            { ClipboardFormatNames.OemText, (uint)ClipboardFormat.CF_OEMTEXT },
            { ClipboardFormatNames.Dib, (uint)ClipboardFormat.CF_DIB },
            { ClipboardFormatNames.UnicodeText, (uint)ClipboardFormat.CF_UNICODETEXT },
            { ClipboardFormatNames.FileDrop, (uint)ClipboardFormat.CF_HDROP },
            { ClipboardFormatNames.Rtf, (uint)ClipboardFormat.CF_RTF },
            { ClipboardFormatNames.Html, (uint)ClipboardFormat.CF_HTML },
            { ClipboardFormatNames.Csv, (uint)ClipboardFormat.CF_CSV },
            { ClipboardFormatNames.CFSTR_FILEDESCRIPTORW, (uint)ClipboardFormat.CF_FILEDESCRIPTOR },
            { ClipboardFormatNames.CFSTR_FILECONTENTS, (uint)ClipboardFormat.CF_FILECONTENTS },
            { ClipboardFormatNames.CFSTR_PREFERREDDROPEFFECT, (uint)ClipboardFormat.CF_PREFERREDDROPEFFECT },
            { ClipboardFormatNames.CFSTR_PERFORMEDDROPEFFECT, (uint)ClipboardFormat.CF_PERFORMEDDROPEFFECT },
            { ClipboardFormatNames.AsyncFlag, (uint)ClipboardFormat.CF_ASYNCFLAG },
        };
        private uint next_ = (uint)ClipboardFormat.CF_ASYNCFLAG + 1;

        public PlatformDataObject(string folder)
        {
            folder_ = folder;
        }

        public override uint FormatFromName(string format)
        {
            uint number;
            return numbers_.TryGetValue(format, out number) ? number : 0;
        }
        public override uint RegisterFormat(string formatName)
        {
            uint number = FormatFromName(formatName);
            if (number == 0)
            {
                number = next_++;
                numbers_.Add(formatName, number);
            }
            return number;
        }
        public override String FormatName(uint format)
        {
            foreach (var entry in numbers_)
            {
                if (entry.Value == format)
                    return entry.Key;
            }
            return null;
        }
        public override byte[] DataFromObject(UInt32 format, Object obj)
        {
            return Encoding.Unicode.GetBytes((string)obj);
        }
        public override object FormatValue(FormatEtc fmtetc)
        {
            return RetrieveData(fmtetc);
        }
        public override Stream GetWriteStreamForFile(string filename)
        {
            return File.Create(Path.Combine(folder_, Path.GetFileName(filename)));
        }
    }
}
