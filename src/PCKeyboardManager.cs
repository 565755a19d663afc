using System.Collections.Generic;

namespace SP48
{
    /// <summary>
    /// The ZX keys that one PC key presses: NormalKey, or RightShiftKey while right shift is held, and AddKey beside it.
    /// </summary>
    public class PCKeyMap
    {
        public string NormalKey { get; set; }
        public string RightShiftKey { get; set; }
        public string AddKey { get; set; }
    }

    /// <summary>
    /// Maps WPF key names (Key.ToString()) to ZX keys for a PC keyboard layout.
    /// </summary>
    public class PCKeyboardManager
    {
        private readonly Dictionary<string, PCKeyMap> _keyMap = new Dictionary<string, PCKeyMap>();

        public PCKeyboardManager(string locale)
        {
            // The UK layout; it serves every locale until others are added.
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                Add(letter.ToString(), letter.ToString());
            }

            for (char digit = '0'; digit <= '9'; digit++)
            {
                Add("D" + digit, digit.ToString());
                Add("NumPad" + digit, digit.ToString());
            }

            Add("Return", "ENTER");
            Add("Space", "SPACE");
            Add("LeftShift", "CAPS SHIFT");
            Add("RightShift", "SYMB SHIFT");
            Add("LeftCtrl", "SYMB SHIFT");
            Add("Back", "0", "CAPS SHIFT");
            Add("OemComma", "N", "SYMB SHIFT");
            Add("OemPeriod", "M", "SYMB SHIFT");
            Add("OemMinus", "J", "SYMB SHIFT");
            Add("OemPlus", "L", "SYMB SHIFT");
            Add("OemQuestion", "V", "SYMB SHIFT");
            Add("Oem1", "O", "SYMB SHIFT"); // Key.OemSemicolon is Key.Oem1, and ToString() gives "Oem1"
            Add("OemQuotes", "7", "SYMB SHIFT");
            Add("Subtract", "J", "SYMB SHIFT");
            Add("Add", "K", "SYMB SHIFT");
            Add("Multiply", "B", "SYMB SHIFT");
            Add("Divide", "V", "SYMB SHIFT");
        }

        public PCKeyMap GetZXKey(string keyCode)
        {
            return keyCode != null && _keyMap.TryGetValue(keyCode, out PCKeyMap map) ? map : null;
        }

        private void Add(string pcKey, string zxKey, string addKey = null)
        {
            _keyMap[pcKey] = new PCKeyMap { NormalKey = zxKey, RightShiftKey = zxKey, AddKey = addKey };
        }
    }
}
