/*
 * Maps a ZX key name to its keyboard half-row and bit position by a linear search of a fixed
 * table.
 */
using System;

namespace SP48
{
    /// <summary>
    /// Where each ZX key is read: its half-row (address bits A8..A15) and its bit in that row.
    /// </summary>
    public static class ZXKeyboardPortMap
    {
        /// <summary>
        /// The row index 0..7 follows the table order and the bit 0..4 the position within the row,
        /// e.g. "K" gives (6, 2).
        /// </summary>
        private static readonly string[][] HalfRows =
        {
            new[] { "CAPS SHIFT", "Z", "X", "C", "V" },
            new[] { "A", "S", "D", "F", "G" },
            new[] { "Q", "W", "E", "R", "T" },
            new[] { "1", "2", "3", "4", "5" },
            new[] { "0", "9", "8", "7", "6" },
            new[] { "P", "O", "I", "U", "Y" },
            new[] { "ENTER", "L", "K", "J", "H" },
            new[] { "SPACE", "SYMB SHIFT", "M", "N", "B" }
        };

        public static (int, int) Key(string zxKey)
        {
            for (int row = 0; row < HalfRows.Length; row++)
            {
                int bit = Array.IndexOf(HalfRows[row], zxKey);
                if (bit >= 0)
                {
                    return (row, bit);
                }
            }

            // Names match exactly and case-sensitively; any other string throws.
            throw new ArgumentException("Not a ZX key: " + zxKey);
        }
    }
}
