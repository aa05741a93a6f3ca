/*
 * Holds the string names of the clipboard formats.
 */
namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// ProxyDataObject compares cached names against Html and CFSTR_FILECONTENTS: the first strips
    /// the HTML header, the second sends data to a file stream instead of a buffer.
    /// </summary>
    public class ClipboardFormatNames
    {
        public const string Text = "Text";
        public const string Bitmap = "Bitmap";
        public const string Csv = "Csv";
        public const string Dib = "DeviceIndependentBitmap";
        public const string Html = "HTML Format";
        public const string Rtf = "Rich Text Format";
        public const string UnicodeText = "UnicodeText";
        public const string OemText = "OEMText";
        public const string FileDrop = "FileDrop";
        public const string AsyncFlag = "AsyncFlag";
        public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
        public const string CFSTR_FILECONTENTS = "FileContents";
        public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
        public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
    }
}
