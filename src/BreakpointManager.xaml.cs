/*
 * Keeps breakpoint state for a 65536-address space in parallel arrays and lets a WPF window edit
 * it. Breakpoints holds one flag per address for each access kind, plus a row number, and the
 * emulator and the window share the same instance. BreakpointManager rebuilds its grid rows from
 * those arrays, writes each user edit back into them, and then raises BreakpointUpdated so
 * listeners can reload the configuration. Port, command and ROM/RAM settings go directly into the
 * Controller instead of the arrays. The fields must be set through SetupSystemComponents or
 * Reinitialize before any handler runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;

namespace SP48
{
    /// <summary>
    /// Parallel arrays that share one index, the address from 0 to 65535, so a breakpoint at
    /// address a is described by Active[a], FetchBreakpoint[a], ReadBreakpoint[a],
    /// WriteBreakpoint[a] and Index[a].
    /// </summary>
    public class Breakpoints
    {
        public Breakpoints()
        {
            // constructor
            Active = new bool[65536];
            FetchBreakpoint = new bool[65536];
            ReadBreakpoint = new bool[65536];
            WriteBreakpoint = new bool[65536];
            Index = new int[65536]; // the index gives us the index of each breakpoint row, so we can use it to edit the data grid items
        }
        /// <summary>
        /// Marks which addresses get a row in the grid; RefreshBreakpoints lists only addresses
        /// where this is true, whatever the other flags hold.
        /// </summary>
        public bool[] Active { get; set; } //active 
        public bool[] FetchBreakpoint { get; set; }
        public bool[] ReadBreakpoint { get; set; }
        public bool[] WriteBreakpoint { get; set; }

        /// <summary>
        /// Delete and clear reset the four flag arrays but leave this value, so it is only
        /// meaningful while Active is true.
        /// </summary>
        public int[] Index { get; set; }
    }
    public partial class BreakpointManager : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound to the grid; it is rebuilt from the arrays on every refresh, so rows held outside
        /// the arrays are lost at the next refresh.
        /// </summary>
        public ObservableCollection<BreakpointRow> BreakpointRows { get; }
        /// <summary>
        /// Starts at 0 and only grows; each added row takes the current value and the counter then
        /// increments.
        /// </summary>
        public int NextBreakpointRowIndex { get; set; }
        /// <summary>
        /// One grid row; Address stays null for a newly added row until the user enters an address
        /// that parses.
        /// </summary>
        public class BreakpointRow
        {
            public int RowIndex { get; set; } = 0;
            public string AddressString { get; set; } = null;
            public int? Address { get; set; } = null;
            public bool FetchBreakpoint { get; set; } = false;
            public bool ReadBreakpoint { get; set; } = false;
            public bool WriteBreakpoint { get; set; } = false;
        }
        #region Property Change Functions
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name, if anything is subscribed.
        /// </summary>
        protected virtual void OnPropertyRaised(string propertyname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyname));
        }
        public event EventHandler BreakpointUpdated; //load the port and the command breakpoint configuration


        /// <summary>
        /// Every change to the breakpoint arrays in this window ends by calling this, so
        /// subscribers can reload breakpoints from the shared instance.
        /// </summary>
        protected virtual void OnBreakpointUpdated(EventArgs e)
        {
            // set the port and command breakpoint configuration
            BreakpointUpdated?.Invoke(this, e);
        }
        public event EventHandler WindowClosed; //handle restarting the main window when this window is close



        #endregion

        /// <summary>
        /// Written directly by the constructor, which skips the setter's RefreshForm call.
        /// </summary>
        private Boolean _displayHex;
        private Breakpoints _breakpoints;
        private Controller _controller;
        private Debug _parent;



        /// <summary>
        /// Setting this re-renders the address column, the port boxes and the radix labels in the
        /// chosen base.
        /// </summary>
        public bool DisplayHex
        {
            get { return _displayHex; }
            set
            {
                _displayHex = value;
                RefreshForm();
            }
        }

        public bool Docked {get; set;} // is the breakpoint manager docked with the main form

        /// <summary>
        /// Fields are assigned before InitializeComponent so any control event raised while the
        /// XAML loads already finds the controller and arrays in place.
        /// </summary>
        public BreakpointManager(Controller controller, Breakpoints breakpoints, Debug parent)
        {
            BreakpointRows = new ObservableCollection<BreakpointRow>();
            SetupSystemComponents(controller, breakpoints, parent);

            InitializeComponent();
            _displayHex = true;

            Docked = true;
            RefreshBreakpoints();
        }

        /// <summary>
        /// Pushes what the controls currently show into a new controller. A flag is only set to
        /// true for each box that is checked; an unchecked box leaves the controller's flag as it
        /// was. The ports are parsed in the current radix within 0 to 65535.
        /// </summary>
        public void Reinitialize(Controller controller, Breakpoints breakpoints, Debug parent)
        {
            // just reinitiialize the variables (in case the emulator was restarted)
            SetupSystemComponents(controller, breakpoints, parent);

            // set up the user interface
            _controller.BreakpointOutPort = Conversions.StringToInteger(txtBreakpointOutPort.Text, _displayHex, 0, 65535).Value;
            _controller.BreakpointInPort = Conversions.StringToInteger(txtBreakpointInPort.Text, _displayHex, 0, 65535).Value;
            _controller.BreakpointOutCommand = cboBreakpointOutCommand.Text;
            _controller.BreakpointInFunction = cboBreakpointInFunction.Text;
            if (chkBreakpointROM.IsChecked == true)
            {
                _controller.EnableBreakpointROM = true;
            };
            if (chkBreakpointRAM.IsChecked == true)
            {
                _controller.EnableBreakpointRAM = true;
            };
            if (chkOutPortBreakpoint.IsChecked == true)
            {
                _controller.EnableOutPortBreakpoint = true;
            }
            if (chkInPortBreakpoint.IsChecked == true)
            {
                _controller.EnableInPortBreakpoint = true;
            }
            if (chkOutCommandBreakpoint.IsChecked == true)
            {
                _controller.EnableOutCommandBreakpoint = true;
            }
            if (chkInFunctionBreakpoint.IsChecked == true)
            {
                _controller.EnableInFunctionBreakpoint = true;
            }

            RefreshForm();
        }
        #region Breakpoint functions
        /// <summary>
        /// Scans every address in ascending order, so rows always appear sorted by address whatever
        /// order they were added in.
        /// </summary>
        public void RefreshBreakpoints()
        {
            int i;

            BreakpointRows.Clear(); // clear the breakpoint list

            for (i = 0; i < 65536; i++)
            {
                // this is efficient because we only a list typically has only a handful of breakpoints
                if(_breakpoints.Active[i])
                {
                    BreakpointRows.Add(new BreakpointRow
                    {
                        Address = i,
                        AddressString = TextFormat.FormatValueString(i, true, _displayHex, true),
                        FetchBreakpoint = _breakpoints.FetchBreakpoint[i],
                        ReadBreakpoint = _breakpoints.ReadBreakpoint[i],
                        WriteBreakpoint = _breakpoints.WriteBreakpoint[i],
                        RowIndex = _breakpoints.Index[i]
                    });
                    
                }
            }

            // Any selection is lost by the rebuild, so delete starts disabled until a row is
            // selected again.
            btnClearBreakpoints.IsEnabled = dgBreakpoints.Items.Count > 0;
            btnDeleteBreakpoint.IsEnabled = false;
            btnAddBreakpoint.IsEnabled = true;
        }
        #endregion

        #region Breakpoint Form UI Functions

        private void SetupSystemComponents(Controller controller, Breakpoints breakpoints, Debug parent)
        {
            _controller = controller;
            _breakpoints = breakpoints;
            _parent = parent;
        }

        /// <summary>
        /// Refreshes in the current radix: rows first, then the stored port numbers are
        /// reformatted, then the column and port labels change to match.
        /// </summary>
        private void RefreshForm()
        {
            // refresh the breakpoint list in case the radix changed
            RefreshBreakpoints();
            // refresh where we save the in/out port values in case the radix changed
            txtBreakpointOutPort.Text = TextFormat.FormatValueString(_controller.BreakpointOutPort,true, _displayHex, false);
            txtBreakpointInPort.Text = TextFormat.FormatValueString(_controller.BreakpointInPort, true, _displayHex, false);
            if (_displayHex) {
                txtBreakPointAddress.Text = "Address (hex)";
                lblBreakPointInPort.Content = "Port (hex)";
                lblBreakPointOutPort.Content = "Port (hex)";
            }
            else
            {
                txtBreakPointAddress.Text = "Address (dec)";
                lblBreakPointInPort.Content = "Port (dec)";
                lblBreakPointOutPort.Content = "Port (dec)";

            }
        }
        /// <summary>
        /// Stores the port, shows it again in the current radix so the box holds the normalised
        /// form, and notifies listeners.
        /// </summary>
        private void SetBreakPointOutPort(int port)
        {
            _controller.BreakpointOutPort = port;
            txtBreakpointOutPort.Text = TextFormat.FormatValueString(port, true, _displayHex, false);
            OnBreakpointUpdated(EventArgs.Empty);

        }
        private void SetBreakPointInPort(int port)
        {
            _controller.BreakpointInPort = port;
            txtBreakpointInPort.Text = TextFormat.FormatValueString(port, true, _displayHex, false);
            OnBreakpointUpdated(EventArgs.Empty);

        }
        #endregion

        #region Add/Delete/Clear Breakpoint
        /// <summary>
        /// Committing first makes a pending address edit on another row finish and write to the
        /// arrays before the new row is added.
        /// </summary>
        private void BtnAddBreakPoint_Click(object sender, RoutedEventArgs e)
        {
            dgBreakpoints.CommitEdit(); // make sure the data grid isn't in edit mode

            // The new row has no address, so it is not in the arrays and RefreshBreakpoints will
            // drop it unless an address is entered first.
            BreakpointRows.Add(new BreakpointRow { RowIndex = NextBreakpointRowIndex });
            NextBreakpointRowIndex++;

            int newRowIndex = dgBreakpoints.Items.Count - 1;
            // Scroll to the new row
            dgBreakpoints.ScrollIntoView(dgBreakpoints.Items[newRowIndex]);

            // Make the Address cell of the new row editable
            DataGridCellInfo cell = new DataGridCellInfo(dgBreakpoints.Items[newRowIndex], dgBreakpoints.Columns[0]); // Assuming Address is the first column
            dgBreakpoints.CurrentCell = cell;
            // BeginEdit is queued at render priority so it runs once the grid has built the new
            // row's container; called directly, the row may not exist visually yet.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                dgBreakpoints.BeginEdit();
            }, System.Windows.Threading.DispatcherPriority.Render);


        }
        /// <summary>
        /// Deleting clears the four flags at the row's address; the refresh then leaves the row out
        /// because Active is false.
        /// </summary>
        private void BtnDeleteBreakPoint_Click(object sender, RoutedEventArgs e)
        {
            if (dgBreakpoints.SelectedItem == null)
            {
                return;
            }
            BreakpointRow br = dgBreakpoints.SelectedItem as BreakpointRow; //cast the Items collection as a breakpoint row

            if (br == null)
            {
                return;
            }
            _breakpoints.FetchBreakpoint[br.Address.Value] = false;
            _breakpoints.ReadBreakpoint[br.Address.Value] = false;
            _breakpoints.WriteBreakpoint[br.Address.Value] = false;
            _breakpoints.Active[br.Address.Value] = false;

            OnBreakpointUpdated(EventArgs.Empty);
            RefreshBreakpoints();
        }
        /// <summary>
        /// Resets the flags at each row's address; the later refresh empties the grid because no
        /// address stays active.
        /// </summary>
        private void BtnClearBreakPoints_Click(object sender, RoutedEventArgs e)
        {
            // clear all the breakpoints
            for (int j = 0; j < dgBreakpoints.Items.Count; j++)
            {
                BreakpointRow br = dgBreakpoints.Items[j] as BreakpointRow; //cast the Items collection as a BreakpointRow list
                _breakpoints.FetchBreakpoint[br.Address.Value] = false;
                _breakpoints.ReadBreakpoint[br.Address.Value] = false;
                _breakpoints.WriteBreakpoint[br.Address.Value] = false;
                _breakpoints.Active[br.Address.Value] = false;
            }


            OnBreakpointUpdated(EventArgs.Empty);
            RefreshBreakpoints();

        }
        /// <summary>
        /// Enables delete only on selection; RefreshBreakpoints and BeginningEdit disable it again.
        /// </summary>
        private void DgBreakpointsRow_Selected(object sender, RoutedEventArgs e)
        {
            // a breakpoint is selected so it can be deleted
            btnDeleteBreakpoint.IsEnabled = true;
        }
        #endregion

        #region Breakpoint events

        private void ChkBreakpointROM_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableBreakpointROM = false;
            OnBreakpointUpdated(EventArgs.Empty);
        }

        private void ChkBreakpointROM_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableBreakpointROM = true;
            OnBreakpointUpdated(EventArgs.Empty);
        }

        private void ChkBreakpointRAM_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableBreakpointRAM = false;
            OnBreakpointUpdated(EventArgs.Empty);
        }

        private void ChkBreakpointRAM_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableBreakpointRAM = true;
            OnBreakpointUpdated(EventArgs.Empty);
        }
        #endregion

        #region Command/Port Monitoring
        private void ChkOutCommandBreakpoint_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableOutCommandBreakpoint = false;
            OnBreakpointUpdated(EventArgs.Empty);
        }

        private void ChkOutCommandBreakpoint_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableOutCommandBreakpoint = true;
            OnBreakpointUpdated(EventArgs.Empty);
        }

        /// <summary>
        /// Reads the combo's text when the list closes, so the chosen command reaches the
        /// controller without raising BreakpointUpdated.
        /// </summary>
        private void CboBreakPointOutCommand_DropDownClosed(object sender, EventArgs e)
        {
            _controller.BreakpointOutCommand = cboBreakpointOutCommand.Text;

        }

        /// <summary>
        /// Unlike the ROM and RAM handlers, the port and function check boxes only set the
        /// controller flag and raise no BreakpointUpdated.
        /// </summary>
        private void ChkOutPortBreakpoint_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableOutPortBreakpoint = true;
        }

        private void ChkOutPortBreakpoint_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableOutPortBreakpoint = false;
        }

        private void TxtBreakpointOutPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that fails to parse falls back to the current port, and the box is rewritten
            // with that value.
            SetBreakPointOutPort(Conversions.StringToInteger(txtBreakpointOutPort.Text, _displayHex, 0, 65535, true) ?? _controller.BreakpointOutPort);
        }

        private void ChkInFunctionBreakpoint_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableInFunctionBreakpoint = false;
        }

        private void ChkInFunctionBreakpoint_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableInFunctionBreakpoint = true;
        }

        private void CboBreakPointInFunction_DropDownClosed(object sender, EventArgs e)
        {
            _controller.BreakpointInFunction = cboBreakpointInFunction.Text;
        }

        private void ChkInPortBreakpoint_Checked(object sender, RoutedEventArgs e)
        {
            _controller.EnableInPortBreakpoint = true;
        }

        private void ChkInPortBreakpoint_Unchecked(object sender, RoutedEventArgs e)
        {
            _controller.EnableInPortBreakpoint = false;
        }

        private void TxtBreakpointInPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same as the out port: invalid text restores the current port, and the box is
            // reformatted in the current radix.
            SetBreakPointInPort(Conversions.StringToInteger(txtBreakpointInPort.Text, _displayHex, 0, 65535, true) ?? _controller.BreakpointInPort);
        }
        #endregion

        /// <summary>
        /// Closing is cancelled and the window hidden so the same instance, with its grid and
        /// control state, can be shown again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // if we are called we don't want to close the form, only hide the form. This is because the user can hit the 'X' in the corner of the form.
            e.Cancel = true;
            Hide();
            if (WindowClosed != null)
            {
                WindowClosed(this, e); // raise the window closed event
            }
        }

        /// <summary>
        /// Writes the row back at its new address. Cancel keeps the old address, and text that
        /// fails to parse also falls back to it. Because BeginningEdit already cleared the old
        /// address, a changed address moves the breakpoint. If the new address already had a row,
        /// its flags and row number are overwritten, so the two rows become one after the refresh.
        /// </summary>
        private void DgBreakpoints_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            TextBox txt = e.EditingElement as TextBox;
            BreakpointRow br = e.Row.DataContext as BreakpointRow;
            // Example: a new row has Address null; if the user types text that does not parse,
            // newAddress stays null, nothing is activated, and the refresh removes the row.
            int? newAddress = e.EditAction == DataGridEditAction.Cancel ? br.Address : Conversions.StringToInteger(txt.Text, _displayHex, 0, 65535) ?? br.Address;
            if (newAddress != null)
            {
                _breakpoints.Active[newAddress.Value] = true;
                _breakpoints.Index[newAddress.Value] = br.RowIndex;
                _breakpoints.FetchBreakpoint[newAddress.Value] = br.FetchBreakpoint;
                _breakpoints.ReadBreakpoint[newAddress.Value] = br.ReadBreakpoint;
                _breakpoints.WriteBreakpoint[newAddress.Value] = br.WriteBreakpoint;
            }

            RefreshBreakpoints();
            OnBreakpointUpdated(EventArgs.Empty);
        }

        /// <summary>
        /// Clears the row's old address in the arrays while the edit is open; CellEditEnding sets
        /// it again, at the same or a new address. The row stays in the grid because no refresh
        /// runs here.
        /// </summary>
        private void DgBreakpoints_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // disable the buttons so we don't accidentaly delete or clear breakpoints. The don't get reloaded into the system until we complete the edit of the address field
            btnDeleteBreakpoint.IsEnabled = false;
            btnClearBreakpoints.IsEnabled = false;
            btnAddBreakpoint.IsEnabled = false;
            BreakpointRow br = e.Row.DataContext as BreakpointRow;

            if (br != null)
            {
                if (br.Address != null) //  if we click the cell before it has an address don't do anything
                {
                    // clear the existing breakpoints for this row that we are editing
                    _breakpoints.Active[br.Address.Value] = false;
                    _breakpoints.FetchBreakpoint[br.Address.Value] = false;
                    _breakpoints.ReadBreakpoint[br.Address.Value] = false;
                    _breakpoints.WriteBreakpoint[br.Address.Value] = false;
                }
            }
        }

        /// <summary>
        /// Docked when the window's left edge lies within the parent's horizontal extent and its
        /// top lies within the parent's height, with 5 units of slack above. Example: parent Left
        /// 100, Width 800, Top 50, Height 600: Left 900 and Top 46 is docked, while Left 901 is
        /// not.
        /// </summary>
        private void BreakPointManagerWindow_LocationChanged(object sender, EventArgs e)
        {
            // if the user repositions the window we may no longer be docked
            if (Left <= _parent.Left + _parent.Width && Left >= _parent.Left && Top >= _parent.Top -5 && Top <= _parent.Top + _parent.Height)
            {
                // we are docked so change him dock check box
                Docked = true;
            }
            else
            {
                Docked = false;

            }
            chkDocked.IsChecked = Docked;
        }

        private void ChkDocked_Checked(object sender, RoutedEventArgs e)
        {
            Docked = true;
        }

        private void ChkDocked_Unchecked(object sender, RoutedEventArgs e)
        {
            Docked = false;
        }




        /// <summary>
        /// Rebuilds the rows once the window has loaded, which also sets the button states against
        /// the grid's item count.
        /// </summary>
        private void BreakPointManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshBreakpoints();
        }

        /// <summary>
        /// Shared by the fetch, read and write check boxes in the grid; the clicked box is found
        /// from the event source and its row from the visual tree.
        /// </summary>
        private void chkBreakpointType_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBreakpoint = (CheckBox)e.OriginalSource; // get the check box that was clicked
            DataGridRow row = VisualTreeHelpers.FindAncestor<DataGridRow>(chkBreakpoint); // Find the parent DataGridRow of the CheckBox
            BreakpointRow br = row.DataContext as BreakpointRow; // Access the DataContext of the DataGridRow, which is your BreakpointRow instance

            // Picks the array by the check box's Name; a row without an address, or an unknown
            // name, changes nothing in the arrays.
            void UpdateBreakpoint(string checkBoxName, bool isBreakpoint)
            {
                if (br.Address != null)
                {
                    switch (checkBoxName)
                    {
                        case "chkFetchBreakpoint":
                            _breakpoints.FetchBreakpoint[br.Address.Value] = isBreakpoint;
                            break;
                        case "chkReadBreakpoint":
                            _breakpoints.ReadBreakpoint[br.Address.Value] = isBreakpoint;
                            break;
                        case "chkWriteBreakpoint":
                            _breakpoints.WriteBreakpoint[br.Address.Value] = isBreakpoint;
                            break;
                    }
                }
            }

            if (chkBreakpoint.IsChecked == true)
            {
                UpdateBreakpoint(chkBreakpoint.Name, true);
            }
            else
            {
                UpdateBreakpoint(chkBreakpoint.Name, false);
            }
            // The rebuild reloads the row from the arrays, so a box ticked on a row with no
            // address snaps back, and that row is dropped.
            RefreshBreakpoints();
            OnBreakpointUpdated(EventArgs.Empty);
        }
    }
}
