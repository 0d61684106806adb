/*
 * Checks hex size encoding in file names, the refusal of other names, and JSON quote round-trips.
 */
using System.Drawing;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.Utilities
{
    public class StringUtilitiesTests
    {
        [Fact]
        public void SizeEncodedIntoEntryNameParsesBack()
        {
            string name = StringUtilities.EncodingSizeIntoFilename(new Size(640, 480), ".jpg");
            // 640 is 0x0280 and 480 is 0x01E0, each written as four uppercase hex digits before
            // the extension.
            Assert.Equal("028001E0.jpg", name);

            Assert.True(StringUtilities.ParseSizeEncodingFilename(name, out Size size));
            Assert.Equal(new Size(640, 480), size);
        }

        [Fact]
        public void JsonDequoteUndoesJsonEnquote()
        {
            // The quote, tab and backslash each need escaping.
            string text = "say \"hot\"\tat C:\\ir";
            Assert.Equal(text, StringUtilities.JsonDequote(StringUtilities.JsonEnquote(text)));
        }

        [Fact]
        public void NameWithoutHexSizeIsRefused()
        {
            Assert.False(StringUtilities.ParseSizeEncodingFilename("Audio.wav", out Size size));
            // A refused name still sets the out size, to (-1, -1).
            Assert.Equal(new Size(-1, -1), size);
        }
    }
}
