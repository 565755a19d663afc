/*
 * Shared base for tape-image parsers that turn a file into a list of timed pulse entries plus a
 * listing of the blocks found. The constructor stores the bytes, creates both lists and calls the
 * derived ProcessTape, so the tape is fully parsed when construction finishes. Derived parsers
 * move _fileContentIndex through the file and read little-endian fields relative to it. They
 * record each block with UpdateTapeListing before its pulses, so its StartPosition is correct,
 * then build the pulses with ApplyLeaderAndSyncPulses, ConvertBlockData and AddPause. Pulse
 * lengths are in T-states, the unit AddPause produces from milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SP48
{
    public abstract class Tape
    {
        protected byte[] _fileContent;
        /// <summary>
        /// Offset from the index passed to UpdateTapeListing to a point two bytes before the
        /// block's flag byte; derived types may pass other values.
        /// </summary>
        protected const int DataIndexAdjustment = 0;
        /// <summary>
        /// Leader pulse counts: header blocks get the longer leader and every other block gets the
        /// shorter one.
        /// </summary>
        protected const int HeaderLeaderPulses = 8063;
        protected const int DataLeaderPulses = 3223;
        protected const int LeaderPulseLength = 2168;
        protected const int FirstSyncPulseLength = 667;
        protected const int SecondSyncPulseLength = 735;
        protected const int ZeroBitPulseLength = 855;
        protected const int OneBitPulseLength = 1710;
        protected const int TStatesPerMilliSecond = 3500;
        /// <summary>
        /// Current read position in _fileContent; GetByte, GetWord and the longer readers are all
        /// relative to it.
        /// </summary>
        protected int _fileContentIndex;
        /// <summary>
        /// Number of listing entries made so far, which is also the Index given to the next entry.
        /// </summary>
        protected int _tapeListingIndex;
        protected int _blockLength;


    
        public Tape(byte[] fileContent)
        {
            _fileContent = fileContent;
            TapeListing = new List<TapeBlock>();
            Signals = new List<TapeSignal>();
            ProcessTape();
        }

        protected abstract void ProcessTape();

        /// <summary>
        /// Adds one listing entry for the block whose flag byte is at fileContentIndex +
        /// dataIndexAdjustment + 2. It shows an error and returns false when the block would end
        /// past the file. A flag of 0 with a length of 19 is decoded as a header; anything else
        /// becomes a data entry.
        /// </summary>
        protected bool UpdateTapeListing(int blockLength, int fileContentIndex, int dataIndexAdjustment, int tapeListingIndex, int signalIndex)
        {
            if (fileContentIndex + dataIndexAdjustment + 2 + blockLength > _fileContent.Length)
            {
                FileError();
                return false;
            }

            // next block could be data
            var dataIndex = fileContentIndex + dataIndexAdjustment;

            // Past the end of the file the flag is taken as 255, which forces the data path.
            var blockType = 0;
            if (dataIndex + 2 < _fileContent.Length) blockType = _fileContent[dataIndex + 2];
            else blockType = 255;

            if (blockType == 0 && blockLength == 19)
            {
                TapeBlock.BlockType itemBlockType;
                // The type byte follows the flag. Values 0 to 3 map to the four header kinds and
                // anything else to Unassigned.
                switch (_fileContent[dataIndex + 3])
                {
                    case 0:
                        itemBlockType = TapeBlock.BlockType.Program_header;
                        break;
                    case 1:
                        itemBlockType = TapeBlock.BlockType.Number_array_header;
                        break;
                    case 2:
                        itemBlockType = TapeBlock.BlockType.Character_array_header;
                        break;
                    case 3:
                        itemBlockType = TapeBlock.BlockType.Code_header;
                        break;
                    default:
                        itemBlockType = TapeBlock.BlockType.Unassigned;
                        break;
                }

                var fileName = string.Empty;
                // The ten bytes after the type byte are the name, each converted directly to a
                // char.
                for (int i = 0; i < 10; i++)
                {
                    int characterCode = _fileContent[dataIndex + 4 + i];
                    fileName += Convert.ToChar(characterCode).ToString();
                }

                // Seventeen bytes from the type byte onward: everything between the flag and the
                // checksum.
                byte[] headerContent = new byte[17];
                for (int i = 0; i < 17; i++)
                {
                    headerContent[i] = _fileContent[dataIndex + 3 + i];
                }

                // For a 19-byte block the checksum is the last byte, at dataIndex + 20.
                int checkSum = _fileContent[dataIndex + 20];


                TapeListing.Add(new TapeBlock
                {
                    FileName = fileName,
                    Type = itemBlockType,
                    StartPosition = signalIndex,
                    Index = tapeListingIndex,
                    BlockContent = headerContent,
                    IsHeaderless = false,
                    Checksum = checkSum,
                    BlockTypeNum = 0

                });

            }
            else
            {
                var start = 0;
                var offset = 0;

                // The content leaves out the flag and the checksum, so a 5-byte block copies 3
                // bytes starting after the flag. A block of 0 or 1 bytes copies that many bytes
                // starting at the flag.
                if (blockLength >= 2)
                {
                    start = blockLength - 2;
                    offset = 3;
                }
                else
                {
                    start = blockLength;
                    offset = 2;
                }

                var contentByte = new byte[start];
                for (int i = 0; i < start; i++)
                {
                    contentByte[i] = _fileContent[dataIndex + offset + i];
                }

                bool isHeaderless = false;
                // A data block that directly follows another data block had no header of its own.
                if (tapeListingIndex > 0)
                    if (TapeListing[tapeListingIndex - 1].Type == TapeBlock.BlockType.Data_block) isHeaderless = true;

                // The checksum is the block's last byte: with blockLength 5 and the flag at
                // dataIndex + 2, it sits at dataIndex + 6.
                int checkSum = _fileContent[dataIndex + 1 + blockLength];

                TapeListing.Add(new TapeBlock
                {
                    Type = TapeBlock.BlockType.Data_block,
                    StartPosition = signalIndex,
                    Index = _tapeListingIndex,
                    BlockContent = contentByte,
                    IsHeaderless = isHeaderless,
                    Checksum = checkSum,
                    BlockTypeNum = blockType
                });
            }

            return true;
        }

        public List<TapeSignal>Signals { get; set; }

        public List<TapeBlock> TapeListing { get; set; }

        /// <summary>
        /// The leader is a single entry holding all its pulses and flagged IsLeader, followed by
        /// two single sync pulses.
        /// </summary>
        protected void ApplyLeaderAndSyncPulses(uint numberOfLeaderPulses, uint leaderPulseLength, uint firstSyncPulseLength, uint secondSyncPulseLength)
        {
            Signals.Add(new TapeSignal { NumberOfPulses = numberOfLeaderPulses, PulseLength = leaderPulseLength, IsLeader = true});
            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = firstSyncPulseLength});
            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = secondSyncPulseLength });
        }

        /// <summary>
        /// Emits bits most significant first, each as two pulses of the zero or one length. Every
        /// byte gives 8 bits except the last, which gives lastBits; for example, 0xA0 with lastBits
        /// 3 yields bits 1, 0, 1.
        /// </summary>
        protected void ConvertBlockData(int blockLength, int fileContentIndex, uint zeroBitPulseLength, uint oneBitPulseLength, int lastBits)
        {
            int value, num;

            for (int i = 0; i < blockLength; i++)
            {
                value = _fileContent[fileContentIndex + i];

                if (i == blockLength - 1) num = lastBits;
                else num = 8;

                for (int j = 0; j < num; j++)
                {
                    // Bit 7 decides the pulse length, then the value shifts left to bring the next
                    // bit up.
                    if ((value & 128) / 128 == 0) Signals.Add(new TapeSignal { NumberOfPulses = 2, PulseLength = zeroBitPulseLength});
                    else Signals.Add(new TapeSignal { NumberOfPulses = 2, PulseLength = oneBitPulseLength});
                    value <<= 1;
                }
            }
        }

        protected void AddPause(uint pauseLength)
        {
            // Converts milliseconds to T-states, so 1000 ms becomes 3,500,000. A zero pause adds
            // nothing.
            if (pauseLength > 0) Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = pauseLength * TStatesPerMilliSecond });
        }

        protected byte GetByte(int offset)
        {
            return _fileContent[_fileContentIndex + offset];
        }


        protected uint GetWord(int offset)
        {
            // Little-endian: bytes 0x34 0x12 give 0x1234.
            return (uint)_fileContent[_fileContentIndex + offset] + (uint)(256 * _fileContent[_fileContentIndex + 1 + offset]);
        }


        protected int GetLongWord(int offset)
        {
            // Three bytes, little-endian, for 24-bit length fields.
            return _fileContent[_fileContentIndex + offset] + (256 * _fileContent[_fileContentIndex + 1 + offset]) + (65536 * _fileContent[_fileContentIndex + 2 + offset]);
        }


        protected int GetDoubleWord(int offset)
        {
            return _fileContent[_fileContentIndex + offset] + (256 * _fileContent[_fileContentIndex + 1 + offset]) + (65536 * _fileContent[_fileContentIndex + 2 + offset]) + (16777216 * _fileContent[_fileContentIndex + 3 + offset]);
        }

        
        /// <summary>
        /// Shows the error dialog and returns true when value lies beyond the end of the file.
        /// </summary>
        protected bool CheckForEOF(int value)
        {
            if (value > _fileContent.Length)
            {
                FileError();
                return true;
            }
            return false;
        }


        protected void FileError()
        {
            // The dialog is modal, so the caller continues only after it is closed.
            WpfMessageBox.Show("SoftSpectrum 48", "File read error.", WpfMessageBoxType.Error);
        }

    }
}
