using System.Globalization;

namespace SP48
{
    public static class Conversions
    {
        /// <summary>
        /// Reads hex or decimal text as a number from min to max; null when it is not one,
        /// and then, with showMessage, says why in a message box.
        /// </summary>
        public static int? StringToInteger(string text, bool hex, int min, int max, bool showMessage = false)
        {
            string trimmed = (text ?? string.Empty).Trim().TrimStart('#');
            NumberStyles style = hex ? NumberStyles.HexNumber : NumberStyles.Integer;

            if (int.TryParse(trimmed, style, CultureInfo.InvariantCulture, out int value) && value >= min && value <= max)
            {
                return value;
            }

            if (showMessage)
            {
                ShowOutOfRangeMessage(text, hex, min, max);
            }

            return null;
        }

        private static void ShowOutOfRangeMessage(string text, bool hex, int min, int max)
        {
            string format = hex ? "X" : "D";
            WpfMessageBox.Show("SoftSpectrum 48", "'" + text + "' is not a " + (hex ? "hex" : "decimal") + " number from "
                + min.ToString(format) + " to " + max.ToString(format) + ".", WpfMessageBoxType.Error);
        }
    }
}
