/*
 * Runs the emulated machine one frame per tick of a multimedia timer. Build creates memory, ports,
 * Z80, sound sources and a new timer, and routes port, memory and timer events back into this
 * class. Each tick takes _frameLock and calls RunFrame, which steps the Z80 until TStateCounter
 * marks the frame finished. Before each instruction it offers the interrupt during the frame's
 * first 32 T-states, pages the TR-DOS ROM and applies the tape traps, and after it passes the
 * elapsed T-states to the tape. Reset, snapshot loading and key queueing take the same lock, so
 * none of them overlaps a running frame. Breakpoint handlers set IsPaused, which ends RunFrame
 * before the next instruction and makes later ticks return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace SP48
{
    /// <summary>
    /// The machine: builds the parts of the hardware that UserSettings.HWMode names, joins them and runs them
    /// one frame on each tick of the frame timer.
    /// </summary>
    public class Controller
    {
        // 48K BASIC ROM addresses that the tape jobs watch.
        private const int SaveBytesAddress = 0x04C2;     // SA-BYTES
        /// <summary>
        /// The auto-pause trap pauses the tape here, and after TapeSaver has taken a block PC jumps
        /// here, so the ROM's own saving code is not run.
        /// </summary>
        private const int SaveLoadReturnAddress = 0x053F; // SA/LD-RET
        private const int LoadBytesAddress = 0x0556;     // LD-BYTES
        /// <summary>
        /// With flash load on and a tape inserted, TapeFlashLoader takes over when PC reaches this
        /// address.
        /// </summary>
        private const int FlashLoadAddress = 0x056A;
        private const int LoadSyncAddress = 0x058F;      // LD-SYNC: the leader has been found
        private const int LoadSampleAddress = 0x05ED;    // LD-SAMPLE
        /// <summary>
        /// The edge-detect trap adds this to B's pass count, both T-state counters and the tape
        /// once for each loop pass it skips.
        /// </summary>
        private const int LoadSampleTStates = 59;        // one pass of the LD-SAMPLE loop

        /// <summary>
        /// Z80.Interrupt is offered only while FrameTStates is below this, and at most once per
        /// frame.
        /// </summary>
        private const int InterruptLength = 32;          // T-states the ULA holds the INT line at a frame's start
        /// <summary>
        /// Index of the TR-DOS entry in RomFileNames' list, and the value PageTRDOSRom gives
        /// RomBankIndex.
        /// </summary>
        private const int TRDOSRomBank = 4;
        /// <summary>
        /// TypeNextKey presses a key on frame 0, releases it on frame 4 and moves to the next key
        /// after frame 7, so each key takes 8 frames.
        /// </summary>
        private const int KeyFrames = 4;                 // frames a typed key is held down, and then up

        /// <summary>
        /// OnTimerTick holds this for a whole tick, and Reset, OpenSnapshot and the typing calls
        /// take it, so a rebuild, load or queue change never happens mid-frame.
        /// </summary>
        private readonly object _frameLock = new object();
        /// <summary>
        /// One entry is one press: every key name in it goes down together, such as RightShift with
        /// P.
        /// </summary>
        private readonly Queue<string[]> _typedKeys = new Queue<string[]>();

        private Multimedia.Timer _timer;
        private WaveOutEvent _waveOut;
        private Joystick _joystick;
        private Plus3DiskController _plus3DiskController;
        private Beeper _beeper;
        /// <summary>
        /// True while F12 is held, which makes OnTimerTick run frames back to back.
        /// </summary>
        private bool _turbo;
        /// <summary>
        /// Cleared at the end of each frame and on Build; true once Z80.Interrupt accepted this
        /// frame's interrupt, so it is not delivered twice.
        /// </summary>
        private bool _interruptTaken;
        /// <summary>
        /// Set by Continue so that the first fetch check after resuming does not stop again on the
        /// breakpoint at the PC that paused the machine.
        /// </summary>
        private bool _skipFetchBreakpoint;
        /// <summary>
        /// ROM bank that was paged when TR-DOS came in; it is paged back when PC leaves the ROM
        /// area.
        /// </summary>
        private int _romBeforeTRDOS;
        /// <summary>
        /// Position, 0 to 7, of the current key in its press and release cycle.
        /// </summary>
        private int _typingFrame;
        /// <summary>
        /// Frames still to wait before the first queued key goes down.
        /// </summary>
        private int _typingDelay;

        public Controller(UserSettings userSettings)
        {
            UserSettings = userSettings;
            // The breakpoints, printer and both drives are made here rather than in Build, so set
            // breakpoints and inserted disks survive Reset and each new BetaDiskController gets
            // the same drives.
            Breakpoints = new Breakpoints();
            Printer = new Printer();
            BetaDiskDriveA = new BetaDiskDrive();
            BetaDiskDriveB = new BetaDiskDrive();
            Build();
            // Created once, after the first Build because it needs an InPort; Reset points it at
            // each new InPort.
            TapeManager = new TapeManager(InPort);
        }

        /// <summary>
        /// Raised after the machine is built again (reset, change of mode, snapshot): its parts are new.
        /// </summary>
        public event EventHandler MachineRebuilt;

        /// <summary>
        /// Raised (on the timer's thread) when the machine stops on a breakpoint.
        /// </summary>
        public event EventHandler BreakpointHit;

        /// <summary>
        /// Raised (on the timer's thread) at the end of each frame that is shown.
        /// </summary>
        public event EventHandler FrameCompleted;

        public UserSettings UserSettings { get; }
        /// <summary>
        /// Replaced by each Build, so references taken earlier point at the old machine after a
        /// Reset; MachineRebuilt is raised then.
        /// </summary>
        public HardwareProperties Hardware { get; private set; }
        public Memory Memory { get; private set; }
        public Z80 Z80 { get; private set; }
        public InPort InPort { get; private set; }
        public OutPort OutPort { get; private set; }
        public TStateCounter TStateCounter { get; private set; }
        public ULAplus ULAplus { get; private set; }
        public AYController AYController { get; private set; }
        public Mouse Mouse { get; private set; }
        public TapeManager TapeManager { get; }
        public Printer Printer { get; }
        public BetaDiskDrive BetaDiskDriveA { get; }
        public BetaDiskDrive BetaDiskDriveB { get; }
        public BetaDiskController BetaDiskController { get; private set; }
        public Breakpoints Breakpoints { get; }
        /// <summary>
        /// Set by Pause and by any breakpoint; while true, timer ticks skip the frame entirely.
        /// </summary>
        public bool IsPaused { get; private set; }
        public string BreakpointReason { get; private set; }

        /// <summary>
        /// Compared with the port number the port events report, and only while the matching Enable
        /// flag is set.
        /// </summary>
        public int BreakpointOutPort { get; set; }
        public int BreakpointInPort { get; set; }
        public string BreakpointOutCommand { get; set; }
        public string BreakpointInFunction { get; set; }
        /// <summary>
        /// AreaEnabled picks one of these by address: below 0x4000 the ROM flag, at and above it
        /// the RAM flag.
        /// </summary>
        public bool EnableBreakpointROM { get; set; }
        public bool EnableBreakpointRAM { get; set; }
        public bool EnableOutPortBreakpoint { get; set; }
        public bool EnableInPortBreakpoint { get; set; }
        public bool EnableOutCommandBreakpoint { get; set; }
        public bool EnableInFunctionBreakpoint { get; set; }

        /// <summary>
        /// The ROM files that Memory reads for a hardware mode: banks 0 to 3, and the TR-DOS ROM in bank 4.
        /// </summary>
        private static string[] RomFileNames(int hardwareMode, bool betaDisk)
        {
            // The fifth entry is the TR-DOS bank; an empty name stands where a model has no ROM
            // file for that bank.
            string trdos = betaDisk ? "trdos.rom" : string.Empty;
            switch (hardwareMode)
            {
                case (int)HardwareType.Spectrum128:
                    return new[] { "128-0.rom", "128-1.rom", string.Empty, string.Empty, trdos };
                case (int)HardwareType.SpectrumPlus2:
                    return new[] { "plus2-0.rom", "plus2-1.rom", string.Empty, string.Empty, trdos };
                case (int)HardwareType.SpectrumPlus2A:
                case (int)HardwareType.SpectrumPlus3:
                    return new[] { "plus3-0.rom", "plus3-1.rom", "plus3-2.rom", "plus3-3.rom", trdos };
                // Any other mode, the 48K included, gets the single 48K ROM.
                default:
                    return new[] { "48.rom", string.Empty, string.Empty, string.Empty, trdos };
            }
        }

        public void Start()
        {
            // _waveOut is null while sound is off, and then only the timer starts.
            _timer.Start();
            _waveOut?.Play();
        }

        public void Stop()
        {
            _timer.Stop();
            // The wave output is disposed, so after Stop only a new Build brings sound back; Reset
            // does Stop, Build and Start in that order.
            _waveOut?.Dispose();
            _waveOut = null;
        }

        public void Pause()
        {
            IsPaused = true;
        }

        public void Continue()
        {
            // The skip flag lets the machine execute the instruction it stopped on before fetch
            // breakpoints are checked again.
            _skipFetchBreakpoint = true;
            IsPaused = false;
        }

        /// <summary>
        /// Builds the machine again, as it is when switched on.
        /// </summary>
        public void Reset()
        {
            // Waits for any running frame to end before the old timer stops and the parts are
            // replaced; ticks that come meanwhile fail TryEnter and are dropped.
            lock (_frameLock)
            {
                Stop();
                Build();
                // TapeManager outlives the rebuild, so it has to be given the new InPort.
                TapeManager.UpdateInPort(InPort);
                Start();
            }

            // Raised after the lock is released, once the new parts exist.
            MachineRebuilt?.Invoke(this, EventArgs.Empty);
        }

        public void ChangeHardwareMode(int hardwareMode)
        {
            // Build reads the mode from the settings, so it must be stored before Reset.
            UserSettings.HWMode = hardwareMode;
            Reset();
        }

        /// <summary>
        /// Opens a .sna or .szx file: the machine switches to its hardware and the snapshot loads into it.
        /// </summary>
        public bool OpenSnapshot(string file)
        {
            Snapshot snapshot;
            // The type is chosen by extension only: any file other than .szx is read as SNA.
            if (FileIO.GetFileNameExtension(file).ToUpper() == ".SZX")
            {
                snapshot = new SZXSnapshot(file, true);
            }
            else
            {
                snapshot = new SNASnapshot(file, true);
            }

            int hardwareMode = snapshot.HardwareMode();
            // A mode outside Spectrum48 to SpectrumPlus3 marks the file invalid, so the machine is
            // not rebuilt for it.
            if (hardwareMode < (int)HardwareType.Spectrum48 || hardwareMode > (int)HardwareType.SpectrumPlus3)
            {
                snapshot.ValidFile = false;
            }

            if (snapshot.ValidFile)
            {
                // The machine is rebuilt for the snapshot's mode first; the load then goes into
                // the new parts under the frame lock.
                UserSettings.HWMode = hardwareMode;
                Reset();
                lock (_frameLock)
                {
                    snapshot.Load(Z80, Memory, OutPort, TStateCounter, AYController);
                }
            }

            if (!snapshot.ValidFile)
            {
                WpfMessageBox.Show("SoftSpectrum 48", "Not a valid snapshot file: " + FileIO.GetFileName(file), WpfMessageBoxType.Error);
            }

            return snapshot.ValidFile;
        }

        /// <summary>
        /// The tape player's Load button: LOAD "" typed in 48K BASIC, else the 128K menu's Tape Loader taken
        /// after a reset; then the tape plays.
        /// </summary>
        public void LoadTapeButtonClick(object sender, EventArgs e)
        {
            // In 48K BASIC the keys are queued with no delay, and the tape starts when the last
            // one, Return, goes down.
            if (Memory.In48KBasicMode())
            {
                lock (_frameLock)
                {
                    TypeKeys(0, new[] { "J" }, new[] { "RightShift", "P" }, new[] { "RightShift", "P" }, new[] { "Return" });
                }
            }
            else
            {
                // Any other state gets a full rebuild; the keys are queued after Reset because
                // Build clears the queue.
                Reset();
                lock (_frameLock)
                {
                    // The menu comes up after the ROM's start; Tape Loader is its first item.
                    TypeKeys(150, new[] { "Return" });
                }
            }
        }

        /// <summary>
        /// The emulator's own keys, which the Spectrum never sees: F12 held runs the machine unthrottled.
        /// </summary>
        public void KeyDownCommands(string key)
        {
            // F12 is the only key handled here.
            if (key == "F12")
            {
                _turbo = true;
            }
        }

        public void KeyUpCommands(string key)
        {
            if (key == "F12")
            {
                _turbo = false;
            }
        }

        private void Build()
        {
            int hardwareMode = UserSettings.HWMode;

            Hardware = new HardwareProperties(hardwareMode);
            TStateCounter = new TStateCounter(Hardware, UserSettings);
            Memory = new Memory(hardwareMode, RomFileNames(hardwareMode, UserSettings.BetaDiskToggle));
            ULAplus = new ULAplus(UserSettings.ULAplusToggle);

            // Each Build makes a new timer and the AY channels and beeper subscribe to it, so the
            // old build's parts stop ticking with the old timer.
            _timer = new Multimedia.Timer { Period = UserSettings.TimerPeriod };
            AYController = new AYController(UserSettings, TStateCounter, _timer);
            _beeper = new Beeper(TStateCounter, _timer) { BeeperOn = UserSettings.SoundToggle };
            _timer.Tick += OnTimerTick; // after the parts' NewFrame: a tick starts their frame, then runs it
            BetaDiskController = new BetaDiskController(BetaDiskDriveA, BetaDiskDriveB);
            _plus3DiskController = new Plus3DiskController();
            Mouse = new Mouse(UserSettings.Mouse);
            _joystick = new Joystick();

            // InPort and OutPort share the AYController, disk controllers and Printer built above.
            InPort = new InPort(AYController, Memory, Mouse, Hardware, UserSettings, ULAplus, _plus3DiskController, BetaDiskController, _joystick, Printer);
            OutPort = new OutPort(Memory, AYController, _beeper, ULAplus, _plus3DiskController, BetaDiskController, Printer, UserSettings);
            // Port events feed the breakpoint handlers below.
            InPort.InPortAddressed += OnInPortAddressed;
            OutPort.OutPortAddressed += OnOutPortAddressed;
            OutPort.OutCommandReceived += OnOutCommandReceived;

            // MemoryRead and MemoryWritten pass each accessed address to the read and write
            // breakpoint checks.
            Z80 = new Z80(Memory, InPort, OutPort, TStateCounter);
            Z80.MemoryRead += OnMemoryRead;
            Z80.MemoryWritten += OnMemoryWritten;

            // A new machine starts with no interrupt taken and no keys waiting.
            _interruptTaken = false;
            _typedKeys.Clear();

            // With sound off no mixer or wave output is made, and _waveOut stays null.
            if (UserSettings.SoundToggle)
            {
                // The three AY channels and the beeper are mixed into one stream; they share one
                // sample rate and channel count.
                var mixer = new MixingWaveProvider32();
                foreach (AYSignal channel in AYController.Channels)
                {
                    mixer.AddInputStream(channel);
                }

                mixer.AddInputStream(_beeper);
                _waveOut = new WaveOutEvent { DesiredLatency = 2 * UserSettings.TimerPeriod, NumberOfBuffers = 2 }; // a frame a read
                _waveOut.Init(mixer);
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // TryEnter drops a tick that comes while a frame, reset or load holds the lock rather
            // than letting ticks queue up.
            if (IsPaused || !Monitor.TryEnter(_frameLock))
            {
                return;
            }

            try
            {
                // Unthrottled (F12 held, or speed loading): frames back to back for the length of a tick.
                Stopwatch stopwatch = Stopwatch.StartNew();
                // At least one frame runs; more follow only while unthrottled and the tick's
                // period is not used up, e.g. a 20 ms period and 2 ms frames give about 10 frames
                // per tick.
                do
                {
                    RunFrame();
                }
                while (!IsPaused && (_turbo || TapeManager.IsSpeedLoading) && stopwatch.ElapsedMilliseconds < _timer.Period);
            }
            finally
            {
                Monitor.Exit(_frameLock);
            }

            // Raised outside the lock, and also when RunFrame ended early on a breakpoint.
            FrameCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void RunFrame()
        {
            // Joystick and typed keys change once per frame, before its first instruction.
            _joystick.Poll();
            TypeNextKey();

            while (!TStateCounter.FrameIsFinished)
            {
                // Offered before every instruction in the window until Z80.Interrupt returns true.
                if (!_interruptTaken && TStateCounter.FrameTStates < InterruptLength)
                {
                    _interruptTaken = Z80.Interrupt();
                }

                // Returning here leaves FrameTStates and _interruptTaken as they are, so after
                // Continue the same frame resumes where it stopped.
                if (CheckFetchBreakpoint() || IsPaused)
                {
                    return;
                }

                // Paging and the traps run before Execute so they act on the instruction about to
                // be fetched at PC.
                PageTRDOSRom();
                ProcessTapeTraps();

                // The instruction's length is the change in FrameTStates, e.g. 100 to 111 adds 11
                // to TotalTStates and moves the tape 11 T-states.
                int start = TStateCounter.FrameTStates;
                Z80.Execute();
                int elapsed = TStateCounter.FrameTStates - start;
                TStateCounter.TotalTStates += elapsed;

                if (TapeManager.IsTapePlaying)
                {
                    TapeManager.ProcessTapeData((uint)elapsed);
                }
            }

            // Subtracting rather than zeroing keeps the overshoot: a frame that ends 3 T-states
            // past its length starts the next frame at 3.
            TStateCounter.FrameTStates -= Hardware.T_StatesPerFrame;
            TStateCounter.FrameIsFinished = false;
            TStateCounter.TotalFrames++;
            _interruptTaken = false;
            // Checked again each frame, so speed loading ends once the tape stops or the setting
            // is turned off.
            TapeManager.IsSpeedLoading = UserSettings.TapeSpeedLoad && TapeManager.IsTapePlaying;
        }

        /// <summary>
        /// The TR-DOS ROM is paged in when the PC enters 0x3D00-0x3DFF from 48K BASIC, and out when it leaves the ROM.
        /// </summary>
        private void PageTRDOSRom()
        {
            // Without the Beta disk there is no TR-DOS ROM to page.
            if (!UserSettings.BetaDiskToggle)
            {
                return;
            }

            // Paged in only from the 48K BASIC ROM at 0x3D00-0x3DFF; paged out when PC reaches RAM
            // at 0x4000 or above, so jumps inside the ROM area stay in TR-DOS.
            if (Memory.RomBankIndex != TRDOSRomBank && (Z80.PC & 0xFF00) == 0x3D00 && Memory.In48KBasicMode())
            {
                _romBeforeTRDOS = Memory.RomBankIndex;
                Memory.RomBankIndex = TRDOSRomBank;
            }
            else if (Memory.RomBankIndex == TRDOSRomBank && Z80.PC >= 0x4000)
            {
                Memory.RomBankIndex = _romBeforeTRDOS;
            }
        }

        /// <summary>
        /// The tape player's check boxes and recording, at their addresses in the 48K BASIC ROM.
        /// </summary>
        private void ProcessTapeTraps()
        {
            int pc = Z80.PC;
            // The traps match 48K BASIC ROM addresses, so they are skipped in RAM, in the TR-DOS
            // bank and in other ROMs.
            if (pc >= 0x4000 || Memory.RomBankIndex == TRDOSRomBank || !Memory.In48KBasicMode())
            {
                return;
            }

            if (UserSettings.TapeAutoPause && !TapeManager.IsTapeEmpty)
            {
                // Auto pause starts the tape at LD-BYTES unless the user paused it, and pauses it
                // again at SA/LD-RET.
                if (pc == LoadBytesAddress && !TapeManager.IsTapePlaying && !TapeManager.IsManuallyPaused)
                {
                    TapeManager.PlayTape(false);
                }
                else if (pc == SaveLoadReturnAddress && TapeManager.IsTapePlaying)
                {
                    TapeManager.PauseTape();
                }
            }

            // The else-if chain applies at most one of these traps per instruction.
            if (pc == FlashLoadAddress && UserSettings.TapeFlashLoad && !TapeManager.IsTapeEmpty)
            {
                TapeFlashLoader.FlashLoad(Z80, Memory, TapeManager);
            }
            else if (pc == LoadSampleAddress && UserSettings.TapeEdgeDetect && TapeManager.IsTapePlaying)
            {
                // Skip the passes of LD-SAMPLE that can't see an edge: B and the T-states advance, and the tape with them.
                while (TapeManager.IsTapePlaying && Z80.B < 0xFF && (((InPort.EarInput >> 1) ^ Z80.C) & 0x20) == 0 && !TStateCounter.FrameIsFinished)
                {
                    // The loop runs while bit 6 of EarInput equals bit 5 of C (no edge), B is
                    // below 0xFF, the tape plays and the frame has time; e.g. B = 0xF0 with no
                    // edge ends at 0xFF after 15 passes, 885 T-states.
                    Z80.B++;
                    TStateCounter.AddPeriods(LoadSampleTStates);
                    TStateCounter.TotalTStates += LoadSampleTStates;
                    TapeManager.ProcessTapeData(LoadSampleTStates);
                }
            }
            else if (pc == LoadSyncAddress && UserSettings.TapeSpeedLoad && TapeManager.CurentSignalIsLeader)
            {
                // The ROM has seen enough of the leader: the rest of it is cut short.
                TapeManager.SkipSignal();
            }
            else if (pc == SaveBytesAddress && TapeManager.IsRecording)
            {
                // When the saver returns false, PC is left at SA-BYTES and the ROM saves the block
                // itself.
                if (TapeSaver.ProcessTapeBlock(Memory, Z80, TapeManager))
                {
                    Z80.PC = SaveLoadReturnAddress;
                }
            }
        }

        private bool AreaEnabled(int address)
        {
            // ROM and RAM breakpoints are enabled separately, split at 0x4000.
            return address < 0x4000 ? EnableBreakpointROM : EnableBreakpointRAM;
        }

        private bool CheckFetchBreakpoint()
        {
            int pc = Z80.PC;
            // The skip flag is used up by the first check after Continue, whether or not a
            // breakpoint is set there.
            if (_skipFetchBreakpoint)
            {
                _skipFetchBreakpoint = false;
            }
            else if (Breakpoints.Active[pc] && Breakpoints.FetchBreakpoint[pc] && AreaEnabled(pc))
            {
                StopOnBreakpoint("Fetch from " + TextFormat.FormatValueString(pc, true, true, false, true));
                return true;
            }

            return false;
        }

        private void OnMemoryRead(int address)
        {
            // The instruction making the access still completes; RunFrame then stops on IsPaused
            // before the next one.
            if (Breakpoints.Active[address] && Breakpoints.ReadBreakpoint[address] && AreaEnabled(address))
            {
                StopOnBreakpoint("Read from " + TextFormat.FormatValueString(address, true, true, false, true));
            }
        }

        private void OnMemoryWritten(int address)
        {
            if (Breakpoints.Active[address] && Breakpoints.WriteBreakpoint[address] && AreaEnabled(address))
            {
                StopOnBreakpoint("Write to " + TextFormat.FormatValueString(address, true, true, false, true));
            }
        }

        private void OnInPortAddressed(int port, string function)
        {
            // A port match wins; the function breakpoint is checked only otherwise, and an empty
            // function name never matches.
            if (EnableInPortBreakpoint && port == BreakpointInPort)
            {
                StopOnBreakpoint("In port " + TextFormat.FormatValueString(port, true, true, false, true));
            }
            else if (EnableInFunctionBreakpoint && function != string.Empty && function == BreakpointInFunction)
            {
                StopOnBreakpoint("In: " + function);
            }
        }

        private void OnOutPortAddressed(int port)
        {
            if (EnableOutPortBreakpoint && port == BreakpointOutPort)
            {
                StopOnBreakpoint("Out port " + TextFormat.FormatValueString(port, true, true, false, true));
            }
        }

        private void OnOutCommandReceived(string command)
        {
            if (EnableOutCommandBreakpoint && command != string.Empty && command == BreakpointOutCommand)
            {
                StopOnBreakpoint("Out: " + command);
            }
        }

        private void StopOnBreakpoint(string reason)
        {
            // Only the first hit while running is recorded, so BreakpointHit is raised once per
            // stop and the first reason is kept.
            if (!IsPaused)
            {
                IsPaused = true;
                BreakpointReason = reason;
                // Called from inside RunFrame, so handlers run on the timer's thread while
                // _frameLock is held.
                BreakpointHit?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Queues PC keys (names as InPort takes them) to be typed after a delay of some frames; the tape plays from the last.
        /// </summary>
        private void TypeKeys(int delayFrames, params string[][] keys)
        {
            // Any keys still queued are dropped and replaced.
            _typedKeys.Clear();
            foreach (string[] key in keys)
            {
                _typedKeys.Enqueue(key);
            }

            _typingDelay = delayFrames;
            _typingFrame = 0;
        }

        private void TypeNextKey()
        {
            if (_typedKeys.Count == 0)
            {
                return;
            }

            // The delay is counted in frames: with a delay of 150 the first key goes down on the
            // 151st frame.
            if (_typingDelay > 0)
            {
                _typingDelay--;
                return;
            }

            string[] key = _typedKeys.Peek();
            if (_typingFrame == 0)
            {
                foreach (string part in key)
                {
                    InPort.HandleKeyDown(part, false);
                }

                // The tape starts as the last key goes down, e.g. the Return that ends LOAD "".
                if (_typedKeys.Count == 1 && !TapeManager.IsTapeEmpty)
                {
                    TapeManager.PlayTape(true);
                }
            }
            else if (_typingFrame == KeyFrames)
            {
                foreach (string part in key)
                {
                    InPort.HandleKeyUp(part, false);
                }
            }

            _typingFrame++;
            // After 8 frames, 4 held and 4 released, the key leaves the queue and the next one
            // starts at frame 0.
            if (_typingFrame == 2 * KeyFrames)
            {
                _typingFrame = 0;
                _typedKeys.Dequeue();
            }
        }
    }
}
