/*
 * Small integer helpers: CheckBit and GetBit shift the wanted bit down to bit 0 and test it, and
 * LowByte and HighByte take bits 0-7 and 8-15.
 */
namespace SP48
{
    /// <summary>
    /// Bit and byte helpers.
    /// </summary>
    public static class BitOps
    {
        public static bool CheckBit(int value, int bit)
        {
            return ((value >> bit) & 1) == 1;
        }

        public static int GetBit(int value, int bit)
        {
            return (value >> bit) & 1;
        }

        public static int LowByte(int value)
        {
            return value & 0xFF;
        }

        public static int HighByte(int value)
        {
            return (value >> 8) & 0xFF;
        }
    }
}
