namespace SP48
{
    /// <summary>
    /// The machines, as numbered by UserSettings.HWMode.
    /// </summary>
    public enum HardwareType
    {
        Spectrum48 = 0,
        Spectrum128 = 1,
        SpectrumPlus2 = 2,
        SpectrumPlus2A = 3,
        SpectrumPlus3 = 4
    }

    /// <summary>
    /// ULAplus register groups: bits 7-6 of the value written to port 0xBF3B.
    /// </summary>
    public enum RegisterGroup
    {
        ColourPalette = 0,
        Mode = 1
    }
}
