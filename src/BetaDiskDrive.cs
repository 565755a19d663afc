namespace SP48
{
    // Shell until the disks issue lands.
    public class BetaDiskDrive
    {
        public bool DiskLoaded { get; set; }
        public int Track0Status { get; set; }
        public int IndexStatus { get; set; }
        public int CurrentTrack { get; set; }
        public int CurrentSector { get; set; }
        public int CurrentSide { get; set; }

        public void InsertDisk(byte[] image)
        {
        }

        public void EjectDisk()
        {
        }

        public byte ReadSector(int index)
        {
            return 0;
        }

        public void Restore()
        {
        }

        public void Seek(int track)
        {
        }

        public void Step()
        {
        }

        public void StepIn()
        {
        }

        public void StepOut()
        {
        }
    }
}
