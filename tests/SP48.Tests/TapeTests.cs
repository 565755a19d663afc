/*
 * Builds TAP, TZX and PZX images from small byte helpers and checks how each tape class lists its
 * blocks and expands them into pulse signals. It then checks TapeManager opening and rewinding,
 * TapeFlashLoader copying blocks into memory and setting registers, and TapeSaver appending
 * blocks. Block, Words and Tap give ROM-style blocks with an XOR checksum and 16-bit little-endian
 * lengths. Pzx wraps a body as tag, 32-bit length and body, and Signals turns a slice of the
 * signal list into one string to compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class TapeTests
    {
        // A tape block: flag, data and the checksum that makes them all XOR to zero.
        private static byte[] Block(byte flag, params byte[] data) => Cat(new[] { flag }, data, new[] { data.Aggregate(flag, (c, b) => (byte)(c ^ b)) });

        /// <summary>
        /// Type 3 is followed by a 10-character name, then length 3, start 0x8000 and a zero
        /// parameter as little-endian words; Block adds flag 0 and the checksum, 19 bytes in all.
        /// </summary>
        private static readonly byte[] Header = Block(0, Cat(new byte[] { 3 }, Encoding.ASCII.GetBytes("LOADER    "), new byte[] { 3, 0, 0, 0x80, 0, 0 }));
        private static readonly byte[] Data = Block(0xFF, 1, 2, 3);

        private static byte[] Cat(params IEnumerable<byte>[] parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Words(params int[] words) => words.SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).ToArray();
        private static byte[] Tap(params byte[][] blocks) => Cat(blocks.Select(b => Cat(Words(b.Length), b)).ToArray());
        private static byte[] Pzx(string tag, params byte[] data) => Cat(Encoding.ASCII.GetBytes(tag), BitConverter.GetBytes(data.Length), data);
        /// <summary>
        /// The body holds the bit count with bit 31 set to start high, a 945 tail, two pulses for
        /// each 0 and each 1 bit, the 855 and 1710 pairs, then the block.
        /// </summary>
        private static byte[] PzxData(byte[] block) =>
            Pzx("DATA", Cat(BitConverter.GetBytes(0x80000000u | (uint)block.Length * 8), Words(945), new byte[] { 2, 2 }, Words(855, 855, 1710, 1710), block));

        /// <summary>
        /// In PULS, a word with bit 15 set is a repeat count for the next duration. A duration with
        /// bit 15 set takes the following word as its low 16 bits, so 0x8001, 0x8001, 0 is one
        /// pulse of 65536.
        /// </summary>
        private static readonly byte[] PzxFile = Cat(
            Pzx("PZXT", 1, 0, (byte)'T'),
            Pzx("BRWS", Encoding.ASCII.GetBytes("Start")),
            Pzx("PULS", Words(0x8000 + 8063, 2168, 667, 735)),
            PzxData(Header),
            Pzx("PAUS", BitConverter.GetBytes(0x80000000u | 7000)),
            Pzx("PULS", Words(0, 0x8003, 2168, 0, 0x8001, 0x8001, 0)),
            PzxData(Data),
            Pzx("STOP", 0, 0));

        // Signals as "pulses x length", H/L a forced level, P a pause, S a stop.
        private static string Signals(Tape tape, int from, int count) => string.Join(" ", tape.Signals.Skip(from).Take(count).Select(s =>
            $"{s.NumberOfPulses}x{s.PulseLength}{(s.ForceHigh ? "H" : "")}{(s.ForceLow ? "L" : "")}{(s.Pause ? "P" : "")}{(s.StopTape ? "S" : "")}"));

        private static string Listing(List<TapeBlock> listing) => string.Join("|", listing);

        private static IEnumerable<byte> Read(Memory memory, int start, int count) => Enumerable.Range(start, count).Select(i => memory.ReadByte(i));

        private static Z80 NewZ80(Memory memory) => new Z80(memory, null, null, new TStateCounter(new HardwareProperties(0), new UserSettings()));

        [Fact]
        public void TapListsHeaderDataAndHeaderlessBlocksAtRomTimings()
        {
            var tape = new TAPTape(Tap(Header, Data, Block(0xFF, 9)));

            Assert.Equal("LOADER (Code header)|Data (3 bytes)|Headerless data (1 bytes)", Listing(tape.TapeListing));
            Assert.Equal(Header.Skip(1).Take(17), tape.TapeListing[0].BlockContent);
            // The header gives a pilot, two syncs and 19 * 8 bit signals, 155 in all, then two
            // pauses, so the data starts at 157. The data adds 3 + 40 + 2 to reach 202, and the
            // last block's 3 + 24 signals end the list at 229 with no pause.
            Assert.Equal(new[] { 0, 157, 202 }, tape.TapeListing.Select(b => b.StartPosition));
            Assert.Equal("8063x2168 1x667 1x735 2x855", Signals(tape, 0, 4));
            Assert.Equal("1x3500000 1x3500000 3223x2168 1x667 1x735 2x1710", Signals(tape, 155, 6));
            Assert.Equal(229, tape.Signals.Count);
        }

        [Fact]
        public void TzxBlocksBecomeSignalsAndTheTurboBlockListsItsOwnData()
        {
            // The blocks are 0x10 standard, 0x30 text, 0x11 turbo, 0x12 tone, 0x13 pulses, 0x14
            // pure data, two 0x20 pauses, a 0x21 group and a 0x24/0x25 loop run three times. The
            // turbo length is the three bytes 5, 0, 0, and the pure data block keeps 4 bits of
            // 0xF0.
            var tape = new TZXTape(Cat(Encoding.ASCII.GetBytes("ZXTape!\x1A"), new byte[] { 1, 20 },
                new byte[] { 0x10 }, Words(1000, Header.Length), Header,
                new byte[] { 0x30, 2 }, Encoding.ASCII.GetBytes("Hi"),
                new byte[] { 0x11 }, Words(1000, 300, 400, 500, 1000, 100), new byte[] { 8 }, Words(0, Data.Length), new byte[] { 0 }, Data,
                new byte[] { 0x12 }, Words(600, 10),
                new byte[] { 0x13, 2 }, Words(111, 222),
                new byte[] { 0x14 }, Words(300, 600), new byte[] { 4 }, Words(0, 1), new byte[] { 0, 0xF0 },
                new byte[] { 0x20 }, Words(5), new byte[] { 0x20 }, Words(0),
                new byte[] { 0x21, 1, (byte)'G' },
                new byte[] { 0x24 }, Words(3), new byte[] { 0x12 }, Words(50, 2), new byte[] { 0x25 }));

            Assert.Equal("LOADER (Code header)|Hi|Data (3 bytes)|G", Listing(tape.TapeListing));
            var turbo = tape.TapeListing[2];
            // The checksum 0xFF ^ 1 ^ 2 ^ 3 is 0xFF. The header's 155 signals and its one pause
            // signal put the turbo block at 156, and its 3 + 40 signals with no pause lead to the
            // tone at 199.
            Assert.Equal((0xFF, 0xFF, 156, 43), (turbo.BlockTypeNum, turbo.Checksum, turbo.StartPosition, turbo.NumberOfPulses));
            Assert.Equal(new byte[] { 1, 2, 3 }, turbo.BlockContent);
            Assert.Equal(209, tape.TapeListing[3].StartPosition);
            Assert.Equal("1x3500000 100x1000 1x300 1x400 2x1000", Signals(tape, 155, 5));
            // The 5 ms pause becomes 3500 plus 14000 T-states and pause 0 becomes a stop, so the
            // group entry sits at 209.
            Assert.Equal("10x600 1x111 1x222 2x600 2x600 2x600 2x600 1x3500 1x14000P 0x0S 2x50 2x50 2x50 1x500000", Signals(tape, 199, 99));
        }

        [Fact]
        public void PzxBlocksBecomeSignalsAtTheirLevelsAndDataBlocksListAsInTap()
        {
            var tape = new PZXTape(PzxFile);

            Assert.Equal("Start|LOADER (Code header)|Data (3 bytes)", Listing(tape.TapeListing));
            // Entry 0 is the BRWS text, so the header is entry 1.
            TapeBlock header = tape.TapeListing[1], data = tape.TapeListing[2];
            Assert.Equal(Header.Skip(1).Take(17), header.BlockContent);
            Assert.Equal(new byte[] { 1, 2, 3 }, data.BlockContent);
            Assert.Equal((0xFF, 0xFF), (data.BlockTypeNum, data.Checksum));

            // an entry begins with the pilot before its DATA block; zero pulses set the level of the next one
            Assert.Equal("1x2168L 8062x2168 1x667 1x735 1x855H 27x855 4x1710", Signals(tape, header.StartPosition, 7));
            // In the signals above, flag 0 and type 3 give 8 + 6 zero bits, 28 pulses of 855, then
            // two one bits, 4 pulses of 1710. The pilot signals count as leader and the sync does
            // not.
            Assert.Equal((true, false), (tape.Signals[header.StartPosition + 1].IsLeader, tape.Signals[header.StartPosition + 2].IsLeader));
            // The header entry's pulses end with its 945 tail, the PAUS starting high comes next,
            // and the data entry begins one later.
            int end = header.StartPosition + header.NumberOfPulses;
            Assert.Equal("1x945 1x7000H", Signals(tape, end - 1, 2));
            Assert.Equal(end + 1, data.StartPosition);
            // After the zero-length pulse, three 2168 pulses start high and the 65536 pulse comes
            // from the extended duration. The DATA bit count's bit 31 starts the 1710 pulses of
            // flag 0xFF high.
            Assert.Equal("1x2168H 2x2168 1x65536H 1x1710H 15x1710 14x855 2x1710", Signals(tape, data.StartPosition, 7));
            Assert.Equal("1x945 0x0S", Signals(tape, tape.Signals.Count - 2, 2));
        }

        [Fact]
        public void TapeManagerOpensAFileAndRewindsToABlock()
        {
            string file = Path.Combine(Path.GetTempPath(), "sp48-tape-test.pzx");
            var manager = new TapeManager(null);
            File.WriteAllBytes(file, PzxFile);
            // The second file has no PZXT block, and a fresh manager refuses it; the file is
            // deleted before the checks, which use what was already read.
            Assert.True(manager.OpenTape(file));
            File.WriteAllBytes(file, Pzx("PULS", Words(2168)));
            var refused = new TapeManager(null);
            Assert.False(refused.OpenTape(file));
            File.Delete(file);

            Assert.Equal("PZX", manager.FileType);
            Assert.Same(manager.TapeListing[0], manager.NextBlock);
            manager.RewindTape(2);
            Assert.Equal(manager.TapeListing[2].StartPosition - 1, manager.CurrentTapePosition);
            Assert.Same(manager.TapeListing[2], manager.NextBlock);
            Assert.True(refused.IsTapeEmpty);
            Assert.Empty(refused.TapeListing);
        }

        [Fact]
        public void FlashLoadPutsAHeaderThenADataBlockIntoMemoryAsTheRomWould()
        {
            var manager = new TapeManager(null) { TapeContent = Tap(Header, Data) };
            manager.RefreshTapeContent();
            var memory = new Memory(0, new string[5]);
            var z80 = NewZ80(memory);

            (z80.PC, z80.APrime, z80.IXH, z80.IXL, z80.D, z80.E) = (0x056A, 0x00, 0x80, 0x00, 0, 17);
            // A' holds the expected flag, IX the destination and DE the length. On success A is 0,
            // the carry is set, IX has moved past the 17 bytes, DE is 0 and PC is 0x05E2.
            Assert.Equal(0, TapeFlashLoader.FlashLoad(z80, memory, manager));
            Assert.Equal(Header.Skip(1).Take(17), Read(memory, 0x8000, 17));
            Assert.Equal((0, 1, 0, 0x8011, 0, 0x05E2), (z80.A, z80.CarryFlag, z80.ZeroFlag, z80.IX, z80.DE, z80.PC));

            (z80.PC, z80.APrime, z80.IXH, z80.IXL, z80.D, z80.E) = (0x056A, 0xFF, 0x90, 0x00, 0, 3);
            Assert.Equal(1, TapeFlashLoader.FlashLoad(z80, memory, manager));
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(memory, 0x9000, 3));
            Assert.Equal((0, 1, 0, 0x9003, 0, 0x05E2), (z80.A, z80.CarryFlag, z80.ZeroFlag, z80.IX, z80.DE, z80.PC));
        }

        [Theory]
        [InlineData(new byte[] { 0x00, 1, 2, 3, 0x00 }, 3, 0xFF, 0, 0x8000, 3)] // wrong flag: nothing loaded
        [InlineData(new byte[] { 0xFF, 1, 2, 3, 0xFF }, 2, 0xFF, 2, 0x8002, 0)] // shorter than the block: byte 3 taken as the checksum
        public void FlashLoadFailsAsTheRomWould(byte[] block, int length, int a, int loaded, int ix, int de)
        {
            var manager = new TapeManager(null) { TapeContent = Tap(block) };
            manager.RefreshTapeContent();
            var memory = new Memory(0, new string[5]);
            var z80 = NewZ80(memory);

            (z80.PC, z80.APrime, z80.IXH, z80.IXL, z80.D, z80.E) = (0x056A, 0xFF, 0x80, 0x00, 0, length);
            // With the wrong flag nothing is written, and IX and DE keep their values. With length
            // 2, two bytes load and the third is taken as the checksum. Both cases leave A at 0xFF
            // and the carry clear.
            Assert.Equal(0, TapeFlashLoader.FlashLoad(z80, memory, manager));
            Assert.Equal(new byte[] { 1, 2, 3, 0 }.Take(loaded).Concat(new byte[4 - loaded]), Read(memory, 0x8000, 4));
            Assert.Equal((a, 0, 0, ix, de, 0x05E2), (z80.A, z80.CarryFlag, z80.ZeroFlag, z80.IX, z80.DE, z80.PC));
        }

        [Fact]
        public void TapeSaverAppendsBlocksThatTapReadsBack()
        {
            var manager = new TapeManager(null);
            var memory = new Memory(0, new string[5]);
            memory.WriteDataBlock(new byte[] { 1, 2, 3 }, 0x8000);
            var z80 = NewZ80(memory);
            (z80.A, z80.IXH, z80.IXL, z80.D, z80.E) = (0xFF, 0x80, 0x00, 0, 3);

            // A holds the flag, IX the source and DE the length. The two saves append the same
            // block twice, each with the length prefix that Tap adds.
            Assert.True(TapeSaver.ProcessTapeBlock(memory, z80, manager));
            Assert.True(TapeSaver.ProcessTapeBlock(memory, z80, manager));

            Assert.Equal(Tap(Data, Data), manager.TapeContent);
            Assert.Equal("Data (3 bytes)|Headerless data (3 bytes)", Listing(manager.TapeListing));
        }
    }
}
