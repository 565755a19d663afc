namespace SP48
{
    // Shell until the machine issue lands: the members that the first commit's windows call.
    public class Controller
    {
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

        public void KeyDownCommands(string key)
        {
        }

        public void KeyUpCommands(string key)
        {
        }
    }
}
