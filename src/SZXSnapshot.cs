/*
 * Loads an SZX snapshot, held in the byte array that the base class supplies, into the emulator's
 * Z80 registers, frame T-state counter, border and paging ports, sound chip and memory banks.
 * Process checks a four-character signature and then walks a chain of blocks. Each block is an
 * ASCII identifier plus a 32-bit little-endian length; the code dispatches on the identifier and
 * steps over the body by that length, so blocks it does not handle are skipped. Problems are
 * reported by clearing ValidFile rather than by throwing. The paging block calls HardwareMode,
 * which reads the machine byte of the same header, so paging depends on that byte.
 */
using System;
using System.IO.Compression;
using System.Text;
using System.IO;

namespace SP48
{
    public class SZXSnapshot : Snapshot
    {
        public SZXSnapshot(string file, bool loadFile) : base(file,loadFile)
        {          
        }

        public SZXSnapshot(byte[] fileArray, bool loadFile) : base(fileArray, loadFile)
        {
        }

        /// <summary>
        /// Returns the machine byte at offset 6 minus one, so a stored 1 gives 0; Process compares
        /// the result with HardwareType values when it sets up paging. If the array is too short to
        /// hold that byte, the file is marked invalid and 0 is returned.
        /// </summary>
        public override int HardwareMode()
        {
            try
            {
                return _snapshotArray[6] - 1;
            }
            catch
            {
                ValidFile = false;
                return 0;
            }
        }

