using System;
using System.Collections.ObjectModel;
using System.IO;

namespace SP48
{
    /// <summary>
    /// One POKE of a trainer. Bank bit 3 set: the paged memory, at Address; else the RAM bank in bits 0-2,
    /// at Address, its place in the bank.
    /// </summary>
    public class Poke
    {
        public int MemoryBank { get; set; }
        public ushort Address { get; set; }
        public byte Value { get; set; }
        public byte OriginalValue { get; set; }

        /// <summary>
        /// The value is the user's (256 in the file).
        /// </summary>
        public bool IsEditable { get; set; }
    }

    /// <summary>
    /// A named group of pokes.
    /// </summary>
    public class Trainer
    {
        public Trainer()
        {
            Pokes = new ObservableCollection<Poke>();
        }

        public string Name { get; set; }
        public ObservableCollection<Poke> Pokes { get; set; }
        public bool IsActive { get; set; }
        public byte CustomValue { get; set; }
        public ushort CustomAddress { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A .pok file: "N name" starts a trainer, "M bank address value original" a poke, "Z ..." its last poke, "Y" ends the file.
    /// </summary>
    public class PokeFile
    {
        public string FileName { get; set; }
        public ObservableCollection<Trainer> Trainers { get; set; }

        public void OpenPokeFile(string path)
        {
            FileName = FileIO.GetFileName(path);
            Trainers = Read(File.ReadAllLines(path));
        }

        public static ObservableCollection<Trainer> Read(string[] lines)
        {
            var trainers = new ObservableCollection<Trainer>();
            Trainer trainer = null;

            foreach (string line in lines)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                if (line[0] == 'Y')
                {
                    break;
                }

                if (line[0] == 'N')
                {
                    trainer = new Trainer { Name = line.Substring(1).Trim() };
                    trainers.Add(trainer);
                }
                else if ((line[0] == 'M' || line[0] == 'Z') && trainer != null)
                {
                    string[] fields = line.Substring(1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int value = int.Parse(fields[2]);
                    var poke = new Poke
                    {
                        MemoryBank = int.Parse(fields[0]),
                        Address = ushort.Parse(fields[1]),
                        Value = (byte)value,
                        OriginalValue = byte.Parse(fields[3]),
                        IsEditable = value == 256
                    };

                    if (!BitOps.CheckBit(poke.MemoryBank, 3))
                    {
                        poke.Address &= 0x3FFF; // the place in the bank, as Memory.WriteByteToRAMBank takes it
                    }

                    if (poke.IsEditable)
                    {
                        trainer.CustomAddress = poke.Address;
                    }

                    trainer.Pokes.Add(poke);
                }
            }

            return trainers;
        }
    }
}
