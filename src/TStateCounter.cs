/*
 * Counts Z80 T-states through each frame and works out memory and I/O contention delays from the
 * current position in the frame, for the selected hardware model. AddPeriods is the one place that
 * advances FrameTStates: it reports each advance to CRTBeamProgress listeners and marks the end of
 * a frame. ContendedMemoryDelay only returns a delay. ContendedIODelay applies its timing itself
 * through a series of AddPeriods calls, so each later delay is measured at the already advanced
 * T-state. Both delay calculators read FrameTStates, so the counter must be up to date before
 * either is called.
 */
namespace SP48
{
    public class TStateCounter
    {
        private readonly HardwareProperties _hardware;
        private readonly UserSettings _userSettings;
        /// <summary>
        /// While true, AddPeriods never sets FrameIsFinished; StartRZXPlayback sets it and
        /// StopRZXPlayback clears it.
        /// </summary>
        private bool _RZXActive;
        public TStateCounter(HardwareProperties hardwareProperties, UserSettings userSettings)
        {
            _hardware = hardwareProperties;
            _userSettings = userSettings;
        }
        /// <summary>
        /// AddPeriods raises this with the T-state before the advance and the number of T-states
        /// added. It is not raised on a debug instance or for amounts of zero or less.
        /// </summary>
        public event TStateCounterEventHandler CRTBeamProgress;

        /// <summary>
        /// Position within the current frame; it is compared with T_StatesPerFrame to end a frame
        /// and read by both delay calculators.
        /// </summary>
        public int FrameTStates { get; set; }
        public int FrameTStatesBeforeScreenUpdate { get; set; }
        public long TotalTStates { get; set; }
        public int TotalFrames { get; set; }
        /// <summary>
        /// AddPeriods sets this true once the frame length is reached; nothing in this class sets
        /// it back to false.
        /// </summary>
        public bool FrameIsFinished { get; set; }
        public int FetchCounter { get; set; }
        public bool DebugInstance { get; set; }
        /// <summary>
        /// Starts playback at a given frame position and resets FetchCounter. Frame-end detection
        /// in AddPeriods stays off until StopRZXPlayback is called.
        /// </summary>
        public void StartRZXPlayback(int firstTState)
        {
            FetchCounter = 0;
            _RZXActive = true;
            FrameTStates = firstTState;
        }
        public void StopRZXPlayback()
        {
            _RZXActive = false;
        }
        /// <summary>
        /// The event gets the value before the advance, so listeners see the span from FrameTStates
        /// to FrameTStates + add. TotalTStates and TotalFrames are not changed here.
        /// </summary>
        public void AddPeriods(int add)
        {
            // for debug instance, don't update CRT
            if (!DebugInstance && add > 0)
            {
                OnCRTBeamProgress(FrameTStates, add);
            }
            FrameTStates += add;
            // Uses >= so an instruction that overshoots the frame length still finishes the frame;
            // e.g. with frame length F, a value of F+3 finishes it and keeps the 3 extra T-states
            // in FrameTStates.
            if (!_RZXActive && (FrameTStates >= _hardware.T_StatesPerFrame))
            {
                FrameIsFinished = true;
            }
        }

