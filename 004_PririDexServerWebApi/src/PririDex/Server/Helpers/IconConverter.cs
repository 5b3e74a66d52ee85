/*
 * Converts an icon file to a square PNG of the requested edge length with SkiaSharp. It decodes
 * the icon, resizes it when needed, encodes it at quality 100 and writes the target path.
 */
using SkiaSharp;

namespace PririDex.Server.Helpers;

internal static class IconConverter
{
    public static void IcoToPng(string icoPath, int size, string pngPath)
    {
        using var codec = SKBitmap.Decode(icoPath)
            ?? throw new InvalidDataException($"Could not decode icon: {icoPath}");

        SKBitmap target = codec;
        var disposeTarget = false;

        // A 32x32 icon requested at size 32 is encoded as it is; any other size makes a resized
        // copy.
        if (codec.Width != size || codec.Height != size)
        {
            target = codec.Resize(new SKImageInfo(size, size), SKSamplingOptions.Default)
                ?? throw new InvalidOperationException($"Resize to {size}x{size} failed for: {icoPath}");
            disposeTarget = true;
        }

        try
        {
            using var image = SKImage.FromBitmap(target);
            using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
            using var stream = File.Create(pngPath);
            data.SaveTo(stream);
        }
        finally
        {
            // Only the resized copy is disposed here, because the decoded bitmap is already
            // released by its using.
            if (disposeTarget) target.Dispose();
        }
    }
}
