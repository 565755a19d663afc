/*
 * Handles writes to I/O ports. Process decodes the port address with partial bit masks and drives
 * memory paging for the 128K, +2, +2A and +3 layouts, the AY sound chip, ULAplus, the +3 and Beta
 * disk controllers, the printer, the border colour and the beeper. The paging handlers write bank
 * indexes into Memory and record the last values sent to 7FFD, 1FFD and FFFD. Subscribers get
 * OutPortAddressed before decoding and OutCommandReceived with a device label afterwards.
 */
using System;
using System.Windows;
using SharpDX.DirectInput;

namespace SP48
{
    public class OutPort
    {
        private const int AmstradScreenBankSwitchDelay = 2;

        private readonly ULAplus _uLAplus;
        private readonly Plus3DiskController _plus3Disk;
        private readonly BetaDiskController _betaDisk;
        private readonly Beeper _beeper;
        private readonly Memory _memory;
        private readonly Printer _printer;
        private readonly AYController _aYController;
        private readonly UserSettings _userSettings;

        /// <summary>
        /// The bank chosen by the last 7FFD write on +2A and +3, kept so it can be restored when
        /// 1FFD returns to normal paging.
        /// </summary>
        private int _lastMemorySection3Bank;

        public OutPort(Memory memory, AYController aYController, Beeper beeper, ULAplus uLAplus, Plus3DiskController plus3Disk, BetaDiskController betaDisk, Printer printer, 
                        UserSettings userSettings)
        {
            _aYController = aYController;
            _memory = memory;
            _uLAplus = uLAplus;
            _plus3Disk = plus3Disk;
            _betaDisk = betaDisk;
            _beeper = beeper;
            _userSettings = userSettings;
            _printer = printer;
            BorderColour = 0;
        }

        public event OutCommandEventHandler OutCommandReceived;

        public event OutPortEventHandler OutPortAddressed;

        public byte BorderColour { get; set; }

        public byte LastOutTo1FFD { get; set; }

        public byte LastOutTo7FFD { get; set; }

        public byte LastOutToFFFD { get; set; }

        public void Process(int port, int value, long totalTStates)
        {
            OutPortAddressed(port);
            string function = string.Empty;

            // The first matching branch wins, and each mask tests only some address lines. 32770
            // is 0x8002, so this matches any port with A15 and A1 low, such as 0x7FFD, on 128K and
            // +2 unless paging is locked.
            if (((port & 32770) == 0) && !_memory.DisableMemoryPaging
                && ((_userSettings.HWMode == (int)HardwareType.Spectrum128) || (_userSettings.HWMode == (int)HardwareType.SpectrumPlus2)))
            {
                //128K OUT PORT
                function = "Memory paging";
                HandlePort7FFD128K(value);
            }
            else if (((port & 49154) == 16384) && !_memory.DisableMemoryPaging
                && ((_userSettings.HWMode == (int)HardwareType.SpectrumPlus2A) || (_userSettings.HWMode == (int)HardwareType.SpectrumPlus3)))
            {
                //+2A and +3
                function = "Memory paging";
                // Reached through mask 0xC002 equal to 0x4000, meaning A15 low, A14 high and A1
                // low.
                HandlePort7FFDPlus2A(value);
            }
            else if ((port & 61442) == 4096 && (!_memory.DisableMemoryPaging)
                && ((_userSettings.HWMode == (int)HardwareType.SpectrumPlus2A) || (_userSettings.HWMode == (int)HardwareType.SpectrumPlus3)))
            {
                //+3
                function = "+3 Memory paging";
                // Reached through mask 0xF002 equal to 0x1000, for example 0x1FFD.
                HandlePort1FFDPlus2A(value);
            }
            else if ((port & 49154) == 49152
                && ((_userSettings.HWMode > (int)HardwareType.Spectrum48) || _userSettings.AY48KToggle)) //128K, +2, +2A, +3
            {
                // Mask 0xC002 equal to 0xC000, for example 0xFFFD.
                function = "AY Select register";
                _aYController.SelectRegister((byte)value);
                LastOutToFFFD = (byte)value;
            }
            else if ((port & 32770) == 32768)
            {
                // Mask 0x8002 equal to 0x8000, for example 0xBFFD; this branch has no
                // hardware-mode check.
                function = "AY Write";
                _aYController.Write((byte)value, totalTStates);
            }
            else if (port == 48955) //Port BF3B
            {
                // 0xBF3B fails every mask test above because its A1 is set, so it gets this far.
                function = "ULAplus Select register";
                _uLAplus.SelectRegister((byte)value);
            }
            else if (port == 65339) //Port FF3B
            {
                function = "ULAplus Set register";
                _uLAplus.SetRegister((byte)value);
            }
            else if (port == 16381 & _userSettings.HWMode == (int)HardwareType.SpectrumPlus3)
            {
                function = "+3 Disk command";
                _plus3Disk.ReceiveInput(value);
            }
            else if ((port & 255) == 251)
            {
                // A printer write acts only when bit 2 is clear; bit 7 goes to Printer.Process on
                // the UI thread.
                if (!BitOps.CheckBit(value, 2))
                {
                    Application.Current.Dispatcher.InvokeAsync(() => { _printer.Process(BitOps.CheckBit(value, 7)); });
                }
            }

            // Beta disk registers are checked outside the chain above, so one write can reach a
            // device there and the disk controller, and the disk label then wins.
            if ((_memory.RomBankIndex == 4))
            {
                switch (port & 255)
                {
                    case 31:
                        function = "Beta Disk command";
                        _betaDisk.ReceiveCommand((byte)value);

                        break;

                    case 127:
                        function = "Beta Disk data register";
                        _betaDisk.Data = (byte)value;

                        break;

                    case 63:
                        function = "Beta Disk track register";
                        _betaDisk.Track = value;

                        break;

                    case 95:
                        function = "Beta Disk sector register";
                        _betaDisk.Sector = value;

                        break;

                    case 255:
                        function = "Beta Disk control register";
                        _betaDisk.ControlRegister = (byte)value;

                        break;
                }
            }

            // Every even port also reaches the ULA. The low 3 bits set the border, so value 0x12
            // gives border 2, and the full value goes to the beeper with the time of the write.
            if (!BitOps.CheckBit(port, 0))
            {
                // The ULA label is used only if no device above labelled the write.
                if (function == string.Empty)
                {
                    function = "ULA";
                }

                BorderColour = (byte)(value & 0b00_00_0_111);

                if (_beeper.BeeperOn)
                {
                    _beeper.ProcessBeeper(value, totalTStates, BorderColour);
                }
            }

            OutCommandReceived(function);
        }

