/*
 * Shows the emulated machine's state in a window and lets the user pause it, continue it and open
 * the breakpoint list. RefreshView reads the Controller's current Z80 and memory map into text
 * boxes. It runs on activation, after each button, and after the Controller's MachineRebuilt and
 * BreakpointHit events. The BreakpointManager is created on first request and kept in place at
 * this window's right edge while it is docked. Closing only hides the window, so its event
 * subscriptions and the manager survive.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace SP48
{
    /// <summary>
    /// The debugger: the registers, the memory map, pause and continue, and the BreakpointManager docked at its right.
    /// </summary>
    public partial class Debug : Window
    {
        private readonly Controller _controller;
        /// <summary>
        /// Null until the Breakpoints button is first clicked, so every other use checks it first.
        /// </summary>
        private BreakpointManager _breakpointManager;

        public Debug(Controller controller)
        {
            InitializeComponent();

            _controller = controller;
            _controller.MachineRebuilt += Controller_MachineRebuilt;
            _controller.BreakpointHit += Controller_BreakpointHit;
        }

        private void RefreshView()
        {
            txtState.Text = _controller.IsPaused ? "Paused" : "Running";
            txtMemoryMap.Text = "Memory: " + _controller.Memory.MemoryMap();

            Z80 z80 = _controller.Z80;
            // Flags come from the Z80's flag properties in S Z 5 H 3 P N C order, matching the
            // header line, so the two rows line up column by column.
            txtRegisters.Text =
                "A  " + ByteText(z80.A) + "    F  " + ByteText(z80.F) + "      A' " + ByteText(z80.APrime) + "    F' " + ByteText(z80.FPrime) + "\n" +
                "B  " + ByteText(z80.B) + "    C  " + ByteText(z80.C) + "      B' " + ByteText(z80.BPrime) + "    C' " + ByteText(z80.CPrime) + "\n" +
                "D  " + ByteText(z80.D) + "    E  " + ByteText(z80.E) + "      D' " + ByteText(z80.DPrime) + "    E' " + ByteText(z80.EPrime) + "\n" +
                "H  " + ByteText(z80.H) + "    L  " + ByteText(z80.L) + "      H' " + ByteText(z80.HPrime) + "    L' " + ByteText(z80.LPrime) + "\n\n" +
                "IX " + WordText(z80.IX) + "  IY " + WordText(z80.IY) + "\n" +
                "SP " + WordText(z80.SP) + "  PC " + WordText(z80.PC) + "\n" +
                "I  " + ByteText(z80.I) + "    R  " + ByteText(z80.R) + "\n\n" +
                "IFF1 " + (z80.IFF1 ? 1 : 0) + "  IFF2 " + (z80.IFF2 ? 1 : 0) + "  IM " + z80.InterruptMode + "\n\n" +
                "S Z 5 H 3 P N C\n" +
                z80.SignFlag + " " + z80.ZeroFlag + " " + z80.F5Flag + " " + z80.HalfCarryFlag + " " +
                z80.F3Flag + " " + z80.Parity_OverflowFlag + " " + z80.SubtractFlag + " " + z80.CarryFlag;
        }

        private static string ByteText(int value)
        {
            return TextFormat.FormatValueString(value, false, true, false);
        }

        /// <summary>
        /// Differs from ByteText only in passing true as the second argument to FormatValueString.
        /// </summary>
        private static string WordText(int value)
        {
            return TextFormat.FormatValueString(value, true, true, false);
        }

        private void DockBreakpointManager()
        {
            // Puts the manager's left edge on this window's right edge; for example, Left 100 and
            // ActualWidth 400 give 500.
            _breakpointManager.Left = Left + ActualWidth;
            _breakpointManager.Top = Top;
        }

        private void Controller_MachineRebuilt(object sender, EventArgs e)
        {
            // InvokeAsync queues the update on this window's dispatcher and returns at once, so
            // the text boxes are only touched from the thread that owns them.
            Dispatcher.InvokeAsync(() =>
            {
                // Points an already opened manager at the rebuilt machine's breakpoints; if none
                // was opened, only the view is refreshed.
                _breakpointManager?.Reinitialize(_controller, _controller.Breakpoints, this);
                RefreshView();
            });
        }

        private void Controller_BreakpointHit(object sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                Show();
                RefreshView();
                // Set after RefreshView, which would otherwise overwrite it with Paused or
                // Running.
                txtState.Text = "Stopped: " + _controller.BreakpointReason;
            });
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            _controller.Pause();
            RefreshView();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            _controller.Continue();
            RefreshView();
        }

        private void BtnBreakpoints_Click(object sender, RoutedEventArgs e)
        {
            if (_breakpointManager == null)
            {
                _breakpointManager = new BreakpointManager(_controller, _controller.Breakpoints, this);
                // fills the port boxes from the Controller, so that Reinitialize can read them back
                _breakpointManager.DisplayHex = true;
            }
            DockBreakpointManager();
            _breakpointManager.Show();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            RefreshView();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // An undocked manager stays where the user put it.
            if (_breakpointManager != null && _breakpointManager.Docked)
            {
                DockBreakpointManager();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // hidden, not closed: the MainWindow shows it again
            e.Cancel = true;
            Hide();
        }
    }
}
