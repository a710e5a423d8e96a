using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Draws an encoded barcode (bar and space module widths) as a printable image.
    /// </summary>
    public class BarcodeImage
    {
        /// <summary>
        /// The quiet zone left blank on each side of the bars, in modules.
        /// </summary>
        private const int QuietZoneModules = 10;

        /// <summary>
        /// The height of the bars, in pixels.
        /// </summary>
        private const int BarHeight = 50;

        /// <summary>
        /// The gap between the bars and the text under them, in pixels.
        /// </summary>
        private const int TextGap = 2;

        /// <summary>
        /// The size, in points, of the text under the bars.
        /// </summary>
        private const float FontSize = 8f;

        /// <summary>
        /// Creates a white image with the barcode drawn in black and, when asked, the text centered under it.
        /// </summary>
        /// <param name="encoded">The module widths of the bars and spaces, one digit (1 to 4) each, starting with a bar.</param>
        /// <param name="moduleWidth">The width of one module, in pixels.</param>
        /// <param name="showText">Whether to draw the text under the bars.</param>
        /// <param name="text">The human readable text of the barcode.</param>
        /// <returns>The barcode image, (modules + 2 quiet zones of 10 modules) * moduleWidth pixels wide.</returns>
        public Image CreateImage(string encoded, int moduleWidth, bool showText, string text)
        {
            try
            {
                int totalModules = 0;
                foreach (char c in encoded)
                {
                    totalModules += c - '0';
                }

                int width = (totalModules + (2 * QuietZoneModules)) * moduleWidth;
                bool drawText = showText && !string.IsNullOrEmpty(text);

                using (Font font = drawText ? new Font("Arial", FontSize) : null)
                {
                    int textHeight = drawText ? (int)Math.Ceiling(font.GetHeight()) + TextGap : 0;
                    Bitmap bitmap = new Bitmap(width, BarHeight + textHeight);

                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.SmoothingMode = SmoothingMode.None;
                        g.Clear(Color.White);

                        int x = QuietZoneModules * moduleWidth;
                        bool isBar = true;
                        foreach (char c in encoded)
                        {
                            int elementWidth = (c - '0') * moduleWidth;
                            if (isBar)
                            {
                                g.FillRectangle(Brushes.Black, x, 0, elementWidth, BarHeight);
                            }

                            x += elementWidth;
                            isBar = !isBar;
                        }

                        if (drawText)
                        {
                            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            using (StringFormat format = new StringFormat())
                            {
                                format.Alignment = StringAlignment.Center;
                                format.LineAlignment = StringAlignment.Near;
                                RectangleF area = new RectangleF(0, BarHeight + TextGap, width, textHeight);
                                g.DrawString(text, font, Brushes.Black, area, format);
                            }
                        }
                    }

                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the barcode image. Error: " + ex.ToString());
                throw;
            }
        }
    }
}
