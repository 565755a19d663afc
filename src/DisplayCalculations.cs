namespace SP48
{
    /// <summary>
    /// Offsets of the screen's bytes in a RAM bank.
    /// </summary>
    public static class DisplayCalculations
    {
        public static int GetPixelByteIndex(int row, int col)
        {
            return ((row & 0xC0) << 5) | ((row & 7) << 8) | ((row & 0x38) << 2) | col;
        }

        public static int GetAttributeByteIndex(int row, int col)
        {
            return 0x1800 + (row >> 3) * 32 + col;
        }
    }
}
