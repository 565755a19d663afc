namespace SP48
{
    // Shell until the sound issue lands.
    public class AYController
    {
        public AYController(UserSettings userSettings, TStateCounter tStateCounter, Multimedia.Timer timer)
        {
            Channels = new AYSignal[0];
        }

        /// <summary>
        /// Channels A, B and C.
        /// </summary>
        public AYSignal[] Channels { get; }

        public int Read()
        {
            return 0xFF;
        }

        public void SelectRegister(byte register)
        {
        }

        public void Write(byte value, long totalTStates)
        {
        }
    }
}
