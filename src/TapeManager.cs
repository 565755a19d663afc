/*
 * Turns a loaded tape image into a timed square wave on an input port's ear bit, which is set to 0
 * or 64. Opening a file chooses a parser from the last three characters of its path.
 * ProcessTapeData is then called with elapsed T-states. It counts the pulses of the current
 * signal, steps through the tape's signal list, and sets or flips EarInput. The play, pause,
 * rewind and skip methods share the position, the counters and the state flags, and raise
 * TapeStatusChange; moving into a new block raises TapeProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SP48
{
    public class TapeManager
    {
        private InPort _inPort;
        private Tape _tape;
        /// <summary>
        /// T-states spent in the current pulse; set back to 0 each time it reaches
        /// CurrentPulseLength.
        /// </summary>
        private uint _pulseDurationCounter;
        /// <summary>
        /// Pulses finished in the current signal; when it reaches CurrentPulseRepetitions, the tape
        /// position moves on by one signal.
        /// </summary>
        private uint _pulseCounter;
        private TapeSignal _currentSignal;

        public TapeManager(InPort inPort)
        {
            _inPort = inPort;
            IsTapePauseHandled = true;
            NewTape();
        }

        public event EventHandler TapeProgress;
        public event EventHandler TapeStatusChange;

        public int CurrentTapePosition { get; set; }
        public uint CurrentPulseRepetitions { get; set; }
        public uint CurrentPulseLength { get; set; }
        public bool CurentSignalIsLeader { get; set; }
        public int CurrentBlockIndex { get; set; }
        public TapeBlock CurrentBlock { get { return _tape.TapeListing[CurrentBlockIndex]; } }
        public TapeBlock NextBlock
        {
            get
            {
                // Until the position passes the current block's start, the current block counts as
                // next. After that it is the following block, or null at the last block.
                if (CurrentTapePosition <= CurrentBlock.StartPosition)
                {
                    return CurrentBlock;
                }
                else
                {
                    if (CurrentBlockIndex < _tape.TapeListing.Count - 1)
                    {
                        return _tape.TapeListing[CurrentBlockIndex + 1];
                    }
                    return null;
                }
            }
        }

        public bool IsTapeEmpty
        {
            get
            {
                if (TapeContent.Length == 0)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsTapePlaying { get; set; }
        public bool IsTapePauseHandled { get; set; }
        public bool IsRecording { get; set; }
        public bool IsOnBlockStart { get; set; }
        public bool IsManuallyPaused { get; set; }
        public bool IsSpeedLoading { get; set; }
        public bool IsOpening { get; set; }
        public List<TapeBlock> TapeListing
        {
            get
            {
                if (_tape != null)
                {
                    return _tape.TapeListing;
                }
                return null;
            }
        }

        public string FilePath { get; set; }
        public string FileName
        {
            get
            {
                return FileIO.GetFileName(FilePath);
            }
        }

        public string FileType
        {
            get
            {
                if (FileName != null)
                {
                    // Uppercased last three characters of the name, so "game.tzx" gives "TZX";
                    // with no name, "TAP" is returned.
                    return FileName.Substring(FileName.Length - 3).ToUpper();
                }
                else
                {
                    return "TAP";
                }
            }
        }
        public byte[] TapeContent { get; set; }

        /// <summary>
        /// Swaps the port that later level changes are written to.
        /// </summary>
        public void UpdateInPort(InPort inPort)
        {
            _inPort = inPort;
        }
        public bool ChooseAndOpenTapeFile()
        {
            var file = FileIO.OpenFile("Tape files | *.tap;*.tzx;*.pzx");
            return OpenTape(file);
        }

        /// <summary>
        /// Uses an empty TAPTape so _tape is never null, then rewinds, which raises
        /// TapeStatusChange.
        /// </summary>
        public void NewTape()
        {
            TapeContent = new byte[0];
            _tape = new TAPTape(TapeContent);
            FilePath = null;
            IsRecording = false;
            RewindTape(0);
        }

        public bool OpenTape(string file)
        {
            if (File.Exists(file))
            {
                PauseTape();
                IsOpening = true;
                FilePath = file;
                // An unknown extension falls through to an empty TAPTape, which fails the
                // empty-listing check below.
                var fileType = file.Substring(file.Length - 3).ToUpper();

                TapeContent = FileIO.ReadBinaryFile(file);

                if (fileType == "TAP")
                {
                    _tape = new TAPTape(TapeContent);
                }
                else if (fileType == "TZX")
                {
                    _tape = new TZXTape(TapeContent);
                }
                else if (fileType == "PZX")
                {
                    _tape = new PZXTape(TapeContent);
                }
                else
                {
                    _tape = new TAPTape(new byte[0]);
                }

                // No blocks were parsed, so the manager falls back to a blank tape and reports
                // failure.
                if (_tape.TapeListing.Count == 0)
                {
                    IsOpening = false;
                    NewTape();
                    return false;
                }

                IsOpening = false;
                IsRecording = false;
                RewindTape(0);
                return true;
            }

            return false;
        }

        public void RefreshTapeContent()
        {
            // Content is reparsed as TAP whatever format it was first opened as.
            _tape = new TAPTape(TapeContent);
            IsRecording = true;
            OnTapeStatusChange(EventArgs.Empty);
        }

        public void RewindTape(int blockIndex)
        {
            CurrentBlockIndex = blockIndex;
            if (CurrentBlockIndex == 0)
            {
                // The position is one before the wanted signal, because ProcessTapeData increments
                // it before reading. With -1, the first advance reads signal 0; a block starting
                // at 120 gets 119.
                CurrentTapePosition = -1;
            }
            else
            {
                CurrentTapePosition = _tape.TapeListing[CurrentBlockIndex].StartPosition - 1;
            }
            IsTapePlaying = false;
            IsTapePauseHandled = false;
            IsOnBlockStart = true;

            OnTapeStatusChange(EventArgs.Empty);

            _pulseCounter = 0;
            _pulseDurationCounter = 0;
            CurrentPulseLength = 0;
            // With repetitions and length at 0, the next ProcessTapeData call passes both checks
            // at once and loads the signal at the new position.
            CurrentPulseRepetitions = 0;
        }

        public void ResetEarInput()
        {
            _inPort.EarInput = 0;
        }
        public void PlayTape(bool setAudioToLow)
        {
            // Starting from a low level makes the first toggle a rising edge.
            if (setAudioToLow)
            {
                _inPort.EarInput = 0;
            }
            IsTapePlaying = true;
            IsOnBlockStart = false;
            IsManuallyPaused = false;
            IsRecording = false;
            IsSpeedLoading = false;

            OnTapeStatusChange(EventArgs.Empty);
        }
        public void PauseTape()
        {
            IsTapePlaying = false;
            IsTapePauseHandled = false;
            OnTapeStatusChange(EventArgs.Empty);
        }

        public void ManuallyPauseTape()
        {
            IsTapePlaying = false;
            IsTapePauseHandled = false;
            IsManuallyPaused = true;
            OnTapeStatusChange(EventArgs.Empty);
        }

        public void ProcessTapeData(uint elapsedTStates)
        {
            // Prefix increment: the index moves to the following block before TapeProgress is
            // raised.
            if (NextBlock != null && CurrentTapePosition > NextBlock.StartPosition)
            {
                SelectTapeBlock(++CurrentBlockIndex);
            }

            _pulseDurationCounter += elapsedTStates;

            if (_pulseDurationCounter >= CurrentPulseLength)
            {
                // Excess T-states beyond the pulse length are dropped, not carried into the next
                // pulse. With length 1000 and 1200 elapsed, the next pulse starts from 0.
                _pulseDurationCounter = 0;

                _pulseCounter++;
                if (_pulseCounter >= CurrentPulseRepetitions)
                {
                    // With 4 repetitions, four pulse periods pass before the position advances to
                    // the next signal.
                    CurrentTapePosition++;
                    if (CurrentTapePosition < _tape.Signals.Count)
                    {
                        _currentSignal = _tape.Signals[CurrentTapePosition];
                        CurrentPulseRepetitions = _currentSignal.NumberOfPulses;
                        CurrentPulseLength = _currentSignal.PulseLength;
                        CurentSignalIsLeader = _currentSignal.IsLeader;
                        _pulseCounter = 0;
                    }
                    else
                    {
                        // Past the last signal the tape rewinds and stops. _currentSignal still
                        // holds the last signal, so the level checks below use its flags.
                        RewindTape(0);
                    }
                }

                // Pause and ForceLow drive the level to 0, and ForceHigh drives it to 64.
                // Otherwise the level flips once per pulse, making the edges.
                if (_currentSignal.Pause)
                {
                    _inPort.EarInput = 0;
                }
                else if (_currentSignal.ForceHigh)
                {
                    _inPort.EarInput = 64;
                }
                else if (_currentSignal.ForceLow)
                {
                    _inPort.EarInput = 0;
                }
                else
                {
                    ToggleInPort();
                }

                // The level for this pulse is already set when StopTape pauses playback.
                if (_currentSignal.StopTape)
                {
                    PauseTape();
                }
            }
        }
        public void SkipSignal()
        {
            // Leaves at most 80 more pulses in the current signal, rounded so the total is even.
            // With counter 10 and 5000 repetitions, the total becomes 90; with counter 11 it
            // becomes 91, then 92.
            if (CurrentPulseRepetitions > _pulseCounter + 80)
            {
                CurrentPulseRepetitions = _pulseCounter + 80;
                if ((CurrentPulseRepetitions % 2) != 0)
                {
                    CurrentPulseRepetitions = CurrentPulseRepetitions + 1;
                }
            }
        }
        public void GoToEndOfBlock(int targetBlock)
        {
            if (targetBlock >= 0 && targetBlock < _tape.TapeListing.Count - 1)
            {
                SelectTapeBlock(targetBlock);
                // The position goes to the block's last signal, so the next advance enters the
                // following block. The pulse counters are not reset, so the current signal first
                // runs out its remaining pulses. The last block, or any index out of range,
                // rewinds instead.
                CurrentTapePosition = CurrentBlock.StartPosition + CurrentBlock.NumberOfPulses - 1;
            }
            else
            {
                RewindTape(0);
            }
        }
        public void ToggleInPort()
        {
            // Any value other than 64 becomes 64, so EarInput settles on 0 or 64.
            if (_inPort.EarInput == 64)
            {
                _inPort.EarInput = 0;
            }
            else
            {
                _inPort.EarInput = 64;
            }
        }
        protected virtual void OnTapeProgress(EventArgs e)
        {
            TapeProgress?.Invoke(this, e);
        }

        protected virtual void OnTapeStatusChange(EventArgs e)
        {
            TapeStatusChange?.Invoke(this, e);
        }
        private void SelectTapeBlock(int blockIndex)
        {
            // Only the index changes and TapeProgress is raised; the tape position is left as it
            // is.
            CurrentBlockIndex = blockIndex;
            OnTapeProgress(EventArgs.Empty);
        }
    }
}
