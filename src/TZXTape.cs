/*
 * Converts a TZX image into the pulse list and block listing kept by Tape. After a fixed ten-byte
 * header, the file is a sequence of items, each an ID byte followed by a body whose layout depends
 * on the ID. The loop reads the ID and advances past it; each case reads fields relative to the
 * new index and then steps over its body. Data items reuse the shared leader, bit-conversion and
 * pause helpers, loop items repeat signals already built, and text items add named listing
 * entries. A 500000 T-state pulse is appended once all items are read.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SP48
{
    public class TZXTape : Tape
    {
        /// <summary>
        /// Hides the base value because a standard-speed item has a two-byte pause field before its
        /// length. With 2, UpdateTapeListing finds the flag byte at the index plus 4.
        /// </summary>
        protected const int DataIndexAdjustment = 2;

        public TZXTape(byte[] fileContent) : base(fileContent)
        {       
        }

        protected override void ProcessTape()
        {
            if (_fileContent.Length == 0) return;
            uint pilotLength, firstSyncLength, secondSyncLength;
            uint zeroBitLength, oneBitLength;
            uint pilotPulses;
            int usedBitsInLastByte;
            uint pauseDuration;
            int loopCount = 0;
            int loopStartIndex = 0;

            // skip file header (name, major, minor)
            _fileContentIndex = 10;

            do
            {
                // An ID not listed in the switch advances the index only past this byte, so the
                // next byte is read as the following ID.
                int itemID = GetByte(0);
                _fileContentIndex++;

                //remember current tapelisting index so we can identify if a new item was added that needs updating
                int tempTapeListingIndex = _tapeListingIndex;

                switch (itemID)
                {
                    case 0x10:
                        // Standard-speed item: pause in milliseconds at 0, data length at 2, data
                        // from 4. A length of 19 selects header leader pulses and any other length
                        // selects data leader pulses; all other timings are the standard ones.
                        pauseDuration = GetWord(0);
                        _blockLength = (int)GetWord(2);

                        if (_blockLength == 19)
                        {
                            if (!UpdateTapeListing(_blockLength, _fileContentIndex, DataIndexAdjustment, _tapeListingIndex, Signals.Count)) return;
                            _tapeListingIndex++;

                            ApplyLeaderAndSyncPulses(HeaderLeaderPulses, LeaderPulseLength, FirstSyncPulseLength, SecondSyncPulseLength);
                        }
                        else
                        {
                            if (!UpdateTapeListing(_blockLength, _fileContentIndex, DataIndexAdjustment, _tapeListingIndex, Signals.Count)) return;
                            _tapeListingIndex++;

                            ApplyLeaderAndSyncPulses(DataLeaderPulses, LeaderPulseLength, FirstSyncPulseLength, SecondSyncPulseLength);
                        }

                        _fileContentIndex += 4;

                        ConvertBlockData(_blockLength, _fileContentIndex, ZeroBitPulseLength, OneBitPulseLength, 8);

                        AddPause(pauseDuration);

                        _fileContentIndex += _blockLength;

                        break;

                    case 0x11:
                        // Turbo item: every timing is read from the file. The length is three
                        // bytes at 15 and the data starts at 18, and the listing adjustment of 16
                        // puts the flag byte at the index plus 18.
                        pilotLength = GetWord(0);
                        firstSyncLength = GetWord(2);
                        secondSyncLength = GetWord(4);
                        zeroBitLength = GetWord(6);
                        oneBitLength = GetWord(8);
                        pilotPulses = GetWord(10);
                        // Only this many bits of the final byte are emitted; standard items pass
                        // 8.
                        usedBitsInLastByte = GetByte(12);
                        pauseDuration = GetWord(13);
                        _blockLength = GetLongWord(15);

                        if (!UpdateTapeListing(_blockLength, _fileContentIndex, 16, _tapeListingIndex, Signals.Count)) return;
                        _tapeListingIndex++;

                        ApplyLeaderAndSyncPulses(pilotPulses, pilotLength, firstSyncLength, secondSyncLength);

                        _fileContentIndex += 18;

                        ConvertBlockData(_blockLength, _fileContentIndex, zeroBitLength, oneBitLength, usedBitsInLastByte);

                        AddPause(pauseDuration);

                        _fileContentIndex += _blockLength;

                        break;

                    case 0x12:
                        // Pure tone: one signal entry whose pulse length comes from bytes 0 and 1
                        // and whose pulse count comes from bytes 2 and 3.
                        Signals.Add(new TapeSignal { NumberOfPulses = GetWord(2), PulseLength = GetWord(0) });
                        _fileContentIndex += 4;
                        break;

                    case 0x13:
                        // Pulse sequence: a count byte followed by that many words. The index
                        // moves two bytes per pulse, so GetWord(1) always reads the next word
                        // after the count byte, and the final increment steps over the count byte
                        // itself.
                        int numberOfPulses = GetByte(0);
                        for (int pulse = 0; pulse < numberOfPulses; pulse++)
                        {
                            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = GetWord(1) });
                            _fileContentIndex += 2;
                        }

                        _fileContentIndex++;
                        break;

                    case 0x14:
                        // Pure data: no leader or sync pulses and no listing entry, with data
                        // starting at 10, so this block appears only as signals.
                        zeroBitLength = GetWord(0);
                        oneBitLength = GetWord(2);
                        usedBitsInLastByte = GetByte(4);
                        pauseDuration = GetWord(5);
                        _blockLength = (int)GetWord(7);

                        _fileContentIndex += 10;

                        ConvertBlockData(_blockLength, _fileContentIndex, zeroBitLength, oneBitLength, usedBitsInLastByte);

                        AddPause(pauseDuration);

                        _fileContentIndex += _blockLength;
                        break;

                    case 0x20:
                        // A nonzero pause is split into one 1 ms pulse followed by the remainder
                        // marked Pause. For example, 500 ms gives 3500 T-states and then 499 ×
                        // 3500 = 1,746,500.
                        pauseDuration = GetWord(0);

                        if (pauseDuration > 0) 
                        {
                            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = TStatesPerMilliSecond });
                            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = pauseDuration * TStatesPerMilliSecond - TStatesPerMilliSecond, Pause = true});                         
                        }
                        else
                        {
                            // a 0 millesecond pause is a forced stop 
                            Signals.Add(new TapeSignal { NumberOfPulses = 0, PulseLength = 0, StopTape = true });                           
                        }

                        _fileContentIndex += 2;
                        break;

                    case 0x21: // Group start
                        // The group name becomes a listing entry with no block type; the skip
                        // below covers the length byte and the text.
                        UpdateTapeListingFromTZXTextItem();
                        _tapeListingIndex++;

                        _fileContentIndex = _fileContentIndex + GetByte(0) + 1;
                        break;

                    case 0x24: // Loop start
                        // Only one loop is tracked at a time: its repeat count and the signal
                        // index where its body begins.
                        loopCount = (int)GetWord(0);
                        loopStartIndex = Signals.Count;                       
                        _fileContentIndex += 2;
                        break;

                    case 0x25: // Loop end
                        // add each bit of signal (multiple times depending on loopcount)
                        var loopSignals = Signals.GetRange(loopStartIndex, Signals.Count - loopStartIndex);
                        for (int i = 0; i < loopCount - 1; i++)
                        {
                            Signals.AddRange(loopSignals);
                        }
                        break;

                    case 0x30: // Text Description
                        // A description is listed only once some block has been listed; the text
                        // is skipped either way.
                        if (_tapeListingIndex > 0)
                        {
                            UpdateTapeListingFromTZXTextItem();
                            _tapeListingIndex++;
                        }

                        _fileContentIndex = _fileContentIndex + GetByte(0) + 1;                        
                        break;

                    case 0x32:// Archive info
                        // Archive info has a two-byte length, which is skipped together with the
                        // length field itself.
                        _fileContentIndex = _fileContentIndex + (int)GetWord(0) + 2;
                        break;

                    case 0x33:// Hardware types
                        // Each hardware entry is three bytes and follows a one-byte count, so a
                        // count of 2 skips 7 bytes.
                        _fileContentIndex = _fileContentIndex + GetByte(0) * 3 + 1;
                        break;

                    case 0x35: // Custom info block
                        // Custom info: a 16-byte identifier, then a length field; the skip covers
                        // both and the body.
                        int customInfoLength = GetLongWord(16);

                        _fileContentIndex = _fileContentIndex + 16 + customInfoLength + 4;
                        break;

                    case 0x5A:// Glue block (from TZX splicer)                       
                        // The glue item's body is a fixed nine bytes.
                        _fileContentIndex = _fileContentIndex + 9;
                        break;
                }
              
                // If this item added a listing entry, the newest entry gets the number of signal
                // entries produced since its StartPosition.
                if(tempTapeListingIndex != _tapeListingIndex) TapeListing[_tapeListingIndex - 1].NumberOfPulses = Signals.Count - TapeListing[_tapeListingIndex - 1].StartPosition;
            }
            while (_fileContentIndex < _fileContent.Length);

            // add a final pause
            Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = 500000 });

            // Reads a length-prefixed text at the current index before the caller skips it,
            // converting each byte directly to a char. The new entry starts at the current signal
            // count and gets its pulse count from the check after the switch.
            void UpdateTapeListingFromTZXTextItem()
            {
                var text = string.Empty;
                int textLength = _fileContent[_fileContentIndex];
                for (int i = 0; i < textLength; i++)
                {
                    int characterCode = _fileContent[_fileContentIndex + 1 + i];
                    text += Convert.ToChar(characterCode).ToString();
                }

                TapeListing.Add(new TapeBlock
                {
                    FileName = text,
                    StartPosition = Signals.Count,
                    Index = _tapeListingIndex
                });
            }
        }
    }
}
