/*
 * Holds one tape output signal: pulse count and length, pause, forced high or low level, tape stop
 * and leader flags.
 */
namespace SP48
{
    public class TapeSignal
    {
        public uint NumberOfPulses { get; set; }
        public bool Pause { get; set; }
        public bool ForceHigh { get; set; }
        public bool ForceLow { get; set; }
        public uint PulseLength { get; set; }
        public bool StopTape { get; set; }
        public bool IsLeader { get; set; }
    }
}
