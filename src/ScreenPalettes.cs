using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SP48
{
    /// <summary>
    /// Palettes of the Indexed8 screen bitmap, for the bytes that ScreenRenderer draws.
    /// </summary>
    public static class ScreenPalettes
    {
        /// <summary>
        /// The Spectrum's 16 colours: index = colour (bit 0 blue, bit 1 red, bit 2 green) + 8 when BRIGHT.
        /// </summary>
        public static BitmapPalette Spectrum { get; } = CreateSpectrum();

        /// <summary>
        /// 256 entries: entry n is the ULAplus GRB 3-3-2 colour n.
        /// </summary>
        public static BitmapPalette ULAplus { get; } = CreateULAplus();

        private static BitmapPalette CreateSpectrum()
        {
            var colours = new List<Color>();
            for (int bright = 0; bright < 2; bright++)
            {
                byte intensity = bright == 0 ? (byte)0xD7 : (byte)0xFF;
                for (int colour = 0; colour < 8; colour++)
                {
                    colours.Add(Color.FromRgb(
                        BitOps.CheckBit(colour, 1) ? intensity : (byte)0,
                        BitOps.CheckBit(colour, 2) ? intensity : (byte)0,
                        BitOps.CheckBit(colour, 0) ? intensity : (byte)0));
                }
            }
            return new BitmapPalette(colours);
        }

        private static BitmapPalette CreateULAplus()
        {
            var colours = new List<Color>();
            for (int n = 0; n < 256; n++)
            {
                int green = (n >> 5) & 7;
                int red = (n >> 2) & 7;
                int blue = n & 3;
                // the 2 blue bits become 3: the lowest is the OR of the two
                blue = (blue << 1) | (blue != 0 ? 1 : 0);
                colours.Add(Color.FromRgb(Scale(red), Scale(green), Scale(blue)));
            }
            return new BitmapPalette(colours);
        }

        // 3 bits to 8: the bits repeated (abc -> abcabcab)
        private static byte Scale(int value)
        {
            return (byte)((value << 5) | (value << 2) | (value >> 1));
        }
    }
}
