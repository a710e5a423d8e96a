using System;
using System.Drawing;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// Tests the Code 128 encoder and the barcode image used for device labels.
    /// </summary>
    public class BarcodeTests
    {
        /// <summary>
        /// A device label encodes to the Code 128 (set B) pattern worked out by hand, and its image
        /// is as wide as its modules plus the quiet zones, with the first bar starting after the quiet zone.
        /// </summary>
        [Fact]
        public void DeviceLabelEncodesAndDrawsAsCode128()
        {
            const string text = "MT001002003004";

            // Values: M=45 T=52 '0'=16 '1'=17 '2'=18 '3'=19 '4'=20.
            // Check: 104 + 1*45 + 2*52 + 3*16 + 4*16 + 5*17 + 6*16 + 7*16 + 8*18 + 9*16 + 10*16 + 11*19
            //        + 12*16 + 13*16 + 14*20 = 1995; 1995 mod 103 = 38.
            const string expected =
                "211214" +                                      // start B (104)
                "113123" + "213311" +                           // M (45), T (52)
                "123122" + "123122" + "123221" +                // 0 0 1
                "123122" + "123122" + "223211" +                // 0 0 2
                "123122" + "123122" + "221132" +                // 0 0 3
                "123122" + "123122" + "221231" +                // 0 0 4
                "132311" +                                      // check (38)
                "2331112";                                      // stop

            string encoded = new Encoder().Encode(text);
            Assert.Equal(expected, encoded);

            // 16 symbols of 11 modules + 13 stop modules = 189, plus 2 quiet zones of 10 modules.
            using (Bitmap image = (Bitmap)new BarcodeImage().CreateImage(encoded, 1, true, text))
            {
                Assert.Equal(189 + 20, image.Width);
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(10, 5).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(9, 5).ToArgb());
            }
        }

        /// <summary>
        /// A character code set B cannot hold is refused.
        /// </summary>
        [Fact]
        public void CharacterOutsideCodeSetBIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new Encoder().Encode("MT\u00e9"));
        }
    }
}
