namespace SP48
{
    /// <summary>
    /// Timing figures of a hardware mode.
    /// </summary>
    public class HardwareProperties
    {
        public HardwareProperties(int hardwareMode)
        {
            switch (hardwareMode)
            {
                case (int)HardwareType.Spectrum48:
                    T_StatesPerFrame = 69888;
                    T_StatesPerScanline = 224;
                    ContentionStart = 14335;
                    FloatingBusStart = 14338;
                    break;
                case (int)HardwareType.Spectrum128:
                case (int)HardwareType.SpectrumPlus2:
                    T_StatesPerFrame = 70908;
                    T_StatesPerScanline = 228;
                    ContentionStart = 14361;
                    FloatingBusStart = 14364;
                    break;
                default:
                    // +2A/+3: the first contended T-state is 14365 (World of Spectrum FAQ, +3 hardware);
                    // the floating bus is read 3 T-states later, as on the other machines.
                    T_StatesPerFrame = 70908;
                    T_StatesPerScanline = 228;
                    ContentionStart = 14365;
                    FloatingBusStart = 14368;
                    break;
            }
        }

        public int T_StatesPerFrame { get; }
        public int T_StatesPerScanline { get; }
        public int ContentionStart { get; }
        public int FloatingBusStart { get; }
    }
}
