/*
 * Lets the user turn cheat trainers from a poke file on and off. Selecting one writes its poke
 * values into emulated memory, and deselecting it writes the original values back. UpdateGUI fills
 * the list from the PokeFile and selects again the trainers already marked active. The selection
 * handler, ApplyTrainer and the edit-box handler all choose the target memory by the same
 * MemoryBank rule.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SP48
{
    public partial class TrainerWindow
    {
        private readonly Memory _memory;

        /// <summary>
        /// Trainers starts as an empty collection and is only replaced when the poke file has
        /// trainers.
        /// </summary>
        public TrainerWindow(Memory memory, PokeFile pokeFile)
        {
            InitializeComponent();

            _memory = memory;

            _pokeFile = pokeFile;

            Trainers = new ObservableCollection<Trainer>();

            UpdateGUI();
        }
        public ObservableCollection<Trainer> Trainers { get; set; }
        public ObservableCollection<Poke> Pokes { get; set; }

        private PokeFile _pokeFile;

        /// <summary>
        /// With no file or no trainers, the list and the Clear button are disabled and the label is
        /// greyed.
        /// </summary>
        private void UpdateGUI()
        {
            if (_pokeFile != null && _pokeFile.Trainers != null)
            {
                lblTrainers.Foreground = Brushes.Black;
                lbTrainers.IsEnabled = true;

                Trainers = _pokeFile.Trainers;

                lbTrainers.ItemsSource = Trainers;
                lblFileName.Content = _pokeFile.FileName;

                // Trainers already marked active are added back to the selection so the list shows
                // their state.
                foreach (var thisTrainer in Trainers)
                {
                    if (thisTrainer.IsActive)
                    {
                        lbTrainers.SelectedItems.Add(thisTrainer);
                    }
                }

                if (lbTrainers.SelectedItems.Count > 0)
                {
                    btnClear.IsEnabled = true;
                }
            }
            else
            {
                lblTrainers.Foreground = Brushes.DarkGray;
                lbTrainers.IsEnabled = false;
                btnClear.IsEnabled = false;
            }
        }

        /// <summary>
        /// When several trainers are added at once, only the first is applied. With no additions
        /// the event is treated as removal: each removed trainer is marked inactive and every
        /// poke's OriginalValue is written back to its Address.
        /// </summary>
        private void LbTrainers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                Trainer selectedTrainer = (Trainer)e.AddedItems[0];

                selectedTrainer.IsActive = true;

                ApplyTrainer(selectedTrainer);

                Pokes = selectedTrainer.Pokes;

                btnClear.IsEnabled = true;
            }
            else
            {
                foreach (Trainer selectedTrainer in e.RemovedItems)
                {
                    selectedTrainer.IsActive = false;

                    // restore original poke values
                    for (int index = 0; index < selectedTrainer.Pokes.Count; index++)
                    {
                        // Bit 3 of MemoryBank picks plain WriteByte; otherwise the low three bits
                        // name the RAM bank; e.g. 0x05 writes to bank 5, while 0x0D goes through
                        // WriteByte.
                        if (BitOps.CheckBit(selectedTrainer.Pokes[index].MemoryBank, 3))
                        {
                            _memory.WriteByte(selectedTrainer.Pokes[index].Address, selectedTrainer.Pokes[index].OriginalValue);
                        }
                        else
                        {
                            _memory.WriteByteToRAMBank(selectedTrainer.Pokes[index].MemoryBank & 0x07,
                                selectedTrainer.Pokes[index].Address, selectedTrainer.Pokes[index].OriginalValue);
                        }
                    }
                }
                // if no active trainer, then disable clear button
                if (lbTrainers.SelectedItems.Count == 0)
                {
                    btnClear.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Writes every poke of the trainer; an editable poke uses the trainer's CustomValue and
        /// CustomAddress instead of its own value and address.
        /// </summary>
        private void ApplyTrainer(Trainer trainer)
        {
            for (int index = 0; index < trainer.Pokes.Count; index++)
            {
                byte value;
                ushort address;

                if (trainer.Pokes[index].IsEditable)
                {
                    value = trainer.CustomValue; 
                    address = trainer.CustomAddress;
                }
                else
                {
                    value = trainer.Pokes[index].Value;
                    address = trainer.Pokes[index].Address;
                }

                if (BitOps.CheckBit(trainer.Pokes[index].MemoryBank, 3))
                {
                    _memory.WriteByte(address, value);
                }
                else
                {
                    _memory.WriteByteToRAMBank(trainer.Pokes[index].MemoryBank & 0x07, address, value);
                }
            }
        }

        /// <summary>
        /// The text box's DataContext is the trainer it edits. A new custom value for an inactive
        /// trainer is only written when that trainer is next selected.
        /// </summary>
        private void TxtEditValue_LostFocus(object sender, RoutedEventArgs e)
        {
            Trainer selectedTrainer = (Trainer)(sender as TextBox).DataContext;

            if (selectedTrainer.IsActive)
            {
                ApplyTrainer(selectedTrainer);
            }
        }

        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // A file is opened only when a non-empty name comes back; the same PokeFile object is
            // reloaded and the list rebuilt.
            string fileName = FileIO.OpenFile("Poke files | *.pok");

            if (fileName.Length > 0)
            {
                _pokeFile.OpenPokeFile(fileName);
                UpdateGUI();
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Empties the selection, so the list's SelectionChanged reports every trainer as
            // removed.
            lbTrainers.SelectedItems.Clear();
        }
    }
}
