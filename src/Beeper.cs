namespace SP48
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The ULA's beeper: port 0xFE bit 4 as a wave, in AYSignal's format so the two mix.
    /// </summary>
    public class Beeper : NAudio.Wave.WaveProvider32
    {
        /// <summary>
        /// Sample rate, samples per second (as AYSignal).
        /// </summary>
        private const int SampleRate = 17734 * 10;

        /// <summary>
        /// T-States per sample of generated sound (as AYSignal).
        /// </summary>
        private const int TStatesPerSample = 20;

        /// <summary>
        /// Number of channels in WAV output (as AYSignal).
        /// </summary>
        private const int Channels = 2;

        /// <summary>
        /// Sample value while bit 4 is set.
        /// </summary>
        private const float Amplitude = 0.25f;

        private readonly TStateCounter _tStateCounter;

        /// <summary>
        /// Bit 4 changes of this frame: sample number and new level.
        /// </summary>
        private readonly List<(int SampleNumber, bool Level)> _levelChanges = new List<(int, bool)>();

        private int _nextReadPos;
        private int _currentSampleNumber;
        private bool _level;

        /// <summary>
        /// Creates the beeper, ticked by the frame timer; BeeperOn stays false until the Controller sets it.
        /// </summary>
        public Beeper(TStateCounter tStateCounter, Multimedia.Timer timer)
        {
            _tStateCounter = tStateCounter;
            SetWaveFormat(SampleRate, Channels);
            timer.Tick += NewFrame;
        }

        /// <summary>
        /// Reads the next samples, both channels alike, each at the level bit 4 had at its time in the frame.
        /// </summary>
        public override int Read(float[] buffer, int offset, int sampleCount)
        {
            lock (_levelChanges)
            {
                for (int n = 0; n < sampleCount; n += Channels)
                {
                    while (_nextReadPos < _levelChanges.Count
                        && _currentSampleNumber >= _levelChanges[_nextReadPos].SampleNumber)
                    {
                        _level = _levelChanges[_nextReadPos].Level;
                        _nextReadPos++;
                    }

                    float sample = _level ? Amplitude : 0.0f;
                    buffer[offset + n] = sample;
                    buffer[offset + n + 1] = sample;
                    _currentSampleNumber++;
                }
            }

            return sampleCount;
        }

        /// <summary>
        /// Beeper sound wanted (OutPort calls ProcessBeeper only then).
        /// </summary>
        public bool BeeperOn { get; set; }

        /// <summary>
        /// Takes an OUT to port 0xFE: bit 4 is the speaker, placed by the frame's T-states.
        /// </summary>
        public void ProcessBeeper(int value, long totalTStates, byte borderColour)
        {
            lock (_levelChanges)
            {
                _levelChanges.Add((_tStateCounter.FrameTStates / TStatesPerSample, BitOps.CheckBit(value, 4)));
            }
        }

        /// <summary>
        /// On the timer's tick: takes this frame's last level and starts the next frame at sample 0.
        /// </summary>
        private void NewFrame(object sender, EventArgs e)
        {
            lock (_levelChanges)
            {
                if (_levelChanges.Count > 0)
                {
                    _level = _levelChanges[_levelChanges.Count - 1].Level;
                }

                _levelChanges.Clear();
                _nextReadPos = 0;
                _currentSampleNumber = 0;
            }
        }
    }
}
