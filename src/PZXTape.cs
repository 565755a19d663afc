/*
 * Turns a PZX image into TapeSignal pulses and TapeListing entries, one tagged block at a time.
 * Each block's pulses start with StartBlock, which fixes the level of the first pulse, and go
 * through AddPulses, which tracks the level and merges equal runs. PULS pulses directly before a
 * DATA block are counted in that block's listing entry.
 */
using System.Text;

namespace SP48
{
    /// <summary>
    /// A PZX tape: PZXT, PULS, DATA, PAUS, BRWS and STOP blocks turned into signals; other blocks are skipped.
    /// </summary>
    public class PZXTape : Tape
    {
        private int _level;
        private bool _forceLevel;

        public PZXTape(byte[] fileContent) : base(fileContent)
        {
        }

        protected override void ProcessTape()
        {
            // the pulses of PULS blocks just before a DATA block (its pilot and sync) belong to its listing entry
            int pilotStart = -1;

            // Each block has a four-byte tag and a four-byte body length. The loop stops when a
            // full header no longer fits, and the offsets read below count from the body start.
            while (_fileContentIndex + 8 <= _fileContent.Length)
            {
                string tag = Encoding.ASCII.GetString(_fileContent, _fileContentIndex, 4);
                int blockEnd = _fileContentIndex + 8 + GetDoubleWord(4);
                _fileContentIndex += 8;

                int tempTapeListingIndex = _tapeListingIndex;

                switch (tag)
                {
                    case "PULS":
                        if (pilotStart < 0) pilotStart = Signals.Count;
                        StartBlock(0);
                        while (_fileContentIndex < blockEnd)
                        {
                            uint count = 1;
                            uint duration = GetWord(0);
                            _fileContentIndex += 2;
                            // A first word above 0x8000 holds a repeat count in its low 15 bits,
                            // and the duration follows it. A duration word with bit 15 set takes
                            // the next word as its low half. Example: 0x8002 then 0x0898 gives two
                            // pulses of 2200.
                            if (duration > 0x8000)
                            {
                                count = duration & 0x7FFF;
                                duration = GetWord(0);
                                _fileContentIndex += 2;
                            }
                            if (duration >= 0x8000)
                            {
                                duration = ((duration & 0x7FFF) << 16) + GetWord(0);
                                _fileContentIndex += 2;
                            }
                            AddPulses(count, duration);
                        }
                        break;

                    case "DATA":
                        // The body holds the bit count (its bit 31 is the initial level), the tail
                        // pulse word at 4, p0 and p1 at 6 and 7, then p0 and p1 pulse words, then
                        // the data.
                        int bits = GetDoubleWord(0) & 0x7FFFFFFF;
                        int p0 = GetByte(6);
                        int p1 = GetByte(7);
                        int dataOffset = 8 + 2 * (p0 + p1);

                        // as in a TAP file, the data begins two bytes after the index handed over
                        UpdateTapeListing((bits + 7) / 8, _fileContentIndex, dataOffset - 2, _tapeListingIndex, pilotStart < 0 ? Signals.Count : pilotStart);
                        _tapeListingIndex++;

                        StartBlock((GetDoubleWord(0) >> 31) & 1);
                        for (int i = 0; i < bits; i++)
                        {
                            // Bits are read most significant first. A 1 plays the p1 sequence and
                            // a 0 the p0 sequence, and the tail pulse follows the last bit.
                            bool one = (GetByte(dataOffset + i / 8) & (0x80 >> (i % 8))) != 0;
                            int sequence = one ? 8 + 2 * p0 : 8;
                            for (int j = 0; j < (one ? p1 : p0); j++)
                            {
                                AddPulses(1, GetWord(sequence + 2 * j));
                            }
                        }
                        AddPulses(1, GetWord(4));
                        break;

                    case "PAUS":
                        StartBlock((GetDoubleWord(0) >> 31) & 1);
                        AddPulses(1, (uint)(GetDoubleWord(0) & 0x7FFFFFFF));
                        break;

                    case "BRWS":
                        TapeListing.Add(new TapeBlock
                        {
                            FileName = Encoding.UTF8.GetString(_fileContent, _fileContentIndex, blockEnd - _fileContentIndex),
                            StartPosition = Signals.Count,
                            Index = _tapeListingIndex
                        });
                        _tapeListingIndex++;
                        break;

                    case "STOP":
                        Signals.Add(new TapeSignal { NumberOfPulses = 0, PulseLength = 0, StopTape = true });
                        break;
                }

                // Only PULS blocks that come right before a DATA block count as its pilot, so any
                // other block resets the start.
                if (tag != "PULS") pilotStart = -1;
                // An entry added by this block spans from its start position to the signals now
                // present, including any PULS pulses before it.
                if (tempTapeListingIndex != _tapeListingIndex) TapeListing[_tapeListingIndex - 1].NumberOfPulses = Signals.Count - TapeListing[_tapeListingIndex - 1].StartPosition;

                // Jumping to the declared end skips unknown blocks and any body bytes left unread.
                _fileContentIndex = blockEnd;
            }
        }

        // Each block sets the level of its first pulse (0 low, 1 high); the level changes after every pulse.
        private void StartBlock(int level)
        {
            _level = level;
            _forceLevel = true;
        }

        private void AddPulses(uint count, uint length)
        {
            if (length > 0 && _forceLevel)
            {
                Signals.Add(new TapeSignal { NumberOfPulses = 1, PulseLength = length, ForceHigh = _level == 1, ForceLow = _level == 0 });
                _forceLevel = false;
                _level ^= 1;
                count--;
            }

            // Only the parity of the remaining pulses changes the level. For example, 3 pulses
            // starting low leave the next pulse high.
            _level ^= (int)(count % 2);

            // a zero pulse takes no time: the pulse after it is set to the level it leaves
            if (length == 0) _forceLevel |= count % 2 == 1;
            else if (count > 0)
            {
                var last = Signals[Signals.Count - 1];
                // A run of the same length as an unforced previous signal is added to that
                // signal's count instead of being appended.
                if (!last.ForceHigh && !last.ForceLow && last.PulseLength == length) last.NumberOfPulses += count;
                else Signals.Add(new TapeSignal { NumberOfPulses = count, PulseLength = length, IsLeader = count > 1 });
            }
        }
    }
}
