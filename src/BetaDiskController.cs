namespace SP48
{
    /// <summary>
    /// BetaDisk dtive controller.
    /// </summary>
    public class BetaDiskController
    {
        #region Private constants

        /// <summary>
        /// CRC error status.
        /// </summary>
        private const int CRCErrorStatus = 0;

        /// <summary>
        /// Seek error status.
        /// </summary>
        private const int SeekErrorStatus = 0;

        /// <summary>
        /// Write protection status.
        /// </summary>
        private const int WriteProtectStatus = 0;

        /// <summary>
        /// Lost data status.
        /// </summary>
        private const int LostDataStatus = 0;

        /// <summary>
        /// Write fault status.
        /// </summary>
        private const int WriteFaultStatus = 0;
        
        #endregion

        #region Private attributes

        #region Responses to port 0x1F
        /// <summary>
        /// Beta disk drive A simulator.
        /// </summary>
        private readonly BetaDiskDrive _diskDriveA;

        /// <summary>
        /// Beta disk drive B simulator.
        /// </summary>
        private readonly BetaDiskDrive _diskDriveB;
        #endregion

        #region Responses to port 0x3F        
        #endregion
                
        #region Responses to port 0x5F
        
        /// <summary>
        /// Selected Beta disk drive A or B (0 or 1).
        /// </summary>
        private int _selectedDrive;
        #endregion
        
        #region Responses to port 0x7F
        /// <summary>
        /// Interrupt request.
        /// </summary>
        private int _interruptRequest;

        /// <summary>
        /// Data request.
        /// </summary>
        private int _dataRequest;

        /// <summary>
        /// Busy indicator.
        /// </summary>
        private int _busyStatus;
        
        /// <summary>
        /// Current command.
        /// </summary>
        private string _currentCommand;
        
        /// <summary>
        /// Command type: 1 is type I, 2 is type II, 3 is type III.
        /// </summary>
        private int _commandType;

        /// <summary>
        /// Result counter from read command.
        /// </summary>
        private int _resultCounter;
        #endregion

        #region Responses to port 0xFF
        /// <summary>
        /// Dta input and output field.
        /// </summary>
        private int _data;
        #endregion

        #endregion
        
        #region Ctor

        /// <summary>
        /// BetaDiskController constructor.
        /// </summary>
        public BetaDiskController(BetaDiskDrive diskDriveA, BetaDiskDrive diskDriveB)
        {
            this._diskDriveA = diskDriveA;
            this._diskDriveB = diskDriveB;
            this._interruptRequest = 0;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Ejects the disk from a drive.
        /// </summary>
        /// <param name="drive">Drive index (0 for A and 1 for B).</param>
        public void EjectDisk(int drive)
        {
            // Any index other than 0 or 1 matches no case, and nothing is ejected.
            switch(drive)
            {
                case 0:
                {
                    this._diskDriveA.EjectDisk();
                    break;
                }

                case 1:
                {
                    this._diskDriveB.EjectDisk();
                    break;
                }
            }
        }
        #endregion

        #region Public propertires and methods for port 1F

        /// <summary>
        /// Read-only status register.
        /// </summary>
        public byte StatusRegister
        {
            get
            {
                byte statusRegister;

                int track0Status;
                int indexStatus;
                int headLoaded;
                int wpStatus;
                int rnfStatus;
                
                // Gets status from current drive.
                if(this._selectedDrive == 0)
                {
                    // With no disk loaded, head-loaded reads 0 and both write-protect and
                    // record-not-found read 1. With a disk loaded they read 1, 0 and 0.
                    track0Status = this._diskDriveA.Track0Status;
                    indexStatus = this._diskDriveA.IndexStatus;
                    headLoaded = this._diskDriveA.DiskLoaded ? 1 : 0;
                    wpStatus = this._diskDriveA.DiskLoaded ? 0 : 1;
                    rnfStatus = this._diskDriveA.DiskLoaded ? 0 : 1;
                }

                else
                {
                    track0Status = this._diskDriveB.Track0Status;
                    indexStatus = this._diskDriveB.IndexStatus;
                    headLoaded = this._diskDriveB.DiskLoaded ? 1 : 0;
                    wpStatus = this._diskDriveB.DiskLoaded ? 0 : 1;
                    rnfStatus = this._diskDriveB.DiskLoaded ? 0 : 1;
                }

                // Command type 0 is only the initial value, since no handler sets it. Types 0 and
                // 1 use this layout: bit 0 busy, bit 1 index, bit 2 track 0, bit 5 head loaded,
                // bit 7 write protect. Example: a loaded disk on track 0 with the index flag set
                // and not busy gives 0 + 2 + 4 + 32 + 0 = 38 (0x26).
                if(this._commandType == 1 || this._commandType == 0)
                {
                    statusRegister = (byte) (this._busyStatus + 
                        (2 * indexStatus) + (4 * track0Status) +
                        (32 * headLoaded) + (128 * wpStatus)); // RecordType and CRC error status ignored.
                }

                else
                {
                    // Types 2 and 3 use this layout: bit 0 busy, bit 1 data request, bit 4 record
                    // not found, bit 7 write protect. Example: during ReadSector with a disk
                    // loaded, busy 1 and data request 1 give 1 + 2 = 3.
                    statusRegister = (byte) (this._busyStatus + 
                        (2 * this._dataRequest) + (16 * rnfStatus) + 
                        (128 * wpStatus)); // RecordType, LostData, and CRC error status ignored.
                }
                
                // Reading the status acknowledges the interrupt. Clearing the selected drive's
                // index flag afterwards means a set index flag shows up in only one status read.
                this._interruptRequest = 0;

                if(this._selectedDrive == 0)
                {
                    this._diskDriveA.IndexStatus = 0;
                }

                else
                {
                    this._diskDriveB.IndexStatus = 0;
                }

                return statusRegister;
            }
        }

        /// <summary>
        /// Track register.
        /// </summary>
        /// <value>Track number in forced inetrrupt command.</value>
        public int Track
        {
            // Writes always reach the drive selected at that moment, so ControlRegister must be
            // written first to target the other drive.
            set
            {
                if(this._selectedDrive == 0)
                {
                    this._diskDriveA.CurrentTrack = value;
                }

                else
                {
                    this._diskDriveB.CurrentTrack = value;
                }
            }

            get
            {
                if(this._selectedDrive == 0)
                {
                    return this._diskDriveA.CurrentTrack;
                }
                else
                {
                    return this._diskDriveB.CurrentTrack;
                }
            }
        }

        /// <summary>
        /// Sector register.
        /// </summary>
        /// <value>Sector number to retrieve in read command.</value>
        public int Sector
        {
            // Like Track, this reads and writes the selected drive's sector. ReadSector and
            // ReadAddress use that value later, when their bytes are fetched through Data.
            set
            {
                if(this._selectedDrive == 0)
                {
                    this._diskDriveA.CurrentSector = value;
                }

                else
                {
                    this._diskDriveB.CurrentSector = value;
                }
            }

            get
            {
                if(this._selectedDrive == 0)
                {
                    return this._diskDriveA.CurrentSector;
                }

                else
                {
                    return this._diskDriveB.CurrentSector;
                }
            }
        }
        #endregion
        
        #region Public properties and methods for port 3F
        #endregion
        
        #region Public properties and methods for port 5F

        /// <summary>
        /// Search memory command parameters register.
        /// </summary>
        public byte ControlRegister
        {
            set
            {
                // Only bit 0 selects the drive, so 0x01 and 0xFF both pick drive B. The side is 1
                // when BitOps.CheckBit(value, 4) is false and 0 otherwise. It is stored only on
                // the drive just selected, leaving the other drive's side unchanged.
                this._selectedDrive = value & 1;
                int currentSide = !BitOps.CheckBit(value, 4) ? 1 : 0;

                if(this._selectedDrive == 0)
                {
                    this._diskDriveA.CurrentSide = currentSide;
                }
                
                else
                {
                    this._diskDriveB.CurrentSide = currentSide;
                }
            }
            
            get
            {
                // The read returns data request in bit 6 and the interrupt in bit 7. The interrupt
                // is captured before being cleared, so a raised interrupt appears in exactly one
                // read. Example: data request 1 and interrupt 1 give 64 + 128 = 192 (0xC0).
                int isr = this._interruptRequest;
                this._interruptRequest = 0;
                return (byte) (this._dataRequest * 64 + isr * 128);
            }
        }

        /// <summary>
        /// Current disk side.
        /// </summary>
        private int Side
        {
            get
            {
                // This property is private. It exists for the second byte that ReadAddress returns
                // through GetDataShiftRegister.
                if(this._selectedDrive == 0)
                {
                    return this._diskDriveA.CurrentSide;
                }

                else
                {
                    return this._diskDriveB.CurrentSide;
                }
            }                
        }
        #endregion
        
        #region Public properties and methods for port 7F
        /// <summary>
        /// Receives commands via write instruction to port 0x7F.
        /// </summary>
        /// <param name="inputValue">Input value.</param>
        public void ReceiveCommand(byte inputValue)
        {
            // If busy input value is ignored, but for a force interrupt.
            if(this._busyStatus == 0 || (inputValue & 0xF0) == 0xD0)
            { 
                // The test order matters because the masks differ per group. Example: 0x88 & 0xE0
                // = 0x80 selects ReadSector. 0xC4 & 0xFB = 0xC0 selects ReadAddress. 0xC1 matches
                // no mask, since 0xC1 & 0xFB = 0xC1 and 0xC1 & 0xF0 = 0xC0, so it falls to the
                // invalid branch.
                if((inputValue & 0xF0) == 0x00) // 0000 xxxx
                {
                    this.Restore();
                }
                
                else if((inputValue & 0xF0) == 0x10) // 0001 xxxx
                {
                    this.Seek();
                }
                
                else if((inputValue & 0xE0) == 0x20) // 001x xxxx
                {
                    this.Step();
                }
    
                else if((inputValue & 0xE0) == 0x40) // 010x xxxx
                {
                    this.Step_In();
                }
                
                else if((inputValue & 0xE0) == 0x60) // 011x xxxx
                {
                    this.Step_Out();
                }
                
                else if((inputValue & 0xE0) == 0x80) // 100x 0x00
                {
                    this.ReadSector();
                }
                
                else if((inputValue & 0xE0) == 0xA0) // 101x 0x00
                {
                    this.WriteSector();
                }
                
                else if((inputValue & 0xFB) == 0xC0) // 1100 x000 (x ignored)
                {
                    this.ReadAddress();
                }

                else if((inputValue & 0xFB) == 0xE0) // 1110 x000 (x ignored)
                {
                    this.ReadTrack();
                }
                
                else if((inputValue & 0xFB) == 0xF0) // 1111 x000 (x ignored)
                {
                    this.WriteTrack();
                }

                else if((inputValue & 0xF0) == 0xD0) // 1101 xxxx
                {
                    this.ForceInterrupt();
                }

                else
                {
                    // An unrecognised byte records its value in the command name and raises the
                    // interrupt. It leaves the busy flag, the command type and any transfer in
                    // progress unchanged.
                    this._currentCommand = "Invalid command: " + inputValue;
                    this._interruptRequest = 1;
                }
            }
        }
        #endregion

        #region Public properties and methods for port FF

        /// <summary>
        /// Data field used for all read and write operations.
        /// </summary>
        public int Data
        {
            set
            {
                // Writing clears data request even during a read. After that, Data reads stop
                // calling GetDataShiftRegister and the result counter stops advancing.
                this._data = value;
                this._dataRequest = 0;
            }

            get
            {
                // While data request is 1, each read fetches and latches the next result byte.
                // Once it drops to 0, repeated reads return the last latched or written value.
                if(this._dataRequest == 1)
                {
                    this._data = this.GetDataShiftRegister();
                }

                return this._data;
            }
        }

        /// <summary>
        /// Data shift register.
        /// </summary>
        private byte GetDataShiftRegister()
        {
            byte dataShiftRegister = 0;

            // With the counter at zero, the method returns 0 and changes no state.
            if(this._resultCounter > 0)
            {
                switch(this._currentCommand)
                {
                    case "ReadAddress":
                    {
                        // The counter runs down from 6 to 1, so ReadAddress yields six bytes in
                        // order: track, side, sector, the size code 1, then two zero bytes.
                        switch(this._resultCounter)
                        {
                            case 6: // Returns current track, side and sector number.
                            {
                                dataShiftRegister = (byte) this.Track;
                                break;
                            }

                            case 5:
                            {
                                dataShiftRegister = (byte) this.Side;
                                break;
                            }

                            case 4:
                            {
                                if(this._selectedDrive == 0)
                                {
                                    dataShiftRegister = (byte) this._diskDriveA.CurrentSector;
                                }

                                else
                                {
                                    dataShiftRegister = (byte) this._diskDriveB.CurrentSector;
                                }                               
                                
                                break;
                            }

                            case 3:
                            {                                
                                dataShiftRegister = 1; // 256 bytes sectors.
                                break;
                            }

                            case 2:
                            {                                
                                dataShiftRegister = 0x00;
                                break;
                            }

                            case 1:
                            {                                
                                dataShiftRegister = 0x00;
                                break;
                            }
                        }

                        break;
                    }

                    case "ReadSector":
                    {
                        if(this._selectedDrive == 0)
                        {                            
                            // The counter runs down from 256, so the offset 256 - counter runs up:
                            // the first read passes 0 and the last, with counter 1, passes 255.
                            dataShiftRegister = this._diskDriveA.ReadSector(256 - this._resultCounter);
                        }
                        
                        else
                        {
                            dataShiftRegister = this._diskDriveB.ReadSector(256 - this._resultCounter);
                        }

                        break;
                    }

                    // Any other command name yields 0 for the byte but still consumes one count.
                    default:                    
                        break;
                }

                this._resultCounter--;
                
                if(this._resultCounter == 0)
                {
                    this._dataRequest = 0;
                    this._busyStatus = 0;
                    this._interruptRequest = 1;
                    this._currentCommand = string.Empty;
                }
            }

            return dataShiftRegister;
        }
        #endregion

        #region Beta disk commands
        #region Type I
        /// <summary>
        /// Restore command.
        /// </summary>
        private void Restore()
        {
            this._commandType = 1;
            this._currentCommand = "Restore";

            if(this._selectedDrive == 0)
            {
                this._diskDriveA.Restore();
            }
            
            else
            {
                this._diskDriveB.Restore();
            }

            this._interruptRequest = 1;
        }

        /// <summary>
        /// Seek command;
        /// </summary>
        private void Seek()
        {
            this._commandType = 1;
            this._currentCommand = "Seek";

            if(this._selectedDrive == 0)
            {
                // The target track is read through the Data getter, so it is the value last
                // written to Data unless a read is still requesting bytes, in which case the
                // getter fetches the next result byte instead.
                this._diskDriveA.Seek(this.Data);
            }
            
            else
            {
                this._diskDriveB.Seek(this.Data);
            }
            
            this._interruptRequest = 1;
        }

        /// <summary>
        /// Step command.
        /// </summary>
        private void Step()
        {
            this._commandType = 1;
            this._currentCommand = "Step";

            if(this._selectedDrive == 0)
            {
                this._diskDriveA.Step();
            }
            
            else
            {
                this._diskDriveB.Step();
            }

            this._interruptRequest = 1;
        }

        /// <summary>
        /// Step In command.
        /// </summary>
        private void Step_In()
        {
            this._commandType = 1;
            this._currentCommand = "Step In";

            if(this._selectedDrive == 0)
            {
                this._diskDriveA.StepIn();
            }
            
            else
            {
                this._diskDriveB.StepIn();
            }

            this._interruptRequest = 1;
        }

        /// <summary>
        /// Step Out command.
        /// </summary>
        private void Step_Out()
        {
            this._commandType = 1;
            this._currentCommand = "Step Out";

            if(this._selectedDrive == 0)
            {
                this._diskDriveA.StepOut();
            }
            
            else
            {
                this._diskDriveB.StepOut();
            }

            this._interruptRequest = 1;
        }
        #endregion
        
        #region Type II
        /// <summary>
        /// Read command.
        /// </summary>
        private void ReadSector()
        {
            // Arms a 256-byte transfer. The bytes come from the selected drive's ReadSector as
            // Data is read. Busy stays set, blocking every command except Force Interrupt until
            // the last byte is taken.
            this._commandType = 2;
            this._currentCommand = "ReadSector";
            this._resultCounter = 256;
            this._dataRequest = 1;
            this._busyStatus = 1;
        }

        /// <summary>
        /// Write command. Not implemented in this version. 
        /// </summary>
        private void WriteSector()
        {
            // Only the command type and name change here. Busy, data request and interrupt keep
            // their previous values, so a status poll sees whatever the prior command left.
            this._commandType = 2;
            this._currentCommand = "WriteSector - Not implemented.";
        }
        #endregion
        
        #region Type III
        /// <summary>
        /// Read Address command.
        /// </summary>
        private void ReadAddress()
        {
            this._commandType = 3;
            this._currentCommand = "ReadAddress";
            // Arms a six-byte transfer, with the same busy and data-request handshake as
            // ReadSector. The byte values are built in GetDataShiftRegister from the selected
            // drive's state.
            this._resultCounter = 6;
            this._dataRequest = 1;
            this._busyStatus = 1;
        }
        
        /// <summary>
        /// Read Track command. Not implemented in this version. 
        /// </summary>
        private void ReadTrack()
        {
            // As with WriteSector, only the command type and name change, and no interrupt or busy
            // flag is set.
            this._commandType = 3;
            this._currentCommand = "ReadTrack - Not implemented.";
        }
        
        /// <summary>
        /// Write Track command. Not implemented in this version. 
        /// </summary>
        private void WriteTrack()
        {
            this._commandType = 3;
            this._currentCommand = "WriteTrack - Not implemented.";
        }
        #endregion
        
        #region Type IV
        /// <summary>
        /// Force Interrupt command.
        /// </summary>
        private void ForceInterrupt()
        {
            // If no command is executing the status is reported as type I.
            if(string.IsNullOrEmpty(this._currentCommand))
            {
                this._commandType = 1;
            }
            
            // Busy is cleared and the interrupt raised, but data request and the result counter
            // keep their values. A transfer that was in progress can therefore still yield bytes
            // through Data.
            this._currentCommand = "Force Interrupt";
            this._busyStatus = 0;
            this._interruptRequest = 1;
        }
        #endregion
        #endregion
    }
}
