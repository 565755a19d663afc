namespace SP48
{
    /// <summary>
    /// Beta disk drive holding a TR-DOS .trd image: 16 sectors of 256 bytes a track side,
    /// sides interleaved (track 0 side 0, track 0 side 1, track 1 side 0, ...).
    /// </summary>
    public class BetaDiskDrive
    {
        /// <summary>
        /// Sectors on a track side.
        /// </summary>
        private const int SectorsPerTrack = 16;

        /// <summary>
        /// Bytes in a sector.
        /// </summary>
        private const int SectorSize = 256;

        /// <summary>
        /// Inserted .trd image; a .trd may stop after its last used track.
        /// </summary>
        private byte[] _image = new byte[0];

        /// <summary>
        /// Direction of the last step: 1 in (towards higher tracks), -1 out.
        /// </summary>
        private int _stepDirection = 1;

        /// <summary>
        /// True while a disk is in the drive.
        /// </summary>
        public bool DiskLoaded { get; private set; }

        /// <summary>
        /// 1 while the head is on track 0.
        /// </summary>
        public int Track0Status
        {
            get
            {
                return this.CurrentTrack == 0 ? 1 : 0;
            }
        }

        /// <summary>
        /// 1 after the index hole passed the head; the controller clears it when it reports it.
        /// </summary>
        public int IndexStatus { get; set; }

        /// <summary>
        /// Track under the head.
        /// </summary>
        public int CurrentTrack { get; set; }

        /// <summary>
        /// Sector to read, numbered from 1 as TR-DOS does.
        /// </summary>
        public int CurrentSector { get; set; }

        /// <summary>
        /// Disk side (0 or 1).
        /// </summary>
        public int CurrentSide { get; set; }

        /// <summary>
        /// Inserts a disk.
        /// </summary>
        /// <param name="image">The bytes of a .trd file.</param>
        public void InsertDisk(byte[] image)
        {
            this._image = image;
            this.DiskLoaded = true;
        }

        /// <summary>
        /// Ejects the disk.
        /// </summary>
        public void EjectDisk()
        {
            this._image = new byte[0];
            this.DiskLoaded = false;
            this.IndexStatus = 0;
        }

        /// <summary>
        /// Reads a byte of the current sector of the current track and side.
        /// </summary>
        /// <param name="index">Byte index in the sector (0 to 255).</param>
        /// <returns>The byte; 0 where the image holds no such sector.</returns>
        public byte ReadSector(int index)
        {
            int offset = (((this.CurrentTrack * 2 + this.CurrentSide) * SectorsPerTrack) + this.CurrentSector - 1) * SectorSize + index;

            if(this.CurrentSector < 1 || this.CurrentSector > SectorsPerTrack || offset >= this._image.Length)
            {
                return 0;
            }

            return this._image[offset];
        }

        /// <summary>
        /// Moves the head to track 0.
        /// </summary>
        public void Restore()
        {
            this.Seek(0);
        }

        /// <summary>
        /// Moves the head to a track; with a disk in, the index hole passes the head.
        /// </summary>
        /// <param name="track">Track number.</param>
        public void Seek(int track)
        {
            this.CurrentTrack = track;
            this.IndexStatus = this.DiskLoaded ? 1 : 0;
        }

        /// <summary>
        /// Steps the head one track in the direction of the last step, not past track 0.
        /// </summary>
        public void Step()
        {
            this.Seek(System.Math.Max(this.CurrentTrack + this._stepDirection, 0));
        }

        /// <summary>
        /// Steps the head one track in.
        /// </summary>
        public void StepIn()
        {
            this._stepDirection = 1;
            this.Step();
        }

        /// <summary>
        /// Steps the head one track out.
        /// </summary>
        public void StepOut()
        {
            this._stepDirection = -1;
            this.Step();
        }
    }
}
