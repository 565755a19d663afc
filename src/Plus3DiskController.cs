namespace SP48
{
    // Shell until the disks issue lands.
    public class Plus3DiskController
    {
        public int MainStatusRegister()
        {
            return 0x80;
        }

        public void ReceiveInput(int value)
        {
        }

        public int ReturnOutput()
        {
            return 0x80;
        }
    }
}