        /// <summary>
        /// Returns the delay for a memory access without adding it to the counter.
        /// memorySection3BankIndex is the bank paged at 0xC000: on 128 and +2 an odd bank there is
        /// contended, on +2A and +3 banks 4 and up are. A HWMode outside the five cases gives 0.
        /// </summary>
        public int ContendedMemoryDelay(int address, int memorySection3BankIndex)
        {
            int contentionDelay = 0;

            switch (_userSettings.HWMode)
            {
                case (int)HardwareType.Spectrum48:
                    if ((address >= 0x4000) && (address <= 0x7fff))
                    {
                        contentionDelay = CalculateDelayULA();
                    }
                    break;
                case (int)HardwareType.Spectrum128:
                    if (((address >= 0x4000) && (address <= 0x7fff))
                        || ((address >= 0xc000) && (address <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                    {
                        contentionDelay = CalculateDelayULA();
                    }
                    break;
                case (int)HardwareType.SpectrumPlus2:
                    if (((address >= 0x4000) && (address <= 0x7fff))
                        || ((address >= 0xc000) && (address <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                    {
                        contentionDelay = CalculateDelayULA();
                    }
                    break;
                case (int)HardwareType.SpectrumPlus2A:
                    if (((address >= 0x4000) && (address <= 0x7fff))
                        || ((address >= 0xc000) && (address <= 0xffff) && (memorySection3BankIndex >= 4)))
                    {
                        contentionDelay = CalculateDelayAmstrad();
                    }
                    break;
                case (int)HardwareType.SpectrumPlus3:
                    if (((address >= 0x4000) && (address <= 0x7fff))
                        || ((address >= 0xc000) && (address <= 0xffff) && (memorySection3BankIndex >= 4)))
                    {
                        contentionDelay = CalculateDelayAmstrad();
                    }
                    break;
            }
            return contentionDelay;
        }
        /// <summary>
        /// Turns FrameTStates into a screen row and a column T-state, measured from the contention
        /// start shifted by the late-timing offset. A delay is given only inside the first 128
        /// column T-states of rows 0 to 191. Everywhere else, including before the contention
        /// start, the result is 0.
        /// </summary>
        private int CalculateDelayULA()
        {
            int contentionDelay = 0;

            int pixelTstart = FrameTStates - (_hardware.ContentionStart + _userSettings.LateTimingsOffset);
            int row = pixelTstart / _hardware.T_StatesPerScanline;
            int colTstate = pixelTstart - (row * _hardware.T_StatesPerScanline);

            if (pixelTstart >= 0 && row >= 0 && row <= 191 && colTstate < 128)
            {
                // (colTstate+1)/8 leaves a fraction that is an exact multiple of 1/8 in float, so
                // thousandths is one of 0, 125, ... 875 and its string matches a case. Over each
                // group of 8 T-states the delays run 6,5,4,3,2,1,0,0; e.g. colTstate 0 gives
                // 0.125, "125", delay 6, and colTstate 7 gives 1.0, "0", delay 0.
                float colPart = (colTstate + 1) / 8.0F;
                float thousandths = 1000 * (colPart - (int)colPart);

                switch (thousandths.ToString())
                {
                    case "125":
                        contentionDelay = 6;
                        break;

                    case "250":
                        contentionDelay = 5;
                        break;

                    case "375":
                        contentionDelay = 4;
                        break;

                    case "500":
                        contentionDelay = 3;
                        break;

                    case "625":
                        contentionDelay = 2;
                        break;

                    case "750":
                        contentionDelay = 1;
                        break;

                    case "875":
                        contentionDelay = 0;
                        break;

                    case "0":
                        contentionDelay = 0;
                        break;
                }
            }

            return contentionDelay;
        }
        /// <summary>
        /// Applies the same row and column test as CalculateDelayULA, but without the late-timing
        /// offset.
        /// </summary>
        private int CalculateDelayAmstrad()
        {
            int contentionDelay = 0;

            int pixelTstart = FrameTStates - (_hardware.ContentionStart);
            int row = pixelTstart / _hardware.T_StatesPerScanline;
            int colTstate = pixelTstart - (row * _hardware.T_StatesPerScanline);

            if (pixelTstart >= 0 && row >= 0 && row <= 191 && colTstate < 128)
            {
                float colPart = (colTstate + 1) / 8.0F;
                float thousandths = 1000 * (colPart - (int)colPart);

                // Uses the same fraction lookup with a different pattern: the 8 column T-states
                // give delays 1,0,7,6,5,4,3,2; e.g. colTstate 2 gives 0.375, delay 7.
                switch (thousandths.ToString())
                {
                    case "125":
                        contentionDelay = 1;
                        break;

                    case "250":
                        contentionDelay = 0;
                        break;

                    case "375":
                        contentionDelay = 7;
                        break;

                    case "500":
                        contentionDelay = 6;
                        break;

                    case "625":
                        contentionDelay = 5;
                        break;

                    case "750":
                        contentionDelay = 4;
                        break;

                    case "875":
                        contentionDelay = 3;
                        break;

                    case "0":
                        contentionDelay = 2;
                        break;
                }
            }
            return contentionDelay;
        }

        /// <summary>
        /// Advances the counter for a whole port access instead of returning a delay. The port
        /// number is checked against the same address ranges as memory, and bit 0 of its low byte
        /// picks the pattern. +2A and +3 always add a flat 4, and an unlisted HWMode adds nothing.
        /// </summary>
        public void ContendedIODelay(int portNumber, int memorySection3BankIndex)
        {
            // Odd port: a contended range gives four steps of delay+1, otherwise a flat 4. Each
            // AddPeriods call moves FrameTStates before the next CalculateDelayULA call, so the
            // four delays are sampled at successive positions; e.g. if they come out 6,0,0,0 the
            // access costs 7+1+1+1 = 10.
            if (BitOps.CheckBit(BitOps.LowByte(portNumber), 0))
            {
                switch (_userSettings.HWMode)
                {
                    case (int)HardwareType.Spectrum48:
                        if ((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                        }
                        else
                        {
                            AddPeriods(4);
                        }
                        break;
                    case (int)HardwareType.Spectrum128:
                        if (((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                            || ((portNumber >= 0xc000) && (portNumber <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                        }
                        else
                        {
                            AddPeriods(4);
                        }
                        break;
                    case (int)HardwareType.SpectrumPlus2:
                        if (((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                            || ((portNumber >= 0xc000) && (portNumber <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 1);
                        }
                        else
                        {
                            AddPeriods(4);
                        }
                        break;
                    case (int)HardwareType.SpectrumPlus2A:
                        AddPeriods(4);
                        break;
                    case (int)HardwareType.SpectrumPlus3:
                        AddPeriods(4);
                        break;
                }
            }
            else
            {
                // Even port: a contended range gives delay+1 then delay+3. Outside it, 1 plain
                // T-state comes first and then delay+3, so the second step is contention-checked
                // either way.
                switch (_userSettings.HWMode)
                {
                    case (int)HardwareType.Spectrum48:
                        if ((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        else
                        {
                            AddPeriods(1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        break;
                    case (int)HardwareType.Spectrum128:
                        if (((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                            || ((portNumber >= 0xc000) && (portNumber <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        else
                        {
                            AddPeriods(1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        break;
                    case (int)HardwareType.SpectrumPlus2:
                        if (((portNumber >= 0x4000) && (portNumber <= 0x7fff))
                            || ((portNumber >= 0xc000) && (portNumber <= 0xffff) && (BitOps.CheckBit(memorySection3BankIndex, 0))))
                        {
                            AddPeriods(CalculateDelayULA() + 1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        else
                        {
                            AddPeriods(1);
                            AddPeriods(CalculateDelayULA() + 3);
                        }
                        break;
                    case (int)HardwareType.SpectrumPlus2A:
                        AddPeriods(4);
                        break;
                    case (int)HardwareType.SpectrumPlus3:
                        AddPeriods(4);
                        break;
                }
            }
        }

        /// <summary>
        /// MemberwiseClone copies fields only. The copy shares the same HardwareProperties and
        /// UserSettings objects and the same CRTBeamProgress subscribers, while its counters are
        /// separate values.
        /// </summary>
        public TStateCounter DeepCopy()
        {
            return (TStateCounter)MemberwiseClone();
        }

        /// <summary>
        /// Checks for subscribers first, because invoking a null delegate would throw.
        /// </summary>
        protected virtual void OnCRTBeamProgress(int currentTState, int addedTStates)
        {
            if (CRTBeamProgress != null)
            {
                CRTBeamProgress(currentTState, addedTStates);
            }
        }
    }
}
