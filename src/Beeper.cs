namespace SP48
{
    // Shell until the sound issue lands.
    public class Beeper : NAudio.Wave.WaveProvider32
    {
        public Beeper(TStateCounter tStateCounter, Multimedia.Timer timer)
        {
        }

        public override int Read(float[] buffer, int offset, int sampleCount)
        {
            return sampleCount;
        }

        public bool BeeperOn { get; set; }

        public void ProcessBeeper(int value, long totalTStates, byte borderColour)
        {
        }
    }
}
