/*
 * Round-trips the binary clipboard layouts: a DROPFILES header with its double-NUL-ended list of
 * names, and a file descriptor written to bytes and read back.
 */
using System;
using System.Linq;
using System.Text;
using Proxy.Mono.Common.PrxDataObject;
using Xunit;

namespace Proxy.Mono.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void GetDropFilesReadsTheHeaderAndTheNamesAfterIt()
        {
            // pFiles equal to the header size (20 bytes) puts the names right after the header.
            // With fWide 0 they are narrow characters, and ASCII names are the same in UTF-8.
            var header = new DropFiles { pFiles = DropFiles.SizeBytes(), pt_x = 3, pt_y = -4, fNC = 1, fWide = 0 };
            byte[] data = header.GetBytes().Concat(Encoding.UTF8.GetBytes("C:\\a.txt\0C:\\b b.txt\0\0")).ToArray();

            DropFiles drop = DropFiles.GetDropFiles(data);

            Assert.Equal((20u, 3, -4, 1, 0), (drop.pFiles, drop.pt_x, drop.pt_y, drop.fNC, drop.fWide));
            // the final empty name before the second NUL is not returned, and spaces inside a name
            // are kept.
            Assert.Equal(new[] { "C:\\a.txt", "C:\\b b.txt" }, drop.names);
        }

        [Fact]
        public void FileDescriptorComesBackFromItsBytes()
        {
            // every field gets a non-default value and the name is non-ASCII, so the equality
            // check covers each field.
            var fd = new FileDescriptor
            {
                dwFlags = FileDescriptor.FD_FILESIZE | FileDescriptor.FD_WRITESTIME,
                clsid = Guid.NewGuid(),
                sizel_cx = 1, sizel_cy = 2, pointl_x = 3, pointl_y = 4,
                dwFileAttributes = 0x20,
                ftCreationTime = 5, ftLastAccessTime = 6, ftLastWriteTime = 7,
                nFileSizeHigh = 8, nFileSizeLow = 9,
                cFileName = "r\u00e9sum\u00e9.txt"
            };

            byte[] bytes = fd.GetBytes();

            // the serialized length is fixed at SizeBytes whatever the name's length.
            Assert.Equal((int)FileDescriptor.SizeBytes(), bytes.Length);
            Assert.Equal(fd, FileDescriptor.FromData(bytes));
        }
    }
}
