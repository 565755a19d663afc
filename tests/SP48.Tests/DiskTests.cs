/*
 * Drives the two emulated disk controllers through their registers and checks what they report.
 * The Beta tests build a small image whose bytes depend on their own offset and insert it into one
 * of two drives. They pick the drive and side through the control register, then act as a program
 * would: set Data or Sector, send a command, then read status and bytes. The +3 tests write
 * command bytes and read result bytes, checking the main status register before every transfer.
 */
using System.Linq;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class DiskTests
    {
        // A .trd image of 3 tracks (both sides); each sector holds its own byte pattern.
        private static byte Pattern(int offset) => (byte)(offset / 256 * 7 + offset);

        /// <summary>
        /// 24576 bytes: 3 tracks, 2 sides, 16 sectors of 256 bytes, with the two sides of a track
        /// stored next to each other, as the offset in the read test assumes.
        /// </summary>
        private static byte[] Trd() => Enumerable.Range(0, 3 * 2 * 16 * 256).Select(Pattern).ToArray();

        /// <summary>
        /// The control value is set before any command is sent, so drive and side stay chosen for
        /// the whole test.
        /// </summary>
        private static BetaDiskController Beta(BetaDiskDrive a, BetaDiskDrive b, int control)
        {
            var beta = new BetaDiskController(a, b);
            beta.ControlRegister = (byte)control;
            return beta;
        }

        [Theory]
        [InlineData(0x3C, 2, 1)]   // drive A, side 0 (bit 4 set)
        [InlineData(0x2C, 1, 16)]  // drive A, side 1
        [InlineData(0x3D, 0, 9)]   // drive B
        [InlineData(0x3C, 40, 3)]  // past the end of a short image: blank
        public void ReadSectorGivesTheSectorOfTrackAndSide(int control, int track, int sector)
        {
            var drives = new[] { new BetaDiskDrive(), new BetaDiskDrive() };
            // Bit 0 of the control value chooses which drive gets the image, so with 0x3D it goes
            // into drive B.
            drives[control & 1].InsertDisk(Trd());
            var beta = Beta(drives[0], drives[1], control);
            int side = (control & 0x10) == 0 ? 1 : 0;
            // For 0x2C, track 1, sector 16, side is 1, so the offset is ((2 + 1) * 16 + 15) * 256
            // = 16128.
            int start = ((track * 2 + side) * 16 + sector - 1) * 256;

            // The seek command takes its target track from Data.
            beta.Data = track;
            beta.ReceiveCommand(0x18);
            Assert.Equal(0x80, beta.ControlRegister); // seek ended
            beta.Sector = sector;
            beta.ReceiveCommand(0x80);

            Assert.Equal(track, beta.Track);
            // While bytes are waiting, the control register reads 0x40 and the status shows busy
            // and data request.
            Assert.Equal(0x40, beta.ControlRegister);
            Assert.Equal(0x03, beta.StatusRegister);
            // Each read of Data hands over the next byte of the sector.
            var read = Enumerable.Range(0, 256).Select(i => (byte)beta.Data).ToArray();
            var expected = Enumerable.Range(start, 256).Select(o => track < 3 ? Pattern(o) : (byte)0).ToArray();
            Assert.Equal(expected, read);
            // Once the 256th byte is taken, both registers drop back to their idle values.
            Assert.Equal(0x80, beta.ControlRegister);
            Assert.Equal(0x00, beta.StatusRegister);
        }

        [Fact]
        public void TypeOneCommandsMoveTheHead()
        {
            var drive = new BetaDiskDrive();
            drive.InsertDisk(Trd());
            var beta = Beta(drive, new BetaDiskDrive(), 0x3C);

            beta.Data = 5;
            beta.ReceiveCommand(0x10);
            Assert.Equal(5, beta.Track);
            Assert.Equal(0x22, beta.StatusRegister); // head loaded, index pulse
            Assert.Equal(0x20, beta.StatusRegister); // index pulse taken

            // 0x40 steps in, 0x60 steps out, and 0x20 repeats the last direction, so the head goes
            // 6, 7, 6, 5.
            foreach (var (command, track) in new[] { (0x40, 6), (0x20, 7), (0x60, 6), (0x20, 5) })
            {
                beta.ReceiveCommand((byte)command);
                Assert.Equal(track, beta.Track);
            }

            beta.ReceiveCommand(0x00);
            Assert.Equal(0x26, beta.StatusRegister); // track 0
            // Stepping out from track 0 leaves the head at 0.
            beta.ReceiveCommand(0x60);
            Assert.Equal(0, beta.Track);
        }

        [Fact]
        public void ReadAddressGivesTrackSideSectorAndSize()
        {
            var drive = new BetaDiskDrive();
            drive.InsertDisk(Trd());
            // 0x2C has bit 4 clear, so side 1 is selected, and the second ID byte reports it.
            var beta = Beta(drive, new BetaDiskDrive(), 0x2C);
            beta.Data = 2;
            beta.ReceiveCommand(0x10);
            beta.Sector = 9;

            beta.ReceiveCommand(0xC0);

            // Track, side, sector, size code, then two zero bytes, read one by one through Data.
            Assert.Equal(new[] { 2, 1, 9, 1, 0, 0 }, Enumerable.Range(0, 6).Select(i => beta.Data));
            Assert.Equal(0x80, beta.ControlRegister);
        }

        [Fact]
        public void EjectedDriveIsNotReady()
        {
            var drive = new BetaDiskDrive();
            drive.InsertDisk(Trd());
            var beta = Beta(drive, new BetaDiskDrive(), 0x3C);
            beta.ReceiveCommand(0x00);
            Assert.Equal(0x26, beta.StatusRegister);

            // Ejecting drive 0 through the controller also unloads the drive object, as DiskLoaded
            // shows.
            beta.EjectDisk(0);
            beta.ReceiveCommand(0x00);

            Assert.False(drive.DiskLoaded);
            Assert.Equal(0x84, beta.StatusRegister); // not ready, track 0
            beta.Sector = 1;
            beta.ReceiveCommand(0x80);
            Assert.Equal(0x93, beta.StatusRegister); // not ready, record not found, busy, data request
            // Even after a failed read, Data reads 0 on an empty drive.
            Assert.Equal(0, beta.Data);
        }

        /// <summary>
        /// Each row gives a command's bytes and the result bytes it must return. After 0x07 or
        /// 0x0F, the following 0x08 returns a first byte whose low bits hold the unit from the
        /// second command byte: 0x69 for unit 1, 0x68 for unit 0.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0x03, 0xAF, 0x03 }, new int[0])]
        [InlineData(new[] { 0x04, 0x05 }, new[] { 0x05 })]
        [InlineData(new[] { 0x4A, 0x00 }, new[] { 0x48, 0, 0, 0, 0, 0, 0 })]
        [InlineData(new[] { 0x46, 0x04, 2, 1, 3, 2, 9, 0x2A, 0xFF }, new[] { 0x4C, 0, 0, 2, 1, 3, 2 })]
        [InlineData(new[] { 0x07, 0x01, 0x08 }, new[] { 0x69, 0 })]
        [InlineData(new[] { 0x0F, 0x00, 0x10, 0x08 }, new[] { 0x68, 0 })]
        [InlineData(new[] { 0x08 }, new[] { 0x80 })]
        [InlineData(new[] { 0x1F }, new[] { 0x80 })]
        public void Plus3CommandsAnswerAsAnEmptyDrive(int[] command, int[] result)
        {
            // A new controller has no disk, so every result is that of an empty drive.
            var fdc = new Plus3DiskController();

            foreach (int value in command)
            {
                Assert.Equal(0x80, fdc.MainStatusRegister() & 0xC0); // ready for a byte from the processor
                fdc.ReceiveInput(value);
            }

            foreach (int value in result)
            {
                // 0xD0 means a result byte is waiting for the processor.
                Assert.Equal(0xD0, fdc.MainStatusRegister());
                Assert.Equal(value, fdc.ReturnOutput());
            }

            Assert.Equal(0x80, fdc.MainStatusRegister());
        }

        [Fact]
        public void Plus3PhasesFollowTheStatusRegister()
        {
            var fdc = new Plus3DiskController();

            fdc.ReceiveInput(0x0F);
            Assert.Equal(0x90, fdc.MainStatusRegister()); // command phase
            fdc.ReceiveInput(0x02);
            fdc.ReceiveInput(0x20);
            Assert.Equal(0x84, fdc.MainStatusRegister()); // unit 2 seeking

            fdc.ReceiveInput(0x08);
            fdc.ReceiveInput(0x04); // ignored in the result phase
            // 0x6A carries unit 2 in its low bits, the unit given with the seek, so the byte sent
            // during the result phase changed nothing.
            Assert.Equal(0x6A, fdc.ReturnOutput());
            Assert.Equal(0, fdc.ReturnOutput());
            Assert.Equal(0x80, fdc.MainStatusRegister());
        }
    }
}
