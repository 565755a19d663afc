namespace SP48
{
    /// <summary>
    /// Kempston mouse: X and Y counters that wrap at 256 (Y grows upwards) and the buttons, low when pressed.
    /// </summary>
    public class Mouse
    {
        public const int RightButton = 0;
        public const int LeftButton = 1;
        public const int MiddleButton = 2;

        public Mouse(string setting)
        {
            IsEnabled = setting == "Kempston";
            Button = 255;
        }

        public bool IsEnabled { get; set; }
        public int XPos { get; set; }
        public int YPos { get; set; }
        public int Button { get; set; }

        public void Move(int dx, int dy)
        {
            XPos = (XPos + dx) & 0xFF;
            YPos = (YPos - dy) & 0xFF;
        }

        public void SetButton(int button, bool pressed)
        {
            Button = pressed ? Button & ~(1 << button) : Button | (1 << button);
        }
    }
}
