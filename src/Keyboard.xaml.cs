/*
 * Hosts a window showing a ZX keyboard picture. Every key press and release it receives goes first
 * to InPort, which updates the emulated keyboard and joystick, and then to Controller for its own
 * key commands. Closing the window raises WindowClosed for the window's owner.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using SharpDX.DirectInput;

namespace SP48
{
    public partial class Keyboard : Window
    {
        private readonly InPort _inPort;
        private readonly Controller _controller;
        
        public Keyboard(InPort inPort, Controller controller)
        {
            InitializeComponent();

            _inPort = inPort;
            _controller = controller;
            var img = new BitmapImage(new Uri(@"pack://application:,,,/ZX Keyboard.png"));
            imgKeyboard.Source = img;
            imgKeyboard.Visibility = Visibility.Visible;
        }
        
        public event EventHandler WindowClosed;
        
        protected virtual void OnWindowClosed(EventArgs e)
        {
            WindowClosed?.Invoke(this, e);
        }
        
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // The key's enum name, such as LeftShift or D7, is the string that InPort's key maps
            // and switches expect.
            var key = Convert.ToString(e.Key);
            var rightShift = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);

            _inPort.HandleKeyDown(key, rightShift);
            // Marking the event handled stops WPF routing it further.
            e.Handled = true;

            _controller.KeyDownCommands(key);
        }

        protected override void OnKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyUp(e);
            var key = Convert.ToString(e.Key);
            var rightShift = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);

            _inPort.HandleKeyUp(key, rightShift);

            e.Handled = true;

            _controller.KeyUpCommands(key);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            OnWindowClosed(EventArgs.Empty);
        }
    }
}
