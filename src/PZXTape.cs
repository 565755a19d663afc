namespace SP48
{
    // Shell until the tape issue lands.
    public class PZXTape : Tape
    {
        public PZXTape(byte[] fileContent) : base(fileContent)
        {
        }

        protected override void ProcessTape()
        {
        }
    }
}