        /// <summary>
        /// Bits 0-2 page a RAM bank into the top section, bit 3 picks screen bank 7 over 5, bit 4
        /// picks ROM 1 over 0, and bit 5 locks paging. The lock is only ever set here, and Process
        /// skips these handlers while it is set. Example: 0x17 pages bank 7 with ROM 1 and screen
        /// 5.
        /// </summary>
        public void HandlePort7FFD128K(int value)
        {
            _memory.Section3BankIndex = value & 7;

            if (BitOps.CheckBit(value, 3))
            {
                _memory.ScreenBank = 7;
            }
            else
            {
                _memory.ScreenBank = 5;
            }
            if (BitOps.CheckBit(value, 4))
            {
                _memory.RomBankIndex = 1;
            }
            else
            {
                _memory.RomBankIndex = 0;
            }

            if (BitOps.CheckBit(value, 5))
            {
                _memory.DisableMemoryPaging = true;
            }

            LastOutTo7FFD = (byte)value;
        }

        public void HandlePort7FFDPlus2A(int value)
        {
            _lastMemorySection3Bank = value & 7;
            // In special paging mode 1FFD owns every section, so the bank is only remembered.
            if (_memory.Plus2APagingMode == 0)
            {
                _memory.Section3BankIndex = _lastMemorySection3Bank;
            }

            if (BitOps.CheckBit(value, 3))
            {
                _memory.ScreenBank = 7;
            }
            else
            {
                _memory.ScreenBank = 5;
            }

            // Bit 1 of the ROM index comes from 1FFD and is kept; bit 0 is taken from bit 4 of
            // this value.
            _memory.RomBankIndex =(_memory.RomBankIndex & 2) + BitOps.GetBit(value, 4);

            if (BitOps.CheckBit(value, 5))
            {
                _memory.DisableMemoryPaging = true;
            }

            LastOutTo7FFD = (byte)value;
        }

        public void HandlePort1FFDPlus2A(int value)
        {
            // Bit 0 clear is normal paging: bit 2 becomes ROM index bit 1, sections 1 and 2 go
            // back to banks 5 and 2, and section 3 gets the bank from the last 7FFD write.
            if (BitOps.GetBit(value, 0) == 0)
            {
                _memory.Plus2APagingMode = 0;

                _memory.RomBankIndex = BitOps.GetBit(_memory.RomBankIndex, 0) + 2 * BitOps.GetBit(value, 2);

                _memory.Section1BankIndex = 5;
                _memory.Section2BankIndex = 2;
                _memory.Section3BankIndex = _lastMemorySection3Bank;
            }
            else
            {
                _memory.Plus2APagingMode = 1;
                // Bit 0 set is special paging, where bits 1-2 pick one of four fixed all-RAM
                // layouts. Example: 0b0101 selects 0b10, giving banks 4, 5, 6 and 3.
                switch ((value & 0b0_0_000_110) >> 1)
                {
                    case 0b00:
                        _memory.Section0BankIndex = 0;
                        _memory.Section1BankIndex = 1;
                        _memory.Section2BankIndex = 2;
                        _memory.Section3BankIndex = 3;

                        break;

                    case 0b01:
                        _memory.Section0BankIndex = 4;
                        _memory.Section1BankIndex = 5;
                        _memory.Section2BankIndex = 6;
                        _memory.Section3BankIndex = 7;

                        break;

                    case 0b10:
                        _memory.Section0BankIndex = 4;
                        _memory.Section1BankIndex = 5;
                        _memory.Section2BankIndex = 6;
                        _memory.Section3BankIndex = 3;

                        break;

                    case 0b11:
                        _memory.Section0BankIndex = 4;
                        _memory.Section1BankIndex = 7;
                        _memory.Section2BankIndex = 6;
                        _memory.Section3BankIndex = 3;

                        break;
                }
            }

            LastOutTo1FFD = (byte)value;
        }

        protected virtual void OnOutCommand(string command)
        {
            OutCommandReceived?.Invoke(command);
        }

        protected virtual void OnOutPortAddressed(int port)
        {
            OutPortAddressed?.Invoke(port);
        }
    }
}
