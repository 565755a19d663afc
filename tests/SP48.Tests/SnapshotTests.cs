/*
 * Builds SZX snapshot bytes in memory and checks what SZXSnapshot does with them. A valid file
 * must load the registers, frame T-states, a zlib-compressed RAM page and the AY registers; a
 * wrong signature or a page that fails to decompress must make Load return false. MakeSzx writes
 * the signature and header bytes, then Z80R, AY and RAMP blocks through AddBlock. Each value
 * asserted after Load traces back to a byte set there.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class SnapshotTests
    {
        /// <summary>
        /// A block is its four-character ID, the body length as four BitConverter bytes, then the
        /// body; the length counts the body only.
        /// </summary>
        private static void AddBlock(List<byte> file, string id, byte[] body)
        {
            file.AddRange(Encoding.ASCII.GetBytes(id));
            file.AddRange(System.BitConverter.GetBytes(body.Length));
            file.AddRange(body);
        }

        private static byte[] MakeSzx(string signature)
        {
            var file = new List<byte>(Encoding.ASCII.GetBytes(signature)) { 1, 4, 1, 0 };

            var z80r = new byte[37];
            z80r[0] = 0x41;                 // F
            z80r[1] = 0x12;                 // A
            // The 16-bit registers are stored low byte first: 0x34, 0x56 loads IX as 0x5634, and
            // 0x00, 0xFF loads SP as 0xFF00.
            z80r[16] = 0x34; z80r[17] = 0x56; // IX
            z80r[20] = 0x00; z80r[21] = 0xFF; // SP
            z80r[22] = 0x00; z80r[23] = 0x80; // PC
            z80r[26] = 1;                   // IFF1
            z80r[28] = 2;                   // IM
            z80r[29] = 100;                 // T-states into the frame
            AddBlock(file, "Z80R", z80r);

            var ay = new byte[18];
            // Register values start at byte 2, so register 8 is byte 10. It is also left selected,
            // which is why ay.Read returns 0x0F after loading.
            ay[1] = 8;                      // selected register
            ay[2 + 8] = 0x0F;               // register 8: channel A amplitude
            AddBlock(file, "AY\0\0", ay);

            var page = new byte[16384];
            page[0] = 0xAA;
            page[0x1800] = 0x38;
            var compressed = new MemoryStream();
            // leaveOpen keeps the MemoryStream readable after the using block disposes the
            // ZLibStream and writes out the final compressed data.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                zlib.Write(page, 0, page.Length);
            }

            // The third byte, 5, is the page number; the asserts find page offset 0 at 0x4000 and
            // offset 0x1800 at 0x5800.
            var ramp = new List<byte> { 1, 0, 5 };
            ramp.AddRange(compressed.ToArray());
            AddBlock(file, "RAMP", ramp.ToArray());
            return file.ToArray();
        }

        [Fact]
        public void SzxLoadsRegistersAyAndCompressedPage()
        {
            var settings = new UserSettings();
            var memory = new Memory(0, new string[5]);
            var counter = new TStateCounter(new HardwareProperties(0), settings);
            var z80 = new Z80(memory, null, null, counter);
            var ay = new AYController(settings, counter, new Multimedia.Timer());
            var snapshot = new SZXSnapshot(MakeSzx("ZXST"), true);

            Assert.Equal(0, snapshot.HardwareMode());
            Assert.True(snapshot.Load(z80, memory, null, counter, ay));

            Assert.Equal(0x12, z80.A);
            Assert.Equal(0x41, z80.F);
            Assert.Equal(0x5634, z80.IX);
            Assert.Equal(0xFF00, z80.SP);
            Assert.Equal(0x8000, z80.PC);
            Assert.True(z80.IFF1);
            Assert.Equal(2, z80.InterruptMode);
            Assert.Equal(100, counter.FrameTStates);
            Assert.Equal(0xAA, memory.ReadByte(0x4000));
            Assert.Equal(0x38, memory.ReadByte(0x5800));
            Assert.Equal(0x0F, ay.Read());
        }

        [Fact]
        public void SzxWithoutItsSignatureIsNotValid()
        {
            var memory = new Memory(0, new string[5]);
            var snapshot = new SZXSnapshot(MakeSzx("ZXSX"), true);

            // Only memory is supplied here, and Load is expected to return false with the other
            // arguments null.
            Assert.False(snapshot.Load(null, memory, null, null, null));
            Assert.False(snapshot.ValidFile);
        }

        [Fact]
        public void SzxWithABrokenCompressedPageIsNotValid()
        {
            var file = new List<byte>(Encoding.ASCII.GetBytes("ZXST")) { 1, 4, 1, 0 };
            AddBlock(file, "RAMP", new byte[] { 1, 0, 5, 0x78, 0x9C, 0xFF, 0xFF }); // zlib header, then a reserved deflate block type

            // The corrupt deflate data must make Load return false, not throw.
            Assert.False(new SZXSnapshot(file.ToArray(), true).Load(null, new Memory(0, new string[5]), null, null, null));
        }
    }
}
