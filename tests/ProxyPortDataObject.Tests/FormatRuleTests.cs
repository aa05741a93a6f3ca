/*
 * Tests the protected format rules through a subclass that exposes them. These cover mapping
 * format names to a bitmask of standard formats plus a map of registered ones, recording and
 * finding duplicates, dropping redundant formats, and the static check of storage media.
 */
using System.Collections.Generic;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Stubs;
using Xunit;

namespace Proxy.Mono.Tests
{
    public class FormatRuleTests
    {
        /// <summary>
        /// each wrapper hides the base member with new and calls base, so the behaviour under test
        /// is the inherited one.
        /// </summary>
        private class Rules : PlatformDataObject
        {
            public Rules() : base(".")
            {
            }
            public new uint MapFormats(string[] formats, Dictionary<uint, string> map = null)
            {
                return base.MapFormats(formats, map);
            }
            public new bool IsDuplicateFormat(uint fmt, uint formats)
            {
                return base.IsDuplicateFormat(fmt, formats);
            }
            public new void RecordFormat(ref uint duplicateFormats, uint fmt)
            {
                base.RecordFormat(ref duplicateFormats, fmt);
            }
            public new bool IsRedundantFormat(uint fmt, uint formats, Dictionary<uint, string> map = null)
            {
                return base.IsRedundantFormat(fmt, formats, map);
            }
        }

        private const uint Text = (uint)ClipboardFormat.CF_TEXT;
        private const uint Html = (uint)ClipboardFormat.CF_HTML;
        private const uint FileDrop = (uint)ClipboardFormat.CF_HDROP;
        private const uint FileDescriptor = (uint)ClipboardFormat.CF_FILEDESCRIPTOR;

        [Fact]
        public void MapFormatsMasksStandardFormatsAndMapsRegisteredOnes()
        {
            var rules = new Rules();
            uint custom = rules.RegisterFormat("Custom");
            // the list mixes standard names, a name registered just above, an unknown name and a
            // repeated one.
            string[] names = { "Text", "UnicodeText", "HTML Format", "Custom", "Unknown", "HTML Format" };
            var map = new Dictionary<uint, string>();

            // Text and UnicodeText set bits 1 and 13, and registered names go into the map under
            // their numbers instead. "Unknown" adds nothing, and the repeated "HTML Format" yields
            // one map entry.
            Assert.Equal((1u << 1) | (1u << 13), rules.MapFormats(names, map));
            Assert.Equal(new Dictionary<uint, string> { { Html, "HTML Format" }, { custom, "Custom" } }, map);
            // without a map the mask is the same.
            Assert.Equal((1u << 1) | (1u << 13), rules.MapFormats(names));
        }

        [Fact]
        public void RecordFormatMarksStandardFormatsThatIsDuplicateFormatFinds()
        {
            var rules = new Rules();
            uint seen = 0;
            rules.RecordFormat(ref seen, Text);
            rules.RecordFormat(ref seen, Html);

            // only the standard format sets a bit; recording HTML leaves the mask unchanged.
            Assert.Equal(1u << 1, seen);
            Assert.True(rules.IsDuplicateFormat(Text, seen));
            Assert.False(rules.IsDuplicateFormat(FileDrop, seen));
            // a registered format is not a duplicate even with every mask bit set.
            Assert.False(rules.IsDuplicateFormat(Html, uint.MaxValue));
        }

        [Fact]
        public void IsRedundantFormatDropsBitmapBesideDibAndOthersBesideFileDescriptors()
        {
            var rules = new Rules();
            var files = new Dictionary<uint, string> { { FileDescriptor, "FileGroupDescriptorW" } };

            // Bitmap counts as redundant once bit 8, the DIB bit the test name refers to, is in
            // the mask.
            Assert.True(rules.IsRedundantFormat((uint)ClipboardFormat.CF_BITMAP, 1u << 8));
            Assert.False(rules.IsRedundantFormat((uint)ClipboardFormat.CF_BITMAP, 1u << 1, files));
            // FileDrop is redundant only when the map holds file descriptors. A null or empty map
            // keeps it, and the descriptor format itself is never dropped.
            Assert.True(rules.IsRedundantFormat(FileDrop, 0, files));
            Assert.False(rules.IsRedundantFormat(FileDescriptor, 0, files));
            Assert.False(rules.IsRedundantFormat(FileDrop, 0, new Dictionary<uint, string>()));
            Assert.False(rules.IsRedundantFormat(FileDrop, 0));
        }

        [Fact]
        public void IsSupportedMediumTakesAnyMaskWithASupportedMedium()
        {
            // a mask passes if any of its bits is HGLOBAL, ENHMF or MFPICT, so FILE|MFPICT passes
            // while FILE|ISTORAGE|GDI and NULL fail.
            Assert.True(ProxyDataObject.IsSupportedMedium(Tymed.TYMED_HGLOBAL));
            Assert.True(ProxyDataObject.IsSupportedMedium(Tymed.TYMED_ENHMF));
            Assert.True(ProxyDataObject.IsSupportedMedium(Tymed.TYMED_FILE | Tymed.TYMED_MFPICT));
            Assert.False(ProxyDataObject.IsSupportedMedium(Tymed.TYMED_FILE | Tymed.TYMED_ISTORAGE | Tymed.TYMED_GDI));
            Assert.False(ProxyDataObject.IsSupportedMedium(Tymed.TYMED_NULL));
        }
    }
}
