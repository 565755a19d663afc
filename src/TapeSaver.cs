/*
 * Builds a TAP-format block from the Z80 state at the moment of a save: DE holds the data length,
 * IX the start address and A the flag byte. The block is a length word, the flag, the data read
 * from memory and an XOR checksum. It is appended to the tape only when the loaded tape is a TAP
 * file, and the return value tells the caller whether that happened.
 */
using System;

namespace SP48
{
    public static class TapeSaver
    {
        public static bool ProcessTapeBlock(Memory memory, Z80 z80, TapeManager tapeManager)
        {
            bool res = false;

            int blockLength = z80.DE;
            int startAddress = z80.IX;

            byte flagByte = (byte)z80.A;

            var itemContent = new byte[blockLength + 4];
            // The stored length also counts the flag and the checksum: DE = 3 gives 5, in an array
            // of 7 bytes.
            itemContent[0] = (byte)BitOps.LowByte(blockLength + 2);
            itemContent[1] = (byte)BitOps.HighByte(blockLength + 2);
            itemContent[2] = flagByte;

            // The checksum is the XOR of the flag and every data byte; flag 0xFF with data 1, 2, 3
            // gives 0xFF.
            byte checkSum = flagByte;

            int i = startAddress;
            for (int n = 0; n < blockLength; n++)
            {
                itemContent[3 + n] = memory.ReadByte(i);
                checkSum ^= itemContent[3 + n];
                i++;
            }
            itemContent[3 + blockLength] = checkSum;

            if (tapeManager.FileType == "TAP")
            {
                byte[] newArray = new byte[itemContent.Length + tapeManager.TapeContent.Length];
                Array.Copy(tapeManager.TapeContent, newArray, tapeManager.TapeContent.Length);
                Array.Copy(itemContent, 0, newArray, tapeManager.TapeContent.Length, itemContent.Length);

                // Replacing the content and refreshing rebuilds the tape from the extended bytes.
                tapeManager.TapeContent = newArray;
                tapeManager.RefreshTapeContent();
                res =true;
            }

            return res;
        }
    }
}
