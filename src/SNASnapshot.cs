/*
 * Loads an SNA snapshot: a 27-byte register header and the 48K RAM image, followed in 128K files
 * by PC, the port 7FFD value and the remaining RAM banks. File size decides the model, and Process
 * then fills Memory, the Z80 registers and the border colour.
 */
namespace SP48
{
    public class SNASnapshot : Snapshot
    {
        public SNASnapshot(string file, bool loadFile)
            : base(file, loadFile) { }

        public override int HardwareMode()
        {
            // 49179 is 27 header bytes plus 49152 bytes of RAM, so any extra bytes mean the 128K
            // layout.
            if (_snapshotArray.Length > 49179)
            {
                return (int)HardwareType.Spectrum128;
            }

            return (int)HardwareType.Spectrum48;
        }

        protected override void Process()
        {
            if (HardwareMode() == (int)HardwareType.Spectrum128)
            {
                int port7ffd = _snapshotArray[49181];
                // Paging is set before LoadRam so the RAM image lands in the banks that were paged
                // in when the snapshot was saved.
                ArrangeMemoryBanks128(port7ffd);
            }

            _memory.LoadRam(_snapshotArray, 27);

            if (HardwareMode() == (int)HardwareType.Spectrum128)
            {
                int bankIndex = 0;
                for (int i = 0; i < 8; i++)
                {
                    // Banks 5, 2 and the paged bank came with the RAM image. The rest follow in
                    // ascending order, 16384 bytes each from offset 49183, so with bank 0 paged,
                    // bank 1 comes first and bank 3 second.
                    if (i != _memory.Section3BankIndex && i != 5 && i != 2)
                    {
                        _memory.LoadBank(i, _snapshotArray, 0x4000 * bankIndex + 49183);
                        bankIndex++;
                    }
                }
            }

            _z80.I = _snapshotArray[0];
            _z80.LPrime = _snapshotArray[1];
            _z80.HPrime = _snapshotArray[2];
            _z80.EPrime = _snapshotArray[3];
            _z80.DPrime = _snapshotArray[4];
            _z80.CPrime = _snapshotArray[5];
            _z80.BPrime = _snapshotArray[6];
            _z80.FPrime = _snapshotArray[7];
            _z80.APrime = _snapshotArray[8];
            _z80.L = _snapshotArray[9];
            _z80.H = _snapshotArray[10];
            _z80.E = _snapshotArray[11];
            _z80.D = _snapshotArray[12];
            _z80.C = _snapshotArray[13];
            _z80.B = _snapshotArray[14];
            _z80.IYL = _snapshotArray[15];
            _z80.IYH = _snapshotArray[16];
            _z80.IXL = _snapshotArray[17];
            _z80.IXH = _snapshotArray[18];

            // Bit 2 of this byte sets both interrupt flip-flops.
            if (BitOps.CheckBit(_snapshotArray[19], 2))
            {
                _z80.IFF2 = true;
                _z80.IFF1 = true;
            }
            else
            {
                _z80.IFF2 = false;
                _z80.IFF1 = false;
            }

            _z80.R = _snapshotArray[20];
            _z80.F = _snapshotArray[21];
            _z80.A = _snapshotArray[22];
            _z80.SP = _snapshotArray[23] + 256 * _snapshotArray[24];
            _z80.InterruptMode = _snapshotArray[25];

            if (HardwareMode() == (int)HardwareType.Spectrum48)
            {
                // A 48K file keeps PC on the stack, so it is popped from the RAM loaded above; RAM
                // has to be loaded before this step.
                _z80.PC = _memory.ReadByte(_z80.SP) + _memory.ReadByte(_z80.SP + 1) * 256;
                _z80.SP += 2;
            }
            else
            {
                _z80.PC = _snapshotArray[49179] + 256 * _snapshotArray[49180];
            }

            _outPort.BorderColour = (byte)(_snapshotArray[26] & 0b00_00_0_111);
        }
    }
}
