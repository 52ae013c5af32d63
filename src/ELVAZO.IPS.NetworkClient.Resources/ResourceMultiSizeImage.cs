/*
 * Produces a new bitmap of the requested size from a source image, either stretched to fill it or
 * scaled to fit and centred. Example: a 64x48 original into 32x32 gives scale min(0.5, 0.667) =
 * 0.5, so 32x24 is drawn at (0, 4). Margins keep the new bitmap's initial pixels. The caller owns
 * the returned image, and the source is not disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ELVAZO.NetworkClient.Resources
{
    public static class ResourceMultiSizeImage
    {
        /// <summary>
        /// Ein neues Bild width x height aus dem Quellbild; keepAspectRatio behält das Seitenverhältnis
        /// originalWidth:originalHeight bei und zentriert das Bild.
        /// </summary>
        public static Image ConvertImage(Image source, int width, int height, int originalWidth, int originalHeight, bool keepAspectRatio)
        {
            Rectangle target = new Rectangle(0, 0, width, height);
            if (keepAspectRatio)
            {
                float scale = Math.Min((float)width / originalWidth, (float)height / originalHeight);
                int scaledWidth = (int)Math.Round(originalWidth * scale);
                int scaledHeight = (int)Math.Round(originalHeight * scale);
                target = new Rectangle((width - scaledWidth) / 2, (height - scaledHeight) / 2, scaledWidth, scaledHeight);
            }

            Bitmap result = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, target);
            }

            return result;
        }
    }
}
