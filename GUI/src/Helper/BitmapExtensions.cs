/*
 * Converts images between byte arrays, Avalonia bitmaps and files in a Snapshots folder under the
 * runtime temp path. BitmapSourceToByteArray resolves a relative name through
 * GetDestinationImageFullPath, which creates that folder on demand, then decodes the file with
 * SkiaSharp and re-encodes it as PNG or JPEG at quality 90.
 */
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace GUI.Helper
{
    public static class BitmapExtensions
    {
        public static Bitmap ConvertByteArrayToBitmap(this byte[] imageBytes)
        {
            using var memStream = new MemoryStream(imageBytes);

            return new Bitmap(memStream);
        }


        public static byte[] BitmapSourceToByteArray(string relativeFileName, bool asPng = true)
        {
            var fileName    = GetDestinationImageFullPath(relativeFileName);

            // A missing file gives null instead of an exception, so callers must check for null.
            if (!File.Exists(fileName))
                return null;

            using var inputStream   = File.OpenRead(fileName);
            using var inputImage    = SKBitmap.Decode(inputStream);
            using var sourceImage   = SKImage.FromBitmap(inputImage);
            
            using var encodedImage  = asPng? sourceImage.Encode(SKEncodedImageFormat.Png, 90) :
                                             sourceImage.Encode(SKEncodedImageFormat.Jpeg, 90);
            return encodedImage.ToArray();
        }

        public static string GetDestinationImagePath()
        {
            var destinationPath     = Path.Combine(Core.Runtime.EnvironmentResolver.TempPath, "Snapshots");

            // Every path lookup creates the Snapshots folder if needed, even when the caller only
            // reads from it.
            if (!Directory.Exists(destinationPath))
                Directory.CreateDirectory(destinationPath);

            return destinationPath;
        }

        /// <summary>
        /// For example, "a.png" becomes TempPath/Snapshots/a.png.
        /// </summary>
        public static string GetDestinationImageFullPath(string relativeFileName) =>
            Path.Combine(GetDestinationImagePath(), relativeFileName);
    }
}
