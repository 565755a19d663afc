/*
 * Keeps a 64-entry colour palette and an on/off mode, both driven by a register-select and
 * register-write pair, and maps attribute bytes and border colours to palette entries.
 * SelectRegister must come before SetRegister, because it decides whether the next write goes into
 * the palette or the mode register. A change of the mode's bit 0 raises the activated or
 * deactivated event.
 */
using System;

namespace SP48
{
    public class ULAplus
    {
        private readonly int[] _palette;
        private int _selectedGroup;
        private int _selectedPaletteIndex;

        public ULAplus(bool toggle)
        {
            // 99 marks that no register has been selected yet; SetRegister treats any group other
            // than ColourPalette as the mode register.
            _selectedGroup = 99;
            _selectedPaletteIndex = 0x00;
            _palette = new int[64];
            Active = false;
            Toggle = toggle;
        }

        public event EventHandler ULAplusActivated;
        public event EventHandler ULAplusDeActivated;

        public bool Active { get; set; }
        public bool Toggle { get; set; }
        public byte LastWrittenByte { get; set; }

        public void SelectRegister(byte value)
        {
            // The top two bits pick the group; for the palette, the low six bits give an index
            // from 0 to 63, which always fits the array.
            if ((value >> 6) == (byte)RegisterGroup.ColourPalette)
            {
                _selectedGroup = (int)RegisterGroup.ColourPalette;
                _selectedPaletteIndex = value & 0x3f;
            }
            else
            {
                _selectedGroup = (int)RegisterGroup.Mode;
            }
        }
        public void SetRegister(byte value)
        {
            if (_selectedGroup == (int)RegisterGroup.ColourPalette)
            {
                _palette[_selectedPaletteIndex] = value;
            }
            else
            {
                // Events fire only when bit 0 changes, and before Active is updated, so handlers
                // still see the old state.
                if (BitOps.CheckBit(value, 0) && !Active)
                {
                    OnULAPlusActivated(EventArgs.Empty);
                    Active = true;
                }
                else if (!BitOps.CheckBit(value, 0) && Active)
                {
                    OnULAPlusDeActivated(EventArgs.Empty);
                    Active = false;
                }
            }
            LastWrittenByte = value;
        }
        public byte GetForegroundColourValue(byte attribute)
        {
            int flash = (attribute & 0x80) >> 7; //0b10000000
            int bright = (attribute & 0x40) >> 6; //0b01000000
            int ink = (attribute & 0x07); //0b00000111
            // Flash and bright pick one of four 16-entry groups, with ink in the first 8 of each;
            // e.g. attribute 0xC5 gives (2+1)*16+5 = 53.
            int paletteIndex = (2 * flash + bright) * 16 + ink;
            return (byte)_palette[paletteIndex];
        }
        public byte GetBackgroundColourValue(byte attribute)
        {
            int flash = (attribute & 0x80) >> 7; //0b10000000
            int bright = (attribute & 0x40) >> 6; //0b01000000
            int paper = (attribute & 0x38) >> 3; //0b00111000
            // Paper sits in the upper 8 entries of the group; e.g. attribute 0x78 gives bright 1
            // and paper 7, so 16+7+8 = 31.
            int paletteIndex = (2 * flash + bright) * 16 + paper + 8;
            return (byte)_palette[paletteIndex];
        }
        public byte GetBorderColourIndex(byte borderColour)
        {
            // The border uses the paper entries of the group where flash and bright are both 0.
            return (byte)_palette[borderColour + 8];
        }

        protected virtual void OnULAPlusActivated(EventArgs e)
        {
            ULAplusActivated?.Invoke(this, e);
        }
        protected virtual void OnULAPlusDeActivated(EventArgs e)
        {
            ULAplusDeActivated?.Invoke(this, e);
        }
    }
}
