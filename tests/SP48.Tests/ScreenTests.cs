/*
 * Checks that ScreenRenderer fills its pixel buffer from display memory, the border colour and the
 * ULAplus palette as the T-state counter advances. Renderer must run first in a test, because it
 * creates the counter that the AddPeriods calls drive. It also reads the border through a lambda
 * over _borderColour, so changing that field colours only what is drawn in the periods added after
 * it. Poke sets a cell's pixel byte and attribute, and Paper reads a colour back from inside the
 * border.
 */
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class ScreenTests
    {
        private const int Border = 32;

        private readonly Memory _memory = new Memory(0, new string[5]);
        private readonly ULAplus _uLAplus = new ULAplus(true);
        private TStateCounter _counter;
        private byte _borderColour;

        private ScreenRenderer Renderer(int mode)
        {
            var hardware = new HardwareProperties(mode);
            _counter = new TStateCounter(hardware, new UserSettings { HWMode = mode });
            return new ScreenRenderer(_memory, _counter, hardware, _uLAplus, Border, () => _borderColour);
        }

        private void Poke(int row, int col, byte pixels, byte attribute)
        {
            _memory.WriteByte(0x4000 + DisplayCalculations.GetPixelByteIndex(row, col), pixels);
            _memory.WriteByte(0x4000 + DisplayCalculations.GetAttributeByteIndex(row, col), attribute);
        }

        // the colour of paper pixel (x, y) after a whole frame
        private static byte Paper(ScreenRenderer screen, int x, int y)
        {
            // Each buffer row is Width bytes, and the paper starts Border rows down and Border
            // bytes in; with Width 320, pixel (24, 9) is index 41 * 320 + 56.
            return screen.PixelBuffer[(y + Border) * screen.Width + x + Border];
        }

        [Fact]
        public void PixelByteAndAttributeGiveColoursAtTheirPlace()
        {
            var screen = Renderer(0);
            // row 9, column 3: BRIGHT, paper red, ink cyan; row 8 of that cell has no pixel set
            Poke(9, 3, 0b1000_0001, 0x40 | (2 << 3) | 5);
            _counter.AddPeriods(69888);

            Assert.Equal(256 + 2 * Border, screen.Width);
            Assert.Equal(192 + 2 * Border, screen.Height);
            // A bright colour is its 0 to 7 value plus 8, so ink 5 gives 13 and paper 2 gives 10.
            // Bit 7 of the pixel byte is x 24 and bit 0 is x 31. Line y 8 shares the attribute but
            // its pixel byte is zero, while x 32 and y 16 lie in cells with attribute 0.
            Assert.Equal(13, Paper(screen, 24, 9));
            Assert.Equal(10, Paper(screen, 25, 9));
            Assert.Equal(13, Paper(screen, 31, 9));
            Assert.Equal(10, Paper(screen, 24, 8));
            Assert.Equal(0, Paper(screen, 32, 9));
            Assert.Equal(0, Paper(screen, 24, 16));
        }

        [Theory]
        [InlineData(0, 14335, 224)]
        [InlineData(1, 14361, 228)]
        public void BorderIsDrawnWithTheBeam(int mode, int contentionStart, int lineTStates)
        {
            var screen = Renderer(mode);
            // For mode 0 this is 14335 + 1 + 100 * 224 = 36736.
            int line100 = contentionStart + 1 + 100 * lineTStates;

            // the pixels left of the first paper pixel are drawn up to contentionStart
            _borderColour = 2;
            _counter.AddPeriods(contentionStart);
            _borderColour = 5;
            _counter.AddPeriods(line100 - contentionStart);
            _borderColour = 6;
            _counter.AddPeriods(70908 - line100);

            byte[] buffer = screen.PixelBuffer;
            int top = Border * screen.Width;
            Assert.Equal(2, buffer[0]);
            // On the first paper line, Border - 3 is drawn in colour 2, but Border - 1 is drawn
            // after contentionStart and takes 5, as does the right border of that line.
            Assert.Equal(2, buffer[top + Border - 3]);
            Assert.Equal(5, buffer[top + Border - 1]);
            Assert.Equal(0, buffer[top + Border]);
            Assert.Equal(5, buffer[top + Border + 256]);
            // paper line 100: its right border is drawn after line100 + 128
            Assert.Equal(5, buffer[(Border + 99) * screen.Width + Border + 256]);
            Assert.Equal(6, buffer[(Border + 100) * screen.Width + Border + 256]);
            Assert.Equal(6, buffer[buffer.Length - 1]);
        }

        [Theory]
        [InlineData(15, 6, 1)]
        [InlineData(16, 1, 6)]
        [InlineData(32, 6, 1)]
        public void FlashSwapsInkAndPaperEvery16Frames(int frame, int ink, int paper)
        {
            var screen = Renderer(0);
            Poke(0, 0, 0x80, 0x80 | (1 << 3) | 6);
            Poke(0, 1, 0x80, (1 << 3) | 6);
            // In the data, frames 15 and 32 show the flashing cell as set, and frame 16 shows its
            // ink and paper swapped.
            _counter.TotalFrames = frame;
            _counter.AddPeriods(69888);

            Assert.Equal(ink, Paper(screen, 0, 0));
            Assert.Equal(paper, Paper(screen, 1, 0));
            Assert.Equal(6, Paper(screen, 8, 0));
            Assert.Equal(1, Paper(screen, 9, 0));
        }

        [Fact]
        public void ULAplusColoursWhileActiveAndSwitchedOnWithoutFlash()
        {
            var screen = Renderer(0);
            // Each group holds 16 entries, with ink first and paper from 8, so the indexes are 48
            // + 2, 48 + 8 + 3 and 0 + 8 + 4.
            SetPalette(50, 0x1C); // FLASH and BRIGHT: group 3, ink 2
            SetPalette(59, 0xE3); // paper 3
            SetPalette(12, 0x03); // border 4
            _uLAplus.SelectRegister(0x40);
            _uLAplus.SetRegister(1);
            Poke(0, 0, 0x80, 0xC0 | (3 << 3) | 2);
            _borderColour = 4;
            // On the standard display, frame 16 would swap ink and paper; while ULAplus is active,
            // the FLASH bit picks the group instead, so pixel 0 keeps the ink entry.
            _counter.TotalFrames = 16;
            _counter.AddPeriods(69888);

            Assert.Equal(0x1C, Paper(screen, 0, 0));
            Assert.Equal(0xE3, Paper(screen, 1, 0));
            Assert.Equal(0x03, screen.PixelBuffer[0]);

            // with ULAplus switched off in the settings, the Spectrum's colours stay
            _uLAplus.Toggle = false;
            // Restarting the frame's T-states lets the next AddPeriods draw a whole frame again;
            // pixel 0 then shows 11, bright paper 3, with the standard FLASH swap.
            _counter.FrameTStates = 0;
            _counter.AddPeriods(69888);
            Assert.Equal(11, Paper(screen, 0, 0));
        }

        private void SetPalette(int index, byte colour)
        {
            _uLAplus.SelectRegister((byte)index);
            _uLAplus.SetRegister(colour);
        }
    }
}