        protected override void Process()
        {
            // The first eight bytes are the signature and four single header bytes; every later
            // block begins with its own eight-byte header.
            int offset = 0;

            string blockHeader = Encoding.ASCII.GetString(_snapshotArray, 0, 4);
            // Anything that does not start with these four ASCII characters is rejected before any
            // emulator state is touched.
            if (blockHeader!= "ZXST")
            {
                ValidFile = false;
                return;
            }

            byte major = _snapshotArray[4];
            byte minor = _snapshotArray[5];
            byte machineId = _snapshotArray[6];
            byte flags = _snapshotArray[7];
            offset = 8;

            do
            {
                blockHeader = Encoding.ASCII.GetString(_snapshotArray, offset, 4);
                // Little-endian 32-bit length of the block body, not counting the eight header
                // bytes. For example, bytes 0x25 0x00 0x00 0x00 give 37.
                int blockLength = _snapshotArray[offset + 4] +
                                  (_snapshotArray[offset + 5] * 256) +
                                  (_snapshotArray[offset + 6] * 65536) +
                                  (_snapshotArray[offset + 7] * 16777216);
                // offset now points at the block body. After the switch it advances by blockLength
                // to the next header, whether or not the identifier was recognised.
                offset += 8;
                switch (blockHeader)
                {
                    case "Z80R":
                        // Register pairs are stored low byte first, so F comes before A and C
                        // before B. The alternate set and the index registers follow the same
                        // layout.
                        _z80.A = _snapshotArray[offset + 1];
                        _z80.F = _snapshotArray[offset];
                        _z80.B = _snapshotArray[offset + 3];
                        _z80.C = _snapshotArray[offset + 2];
                        _z80.D = _snapshotArray[offset + 5];
                        _z80.E = _snapshotArray[offset + 4];
                        _z80.H = _snapshotArray[offset + 7];
                        _z80.L = _snapshotArray[offset + 6];
                        _z80.APrime = _snapshotArray[offset + 9];
                        _z80.FPrime = _snapshotArray[offset + 8];
                        _z80.BPrime = _snapshotArray[offset + 11];
                        _z80.CPrime = _snapshotArray[offset + 10];
                        _z80.DPrime = _snapshotArray[offset + 13];
                        _z80.EPrime = _snapshotArray[offset + 12];
                        _z80.HPrime = _snapshotArray[offset + 15];
                        _z80.LPrime = _snapshotArray[offset + 14];

                        _z80.IXH = _snapshotArray[offset + 17];
                        _z80.IXL = _snapshotArray[offset + 16];
                        _z80.IYH = _snapshotArray[offset + 19];
                        _z80.IYL = _snapshotArray[offset + 18];
                        // SP and PC are little-endian words: bytes 0x00 and 0xFF at offsets 20 and
                        // 21 give SP = 0xFF00.
                        _z80.SP = _snapshotArray[offset + 20] + 256 * _snapshotArray[offset + 21];
                        _z80.PC = _snapshotArray[offset + 22] + 256 * _snapshotArray[offset + 23];
                        _z80.I = _snapshotArray[offset + 24];
                        _z80.R = _snapshotArray[offset + 25];

                        // Only bit 0 of each interrupt flip-flop byte is used.
                        _z80.IFF1 = BitOps.CheckBit(_snapshotArray[offset + 26], 0);
                        _z80.IFF2 = BitOps.CheckBit(_snapshotArray[offset + 27], 0);
                        _z80.InterruptMode = _snapshotArray[offset + 28];

                        // 32-bit little-endian T-state position within the current frame, so
                        // emulation resumes mid-frame at the point where the snapshot was taken.
                        _tStateCounter.FrameTStates = (_snapshotArray[offset + 29])
                                                      + (_snapshotArray[offset + 30] * 256)
                                                      + (_snapshotArray[offset + 31] * 65536)
                                                      + (_snapshotArray[offset + 32] * 16777216);

                        _ = _snapshotArray[offset + 33];
                        _ = _snapshotArray[offset + 34];
                        _ = _snapshotArray[offset + 35];
                        _ = _snapshotArray[offset + 36];
                        break;
                    case "SPCR":
                        // Byte 0 is the border colour; bytes 1 and 2 are the values last written
                        // to the two paging ports.
                        _outPort.BorderColour = _snapshotArray[offset];
                        byte port7ffd = _snapshotArray[offset + 1];
                        byte port1ffd = _snapshotArray[offset + 2];
                        // The two models compared here page memory from the 0x7FFD value alone;
                        // every other model goes through the routine that also takes the 0x1FFD
                        // value. HardwareMode rereads the header's machine byte here, so that byte
                        // decides the paging scheme.
                        if ((HardwareMode() == (int)HardwareType.Spectrum128) || (HardwareMode() == (int)HardwareType.SpectrumPlus2)) ArrangeMemoryBanks128(port7ffd);
                        else ArrangeMemoryBanksPlus2A(port1ffd, port7ffd);

                        // Don't bother setting AY sound device or chroffset
                       _=  _snapshotArray[offset + 3]; 
                       _ = _snapshotArray[offset + 4];
                       _ = _snapshotArray[offset + 5];
                        break;
                    case "AY\0\0":                        
                        _ = _snapshotArray[offset];
                        // Byte 1 is the register that was selected on the sound chip at save time;
                        // it is reselected last.
                        byte registerNum = _snapshotArray[offset + 1];                         
                        // Registers 0 to 13 are written in order from bytes 2 to 15. Each write
                        // needs its register selected first.
                        _aYController.SelectRegister(0);
                        _aYController.Write(_snapshotArray[offset + 2], 0);
                        _aYController.SelectRegister(1);
                        _aYController.Write(_snapshotArray[offset + 3], 0);
                        _aYController.SelectRegister(2);
                        _aYController.Write(_snapshotArray[offset + 4], 0);
                        _aYController.SelectRegister(3);
                        _aYController.Write(_snapshotArray[offset + 5], 0);
                        _aYController.SelectRegister(4);
                        _aYController.Write(_snapshotArray[offset + 6], 0);
                        _aYController.SelectRegister(5);
                        _aYController.Write(_snapshotArray[offset + 7], 0);
                        _aYController.SelectRegister(6);
                        _aYController.Write(_snapshotArray[offset + 8], 0);                     
                        _aYController.SelectRegister(7);
                        _aYController.Write(_snapshotArray[offset + 9], 0);                       
                        _aYController.SelectRegister(8);
                        _aYController.Write(_snapshotArray[offset + 10], 0);                      
                        _aYController.SelectRegister(9);
                        _aYController.Write(_snapshotArray[offset + 11], 0);                     
                        _aYController.SelectRegister(10);
                        _aYController.Write(_snapshotArray[offset + 12], 0);                      
                        _aYController.SelectRegister(11);
                        _aYController.Write(_snapshotArray[offset + 13], 0);                     
                        _aYController.SelectRegister(12);
                        _aYController.Write(_snapshotArray[offset + 14], 0);
                        _aYController.SelectRegister(13);
                        _aYController.Write(_snapshotArray[offset + 15], 0);
                        // Reselecting the saved register after the bulk writes leaves the chip
                        // addressed as it was when saved, so later port writes land on the same
                        // register.
                        _aYController.SelectRegister(registerNum);
                        break;
                    case "RAMP":
                        // Only the low byte of the flags field is tested, and byte 2 holds the
                        // bank number. Page data begins at byte 3, so its length is the block
                        // length minus 3.
                        byte flagsByte = _snapshotArray[offset];
                        byte memoryBank = _snapshotArray[offset + 2];
                        int length = blockLength - 3;
                        byte[] blockContent = new byte[length];

                        if (flagsByte == 1) //block compressed with zlib
                        {
                            // The compressed bytes are copied into their own array first, because
                            // decompress works on a standalone buffer from index 0.
                            Array.Copy(_snapshotArray, offset + 3, blockContent, 0, length);
                            byte[] decompressed = decompress(blockContent);
                            // A null result means inflating threw. Processing stops at once, and
                            // the blocks already applied stay in place.
                            if (decompressed == null)
                            {
                                ValidFile = false; // broken zlib data
                                return;
                            }

                            _memory.LoadBank(memoryBank, decompressed, 0);                              
                        }
                        else
                        {
                            // An uncompressed page is loaded exactly as stored.
                            Array.Copy(_snapshotArray, offset + 3, blockContent, 0, length);
                            _memory.LoadBank(memoryBank, blockContent, 0);                            
                        }
                        break;
                    // The identifier is matched but nothing is read from its body; the offset step
                    // below skips it like any unlisted identifier.
                    case "CRTR":
                        break;
                }             

                // Moves past the body to the next eight-byte header. The loop ends once offset
                // reaches the end of the array.
                offset = offset + blockLength;

            } while (offset < _snapshotArray.Length);
        }

        /// <summary>
        /// Starts the MemoryStream at index 2 so that DeflateStream sees only the deflate data.
        /// Returns the inflated bytes, or null when inflating throws, which Process treats as a
        /// broken block.
        /// </summary>
        private byte[] decompress(byte[] compressed)
        {
            // zlib data: a 2-byte header, then deflate
            using (var compressedStream = new MemoryStream(compressed, 2, compressed.Length - 2))
            using (var resultStream = new MemoryStream())
            using (var zipStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
            {
                try
                {
                    // CopyTo drains the whole inflated stream; an exception from corrupt data is
                    // caught below and turned into null.
                    zipStream.CopyTo(resultStream);
                    return resultStream.ToArray();
                }
                catch
                {
                    return null;
                }
            }            
        }
    }
}
