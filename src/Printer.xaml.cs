using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SP48
{
    /// <summary>
    /// The ZX Printer: shown means attached (InPort reads port 0xFB through IsAttached and Newline).
    /// </summary>
    public partial class Printer : Window
    {
        private const int LineWidth = 256;
        private const byte Black = 0;
        private const byte White = 255;

        private readonly List<byte[]> _lines = new List<byte[]>(); // the printed lines, one byte (Gray8) a pixel
        private int _column;
        private bool _motorStarted; // the line's motor-start OUT came; the next OUT is its first dot

        public Printer()
        {
            InitializeComponent();
            Newline = true;
            IsVisibleChanged += (sender, e) => IsAttached = IsVisible;
        }

        /// <summary>
        /// True while the window is shown; kept as a plain bool so that the machine's thread can read it.
        /// </summary>
        public bool IsAttached { get; private set; }

        /// <summary>
        /// True at a line's start, before its first pixel is printed.
        /// </summary>
        public bool Newline { get; set; }

        /// <summary>
        /// Prints the next pixel of the line: black for a dot, white for a blank.
        /// At a line's start the first OUT only starts the motor: it prints nothing and Newline stays true.
        /// A detached (hidden) printer takes nothing.
        /// </summary>
        public void Process(bool dot)
        {
            if (!IsAttached)
            {
                return;
            }

            if (Newline)
            {
                _motorStarted = !_motorStarted;
                if (_motorStarted)
                {
                    return;
                }

                _lines.Add(new byte[LineWidth]);
                _column = 0;
                Newline = false;
            }

            _lines[_lines.Count - 1][_column] = dot ? Black : White;
            _column++;

            if (_column == LineWidth)
            {
                Newline = true;
                ShowPaper();
            }
        }

        private void ShowPaper()
        {
            var paper = new WriteableBitmap(LineWidth, _lines.Count, 96, 96, PixelFormats.Gray8, null);
            for (int i = 0; i < _lines.Count; i++)
            {
                paper.WritePixels(new Int32Rect(0, i, LineWidth, 1), _lines[i], LineWidth, 0);
            }
            imgPaper.Source = paper;
            svPaper.ScrollToEnd();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _lines.Clear();
            Newline = true;
            imgPaper.Source = null;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // hidden, not closed: a hidden printer is a detached one
            e.Cancel = true;
            Hide();
        }
    }
}
