/*
 * Supplies the value read from an I/O port. In decodes the port number and returns keyboard
 * half-rows and EarInput on even ports. Other ports return the joystick byte, mouse, AY chip,
 * ULAplus, printer, +3 or Beta disk registers, or the floating bus, which rebuilds the byte the
 * ULA is fetching from screen memory at that T-state. Key presses from the PC keyboard, controller
 * buttons and the D-pad or sticks all pass through HandleKeyDown and HandleKeyUp. Those clear and
 * set bits in the eight half-row bytes and in the joystick byte that In later reads. Each In call
 * raises InPortAddressed with a label naming the device served.
 */
using System;
using System.Windows;
using SharpDX.DirectInput;

namespace SP48
{
    public class InPort
    {
        /// <summary>
        /// Axis readings are compared with this centre; with the margin below, a stick only counts
        /// as pushed when under 30768 or over 34768.
        /// </summary>
        private const int JoystickMidPoint = 32768;
        private const int JoyStickMargin = 2000;
        
        private readonly AYController _aYController;
        private readonly Mouse _mouse;
        private readonly Memory _memory;
        private readonly ULAplus _uLAplus;
        private readonly Plus3DiskController _plus3Disk;
        private readonly BetaDiskController _betaDisk;
        private readonly UserSettings _userSettings;
        private readonly HardwareProperties _hardware;
        private readonly Printer _printer;
        private PCKeyboardManager _pcKeyboardManager;
        /// <summary>
        /// The hardware mode is copied once here, so a later change to the setting does not reach
        /// this instance.
        /// </summary>
        private readonly int _hardwareMode;
        private readonly int _floatingBusStart;
        private readonly int _t_StatesPerScanline;
        /// <summary>
        /// One byte per keyboard half-row, indexed by the high address bit that selects it; a clear
        /// bit means that key is held.
        /// </summary>
        private readonly int[] _keyHalfRow;
        /// <summary>
        /// Joystick byte read by In: bit 0 right, 1 left, 2 down, 3 up, 4 and 5 fire, each set
        /// while active.
        /// </summary>
        private int _in31;
        
        public InPort(AYController aYController, Memory memory, Mouse mouse, HardwareProperties hardwareProperties,
            UserSettings userSettings, ULAplus uLAplus, Plus3DiskController plus3Disk, BetaDiskController betadisk, Joystick joystick, Printer printer)
        {
            _keyHalfRow = new int[8];

            for (int i = 0; i < 8; i++)
            {
                // 191 has every bit set except bit 6, so no key reads as held, and in a keyboard
                // read bit 6 can come only from EarInput.
                _keyHalfRow[i] = 191;
            }

            _aYController = aYController;
            _memory = memory;
            _mouse = mouse;
            _uLAplus = uLAplus;
            _plus3Disk = plus3Disk;
            _betaDisk = betadisk;
            _hardware = hardwareProperties;
            _userSettings = userSettings;
            _hardwareMode = userSettings.HWMode;
            _printer = printer;
            _pcKeyboardManager = new PCKeyboardManager(_userSettings.PCKeyboard);
            _floatingBusStart = _hardware.FloatingBusStart;
            _t_StatesPerScanline = _hardware.T_StatesPerScanline;

            // Controller D-pad, axis and button events reach this class only through these two
            // handlers.
            joystick.Joystick_DpadEvent += HandleGameController;
            joystick.ButtonEvent += HandleControllerButton;
        }

        public event InPortEventHandler InPortAddressed;

        public byte EarInput { get; set; }

        /// <summary>
        /// Swaps in the map for another layout; half-row bits already cleared stay as they are
        /// until their keys are released.
        /// </summary>
        public void UpdatePCKeyboardManager(string locale)
        {
            _pcKeyboardManager = new PCKeyboardManager(locale);
        }

