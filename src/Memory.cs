/*
 * Models the Z80's 64K address space as four 16K sections, each mapped by index properties to one
 * of five ROM banks or eight RAM banks, which callers change to page memory. Byte reads and
 * writes, disassembled instruction text and symbol names are kept in parallel byte and string
 * arrays per bank and mostly follow the same address-to-bank mapping. The constructor loads ROM
 * images and their symbol files from a folder under the application directory. HardwareMode,
 * Plus2APagingMode and the bank indices together decide which bank an address reaches. Accesses to
 * the second section, and to the fourth when it holds RAM bank 4 or above, also store their value
 * in LatestContendedReadWrite.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace SP48
{
    public class Memory
    {
        private const int RAMSection1Start = 16384; //This section of the Z80s address space is mapped to the bank of RAM in Section1BankIndex
        private const int RAMSection2Start = 32768; //This section of the Z80s address space is mapped to the bank of RAM in Section2BankIndex
        private const int RAMSection3Start = 49152; //This section of the Z80s address space is mapped to the bank of RAM in Section3BankIndex
        /// <summary>
        /// Used as an exclusive upper bound; the read methods wrap addresses at or above it back
        /// onto the bottom section.
        /// </summary>
        private const int RAMSection4Start = 65536; //End of the Z80s address space

        private const int MemoryBankSize = 16384; //size of one bank of memory
        /// <summary>
        /// Three sections of RAM, from 0x4000 to 0xFFFF, which is the span LoadRam fills.
        /// </summary>
        private const int PagedRamSize = 49152;

        /// <summary>
        /// Relative to AppDomain.CurrentDomain.BaseDirectory; both the ROM images and their symbol
        /// files are read from here.
        /// </summary>
        private const string ROMPath = @"Rom files/";
        private const string SymbolsSuffix = ".symbols";

        private byte[][] RAMBank; //banks 0 to 7 of RAM each held in an array of bytes
        private readonly byte[][] ROMBank; //16K banks of ROM

        private string[][] RAMBankSymbols; //banks 0 to 7 of RAM symbols each held in an array of strings
        private readonly string[][] ROMBankSymbols; //16K banks of ROM symbols

        private readonly string[][] RAMBankInstructions; //banks 0 to 7 of RAM instructions each held in an array of strings
        private readonly string[][] ROMBankInstructions; //5x16K banks 

        /// <summary>
        /// Besides selecting the model checked by In48KBasicMode, the value -1 makes ReadByte
        /// return 0xFF from 0x8000 up and makes the bank overload of ReadByte refuse every bank
        /// except 5.
        /// </summary>
        private int _hardwareMode;

        /// <summary>
        /// Needs at least five entries; an empty or null entry leaves that ROM bank zero-filled and
        /// without symbols.
        /// </summary>
        private readonly string[] ROMFileNames; //array of rom file names that are loaded from the ROM folder


        /// <summary>
        /// Starts with ROM 0 in the bottom section and RAM banks 5, 2 and 0 in sections 1 to 3. It
        /// then loads the ROMs and their symbols and fills every string slot with string.Empty, so
        /// unset addresses read back as string.Empty.
        /// </summary>
        public Memory(int hardwareMode, string[] romFileNames)
        {
            ROMFileNames = romFileNames;
            // The setter also resets Section3BankIndex and ScreenBank, and the lines below then
            // assign the same values again.
            HardwareMode = hardwareMode;
            RomBankIndex = 0;
            Section0BankIndex = 0;
            Section1BankIndex = 5;
            Section2BankIndex = 2;
            Section3BankIndex = 0;
            ScreenBank = 5;
            Plus2APagingMode = 0;
            DisableMemoryPaging = false;

            ROMBank = new byte[5][]; //five banks of ROM

            for (var i = 0; i < 5; i++) //create new sections of memory banks
            {
                ROMBank[i] = new byte[MemoryBankSize];
            }

            for (var i = 0; i < 5; i++) //load ROM images from file
            {
                if (!string.IsNullOrEmpty(ROMFileNames[i]))
                {
                    // Replaces the pre-allocated zero bank with whatever array the file read
                    // returns.
                    ROMBank[i] = FileIO.ReadBinaryFile(AppDomain.CurrentDomain.BaseDirectory + ROMPath + ROMFileNames[i]);
                }
            }

            //fill dynamically created symbols from file
            ROMBankSymbols = new string[5][];

            for (var i = 0; i < 5; i++)
            {
                ROMBankSymbols[i] = new string[MemoryBankSize];
                for (var j = 0; j < MemoryBankSize; j++)
                {
                    ROMBankSymbols[i][j] = string.Empty;
                }
            }

            for (var i = 0; i < 5; i++)
            {
                if (!string.IsNullOrEmpty(ROMFileNames[i]))
                {
                    // Each named ROM needs a file with .symbols appended to its name, because
                    // StreamReader throws if it cannot open it.
                    using (StreamReader streamReader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + ROMPath + ROMFileNames[i] + SymbolsSuffix))
                    {
                        while (!streamReader.EndOfStream)
                        {
                            var text = streamReader.ReadLine();
                            var firstTab = text.IndexOf("\t");
                            var length = text.Length;
                            // The symbol is the text before the first tab. The address is the four
                            // hex digits ending one character before the end of the line: for a
                            // 20-character line, characters 15 to 18 are parsed, so a line ending
                            // in 0038 plus one more character gives address 0x38. A line with no
                            // tab makes Substring throw.
                            var symbol = text.Substring(0, firstTab);
                            var address = int.Parse(text.Substring(length - 5, 4), NumberStyles.HexNumber);
                            ROMBankSymbols[i][address] = symbol;
                        }
                    }
                }
            }

            // The byte, symbol and instruction arrays for RAM are allocated together, so every
            // bank index from 0 to 7 is valid for all three.
            RAMBank = new byte[8][];
            RAMBankSymbols = new string[8][];
            RAMBankInstructions = new string[8][];

            for (var i = 0; i < 8; i++)
            {
                RAMBank[i] = new byte[MemoryBankSize];    //create new sections of memory banks
                RAMBankSymbols[i] = new string[MemoryBankSize];
                RAMBankInstructions[i] = new string[MemoryBankSize];

                for (var j = 0; j < MemoryBankSize; j++)
                {
                    RAMBankSymbols[i][j] = string.Empty;
                    RAMBankInstructions[i][j] = string.Empty;
                }
            }

            ROMBankInstructions = new string[5][];

            for (var i = 0; i < 5; i++)
            {
                ROMBankInstructions[i] = new string[MemoryBankSize];

                for (var j = 0; j < MemoryBankSize; j++)
                {
                    ROMBankInstructions[i][j] = string.Empty;
                }
            }
        }

        public bool DebugMode { get; set; }


        /// <summary>
        /// Setting the model also puts RAM bank 0 back in section 3 and makes bank 5 the screen
        /// bank.
        /// </summary>
        public int HardwareMode
        {
            get { return _hardwareMode; }
            set
            {
                _hardwareMode = value;
                Section3BankIndex = 0;
                ScreenBank = 5;
            }
        }

        /// <summary>
        /// When Plus2APagingMode selects RAM for the bottom section, Section0BankIndex is used
        /// there in place of RomBankIndex.
        /// </summary>
        public int Section0BankIndex { get; set; }
        public int Section1BankIndex { get; set; }
        public int Section2BankIndex { get; set; }
        public int Section3BankIndex { get; set; }
        public int RomBankIndex { get; set; }
        /// <summary>
        /// The RAM bank read by ScreenData and ReadScreenByte, whichever banks are paged into the
        /// address space.
        /// </summary>
        public int ScreenBank { get; set; }
        public bool DisableMemoryPaging { get; set; }
        public int Plus2APagingMode { get; set; }

        /// <summary>
        /// Returns the live bank array, so later writes to that bank show through it.
        /// </summary>
        public byte[] ScreenData
        {
            get { return RAMBank[ScreenBank]; } //gives current screen bank
        }

        /// <summary>
        /// Set only by ReadByte, WriteByte and ReadScreenByte.
        /// </summary>
        public byte LatestContendedReadWrite { get; set; }

        /// <summary>
        /// True for the 48K model, for the 128 and Plus2 models with ROM 1 selected, and for any
        /// model with ROM 3 selected while Plus2APagingMode is 0.
        /// </summary>
        public bool In48KBasicMode()
        {
            if (_hardwareMode == (int)HardwareType.Spectrum48 ||        // 48K Mode
                (_hardwareMode == (int)HardwareType.Spectrum128 && RomBankIndex == 1) ||
                (_hardwareMode == (int)HardwareType.SpectrumPlus2 && RomBankIndex == 1) ||
                (RomBankIndex == 3 && Plus2APagingMode == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// MemberwiseClone copies the index properties and shares every array. The RAM bytes and
        /// RAM symbols then get fresh arrays, so writes to the copy do not reach the original. ROM
        /// banks, ROM symbols and all instruction arrays stay shared between the two objects.
        /// </summary>
        public Memory DeepCopy()
        {
            var copiedMemory = (Memory)MemberwiseClone();

            copiedMemory.RAMBank = new byte[8][];
            copiedMemory.RAMBankSymbols = new string[8][];

            for (var i = 0; i < 8; i++)    // Copy the 16K ram banks
            {
                copiedMemory.RAMBank[i] = new byte[MemoryBankSize]; //create new sections of memory banks
                Array.Copy(RAMBank[i], 0, copiedMemory.RAMBank[i], 0, MemoryBankSize);
                copiedMemory.RAMBankSymbols[i] = new string[MemoryBankSize];   // DeepCopy the RamBank symbols
                Array.Copy(RAMBankSymbols[i], 0, copiedMemory.RAMBankSymbols[i], 0, MemoryBankSize);  //no more to do here as ROM and instruction banks are readonly and can be left pointing to the originals
            }

            return copiedMemory;
        }

        /// <summary>
        /// Maps a Z80 address to a bank and an offset. For example, 0x8005 falls in section 2 and
        /// reads offset 5 of RAMBank[Section2BankIndex]. Addresses from 0x10000 up wrap onto the
        /// bottom section, so 0x10002 reads offset 2 of the ROM or RAM bank mapped there.
        /// </summary>
        public byte ReadByte(int position)
        {
            byte value;
            if (position < RAMSection1Start)
            {
                if (Plus2APagingMode == 0)
                {
                    value = ROMBank[RomBankIndex][position];
                }
                else
                {
                    value = RAMBank[Section0BankIndex][position];
                }
            }
            else if (position < RAMSection2Start)
            {
                value = RAMBank[Section1BankIndex][position - RAMSection1Start];
            }
            else if (position < RAMSection3Start && _hardwareMode != -1)
            {
                value = RAMBank[Section2BankIndex][position - RAMSection2Start];
            }
            else if (position < RAMSection4Start && _hardwareMode != -1)
            {
                value = RAMBank[Section3BankIndex][position - RAMSection3Start];
            }
            else if (Plus2APagingMode == 0 && _hardwareMode != -1)
            {
                value = ROMBank[RomBankIndex][position - RAMSection4Start];
            }
            else if (_hardwareMode != -1)
            {
                value = RAMBank[Section0BankIndex][position - RAMSection4Start];
            }
            else
            {
                // Reached only when _hardwareMode is -1 and the address is 0x8000 or above.
                value = 0xff;
            }

            // Counts the 0x4000 to 0x7FFF section whichever bank it holds, but counts the top
            // section only while it holds RAM bank 4 to 7.
            if ((position >= RAMSection1Start && position <= RAMSection2Start-1) ||
                (position >= RAMSection3Start && position <= RAMSection4Start-1 && Section3BankIndex >= 4))
            {
                LatestContendedReadWrite = value;
            }

            return value;
        }

        /// <summary>
        /// Reads the screen bank directly, bypassing paging, so position is an offset within that
        /// bank. The value is always recorded in LatestContendedReadWrite.
        /// </summary>
        public byte ReadScreenByte(int position)
        {
            byte value = RAMBank[ScreenBank][position];
            LatestContendedReadWrite = value;
            return value;
        }

        /// <summary>
        /// Little-endian: 0x34 at position and 0x12 at position + 1 give 0x1234. The second address
        /// is not masked, so reading at 0xFFFF takes the high byte from the wrap to offset 0 of the
        /// bottom section.
        /// </summary>
        public int ReadDouble(int position)
        {
            return ReadByte(position) + 256 * ReadByte(position + 1);
        }
            
        /// <summary>
        /// Returns 0xFF for offsets outside one 16K bank, and also for any bank other than 5 when
        /// _hardwareMode is -1.
        /// </summary>
        public byte ReadByte(int position, int bank)
        {
            byte value;
            if ((position >= 0 && position < MemoryBankSize) && (bank == 5 || _hardwareMode != -1))
            {
                value = RAMBank[bank][position];
            }
            else
            {
                value = 0xff;
            }
            return value;
        }

        /// <summary>
        /// Uses the same mapping as ReadByte, including the wrap above 0xFFFF, but without the
        /// _hardwareMode check, so it always returns the stored text.
        /// </summary>
        public string ReadInstruction(int position)
        {
            string instruction;
            if (position < RAMSection1Start)
            {
                if (Plus2APagingMode == 0)
                {
                    instruction = ROMBankInstructions[RomBankIndex][position];
                }
                else
                {
                    instruction = RAMBankInstructions[Section0BankIndex][position];
                }
            }
            else if (position < RAMSection2Start)
            {
                instruction = RAMBankInstructions[Section1BankIndex][position - RAMSection1Start];
            }
            else if (position < RAMSection3Start)
            {
                instruction = RAMBankInstructions[Section2BankIndex][position - RAMSection2Start];
            }
            else if (position < RAMSection4Start)
            {
                instruction = RAMBankInstructions[Section3BankIndex][position - RAMSection3Start];
            }
            else if (Plus2APagingMode == 0)
            {
                instruction = ROMBankInstructions[RomBankIndex][position - RAMSection4Start];
            }
            else
            {
                instruction = RAMBankInstructions[Section0BankIndex][position - RAMSection4Start];
            }

            return instruction;
        }

        /// <summary>
        /// Uses the same mapping over the symbol arrays. ROM symbols come from the files the
        /// constructor loads, and RAM symbols come from AttachSymbol.
        /// </summary>
        public string ReadSymbol(int position)
        {
            string symbol;
            if (position < RAMSection1Start)
            {
                if (Plus2APagingMode == 0)
                {
                    symbol = ROMBankSymbols[RomBankIndex][position];
                }
                else
                {
                    symbol = RAMBankSymbols[Section0BankIndex][position];
                }
            }
            else if (position < RAMSection2Start)
            {
                symbol = RAMBankSymbols[Section1BankIndex][position - RAMSection1Start];
            }
            else if (position < RAMSection3Start)
            {
                symbol = RAMBankSymbols[Section2BankIndex][position - RAMSection2Start];
            }
            else if (position < RAMSection4Start)
            {
                symbol = RAMBankSymbols[Section3BankIndex][position - RAMSection3Start];
            }
            else if (Plus2APagingMode == 0)
            {
                symbol = ROMBankSymbols[RomBankIndex][position - RAMSection4Start];
            }
            else
            {
                symbol = RAMBankSymbols[Section0BankIndex][position - RAMSection4Start];
            }

            return symbol;
        }

        /// <summary>
        /// Writes below 0x4000 land only when Plus2APagingMode is 1, so ROM bytes are not changed.
        /// Writes at 0x10000 or above are dropped rather than wrapped.
        /// </summary>
        public void WriteByte(int position, byte value)
        {
            if (position < RAMSection1Start && Plus2APagingMode == 1)
            {
                RAMBank[Section0BankIndex][position] = value;
            }
            else if (position >= RAMSection1Start && position < RAMSection2Start)
            {
                RAMBank[Section1BankIndex][position - RAMSection1Start] = value;
            }
            else if (position >= RAMSection2Start && position < RAMSection3Start)
            {
                RAMBank[Section2BankIndex][position - RAMSection2Start] = value;
            }
            else if (position >= RAMSection3Start && position <= RAMSection4Start -1)
            {
                RAMBank[Section3BankIndex][position - RAMSection3Start] = value;
            }

            if ((position >= RAMSection1Start && position <= (RAMSection2Start - 1) ) ||
                (position >= RAMSection3Start && position <= (RAMSection4Start - 1) && Section3BankIndex >= 4))
            {
                LatestContendedReadWrite = value;
            }
        }

        /// <summary>
        /// Unlike WriteByte, this writes to the bottom section while ROM is paged in, storing the
        /// text in the current ROM bank's instruction array. Positions outside 0 to 0xFFFF are
        /// ignored.
        /// </summary>
        public void WriteInstruction(int position, string instruction)
        {
            if (position < RAMSection1Start && position >= 0)
            {
                if (Plus2APagingMode == 1)
                {
                    RAMBankInstructions[Section0BankIndex][position] = instruction;
                }
                else
                {
                    ROMBankInstructions[RomBankIndex][position] = instruction;
                }
            }
            else if (position >= RAMSection1Start && position < RAMSection2Start)
            {
                RAMBankInstructions[Section1BankIndex][position - RAMSection1Start] = instruction;
            }
            else if (position >= RAMSection2Start && position < RAMSection3Start)
            {
                RAMBankInstructions[Section2BankIndex][position - RAMSection2Start] = instruction;
            }
            else if (position >= RAMSection3Start && position <= RAMSection4Start - 1)
            {
                RAMBankInstructions[Section3BankIndex][position - RAMSection3Start] = instruction;
            }
        }

        /// <summary>
        /// Addresses a ROM bank and offset directly, ignoring the current paging.
        /// </summary>
        public void WriteInstructionToRom(int bank, int position, string instruction)
        {
            ROMBankInstructions[bank][position] = instruction;
        }

        /// <summary>
        /// Routes like WriteInstruction and resets the slot to string.Empty, matching how untouched
        /// addresses read back.
        /// </summary>
        public void ClearInstruction(int position)
        {
            if (position < RAMSection1Start && position >= 0)
            {
                if (Plus2APagingMode == 1)
                {
                    RAMBankInstructions[Section0BankIndex][position] = string.Empty;
                }
                else
                {
                    ROMBankInstructions[RomBankIndex][position] = string.Empty;
                }
            }
            else if (position >= RAMSection1Start && position < RAMSection2Start)
            {
                RAMBankInstructions[Section1BankIndex][position - RAMSection1Start] = string.Empty;
            }
            else if (position >= RAMSection2Start && position < RAMSection3Start)
            {
                RAMBankInstructions[Section2BankIndex][position - RAMSection2Start] = string.Empty;
            }
            else if (position >= RAMSection3Start && position <= RAMSection4Start - 1)
            {
                RAMBankInstructions[Section3BankIndex][position - RAMSection3Start] = string.Empty;
            }
        }

        /// <summary>
        /// Writes into a RAM bank regardless of paging. Offsets outside one bank are ignored, since
        /// the bound RAMSection1Start equals the bank size.
        /// </summary>
        public void WriteByteToRAMBank(int bank, int position, byte value)
        {
            if (position >= 0 && position < RAMSection1Start)
            {
                RAMBank[bank][position] = value;
            }
        }

        /// <summary>
        /// Writes the low byte first. The high byte's address is masked to 16 bits, so writing at
        /// 0xFFFF puts the high byte at address 0, which WriteByte stores only when RAM is paged
        /// into the bottom section.
        /// </summary>
        public void WriteDouble(int position, int value)
        {
            WriteByte(position, (byte)BitOps.LowByte(value));
            WriteByte((position + 1) & 0xFFFF, (byte)BitOps.HighByte(value));
        }

        /// <summary>
        /// Each byte goes through WriteByte and so follows the current paging. The return value is
        /// the address just past the block: a 3-byte block at 0x8000 returns 0x8003. Bytes that
        /// would fall at 0x10000 or above are dropped.
        /// </summary>
        public int WriteDataBlock(byte[] dataBlock, int startAddress)
        {
            for (var j = 0; j < dataBlock.Length; j++)
            {
                WriteByte(startAddress + j, dataBlock[j]);
            }

            return startAddress + dataBlock.Length;
        }

        /// <summary>
        /// Updates only RAM symbol arrays. Addresses from 0xC000 up go to the bank mapped in
        /// section 3.
        /// </summary>
        public void AttachSymbol(int position, string text)
        {
            if (position >= RAMSection1Start && position < RAMSection2Start)
            {
                RAMBankSymbols[Section1BankIndex][position - RAMSection1Start] = text;
            }
            else if (position >= RAMSection2Start && position < RAMSection3Start)
            {
                RAMBankSymbols[Section2BankIndex][position - RAMSection2Start] = text;
            }
            else
            {
                RAMBankSymbols[Section3BankIndex][position - RAMSection3Start] = text;
            }
        }

        /// <summary>
        /// Returns the live array, so changes made through it alter emulated memory.
        /// </summary>
        public byte[] GetBank(int bankIndex)
        {
            return RAMBank[bankIndex];
        }

        /// <summary>
        /// Copies exactly 16K from arrayData, starting at startPos, over the whole bank, so
        /// arrayData must hold at least startPos + 16384 bytes.
        /// </summary>
        public void LoadBank(int bankIndex, byte[] arrayData, int startPos)
        {
            for (var i = 0; i < MemoryBankSize; i++)
            {
                RAMBank[bankIndex][i] = arrayData[startPos + i];
            }
        }

        /// <summary>
        /// Fills 0x4000 to 0xFFFF through WriteByte, so the 48K lands in whichever banks are
        /// currently mapped to sections 1 to 3.
        /// </summary>
        public void LoadRam(byte[] arrayData, int offset)
        {
            for (var i = 0; i < PagedRamSize; i++) //48K RAM
            {
                WriteByte(RAMSection1Start + i, arrayData[i + offset]);
            }
        }

        /// <summary>
        /// With the constructor's defaults this returns "ROM 0/RAM 5/RAM 2/RAM 0".
        /// </summary>
        public string MemoryMap()
        {
            string banks;

            if (Plus2APagingMode == 1)
            {
                banks = "RAM " + Section0BankIndex;
            }
            else if (RomBankIndex < 4)
            {
                banks = "ROM " + RomBankIndex;
            }
            else if (RomBankIndex == 4)
            {
                banks = "TD-DOS ROM";
            }
            else
            {
                banks = "Unknown ROM";
            }

            banks = banks + "/RAM " + Section1BankIndex;
            banks = banks + "/RAM " + Section2BankIndex;
            banks = banks + "/RAM " + Section3BankIndex;
            return banks;
        }
    }
}
