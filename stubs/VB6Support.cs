// Stand-in for Microsoft.VisualBasic.Compatibility.VB6.Support, which Mono lacks: converts
// between pixels and twips (1440 twips per inch) with the screen's DPI.
using System.Drawing;

namespace Microsoft.VisualBasic.Compatibility.VB6
{
    public static class Support
    {
        private const float TwipsPerInch = 1440f;

        private static readonly System.Lazy<SizeF> dpi = new System.Lazy<SizeF>(() =>
        {
            using (var graphics = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                return new SizeF(graphics.DpiX, graphics.DpiY);
            }
        });

        private static SizeF Dpi() { return dpi.Value; }

        /// <summary>
        /// Returns float, whereas the library's Support conversion methods return double, so
        /// callers get single precision here.
        /// </summary>
        public static float TwipsToPixelsX(double twips) { return (float)(twips * Dpi().Width / TwipsPerInch); }
        public static float TwipsToPixelsY(double twips) { return (float)(twips * Dpi().Height / TwipsPerInch); }
        public static float PixelsToTwipsX(double pixels) { return (float)(pixels * TwipsPerInch / Dpi().Width); }
        public static float PixelsToTwipsY(double pixels) { return (float)(pixels * TwipsPerInch / Dpi().Height); }
    }
}
