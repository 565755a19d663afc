/*
 * Holds a snapshot file's bytes and loads them into the emulated machine: Load stores the machine
 * parts in protected fields first, then calls the subclass's Process, which reads _snapshotArray
 * and writes to those parts, so Process must never run before Load.
 */
namespace SP48
{
    /// <summary>
    /// A snapshot file: read whole, then loaded into the machine's parts by the format's Process.
    /// </summary>
    public abstract class Snapshot
    {
        protected byte[] _snapshotArray;
        protected Z80 _z80;
        protected Memory _memory;
        protected OutPort _outPort;
        protected TStateCounter _tStateCounter;
        protected AYController _aYController;

        /// <summary>
        /// A missing file, or loadFile false, gives an empty array, so ValidFile becomes false and
        /// Load never calls Process.
        /// </summary>
        protected Snapshot(string file, bool loadFile)
            : this(loadFile && FileIO.FileExist(file) ? FileIO.ReadBinaryFile(file) : new byte[0], loadFile)
        {
        }

        protected Snapshot(byte[] fileArray, bool loadFile)
        {
            _snapshotArray = fileArray;
            ValidFile = fileArray.Length > 0;
        }

        public bool ValidFile { get; set; }

        public abstract int HardwareMode();

        /// <summary>
        /// Loads the snapshot into the machine's parts; false when the file isn't valid.
        /// </summary>
        public bool Load(Z80 z80, Memory memory, OutPort outPort, TStateCounter tStateCounter, AYController aYController)
        {
            _z80 = z80;
            _memory = memory;
            _outPort = outPort;
            _tStateCounter = tStateCounter;
            _aYController = aYController;

            if (ValidFile)
            {
                try
                {
                    Process();
                }
                catch (System.IndexOutOfRangeException)
                {
                    ValidFile = false;
                }
            }

            return ValidFile;
        }

        protected abstract void Process();

        protected void ArrangeMemoryBanks128(int port7ffd)
        {
            _outPort.HandlePort7FFD128K(port7ffd);
        }

        protected void ArrangeMemoryBanksPlus2A(int port1ffd, int port7ffd)
        {
            _outPort.HandlePort7FFDPlus2A(port7ffd);
            _outPort.HandlePort1FFDPlus2A(port1ffd);
        }
    }
}
