using System;

namespace SP48
{
    // Shell until the machine issue lands: the members that the windows call.
    public class Controller
    {
        public Controller(UserSettings userSettings)
        {
            UserSettings = userSettings;
            Breakpoints = new Breakpoints();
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
        public HardwareProperties Hardware { get; private set; }
        public Memory Memory { get; private set; }
        public Z80 Z80 { get; private set; }
        public InPort InPort { get; private set; }
        public OutPort OutPort { get; private set; }
        public TStateCounter TStateCounter { get; private set; }
        public ULAplus ULAplus { get; private set; }
        public Mouse Mouse { get; private set; }
        public TapeManager TapeManager { get; private set; }
        public Printer Printer { get; private set; }
        public BetaDiskDrive BetaDiskDriveA { get; private set; }
        public BetaDiskDrive BetaDiskDriveB { get; private set; }
        public Breakpoints Breakpoints { get; }
        public bool IsPaused { get; private set; }
        public string BreakpointReason { get; private set; }

        public int BreakpointOutPort { get; set; }
        public int BreakpointInPort { get; set; }
        public string BreakpointOutCommand { get; set; }
        public string BreakpointInFunction { get; set; }
        public bool EnableBreakpointROM { get; set; }
        public bool EnableBreakpointRAM { get; set; }
        public bool EnableOutPortBreakpoint { get; set; }
        public bool EnableInPortBreakpoint { get; set; }
        public bool EnableOutCommandBreakpoint { get; set; }
        public bool EnableInFunctionBreakpoint { get; set; }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }

        public void Reset()
        {
        }

        public void ChangeHardwareMode(int hardwareMode)
        {
        }

        public void OpenSnapshot(string file)
        {
        }

        public void LoadTapeButtonClick(object sender, EventArgs e)
        {
        }

        public void KeyDownCommands(string key)
        {
        }

        public void KeyUpCommands(string key)
        {
        }
    }
}
