using System;
using System.Linq;
using PririDex.Common.Helpers;
using Sentry;
using SkiaSharp;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// Downsizes images to a maximum width with SkiaSharp. Images are never enlarged.
    /// </summary>
    public static class ImageResizer
    {
        /// <summary>
        /// Resizes <paramref name="imageData"/> so its width is at most
        /// <paramref name="maxWidth"/>, preserving aspect ratio. Height is
        /// derived. If the source is already narrower than or equal to
        /// <paramref name="maxWidth"/>, the original bytes are returned
        /// unchanged (no decode/encode round-trip).
        ///
        /// PNG input gets PNG output; input of any other format is
        /// encoded as JPEG.
        ///
        /// Throws <see cref="ArgumentException"/> if the bytes can't be
        /// decoded as an image.
        /// </summary>
        /// <param name="imageData">Source image bytes (JPEG, PNG, etc.).</param>
        /// <param name="maxWidth">Maximum output width in pixels. Must be > 0.</param>
        /// <param name="jpegQuality">
        /// JPEG quality 0–100 used for JPEG output. Ignored for PNG
        /// input. Default 90.
        /// </param>
        public static byte[] Resize(byte[] imageData, int maxWidth, int jpegQuality = 90)
        {
            if (imageData == null) throw new ArgumentNullException(nameof(imageData));
            if (maxWidth <= 0) throw new ArgumentOutOfRangeException(nameof(maxWidth), "maxWidth must be > 0");

            using SKBitmap src = SKBitmap.Decode(imageData);
            if (src == null)
                throw new ArgumentException("Could not decode image data.", nameof(imageData));

            int srcW = src.Width;
            int srcH = src.Height;

            // No upscale: bail out early with the original bytes. Avoids the
            // cost of a decode/encode cycle when the source is already small.
            if (srcW <= maxWidth)
                return imageData;

            // Example: 4000x3000 with maxWidth 1000 gives scale 0.25 and an output of 1000x750.
            // Height is rounded, so a very wide image can end up with height 0.
            float scale = (float)maxWidth / srcW;
            int dstW = maxWidth;
            int dstH = (int)Math.Round(srcH * scale);

            SKImageInfo dstInfo = new SKImageInfo(dstW, dstH);
            using SKBitmap dst = src.Resize(dstInfo, SKSamplingOptions.Default);
            if (dst == null)
                throw new InvalidOperationException("Failed to resize the image.");

            // Keep PNG as PNG, encode everything else as JPEG
            SKEncodedImageFormat fmt;
            int quality;

            // The format is taken from the PNG file signature in the first eight bytes, not from
            // the decoder. Anything that is not PNG, GIF and WebP included, is written as JPEG.
            bool isPng = imageData.Length >= 8
                && imageData[0] == 0x89 && imageData[1] == 0x50 && imageData[2] == 0x4E && imageData[3] == 0x47
                && imageData[4] == 0x0D && imageData[5] == 0x0A && imageData[6] == 0x1A && imageData[7] == 0x0A;

            if (isPng)
            {
                fmt = SKEncodedImageFormat.Png;
                quality = 100; // lossless
            }
            else
            {
                fmt = SKEncodedImageFormat.Jpeg;
                quality = jpegQuality;
            }


            using var image = SKImage.FromBitmap(dst);
            using SKData encoded = image.Encode(fmt, quality);
            // If encoding fails, an empty array is returned instead of an exception.
            return encoded?.ToArray() ?? Array.Empty<byte>();
        }
    }
}
