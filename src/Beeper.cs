namespace SP48
{
    // Shell until the sound issue lands.
    public class Beeper
    {
        public bool BeeperOn { get; set; }

        public void ProcessBeeper(int value, long totalTStates, byte borderColour)
        {
        }
    }
}
