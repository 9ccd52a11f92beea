using System;
using System.Drawing;
using librsvgdotnet;
using Xunit;

namespace librsvgdotnet.Tests
{
    public class SVGImageTests
    {
        // A 200x100 document: a red square on the left half, the right half left unpainted.
        // No trailing newline, so the whole text must reach librsvg.
        private const string Svg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\">" +
            "<rect width=\"100\" height=\"100\" fill=\"red\"/></svg>";

        [Fact]
        public void LoadsTextAndThrowsLibrsvgMessageOnBadText()
        {
            using (var svg = new SVGImage(Svg))
            using (var bmp = svg.Image(200, 100, true))
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(10, 10).ToArgb());

            // Non-ASCII text is longer in UTF-8 bytes than in characters; all of it must load.
            new SVGImage(Svg.Replace("<rect", "<title>café</title><rect")).Dispose();

            var e = Assert.Throws<Exception>(() => new SVGImage("not svg at all\n"));
            Assert.Contains("XML parse error", e.Message);
        }

        [Fact]
        public void StretchFillsTheRequestedSizeOnEachAxis()
        {
            using (var svg = new SVGImage(Svg))
            using (var bmp = svg.Image(100, 300, true))
            {
                Assert.Equal(new Size(100, 300), bmp.Size);
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(40, 290).ToArgb());
                Assert.Equal(0, bmp.GetPixel(60, 10).A);
            }
        }

        [Fact]
        public void KeepingProportionsFitsAndTruncates()
        {
            using (var svg = new SVGImage(Svg))
            using (var bmp = svg.Image(67, 100, false))
            {
                // The scale is 0.335, so 200x100 becomes 67x33.5, truncated to 67x33.
                Assert.Equal(new Size(67, 33), bmp.Size);
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(5, 30).ToArgb());
                Assert.Equal(0, bmp.GetPixel(60, 5).A);
            }
        }

        [Fact]
        public void DisposeReleasesTheHandleOnce()
        {
            var svg = new SVGImage(Svg);
            svg.Dispose();
            Assert.Null(svg.Image(200, 100, true));
            svg.Dispose();
        }
    }
}