        public int In(int portNumber, int tStates)
        {
            // 191 is also the result for a port that no branch below changes, such as the 0x1FFD
            // motor request.
            int data = 191;
            string function = string.Empty;

            // Any even port reaches the keyboard, whatever the high byte.
            if (!BitOps.CheckBit(portNumber, 0))
            {
                //ULA port
                int portHigh = portNumber >> 8;
                // Each clear bit in the high address byte selects a half-row, and the selected
                // rows are ANDed, so a key held in any of them pulls its bit low. Example: port
                // 0xFEFE selects only row 0, while 0x00FE ANDs all eight.
                for (int i = 0; i < 8; i++)
                {
                    if (!BitOps.CheckBit(portHigh, i))
                    {
                        data &= _keyHalfRow[i];
                    }
                }

                // EarInput is ORed in last, so its bits read high whatever keys are held.
                data = (byte)(data | EarInput);
                function = "ULA";
            }
            else
            {
                // Odd ports are decoded on their low byte; where devices share a low byte, the
                // case then checks the full port number or the paged ROM.
                switch (portNumber & 0xFF)
                {
                    // While ROM bank index 4 is paged, ports 31, 63, 95, 127 and 255 answer with
                    // Beta disk registers; with any other ROM they fall back to the joystick or
                    // the floating bus.
                    case 31: //0001 1111

                        // Fudge support read commands
                        if (_memory.RomBankIndex == 4)
                        {
                            data = _betaDisk.StatusRegister;
                            function = "Beta Disk read status";
                        }
                        else
                        {
                            data = _in31;
                            function = "Kempston joystick";
                        }

                        break;

                    case 59:
                        // 0xFF3B returns the last byte written to ULAplus only while ULAplus is
                        // both active and toggled on; other ports with low byte 59 read the
                        // floating bus.
                        if ((portNumber == 65339) && ((_uLAplus.Active) && (_uLAplus.Toggle)))
                        {
                            // read ULA+ port FF3B
                            data = _uLAplus.LastWrittenByte;
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    case 63:
                        // Fudge support read commands

                        if (_memory.RomBankIndex == 4)
                        {
                            data = _betaDisk.Track;
                            function = "Beta Disk read track number";
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    case 95:
                        // Fudge support read commands

                        if (_memory.RomBankIndex == 4)
                        {
                            data = _betaDisk.Sector;
                            function = "Beta Disk read sector number";
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    case 127:
                        // Fudge support read commands

                        if (_memory.RomBankIndex == 4)
                        {
                            data = _betaDisk.Data;
                            function = "Beta Disk read data";
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    case 251:

                        // Printer status is 1 when attached, 129 when it also signals a newline,
                        // and 64 when nothing is attached.
                        if (_printer.IsAttached)
                        {
                            data = 1;
                            if (_printer.Newline)
                            {
                                data = data + 128;
                            }
                        }
                        else
                        {
                            data = 64;
                        }

                        break;

                    case 253:

                        // 0xFFFD reads the selected AY register on machines above the 48K, or on
                        // the 48K when the AY option is on.
                        if (portNumber == 65533 && ((_hardwareMode > (int)HardwareType.Spectrum48) || _userSettings.AY48KToggle))
                        {
                            data = _aYController.Read();
                            function = "AY register";
                        }
                        else if (portNumber == 8189)
                        {
                            // 0x1FFD is only logged, and data keeps the default 191.
                            Console.WriteLine("Motor request");
                        }
                        else if (portNumber == 12285 && _hardwareMode == (int)HardwareType.SpectrumPlus3)
                        {
                            // 0x2FFD and 0x3FFD are the +3 disk controller's status and result
                            // ports, answered only in +3 mode.
                            data = _plus3Disk.MainStatusRegister();
                            function = "+3 Disk main status";
                        }
                        else if (portNumber == 16381 && _hardwareMode == (int)HardwareType.SpectrumPlus3)
                        {
                            data = _plus3Disk.ReturnOutput();
                            function = "+3 Disk return result";
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    case 223:
                        // With the mouse on, 0xFBDF, 0xFFDF and 0xFADF give X, Y and buttons, and
                        // other ports ending in 223 read the floating bus. With it off, every port
                        // with low byte 223 returns the joystick byte.
                        if (_mouse.IsEnabled)
                        {
                            if (portNumber == 64479)
                            {
                                // Only the low 8 bits of the position are kept, so it wraps every
                                // 256 units.
                                data = 255 & Convert.ToInt16(_mouse.XPos);
                            }
                            else if (portNumber == 65503)
                            {
                                data = 255 & Convert.ToInt16(_mouse.YPos);
                            }
                            else if (portNumber == 64223)
                            {
                                data = _mouse.Button;
                            }
                            else
                            {
                                data = FloatingBus(portNumber, tStates);
                            }
                        }
                        else
                        {
                            data = _in31;
                            function = "Kempston joystick";
                        }

                        break;

                    case 255:
                        // Fudge support read commands

                        if (_memory.RomBankIndex == 4)
                        {
                            data = _betaDisk.ControlRegister;
                            function = "Beta Disk read control register";
                        }
                        else
                        {
                            data = FloatingBus(portNumber, tStates);
                        }

                        break;

                    default:
                        data = FloatingBus(portNumber, tStates);
                        break;
                }
            }

            // The label stays empty for floating-bus reads and for devices that set none.
            InPortAddressed(portNumber, function);
            return data;
        }

        /// <summary>
        /// Looks the PC key up in the current map; with right Shift held the mapped alternate ZX
        /// key is pressed instead, and AddKey presses a second ZX key as well. Arrow keys then also
        /// set joystick bits and press 5-8, so they drive either joystick type. B and N, and the
        /// controller names B1 and B2, set the two fire bits.
        /// </summary>
        public void HandleKeyDown(string keyCode, bool rightShift)
        {
            PCKeyMap defn = _pcKeyboardManager.GetZXKey(keyCode);
            if (defn != null)
            {
                if (rightShift)
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.RightShiftKey), true);
                }
                else
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.NormalKey), true);
                }

                if (defn.AddKey != null)
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.AddKey), true);
                }
            }

            switch (keyCode)
            {
                case "Up":
                    _in31 = _in31 | 8;
                    KeyToPort(ZXKeyboardPortMap.Key("7"), true);
                    break;

                case "Down":
                    _in31 = _in31 | 4;
                    KeyToPort(ZXKeyboardPortMap.Key("6"), true);
                    break;

                case "Left":
                    _in31 = _in31 | 2;
                    KeyToPort(ZXKeyboardPortMap.Key("5"), true);
                    break;

                case "Right":
                    _in31 = _in31 | 1;
                    KeyToPort(ZXKeyboardPortMap.Key("8"), true);
                    break;

                case "B":
                case "B1":
                    _in31 = _in31 | 16;
                    break;

                case "N":
                case "B2":
                    _in31 = _in31 | 32;
                    break;
            }
        }

        /// <summary>
        /// Mirrors HandleKeyDown, setting bits back. Each AND mask clears one joystick bit: 247
        /// clears bit 3 (up), 251 bit 2, 253 bit 1, 254 bit 0, 239 bit 4 and 223 bit 5.
        /// </summary>
        public void HandleKeyUp(string keyCode, bool rightShift)
        {
            PCKeyMap defn = _pcKeyboardManager.GetZXKey(keyCode);
            if (defn != null)
            {
                if (rightShift)
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.RightShiftKey), false);
                }
                else
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.NormalKey), false);
                    // Releasing left Shift also forces SYMB SHIFT up, whatever pressed it.
                    if (keyCode == "LeftShift")
                    {
                        KeyToPort(ZXKeyboardPortMap.Key("SYMB SHIFT"), false);
                    }
                }

                if (defn.AddKey != null)
                {
                    KeyToPort(ZXKeyboardPortMap.Key(defn.AddKey), false);
                }
            }

            switch (keyCode)
            {
                case "Up":
                    _in31 = _in31 & 247;
                    KeyToPort(ZXKeyboardPortMap.Key("7"), false);
                    break;

                case "Down":
                    _in31 = _in31 & 251;
                    KeyToPort(ZXKeyboardPortMap.Key("6"), false);
                    break;

                case "Left":
                    _in31 = _in31 & 253;
                    KeyToPort(ZXKeyboardPortMap.Key("5"), false);
                    break;

                case "Right":
                    _in31 = _in31 & 254;
                    KeyToPort(ZXKeyboardPortMap.Key("8"), false);
                    break;

                case "B":
                case "B1":

                    _in31 = _in31 & 239;
                    break;

                case "N":
                case "B2":
                    _in31 = _in31 & 223;
                    break;
            }
        }

        /// <summary>
        /// Controller 0 uses the first button table and any other index the second. Each entry is a
        /// key name, so a button acts exactly like that key, including B1 and B2 as fire.
        /// </summary>
        public void HandleControllerButton(int controllerIndex, int buttonIndex, bool state)
        {
            if (controllerIndex == 0)
            {
                if (state)
                {
                    HandleKeyDown(_userSettings.JoystickButton[buttonIndex], false);
                }
                else
                {
                    HandleKeyUp(_userSettings.JoystickButton[buttonIndex], false);
                }
            }
            else
            {
                if (state)
                {
                    HandleKeyDown(_userSettings.Joystick2Button[buttonIndex], false);
                }
                else
                {
                    HandleKeyUp(_userSettings.Joystick2Button[buttonIndex], false);
                }
            }
        }

        /// <summary>
        /// Runs for each D-pad or stick reading. In key schemes it releases the four direction
        /// keys, then presses those the new reading needs. In Kempston mode it rebuilds the four
        /// direction bits of the joystick byte and leaves the fire bits alone.
        /// </summary>
        public void HandleGameController(int controllerIndex, int dPadValue, int x, int y)
        {
            // Bits 4-7 hold the fire buttons, which this handler keeps as they are.
            int buttonBits = _in31 & 240;

            int in31 = 0;

            string up;
            string right;
            string down;
            string left;

            // Sets the four key names for the chosen scheme; names such as D7 are the keyboard
            // names of the digit keys, so they pass through the same PC key map. Any other scheme,
            // Kempston included, gets empty names.
            void ConfigureDPad(string dPad)
            {
                switch (dPad)
                {
                    case "QAOP":
                        up = "Q";
                        right = "P";
                        down = "A";
                        left = "O";
                        break;

                    case "WASD":
                        up = "W";
                        right = "D";
                        down = "S";
                        left = "A";
                        break;

                    case "5678":
                        up = "D7";
                        right = "D8";
                        down = "D6";
                        left = "D5";
                        break;

                    case "Sinclair":
                        up = "D9";
                        right = "D7";
                        down = "D8";
                        left = "D6";
                        break;

                    default:
                        up = string.Empty;
                        right = string.Empty;
                        down = string.Empty;
                        left = string.Empty;
                        break;
                }

                // All four directions are released first, so a move from up to right leaves no key
                // stuck down; in Kempston mode no keys are released here.
                if (dPad != "Kempston")
                {
                    HandleKeyUp(up, false);
                    HandleKeyUp(down, false);
                    HandleKeyUp(left, false);
                    HandleKeyUp(right, false);
                }
            }

            if (controllerIndex == 0)
            {
                ConfigureDPad(_userSettings.JoystickDPad);
            }
            else
            {
                ConfigureDPad(_userSettings.Joystick2DPad);
            }

            // dPadValue is the hat angle in hundredths of a degree clockwise from up, or -1 when
            // centred. Diagonals set two bits: 4500 gives up and right, 0b1001.
            switch (dPadValue)
            {
                case -1:
                    in31 = 0b0000;
                    break;

                case 0:
                    in31 = 0b1000;
                    HandleKeyDown(up, false);
                    break;

                case 4500:
                    in31 = 0b1001;
                    HandleKeyDown(up, false);
                    HandleKeyDown(right, false);
                    break;

                case 9000:
                    in31 = 0b0001;
                    HandleKeyDown(right, false);
                    break;

                case 13500:
                    in31 = 0b0101;
                    HandleKeyDown(right, false);
                    HandleKeyDown(down, false);
                    break;

                case 18000:
                    in31 = 0b0100;
                    HandleKeyDown(down, false);
                    break;

                case 22500:
                    in31 = 0b0110;
                    HandleKeyDown(down, false);
                    HandleKeyDown(left, false);
                    break;

                case 27000:
                    in31 = 0b0010;
                    HandleKeyDown(left, false);
                    break;

                case 31500:
                    in31 = 0b1010;
                    HandleKeyDown(left, false);
                    HandleKeyDown(up, false);
                    break;
            }

            // Stick axes add to the D-pad: past the dead zone they press the matching key and OR
            // in its bit, so pad and stick combine.
            if (x < JoystickMidPoint - JoyStickMargin)
            {
                HandleKeyDown(left, false);
                in31 = in31 | 0b0010;
            }

            if (y < JoystickMidPoint - JoyStickMargin)
            {
                HandleKeyDown(up, false);
                in31 = in31 | 0b1000;
            }

            if (x > JoystickMidPoint + JoyStickMargin)
            {
                HandleKeyDown(right, false);
                in31 = in31 | 0b0001;
            }

            if (y > JoystickMidPoint + JoyStickMargin)
            {
                HandleKeyDown(down, false);
                in31 = in31 | 0b0100;
            }

            // Only Kempston mode writes the joystick byte. buttonBits has its low nibble clear and
            // in31 is at most 15, so the sum equals an OR. Example: fire held (16) with the stick
            // up-left (0b1010) gives 26.
            if (controllerIndex == 0 && _userSettings.JoystickDPad == "Kempston")
            {
                _in31 = buttonBits + in31;
            }
            else if (controllerIndex == 1 && _userSettings.Joystick2DPad == "Kempston")
            {
                _in31 = buttonBits + in31;
            }
        }

        protected virtual void OnInPortAddressed(int port, string function)
        {
            InPortAddressed?.Invoke(port, function);
        }
        
        /// <summary>
        /// keyPos is (half-row, bit). A press ANDs the row with a mask that has only that bit
        /// clear, and a release ORs that bit back in. Example: for bit 2, a press uses mask 251 and
        /// a release uses mask 4.
        /// </summary>
        private void KeyToPort((int, int) keyPos, bool keyDown)
        {
            var mask = keyDown ? 255 - (int)Math.Pow(2, keyPos.Item2) : (int)Math.Pow(2, keyPos.Item2);

            if (keyDown)
            {
                _keyHalfRow[keyPos.Item1] = _keyHalfRow[keyPos.Item1] & mask;
            }
            else
            {
                _keyHalfRow[keyPos.Item1] = _keyHalfRow[keyPos.Item1] | mask;
            }
        }

        /// <summary>
        /// Returns the byte the ULA is fetching at this T-state, so reading an unused port yields
        /// screen data or an idle value.
        /// </summary>
        private int FloatingBus(int portNumber, int tStates)
        {
            // https://worldofspectrum.org/faq/reference/48kreference.htm#floating
            // https://worldofspectrum.org/forums/discussion/20142/emulating-the-infamous-floating-bus
            int floatingPortData;

            // On +2A and +3 it returns 0xFF when paging is locked or the port has any bit outside
            // 0x0FFD; 0x1FFD fails because of bit 12.
            if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
            {
                // In +2A and +3 floating bus can only be read using lower bits of the port number
                if (_memory.DisableMemoryPaging || (portNumber & 0x0FFD) != portNumber)
                {
                    return 0xFF;
                }
            }
            
            // Counts from the start of the floating-bus window, moved by the late-timings setting,
            // one T-state before tStates.
            var currentClockPos = tStates - 1 - (_floatingBusStart + _userSettings.LateTimingsOffset);
            // Each scanline is split into groups of 8 T-states. col counts groups and is then
            // doubled because each group fetches two pixel and two attribute bytes, and act is the
            // step within the group. Example: a position two scanlines plus 19 in gives row 2, col
            // 2 then 4, act 3, the attribute of column 5.
            var row = currentClockPos / _t_StatesPerScanline;
            var clockInScanline = currentClockPos - row * _t_StatesPerScanline;
            var col = clockInScanline / 8;
            var act = clockInScanline - 8 * col;
            col = col * 2;

            int GetPixelByte(int colOffset)
            {
                var pixelOffset = DisplayCalculations.GetPixelByteIndex(row, col + colOffset);
                return _memory.ReadScreenByte(pixelOffset);
            }

            int GetAttributeByte(int colOffset)
            {
                var attr = DisplayCalculations.GetAttributeByteIndex(row, col + colOffset);
                return _memory.ReadScreenByte(attr);
            }

            // Only the 192 display rows and columns up to 30, plus offset 1 reaching 31, carry
            // screen data. C# division truncates toward zero, so a position a few T-states before
            // the window gives row 0, col 0 and a negative act, which the default case treats as
            // idle.
            if (row >= 0 && row <= 191 && col >= 0 && col <= 30)
            { 
                // Steps 0-3 fetch pixel, attribute, next pixel and next attribute; on +2A and +3
                // each result has bit 0 forced high.
                switch (act)
                {
                    case 0:
                        floatingPortData = GetPixelByte(0);
                        if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                        {
                            floatingPortData = floatingPortData | 1;
                        }

                        break;

                    case 1:
                        floatingPortData = GetAttributeByte(0);
                        if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                        {
                            floatingPortData = floatingPortData | 1;
                        }

                        break;

                    case 2:
                        floatingPortData = GetPixelByte(1);
                        if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                        {
                            floatingPortData = floatingPortData | 1;
                        }

                        break;

                    case 3:
                        floatingPortData = GetAttributeByte(1);
                        if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                        {
                            floatingPortData = floatingPortData | 1;
                        }

                        break;
                    // Steps 4-7 are idle: 0xFF on earlier models, and on +2A and +3 the last
                    // contended memory value with bit 0 set.
                    default:

                        if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                        {
                            floatingPortData = _memory.LatestContendedReadWrite | 1;
                        }
                        else
                        {
                            floatingPortData = 0xFF;
                        }

                        break;
                }
            }
            else
            {
                // Outside the display the same idle rule applies.
                if (_hardwareMode > (int)HardwareType.SpectrumPlus2)
                {
                    floatingPortData = _memory.LatestContendedReadWrite | 1;
                }
                else
                {
                    floatingPortData = 0xFF;
                }
            }

            return floatingPortData;
        }
    }
}
