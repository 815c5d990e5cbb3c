/*
 * Draws text onto System.Drawing bitmaps and turns bitmaps or raw gray bytes into WPF BitmapSource
 * objects.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using PrineVia.CommonElement;

namespace PrineVia.CommonTool
{
    /// <summary>
    /// Drawing with System.Drawing and conversion to WPF images (WPF needs Windows).
    /// </summary>
    public static class CsImageTool
    {
        public static void DrawStringToBitmap(string text, int x, int y, Bitmap bmp, Font font, Brush brush)
        {
            // The Graphics object is disposed after each string, so each call draws once and
            // releases it.
            using (Graphics graphics = Graphics.FromImage(bmp))
            {
                graphics.DrawString(text, font, brush, x, y);
            }
        }

        public static BitmapSource GetBitmapSourceFromBitmap(Bitmap bmp)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // A PNG round trip through memory: the position reset lets the decoder read from
                // the start, and OnLoad makes it read everything before the stream is disposed.
                bmp.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        public static BitmapSource GetBitmapSourceFromData(byte[] data, int width, int height, PxFormat format)
        {
            // Only Gray8 data is accepted, and data must hold at least width x height bytes.
            if (PxFormat.PXFMT_GRAY8 != format)
            {
                throw new NotSupportedException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    string.Format("Pixel format {0} is not supported now", format)));
            }

            // One byte a pixel, so a row is width bytes long.
            return BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, data, width);
        }
    }
}
