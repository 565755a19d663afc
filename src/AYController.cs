namespace SP48
{
    // Shell until the sound issue lands.
    public class AYController
    {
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
