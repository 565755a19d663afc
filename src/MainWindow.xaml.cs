using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SP48
{
    /// <summary>
    /// The main window: starts the machine from the settings, shows its screen, takes its keys and mouse,
    /// and opens the other windows from its menu.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly UserSettings _userSettings;
        private readonly PokeFile _pokeFile = new PokeFile();
        private Controller _controller;
        private ScreenRenderer _renderer;
        private WriteableBitmap _bitmap;
        private TapePlayer _tapePlayer;
        private Keyboard _keyboard;
        private Debug _debug;
        private Point? _lastMousePosition;

        public MainWindow()
        {
            InitializeComponent();

            // The current settings are used when their file exists in the program's directory;
            // otherwise the defaults are used.
            var settings = new UserSettings();
            if (FileIO.FileExist(AppDomain.CurrentDomain.BaseDirectory + UserSettings.CurrentSettingsPath))
            {
                _userSettings = settings.LoadCurrentSettings();
            }
            else
            {
                _userSettings = settings.LoadDefaultSettings();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Controller throws FileNotFoundException for a missing ROM. Without a
                // Controller nothing else can run, so the program shuts down and the rest of this
                // method is skipped.
                _controller = new Controller(_userSettings);
            }
            catch (FileNotFoundException ex)
            {
                WpfMessageBox.Show("SoftSpectrum 48", "A ROM file is missing: " + ex.FileName, WpfMessageBoxType.Error);
                Application.Current.Shutdown();
                return;
            }

            // the bitmap and the renderer are read together on the window's thread, where SetUpMachine changes them
            _controller.FrameCompleted += (s, args) => Dispatcher.InvokeAsync(() => _bitmap.UpdateBitmap(_renderer.PixelBuffer));
            // A rebuild replaces the machine's parts, so the renderer, the bitmap and the menus
            // are set up again on the window's thread.
            _controller.MachineRebuilt += (s, args) => Dispatcher.InvokeAsync(SetUpMachine);

            // The TapePlayer is given this same UserSettings object.
            _tapePlayer = new TapePlayer(_controller.TapeManager, _userSettings) { Owner = this };
            _tapePlayer.LoadTapeButtonClick += _controller.LoadTapeButtonClick;

            // SetUpMachine runs before Start, so the bitmap and renderer exist before any queued
            // frame update reads them.
            SetUpMachine();
            _controller.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Null when the Controller could not be built at load; then nothing is stopped and the
            // settings are not written.
            if (_controller != null)
            {
                // The machine is stopped before the settings are written.
                _controller.Stop();
                _userSettings.SaveCurrentSettings();
            }
        }

        /// <summary>
        /// Joins the screen, the palettes and the keyboard window to the machine's parts, new after each rebuild.
        /// </summary>
        private void SetUpMachine()
        {
            // The border colour is read through a delegate, so the renderer gets the OutPort's
            // value at the time of each read.
            _renderer = new ScreenRenderer(_controller.Memory, _controller.TStateCounter, _controller.Hardware, _controller.ULAplus,
                _userSettings.VisibleBorderWidth, () => _controller.OutPort.BorderColour);
            // The palette follows the ULAplus state of the new machine.
            CreateBitmap(_controller.ULAplus.Active && _controller.ULAplus.Toggle ? ScreenPalettes.ULAplus : ScreenPalettes.Spectrum);
            // ULAplus turning on or off swaps the palette, which needs a new bitmap.
            if (_userSettings.ULAplusToggle)
            {
                _controller.ULAplus.ULAplusActivated += (s, args) => Dispatcher.InvokeAsync(() => CreateBitmap(ScreenPalettes.ULAplus));
                _controller.ULAplus.ULAplusDeActivated += (s, args) => Dispatcher.InvokeAsync(() => CreateBitmap(ScreenPalettes.Spectrum));
            }

            // Each HardwareType from Spectrum48 to SpectrumPlus3 needs a MenuItem named
            // "mnuHardware" plus its number. If one is missing, FindName returns null and setting
            // IsChecked throws.
            for (int mode = (int)HardwareType.Spectrum48; mode <= (int)HardwareType.SpectrumPlus3; mode++)
            {
                ((MenuItem)FindName("mnuHardware" + mode)).IsChecked = mode == _userSettings.HWMode;
            }

            mnuSound.IsChecked = _userSettings.SoundToggle;
            mnuAYStereo.IsChecked = _userSettings.AYStereoToggle;
            mnuAY48K.IsChecked = _userSettings.AY48KToggle;
            mnuULAplus.IsChecked = _userSettings.ULAplusToggle;
            mnuBetaDisk.IsChecked = _userSettings.BetaDiskToggle;
            mnuKempstonMouse.IsChecked = _userSettings.Mouse == "Kempston";
            foreach (MenuItem border in new[] { mnuZeroBorder, mnuSmallBorder, mnuMediumBorder, mnuLargeBorder })
            {
                // These Tags must be boxed ints, since unboxing any other type throws
                // InvalidCastException. The hardware items hold strings instead, parsed in
                // MnuHardware_Click.
                border.IsChecked = (int)border.Tag == _userSettings.VisibleBorderWidth;
            }

            // An open keyboard window is reopened so that it is given the InPort and Controller as
            // they are now.
            if (_keyboard != null)
            {
                _keyboard.Close();
                OpenKeyboard();
            }
        }

        /// <summary>
        /// The palette of an Indexed8 bitmap is fixed when the bitmap is created, so a palette
        /// change needs a new bitmap.
        /// </summary>
        private void CreateBitmap(BitmapPalette palette)
        {
            _bitmap = new WriteableBitmap(_renderer.Width, _renderer.Height, 96, 96, PixelFormats.Indexed8, palette);
            imgScreen.Source = _bitmap;
            // The bitmap is at 96 dpi, one pixel per device-independent unit. With a scale factor
            // of 2, a screen 320 pixels wide takes 640 units.
            imgScreen.Width = _renderer.Width * _userSettings.ScreenScaleFactor;
            imgScreen.Height = _renderer.Height * _userSettings.ScreenScaleFactor;
        }

        /// <summary>
        /// Rebuilds the machine; a missing ROM file is said, not thrown, and the settings that pick the ROMs are put
        /// back and their machine runs again, so that the menu, the machine and Current.ssp agree.
        /// </summary>
        private void Rebuild(Action rebuild)
        {
            // Kept before the rebuild, since the rebuild may change these settings before the
            // missing ROM is found.
            int hardwareMode = _userSettings.HWMode;
            bool betaDisk = _userSettings.BetaDiskToggle;
            try
            {
                rebuild();
            }
            catch (FileNotFoundException ex)
            {
                WpfMessageBox.Show("SoftSpectrum 48", "A ROM file is missing: " + ex.FileName, WpfMessageBoxType.Error);
                if (hardwareMode != _userSettings.HWMode || betaDisk != _userSettings.BetaDiskToggle)
                {
                    _userSettings.HWMode = hardwareMode;
                    _userSettings.BetaDiskToggle = betaDisk;
                    // Builds the machine again from the restored settings.
                    _controller.Reset();
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_controller == null)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. The key is
            // passed on as its enum name, such as "A" or "LeftShift".
            var key = Convert.ToString(e.Key == Key.System ? e.SystemKey : e.Key);
            // The state of Right Shift is read from the keyboard at this moment.
            _controller.InPort.HandleKeyDown(key, System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift));
            _controller.KeyDownCommands(key);
            e.Handled = e.Key != Key.System; // Alt combinations (Alt+F4, the menu's keys) go on to the window
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (_controller == null)
            {
                return;
            }

            var key = Convert.ToString(e.Key == Key.System ? e.SystemKey : e.Key);
            _controller.InPort.HandleKeyUp(key, System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift));
            _controller.KeyUpCommands(key);
            e.Handled = e.Key != Key.System;
        }

        private void ImgScreen_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(imgScreen);
            // The first move only records where the pointer is.
            if (_lastMousePosition.HasValue)
            {
                int scale = _userSettings.ScreenScaleFactor;
                // Moves are counted in screen pixels. The difference is cut to whole units, then
                // divided by the scale, truncating toward zero.
                int x = (int)(position.X - _lastMousePosition.Value.X) / scale;
                int y = (int)(position.Y - _lastMousePosition.Value.Y) / scale;
                _controller.Mouse.Move(x, y);
                // With scale 2, a move of 5 units sends 2 and carries 1 unit into the next move. A
                // move of -3 sends -1 and carries -1.
                position = new Point(_lastMousePosition.Value.X + x * scale, _lastMousePosition.Value.Y + y * scale); // the remainder stays
            }

            _lastMousePosition = position;
        }

        private void ImgScreen_MouseButton(object sender, MouseButtonEventArgs e)
        {
            bool pressed = e.ButtonState == MouseButtonState.Pressed;
            // Other buttons are ignored.
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    _controller.Mouse.SetButton(Mouse.LeftButton, pressed);
                    break;
                case MouseButton.Right:
                    _controller.Mouse.SetButton(Mouse.RightButton, pressed);
                    break;
                case MouseButton.Middle:
                    _controller.Mouse.SetButton(Mouse.MiddleButton, pressed);
                    break;
            }
        }

        private void MnuOpenTape_Click(object sender, RoutedEventArgs e)
        {
            // The player is shown only when a tape file was opened.
            if (_controller.TapeManager.ChooseAndOpenTapeFile())
            {
                _tapePlayer.Show();
            }
        }

        private void MnuOpenSnapshot_Click(object sender, RoutedEventArgs e)
        {
            string file = FileIO.OpenFile("Snapshots | *.sna;*.szx");
            if (file.Length > 0)
            {
                Rebuild(() => _controller.OpenSnapshot(file));
            }
        }

        private void MnuLoadSettings_Click(object sender, RoutedEventArgs e)
        {
            string file = FileIO.OpenFile("Settings | *.ssp");
            if (file.Length > 0)
            {
                // The loaded values are copied into the existing object rather than replacing it,
                // since the Controller and the TapePlayer were given this same object. The copy
                // runs inside Rebuild, after Rebuild has kept the hardware mode and Beta Disk
                // setting in force before the load.
                UserSettings loaded = _userSettings.Load(file);
                Rebuild(() =>
                {
                    foreach (var property in typeof(UserSettings).GetProperties())
                    {
                        // Read-only properties are skipped.
                        if (property.CanWrite)
                        {
                            property.SetValue(_userSettings, property.GetValue(loaded));
                        }
                    }

                    _controller.Reset();
                });
                // The player reads its settings again from the shared object.
                _tapePlayer.UpdateSettings();
            }
        }

        private void MnuSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            string file = FileIO.SaveFileSelect("Settings | *.ssp");
            if (file.Length > 0)
            {
                _userSettings.Save(file);
            }
        }

        private void MnuScreenshot_Click(object sender, RoutedEventArgs e)
        {
            string file = FileIO.SaveFileSelect("PNG | *.png");
            if (file.Length > 0)
            {
                _bitmap.Save(file);
            }
        }

        private void MnuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MnuReset_Click(object sender, RoutedEventArgs e)
        {
            Rebuild(_controller.Reset);
        }

        private void MnuHardware_Click(object sender, RoutedEventArgs e)
        {
            // These Tags are strings holding the HardwareType number.
            int mode = int.Parse((string)((MenuItem)sender).Tag);
            Rebuild(() => _controller.ChangeHardwareMode(mode));
        }

        /// <summary>
        /// An option that the Controller reads when it builds: the item's Tag names the UserSettings member.
        /// </summary>
        private void MnuRebuildToggle_Click(object sender, RoutedEventArgs e)
        {
            // A checkable MenuItem has already changed IsChecked when Click is raised, so it holds
            // the new value. The property named by the Tag must be a writable bool, or SetValue
            // throws.
            var item = (MenuItem)sender;
            Rebuild(() =>
            {
                typeof(UserSettings).GetProperty((string)item.Tag).SetValue(_userSettings, item.IsChecked);
                _controller.Reset();
            });
        }

        private void MnuAY48K_Click(object sender, RoutedEventArgs e)
        {
            _userSettings.AY48KToggle = mnuAY48K.IsChecked; // the ports read it as they are used
        }

        private void MnuKempstonMouse_Click(object sender, RoutedEventArgs e)
        {
            _userSettings.Mouse = mnuKempstonMouse.IsChecked ? "Kempston" : "None";
            // Takes effect on the running machine at once, without a rebuild. The setting is also
            // kept so that it is saved.
            _controller.Mouse.IsEnabled = mnuKempstonMouse.IsChecked;
        }

        private void MnuBorder_Click(object sender, RoutedEventArgs e)
        {
            _userSettings.VisibleBorderWidth = (int)((MenuItem)sender).Tag;
            // A border width only changes the renderer and the bitmap, so SetUpMachine is called
            // directly and no rebuild happens.
            SetUpMachine();
        }

        private void MnuInsertDisk_Click(object sender, RoutedEventArgs e)
        {
            string file = FileIO.OpenFile("TR-DOS disks | *.trd");
            if (file.Length > 0)
            {
                // Tag "0" is drive A; any other Tag is drive B.
                BetaDiskDrive drive = (string)((MenuItem)sender).Tag == "0" ? _controller.BetaDiskDriveA : _controller.BetaDiskDriveB;
                drive.InsertDisk(FileIO.ReadBinaryFile(file));
            }
        }

        private void MnuEjectDisk_Click(object sender, RoutedEventArgs e)
        {
            _controller.BetaDiskController.EjectDisk(int.Parse((string)((MenuItem)sender).Tag));
        }

        private void MnuTapePlayer_Click(object sender, RoutedEventArgs e)
        {
            _tapePlayer.Show();
        }

        private void MnuKeyboard_Click(object sender, RoutedEventArgs e)
        {
            if (_keyboard == null)
            {
                OpenKeyboard();
            }
            else
            {
                _keyboard.Activate();
            }
        }

        private void OpenKeyboard()
        {
            _keyboard = new Keyboard(_controller.InPort, _controller) { Owner = this };
            // Cleared on close, so the next menu click opens a new window instead of activating a
            // closed one.
            _keyboard.WindowClosed += (s, args) => _keyboard = null;
            _keyboard.Show();
        }

        private void MnuTrainers_Click(object sender, RoutedEventArgs e)
        {
            // A new window opens each time; the PokeFile is shared between them.
            new TrainerWindow(_controller.Memory, _pokeFile) { Owner = this }.Show();
        }

        private void MnuPrinter_Click(object sender, RoutedEventArgs e)
        {
            _controller.Printer.Show();
        }

        private void MnuDebugger_Click(object sender, RoutedEventArgs e)
        {
            // Created once, because closing only hides it; the same window and its event handlers
            // are kept.
            if (_debug == null)
            {
                _debug = new Debug(_controller);
            }

            _debug.Show();
        }

        private void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }
    }
}
