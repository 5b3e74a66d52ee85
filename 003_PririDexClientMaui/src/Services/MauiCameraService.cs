/*
 * Wraps a camera capture into a SeltavanFile, but IsCaptureSupported returns false, so
 * CapturePhoto always completes with null.
 */
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.ClientMaui.Extensions;
using PririDex.ClientMaui.Components;

namespace PririDex.ClientMaui.Services;

public class MauiCameraService : ICameraService
{
    public bool IsCaptureSupported() => false;

    public async Task<object?> CapturePhoto(int width)
    {
        object? result = null;

        if (IsCaptureSupported())
        {
            FileResult? photo = await MediaPicker.Default.CapturePhotoAsync();
            if (photo != null)
            {
                byte[] bytes = await photo.ReadAllBytesAsync();
                // A width of zero or less keeps the original bytes; Size is taken from the bytes
                // after any resize.
                if (width > 0)
                    bytes = ImageResizer.Resize(bytes, width, 90);
                SeltavanFile seltavanFile = new()
                {
                    Content = bytes,
                    FileName = photo.FileName,
                    Extension = Path.GetExtension(photo.FileName),
                    Size = bytes.Length
                };
                result = seltavanFile;
            }
        }

        return result;
    }
}
