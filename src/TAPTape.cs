/*
 * Turns a TAP image, a run of blocks each preceded by a two-byte little-endian length, into the
 * pulse list and block listing kept by Tape. For each block it records a listing entry, emits
 * leader and sync pulses and converts every data byte to bit pulses. It then adds a two-second gap
 * if more blocks follow and stores how many signal entries the block produced.
 */
using System;
using System.Windows;

namespace SP48
{
    public class TAPTape : Tape
    {


        public TAPTape(byte[] fileContent) : base(fileContent)
        {        
        }

        protected override void ProcessTape()
        {
            if (_fileContent.Length == 0) return;

            do
            {
                // Length bytes 0x13 0x00 give 19, which selects the longer header leader below.
                _blockLength = _fileContent[_fileContentIndex] + (256 * _fileContent[_fileContentIndex + 1]);
                // The entry is added before any pulses, so its StartPosition is the current signal
                // count. A block running past the end of the file shows an error and ends parsing.
                if (!UpdateTapeListing(_blockLength, _fileContentIndex, DataIndexAdjustment, _tapeListingIndex, Signals.Count)) return;
                _tapeListingIndex++;

                if (_blockLength == 19) ApplyLeaderAndSyncPulses(HeaderLeaderPulses, LeaderPulseLength, FirstSyncPulseLength, SecondSyncPulseLength);
                else ApplyLeaderAndSyncPulses(DataLeaderPulses, LeaderPulseLength, FirstSyncPulseLength, SecondSyncPulseLength);

                _fileContentIndex += 2;

                ConvertBlockData(_blockLength, _fileContentIndex, ZeroBitPulseLength, OneBitPulseLength, 8);
                _fileContentIndex += _blockLength;

                // The two 1000 ms pauses are added only when another block is still to come.
                if (_fileContentIndex < _fileContent.Length)
                {
                    AddPause(1000);
                    AddPause(1000);
                }

                TapeListing[_tapeListingIndex - 1].NumberOfPulses = Signals.Count - TapeListing[_tapeListingIndex - 1].StartPosition;
            }
            while (_fileContentIndex < _fileContent.Length);
        }
    }
}
