using System.Collections.Generic;

namespace SP48
{
    /// <summary>
    /// +3 disk controller: a uPD765 at ports 0x2FFD (main status) and 0x3FFD (data) whose drives hold no disk.
    /// </summary>
    public class Plus3DiskController
    {
        // Main status register bits.
        private const int RequestForMaster = 0x80;
        private const int DataToProcessor = 0x40;
        private const int ControllerBusy = 0x10;

        // Status register 0 bits.
        private const int InvalidCommand = 0x80;
        private const int AbnormalTermination = 0x40;
        private const int SeekEnd = 0x20;
        private const int NotReady = 0x08;

        /// <summary>
        /// Bytes of each command by its code (the low five bits of its first byte); 0 for an invalid code.
        /// Read Track, Write Data, Read Data, Write Deleted, Read Deleted and the Scans take 9, Format 6.
        /// </summary>
        private static readonly int[] CommandLength =
        {
            0, 0, 9, 3, 2, 9, 9, 2, 1, 9, 2, 0, 9, 6, 0, 3,
            0, 9, 0, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, 9, 0, 0
        };

        private readonly List<int> _command = new List<int>();
        private readonly Queue<int> _result = new Queue<int>();

        /// <summary>
        /// Units whose Seek or Recalibrate has ended and waits for Sense Interrupt Status.
        /// </summary>
        private readonly Queue<int> _seekEnded = new Queue<int>();

        private int _dataRegister;

        /// <summary>
        /// Main status register (port 0x2FFD).
        /// </summary>
        public int MainStatusRegister()
        {
            if (_result.Count > 0)
            {
                return RequestForMaster | DataToProcessor | ControllerBusy;
            }

            int status = RequestForMaster | (_command.Count > 0 ? ControllerBusy : 0);

            foreach (int unit in _seekEnded)
            {
                status |= 1 << unit;
            }

            return status;
        }

        /// <summary>
        /// Takes a command byte written to port 0x3FFD.
        /// </summary>
        public void ReceiveInput(int value)
        {
            if (_result.Count > 0)
            {
                return;
            }

            _command.Add(value & 0xFF);
            int length = CommandLength[_command[0] & 0x1F];

            if (length == 0)
            {
                _command.Clear();
                _result.Enqueue(InvalidCommand);
            }
            else if (_command.Count == length)
            {
                Execute();
                _command.Clear();
            }
        }

        /// <summary>
        /// Gives the next result byte read from port 0x3FFD.
        /// </summary>
        public int ReturnOutput()
        {
            if (_result.Count > 0)
            {
                _dataRegister = _result.Dequeue();
            }

            return _dataRegister;
        }

        private void Execute()
        {
            int unit = _command.Count > 1 ? _command[1] & 3 : 0;
            int head = _command.Count > 1 ? (_command[1] >> 2) & 1 : 0;

            switch (_command[0] & 0x1F)
            {
                case 0x03: // Specify: step rate and head times; nothing to answer.
                    break;

                case 0x04: // Sense Drive Status: ST3 without Ready.
                    _result.Enqueue((head << 2) | unit);
                    break;

                case 0x07: // Recalibrate
                case 0x0F: // Seek: the empty drive ends it at once; the head stays.
                    _seekEnded.Enqueue(unit);
                    break;

                case 0x08: // Sense Interrupt Status: ST0 and present cylinder, or invalid with no seek ended.
                    if (_seekEnded.Count == 0)
                    {
                        _result.Enqueue(InvalidCommand);
                    }
                    else
                    {
                        _result.Enqueue(AbnormalTermination | SeekEnd | NotReady | _seekEnded.Dequeue());
                        _result.Enqueue(0);
                    }

                    break;

                default: // The disk commands end not ready: ST0, ST1, ST2, then C, H, R, N as given.
                    _result.Enqueue(AbnormalTermination | NotReady | (head << 2) | unit);
                    _result.Enqueue(0);
                    _result.Enqueue(0);

                    for (int i = 2; i < 6; i++)
                    {
                        _result.Enqueue(_command.Count == 9 ? _command[i] : 0);
                    }

                    break;
            }
        }
    }
}
