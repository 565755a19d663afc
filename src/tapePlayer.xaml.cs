/*
 * Provides a window for a TapeManager. It lists the tape's blocks, drives play, pause, record,
 * new, open and save, and copies four loading checkboxes into UserSettings. Status properties are
 * read live from the manager, and raising PropertyChanged for each name makes bindings re-read
 * them. TapeManager events update the list through the application dispatcher. Closing only hides
 * the window, so the same instance can be shown again and handed new objects through ReInitialize.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace SP48
{

    /// <summary>
    /// Interaction logic for TapePlayer.xaml
    /// </summary>
    public partial class TapePlayer : Window, INotifyPropertyChanged
    {
        // Public events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised after a close request has been turned into a hide, so the owner can track whether
        /// the window is visible.
        /// </summary>
        public event EventHandler WindowClosed;
        /// <summary>
        /// The window does not load a tape itself; the click is only forwarded to whoever
        /// subscribes.
        /// </summary>
        public event EventHandler LoadTapeButtonClick;

        // The application's logic classes
        private TapeManager _tapeManager;
        private UserSettings _userSettings;

        // Properties:
        public string FileName { get { if (_tapeManager != null) return _tapeManager.FileName; else return null; } }
        /// <summary>
        /// Compares in upper case, so a FileType of "tzx" or "TZX" both give true.
        /// </summary>
        public bool IsTZX { get { if (_tapeManager != null && _tapeManager.FileType.ToUpper() == "TZX") return true; else return false; } }
        public bool NewFile { get { if (_tapeManager != null && _tapeManager.FileName != null) return false; else return true; } }
        public bool IsTapePlaying { get { if (_tapeManager != null && _tapeManager.IsTapePlaying) return true; else return false; } }
        public bool IsTapeRewound { get { if (_tapeManager != null && _tapeManager.IsOnBlockStart) return true; else return false; } }
        /// <summary>
        /// Unlike the other flags, this one defaults to true when there is no manager, so an
        /// uninitialised player reads as empty.
        /// </summary>
        public bool IsTapeEmpty { get { if (_tapeManager == null || _tapeManager.IsTapeEmpty) return true; else return false; } }
        public bool IsRecording { get { if (_tapeManager != null && _tapeManager.IsRecording) return true; else return false; } }

        protected virtual void OnPropertyRaised(string propertyname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
        }
        protected virtual void OnLoadTapeButtonClick(EventArgs e)
        {
            if (LoadTapeButtonClick != null)
                LoadTapeButtonClick(this, e);
        }

        /// <summary>
        /// InitializeComponent must run first because ReInitialize, through UpdateSettings, writes
        /// to the checkboxes it creates.
        /// </summary>
        public TapePlayer(TapeManager tapeManager, UserSettings userSettings)
        {
            InitializeComponent();

            ReInitialize(tapeManager, userSettings);
            RefreshTapeStatus();

            // The list is not keyboard-focusable until the tape is manually paused; BtnPause_Click
            // turns focus back on.
            lstTapeContent.Focusable = false;

            // These subscriptions are made only here, on the manager passed to the constructor;
            // ReInitialize does not move them to a new manager.
            _tapeManager.TapeProgress += SelectNextBlock;
            _tapeManager.TapeStatusChange += RefreshTapeStatusAuto;
        }

        public void ReInitialize(TapeManager tapeManager, UserSettings userSettings)
        {
            _tapeManager = tapeManager;
            _userSettings = userSettings;
            UpdateSettings();
        }

        /// <summary>
        /// Setting IsChecked to a different value raises the matching Checked or Unchecked handler,
        /// which writes the same value back into _userSettings.
        /// </summary>
        public void UpdateSettings()
        {
            chkFlashLoad.IsChecked = _userSettings.TapeFlashLoad;
            chkSpeedLoad.IsChecked = _userSettings.TapeSpeedLoad;
            chkAutoStop.IsChecked = _userSettings.TapeAutoPause;
            chkEdgeDetect.IsChecked = _userSettings.TapeEdgeDetect;
        }

        private void RefreshTapeListing()
        {
            lstTapeContent.ItemsSource = _tapeManager.TapeListing;
            // Setting SelectedIndex here runs LstTapeContent_SelectionChanged; when the tape is
            // stopped, that handler rewinds to this same block.
            lstTapeContent.SelectedIndex = _tapeManager.CurrentBlockIndex;
        }
        private void Play()
        {
            // Play always starts from the block selected in the list, not from wherever the tape
            // last stopped.
            _tapeManager.RewindTape(lstTapeContent.SelectedIndex);
            _tapeManager.PlayTape(true);
            RefreshTapeStatus();
        }
        private void SelectNextBlock(object sender, EventArgs e)
        {
            // The list is changed only through the UI dispatcher. InvokeAsync queues the change
            // without making the thread that raised TapeProgress wait.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                lstTapeContent.SelectedIndex = _tapeManager.CurrentBlockIndex;
            });
        }
        /// <summary>
        /// Same as RefreshTapeStatus, except that rebuilding the listing is queued on the
        /// dispatcher, so this can be called from a TapeStatusChange raised on any thread.
        /// </summary>
        private void RefreshTapeStatusAuto(object sender, EventArgs e)
        {
            OnPropertyRaised("IsTapePlaying");
            OnPropertyRaised("IsTapeRewound");
            OnPropertyRaised("IsTapeEmpty");
            OnPropertyRaised("IsRecording");
            OnPropertyRaised("FileName");
            OnPropertyRaised("IsTZX");
            OnPropertyRaised("NewFile");
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RefreshTapeListing();
            });
        }
        /// <summary>
        /// Synchronous variant for callers already on the UI thread.
        /// </summary>
        private void RefreshTapeStatus()
        {
            OnPropertyRaised("IsTapePlaying");
            OnPropertyRaised("IsTapeRewound");
            OnPropertyRaised("IsTapeEmpty");
            OnPropertyRaised("IsRecording");
            OnPropertyRaised("FileName");
            OnPropertyRaised("IsTZX");
            OnPropertyRaised("NewFile");

            RefreshTapeListing();
        }

        //// Event handlers (window controls):
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its bindings alive; it is hidden instead.
            e.Cancel = true;
            this.Hide();
            if (WindowClosed != null)
                WindowClosed(this, e);
        }
        private void BtnPlayFile_Click(object sender, RoutedEventArgs e)
        {
            Play();
        }
        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            if (IsTapePlaying)
            {
                _tapeManager.ManuallyPauseTape();
                lstTapeContent.Focusable = true;
            }
            else
            {
                // Resuming does not rewind, so playback continues from the current position,
                // unlike Play.
                _tapeManager.PlayTape(true);
            }
            RefreshTapeStatus();
        }
        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            OnLoadTapeButtonClick(EventArgs.Empty);
        }
        private void ChkFlashLoad_Checked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeFlashLoad = true;
        }
        private void ChkFlashLoad_Unchecked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeFlashLoad = false;
        }
        private void ChkSpeedLoad_Checked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeSpeedLoad = true;
        }
        private void ChkSpeedLoad_Unchecked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeSpeedLoad = false;
        }
        private void ChkEdgeDetect_Checked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeEdgeDetect = true;
        }
        private void ChkEdgeDetect_Unchecked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeEdgeDetect = false;
        }
        private void ChkAutoStop_Checked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeAutoPause = true;
        }
        private void ChkAutoStop_Unchecked(object sender, RoutedEventArgs e)
        {
            _userSettings.TapeAutoPause = false;
        }

        private void mnuNew_Click(object sender, RoutedEventArgs e)
        {
            _tapeManager.NewTape();
            // RefreshTapeStatus assigns ItemsSource again and also resets the selection to the
            // current block.
            lstTapeContent.ItemsSource = _tapeManager.TapeListing;
            RefreshTapeStatus();
        }
        private void mnuOpen_Click(object sender, RoutedEventArgs e)
        {
            // The view is refreshed only when the manager reports that a file was actually opened.
            if (_tapeManager.ChooseAndOpenTapeFile())
            {
                lstTapeContent.ItemsSource = _tapeManager.TapeListing;
                RefreshTapeStatus();
            }
        }

        private void mnuSave_Click(object sender, RoutedEventArgs e)
        {
            // A tape that already has a path is written over in place; otherwise the user is asked
            // for a path.
            if (_tapeManager.FilePath != null)
            {
                FileIO.Savefile(_tapeManager.FilePath, _tapeManager.TapeContent);
            }
            else
            {
                SaveAs();
            }
        }
        private void mnuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveAs();
        }
        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            // Toggles recording; RefreshTapeStatus then tells the bindings the recording state has
            // changed.
            _tapeManager.IsRecording = !_tapeManager.IsRecording;
            RefreshTapeStatus();
        }
        private void SaveAs()
        {
            string path = FileIO.SaveFileSelect("TAP | *.tap");
            // An empty result skips saving and leaves FilePath unchanged.
            if (path.Length > 0)
            {
                // The extension check ignores case. For example, "game" becomes "game.TAP", while
                // "game.tap" is kept as it is.
                if (path.Substring(path.Length - 4).ToUpper() != ".TAP")
                    path = path + ".TAP";
                FileIO.Savefile(path, _tapeManager.TapeContent);
                // Storing the path makes later Save clicks write here without asking.
                _tapeManager.FilePath = path;
                RefreshTapeStatus();
            }
        }

        private void LstTapeContent_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var item = lstTapeContent.SelectedItem as TapeBlock;
            if (item != null)
            {
                // During playback, the selection is forced back to the block being played. The
                // reassignment fires this handler again, but then the item is already
                // CurrentBlock, so nothing changes further.
                if (this._tapeManager.IsTapePlaying)
                {
                    lstTapeContent.SelectedItem = _tapeManager.CurrentBlock;
                    return;
                }
                else
                {
                    // When stopped, picking a block pauses the tape and moves it to the start of
                    // that block, ready for Play.
                    _tapeManager.PauseTape();
                    _tapeManager.RewindTape(item.Index);
                }
            }
        }
    }
}
