/*
 * Defines the numeric clipboard format ids and the storage-medium bit flags that the format cache
 * matches on.
 */
namespace Proxy.Mono.Common.PrxDataObject
{
    public enum ClipboardFormat : int
    {
        CF_TEXT        =  1 ,
        CF_BITMAP      =  2 , 
        CF_OEMTEXT     =  7 ,
        CF_DIB         =  8 , 
        CF_UNICODETEXT = 13 ,
        CF_HDROP       = 15 , 
        /// <summary>
        /// Ids from 0xC000 upward are treated as registered formats; FormatEtc keeps a name only
        /// for these, and the ids below are fixed offsets from this base.
        /// </summary>
        CF_REGISTERED  = 0xC000 ,
        CF_RTF         = CF_REGISTERED + 1,
        CF_HTML        = CF_REGISTERED + 2,
        CF_CSV         = CF_REGISTERED + 3,
        CF_FILEDESCRIPTOR       = CF_REGISTERED + 4,
        CF_FILECONTENTS     = CF_REGISTERED + 5,
        CF_PREFERREDDROPEFFECT  = CF_REGISTERED + 6,
        CF_PERFORMEDDROPEFFECT  = CF_REGISTERED + 7,
        CF_ASYNCFLAG = CF_REGISTERED + 8
    };
    public enum Tymed : int
    {
        TYMED_HGLOBAL = 1,
        TYMED_FILE = 2,
        TYMED_ISTREAM = 4,
        TYMED_ISTORAGE = 8,
        TYMED_GDI = 16,
        TYMED_MFPICT = 32,
        TYMED_ENHMF = 64,
        TYMED_NULL = 0,
        /// <summary>
        /// Equals 5, so in FormatCache.Lookup's bitwise test it matches entries cached with either
        /// HGLOBAL or ISTREAM.
        /// </summary>
        TYMED_UNIVERSAL = TYMED_HGLOBAL | TYMED_ISTREAM
    }
}
