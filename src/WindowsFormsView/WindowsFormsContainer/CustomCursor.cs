/*
 * Builds a Cursor from any bitmap by writing, in memory, a one-image cursor file: a header with
 * the hotspot, a 32-bit BGRA bitmap and its AND mask.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ELVAZO.NetworkClient.WindowsFormsView.WindowsFormsContainer
{
    /// <summary>
    /// Creates a cursor that shows a bitmap, with the given hotspot, by writing it as a cursor
    /// file (32 bit colour with alpha) that Cursor reads.
    /// </summary>
    internal static class CustomCursor
    {
        public static Cursor CreateCursor(Bitmap bitmap, int xHotSpot, int yHotSpot)
        {
            int width = bitmap.Width, height = bitmap.Height;
            // The AND mask has one bit per pixel, with rows padded to 32 bits: width 20 gives 4
            // bytes per row, width 40 gives 8.
            int maskStride = ((width + 31) / 32) * 4;
            int imageSize = 40 + width * height * 4 + maskStride * height;

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((short)0);
            writer.Write((short)2);     // cursor
            writer.Write((short)1);
            // The directory stores width and height as single bytes.
            writer.Write((byte)width);
            writer.Write((byte)height);
            writer.Write((short)0);
            writer.Write((short)xHotSpot);
            writer.Write((short)yHotSpot);
            writer.Write(imageSize);
            // The image data starts after the 6-byte header and the one 16-byte directory entry.
            writer.Write(22);
            writer.Write(40);           // BITMAPINFOHEADER
            writer.Write(width);
            // Cursor bitmaps count the colour image and the mask stacked, so the header height is
            // twice the real height.
            writer.Write(height * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(imageSize - 40);
            writer.Write(new byte[16]);
            // Rows go bottom-up, as a DIB with positive height expects, and ToArgb written
            // little-endian gives the B, G, R, A byte order of a 32-bit DIB.
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    writer.Write(bitmap.GetPixel(x, y).ToArgb());
                }
            }
            // The mask stays zero, so the alpha channel alone decides which pixels show.
            writer.Write(new byte[maskStride * height]);
            writer.Flush();
            stream.Position = 0;
            return new Cursor(stream);
        }
    }
}
