/*
 * Loads images for the client from streams. IconSet keeps the raw bytes of an .ico file and reads
 * the size of each entry from its directory, so it can later build a System.Drawing.Icon of the
 * best-fitting size. UniversalImage uses IconSet for icons, rendering the largest entry to a
 * bitmap, and decodes any other format with GDI+. Both take ownership of the stream they are given
 * and dispose it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// The images of an .ico file; GetIconBySize gives the one that fits the size best.
    /// </summary>
    public sealed class IconSet : IDisposable
    {
        private readonly byte[] data;
        private readonly int[] sizes;

        public IconSet(Stream stream)
        {
            // Disposes the caller's stream, so the caller must not use it after the constructor.
            using (stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                this.data = memory.ToArray();
            }
            // ICONDIR: reserved, type 1, count; then 16 bytes per entry, width 0 meaning 256
            if (this.data.Length < 6 || BitConverter.ToInt16(this.data, 2) != 1) throw new InvalidDataException("Keine Icon-Datei.");
            // Builds one entry in sizes per count in the directory, from the width byte of each
            // 16-byte entry.
            this.sizes = Enumerable.Range(0, BitConverter.ToInt16(this.data, 4)).Select(i => this.data[6 + 16 * i] == 0 ? 256 : (int)this.data[6 + 16 * i]).ToArray();
        }

        public Icon GetIconBySize(int size)
        {
            // Takes the largest size not above the request, or the smallest when none is small
            // enough: with sizes 16, 32 and 48, a request of 24 gives 16 and a request of 8 gives
            // 16.
            int best = this.sizes.Where(x => x <= size).DefaultIfEmpty(this.sizes.Min()).Max();
            // Each call builds a new Icon from a fresh stream over the kept bytes, so the caller
            // owns and disposes the result.
            return new Icon(new MemoryStream(this.data), best, best);
        }

        /// <summary>
        /// Width and Height of UniversalImage rely on an image being set, so call SetData before
        /// reading them.
        /// </summary>
        public int LargestSize { get { return this.sizes.Max(); } }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An image from a stream: a bitmap format or an icon (then its largest image).
    /// </summary>
    public sealed class UniversalImage : IDisposable
    {
        public Image Image { get; private set; }
        public IconSet Icon { get; private set; }
        public int Width { get { return this.Image.Width; } }
        public int Height { get { return this.Image.Height; } }

        public void SetData(Stream stream, bool isIcon)
        {
            using (stream)
            {
                if (isIcon)
                {
                    this.Icon = new IconSet(stream);
                    // The icon is disposed once ToBitmap has made its own bitmap from it.
                    using (var icon = this.Icon.GetIconBySize(this.Icon.LargestSize))
                    {
                        this.Image = icon.ToBitmap();
                    }
                }
                else
                {
                    using (var image = Image.FromStream(stream))
                    {
                        // Copies into a new Bitmap because an image from Image.FromStream needs
                        // its stream left open, and that stream is closed when the using block
                        // ends.
                        this.Image = new Bitmap(image);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (this.Image != null) this.Image.Dispose();
            if (this.Icon != null) this.Icon.Dispose();
        }
    }
}
