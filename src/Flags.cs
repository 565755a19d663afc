namespace SP48
{
    /// <summary>
    /// The Z80's rules for the flags of an 8 bit result (1 set, 0 clear).
    /// </summary>
    public static class Flags
    {
        public static int SignFlag(int result)
        {
            return (result >> 7) & 1;
        }

        public static int ZeroFlag(int result)
        {
            return (result & 0xFF) == 0 ? 1 : 0;
        }

        /// <summary>
        /// Borrow from bit 4 in a - b - carry.
        /// </summary>
        public static int HalfCarryFlagSub8(int a, int b, int carry)
        {
            return (a & 0x0F) - (b & 0x0F) - carry < 0 ? 1 : 0;
        }

        /// <summary>
        /// Signed overflow of result = a - b.
        /// </summary>
        public static int OverflowFlagSub8(int a, int b, int result)
        {
            return ((a ^ b) & (a ^ result) & 0x80) != 0 ? 1 : 0;
        }

        /// <summary>
        /// Carry from bit 3 in a + b + carry.
        /// </summary>
        public static int HalfCarryFlagAdd8(int a, int b, int carry)
        {
            return (a & 0x0F) + (b & 0x0F) + carry > 0x0F ? 1 : 0;
        }

        /// <summary>
        /// Signed overflow of result = a + b.
        /// </summary>
        public static int OverflowFlagAdd8(int a, int b, int result)
        {
            return (~(a ^ b) & (a ^ result) & 0x80) != 0 ? 1 : 0;
        }

        /// <summary>
        /// 1 when the byte holds an even number of set bits.
        /// </summary>
        public static int ParityFlag(int result)
        {
            int bits = result & 0xFF;
            bits ^= bits >> 4;
            bits ^= bits >> 2;
            bits ^= bits >> 1;
            return (bits & 1) ^ 1;
        }
    }
}
