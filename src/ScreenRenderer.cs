using System;

namespace SP48
{
    /// <summary>
    /// Draws the screen as the beam runs (TStateCounter.CRTBeamProgress), one byte a pixel: the Spectrum colour
    /// 0..15 (colour + 8 when BRIGHT), or while ULAplus is active the ULAplus GRB 3-3-2 colour.
    /// </summary>
    public class ScreenRenderer
    {
        private const int PaperWidth = 256;
        private const int PaperHeight = 192;

        private readonly Memory _memory;
        private readonly TStateCounter _tStateCounter;
        private readonly HardwareProperties _hardware;
        private readonly ULAplus _uLAplus;
        private readonly int _borderWidth;
        private readonly Func<byte> _borderColour;
        private readonly int _firstVisibleTState; // the T-state at which the beam draws the visible area's top-left pixel

        public ScreenRenderer(Memory memory, TStateCounter tStateCounter, HardwareProperties hardware, ULAplus uLAplus,
            int visibleBorderWidth, Func<byte> borderColour)
        {
            _memory = memory;
            _tStateCounter = tStateCounter;
            _hardware = hardware;
            _uLAplus = uLAplus;
            _borderWidth = visibleBorderWidth;
            _borderColour = borderColour;

            Width = PaperWidth + 2 * visibleBorderWidth;
            Height = PaperHeight + 2 * visibleBorderWidth;
            PixelBuffer = new byte[Width * Height];

            // the top-left paper pixel comes at ContentionStart + 1; the beam draws 2 pixels a T-state
            _firstVisibleTState = hardware.ContentionStart + 1 - visibleBorderWidth * hardware.T_StatesPerScanline
                - visibleBorderWidth / 2;

            tStateCounter.CRTBeamProgress += BeamProgress;
        }

        /// <summary>
        /// Width of the drawn area in pixels: the paper and the visible border at both sides.
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// Height of the drawn area in pixels: the paper and the visible border above and below.
        /// </summary>
        public int Height { get; }

        /// <summary>
        /// The drawn frame, Width * Height bytes, a row after another.
        /// </summary>
        public byte[] PixelBuffer { get; }

        private void BeamProgress(int currentTState, int addedTStates)
        {
            for (int tState = currentTState; tState < currentTState + addedTStates; tState++)
            {
                int offset = tState - _firstVisibleTState;
                if (offset < 0)
                {
                    continue;
                }

                int y = offset / _hardware.T_StatesPerScanline;
                int x = 2 * (offset % _hardware.T_StatesPerScanline);
                if (y >= Height)
                {
                    return;
                }
                if (x < Width)
                {
                    DrawPixelPair(x, y);
                }
            }
        }

        private void DrawPixelPair(int x, int y)
        {
            int index = y * Width + x;
            int row = y - _borderWidth;
            int col = x - _borderWidth;

            if (row < 0 || row >= PaperHeight || col < 0 || col >= PaperWidth)
            {
                byte border = _borderColour();
                if (_uLAplus.Active && _uLAplus.Toggle)
                {
                    border = _uLAplus.GetBorderColourIndex(border);
                }
                PixelBuffer[index] = border;
                PixelBuffer[index + 1] = border;
                return;
            }

            byte[] screen = _memory.ScreenData;
            byte pixels = screen[DisplayCalculations.GetPixelByteIndex(row, col >> 3)];
            byte attribute = screen[DisplayCalculations.GetAttributeByteIndex(row, col >> 3)];
            byte ink;
            byte paper;

            if (_uLAplus.Active && _uLAplus.Toggle)
            {
                ink = _uLAplus.GetForegroundColourValue(attribute);
                paper = _uLAplus.GetBackgroundColourValue(attribute);
            }
            else
            {
                int bright = (attribute & 0x40) >> 3;
                ink = (byte)((attribute & 0x07) + bright);
                paper = (byte)(((attribute & 0x38) >> 3) + bright);

                if (BitOps.CheckBit(attribute, 7) && (_tStateCounter.TotalFrames & 16) != 0)
                {
                    (ink, paper) = (paper, ink);
                }
            }

            for (int i = 0; i < 2; i++)
            {
                PixelBuffer[index + i] = BitOps.CheckBit(pixels, 7 - ((col + i) & 7)) ? ink : paper;
            }
        }
    }
}
