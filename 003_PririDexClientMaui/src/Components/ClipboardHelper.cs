using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// Static helpers over the WinRT clipboard. Each call reads the clipboard content anew, so two
    /// checks in a row may see different data.
    /// </summary>
    public static class ClipboardHelper
    {
        /// <summary>
        /// Überprüft, ob sich ein Bild in der Zwischenablage befindet.
        /// </summary>
        public static bool HasImageData()
        {
            // Clipboard.GetContent() gibt ein DataPackageView zurück.
            DataPackageView dataPackageView = Clipboard.GetContent();

            // Überprüft, ob das Datenpaket ein Bild enthält.
            return dataPackageView.Contains(StandardDataFormats.Bitmap);
        }

        /// <summary>
        /// Überprüft, ob sich Rtf-Text in der Zwischenablage befindet.
        /// </summary>
        public static bool HasRtfData()
        {
            // Clipboard.GetContent() gibt ein DataPackageView zurück.
            DataPackageView dataPackageView = Clipboard.GetContent();

            // Überprüft, ob das Datenpaket Rtf-Text enthält.
            return dataPackageView.Contains(StandardDataFormats.Rtf);
        }

        /// <summary>
        /// Schreibt den Inhalt der Zwischenablage in eine Datei, falls es sich um ein Bild oder Rtf-Text handelt.
        /// </summary>
        /// <param name="targetFolder">Der Ordner, in den die Datei gespeichert werden soll.</param>
        /// <returns>Der vollständige Pfad zur gespeicherten Datei oder null, falls weder Bild noch Rtf-Text vorhanden ist.</returns>
        public static async Task<string?> WriteClipboardContentToFileAsync(string targetFolder)
        {
            // Sicherstellen, dass der Zielordner existiert
            Directory.CreateDirectory(targetFolder);

            // One snapshot of the clipboard serves both checks below, so the image and RTF tests
            // see the same content.
            DataPackageView dataPackageView = Clipboard.GetContent();

            // 1. Bilddaten prüfen und schreiben
            if (dataPackageView.Contains(StandardDataFormats.Bitmap))
            {
                // GetBitmapAsync gibt einen RandomAccessStreamReference zurück (ein bequemer Einstiegspunkt).
                RandomAccessStreamReference? bitmapStreamRef = await dataPackageView.GetBitmapAsync();

                // If the bitmap reference is null, the method does not return; it goes on to try
                // RTF.
                if (bitmapStreamRef != null)
                {
                    // Öffnen des Streams zum Lesen
                    using IRandomAccessStreamWithContentType winRtStream = await bitmapStreamRef.OpenReadAsync();

                    // Konvertieren des WinRT-Streams in einen .NET-Stream
                    using Stream dotnetStream = winRtStream.AsStreamForRead();

                    // The name has a resolution of one second, so two saves in the same second
                    // overwrite each other's file.
                    string targetFilePath = Path.Combine(targetFolder, $"clipboard_image_{DateTime.Now:yyyyMMddHHmmss}.png");

                    // Kopieren des Streams in die Datei
                    using var fileStream = File.Create(targetFilePath);
                    // The bytes are copied as the clipboard hands them over; the .png extension is
                    // set by name, and the data is not re-encoded.
                    await dotnetStream.CopyToAsync(fileStream);

                    // Image takes priority: when the clipboard holds both an image and RTF, only
                    // the image is written.
                    return targetFilePath;
                }
            }

            // 2. Rtf-Text prüfen und schreiben
            if (dataPackageView.Contains(StandardDataFormats.Rtf))
            {
                string rtfText = await dataPackageView.GetRtfAsync();

                // Same one-second timestamp scheme as the image file, with its own prefix so
                // images and text never collide.
                string targetFilePath = Path.Combine(targetFolder, $"clipboard_text_{DateTime.Now:yyyyMMddHHmmss}.rtf");
                // RTF is written with the default UTF-8 encoding of File.WriteAllTextAsync.
                await File.WriteAllTextAsync(targetFilePath, rtfText);

                return targetFilePath;
            }

            // Wenn weder Bild noch Rtf-Text in der Zwischenablage ist, gib null zurück.
            return null;
        }

    }
}
