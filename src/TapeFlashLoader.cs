/*
 * Loads a whole tape block straight into memory in one step, when the Z80 reaches 0x056a close to
 * the start of the next block. It reads the request from the registers (IX start address, DE
 * length, A' expected block type) and copies the data. It then sets A and the flags to the
 * outcome, moves the tape past the block and sets PC to 0x05e2. It returns the loaded block's
 * index, or -1 when nothing was loaded.
 */
namespace SP48
{
    public static class TapeFlashLoader
    {
        public static int FlashLoad(Z80 z80, Memory memory, TapeManager tapeManager)
        {
            int blockNumber = -1;

            // Leaves A holding the checksum and sets the flags as subtracting 1 from it would;
            // e.g. checksum 0 gives -1 with bit 8 set, so Carry is 1, and checksum 1 gives 0.
            void UpdateFlags(int checkSum)
            {
                int tempChecksum = checkSum - 1;

                z80.CarryFlag = BitOps.GetBit(tempChecksum, 8);
                z80.SignFlag = Flags.SignFlag(tempChecksum);
                z80.ZeroFlag = Flags.ZeroFlag(tempChecksum);
                z80.HalfCarryFlag = Flags.HalfCarryFlagSub8(checkSum, 1, z80.CarryFlag);
                z80.Parity_OverflowFlag = Flags.OverflowFlagSub8(checkSum, 1, tempChecksum);
                z80.SubtractFlag = 1;
                z80.F3Flag = 0;
                z80.F5Flag = 0;
                z80.A = checkSum;
            }

            // A next block with no content returns -1 without touching any register.
            if (tapeManager.NextBlock != null && tapeManager.NextBlock.BlockContent == null)
            {
                return blockNumber;
            }

            if ((z80.PC == 0x056a) && (tapeManager.NextBlock != null))
            {
                // Acts only when the tape position is later than 10 positions before the block
                // start.
                if (tapeManager.CurrentTapePosition > tapeManager.NextBlock.StartPosition - 10)
                {
                    int startOfData = 256 * z80.IXH + z80.IXL;
                    int lengthOfData = 256 * z80.D + z80.E;

                    int initialParity = z80.APrime;
                    
                    // The block type differs from A' and a non-zero length was asked for: nothing
                    // is copied, and A gets the XOR of the two types with all flags cleared.
                    if ((tapeManager.NextBlock.BlockTypeNum != initialParity) && (lengthOfData > 0))
                    {
                        z80.CarryFlag = 0;
                        z80.SignFlag = 0;
                        z80.ZeroFlag = 0;
                        z80.HalfCarryFlag = 0;
                        z80.Parity_OverflowFlag = 0;
                        z80.SubtractFlag = 0;
                        z80.F3Flag = 0;
                        z80.F5Flag = 0;
                        z80.A = initialParity ^ tapeManager.NextBlock.BlockTypeNum;
                    }
                    else if (lengthOfData > tapeManager.NextBlock.BlockContent.Length)
                    {
                        memory.WriteDataBlock(tapeManager.NextBlock.BlockContent, startOfData);

                        z80.CarryFlag = 0;
                        z80.ZeroFlag = 1;
                        z80.HalfCarryFlag = 1;
                        z80.SignFlag = 0;
                        z80.Parity_OverflowFlag = 0;
                        z80.SubtractFlag = 0;
                        z80.F3Flag = 0;
                        z80.F5Flag = 0;

                        if (tapeManager.NextBlock.BlockContent.Length >= 2)
                        {
                            z80.IXH = (startOfData + tapeManager.NextBlock.BlockContent.Length + 1) / 256;
                            z80.IXL = (startOfData + tapeManager.NextBlock.BlockContent.Length + 1) - (256 * z80.IXH);

                            z80.D = (lengthOfData - (tapeManager.NextBlock.BlockContent.Length + 1)) / 256;
                            z80.E = lengthOfData - (tapeManager.NextBlock.BlockContent.Length + 1) - (256 * z80.D);
                        }

                        z80.A = 0x00;
                    }
                    else if (lengthOfData < tapeManager.NextBlock.BlockContent.Length)
                    {
                        for (int i = 0; i < lengthOfData; i++)
                        {
                            memory.WriteByte(startOfData + i, tapeManager.NextBlock.BlockContent[i]);
                        }

                        int checkSum;
                        if (lengthOfData == 0)
                        {
                            checkSum = initialParity;
                        }
                        else
                        {
                            checkSum = initialParity;
                            for (int i = 0; i < lengthOfData + 1; i++)
                            {
                                checkSum ^= tapeManager.NextBlock.BlockContent[i];
                            }
                        }

                        UpdateFlags(checkSum);

                        z80.IXH = (startOfData + lengthOfData) / 256;
                        z80.IXL = (startOfData + lengthOfData) - (256 * z80.IXH);
                        z80.D = 0x00;
                        z80.E = 0x00;

                    }
                    else if (lengthOfData == 0)
                    {
                        UpdateFlags(0xff);
                    }
                    else
                    {
                        int resultLocation = memory.WriteDataBlock(tapeManager.NextBlock.BlockContent, startOfData);

                        UpdateFlags(0x00);

                        z80.IXH = resultLocation / 256;
                        z80.IXL = resultLocation - (256 * z80.IXH);
                        z80.D = 0x00;
                        z80.E = 0x00;
                    }
                    // The tape is moved to the end of the block before PC is set to 0x05e2, so the
                    // next load starts after it.
                    blockNumber = tapeManager.NextBlock.Index;
                    tapeManager.GoToEndOfBlock(tapeManager.NextBlock.Index);

                    z80.PC = 0x05e2;
                }
            }

            return blockNumber;
        }
    }
}
