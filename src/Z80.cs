namespace SP48
{
    // Shell until the CPU issue lands: the registers that the first commit's files set and read.
    public class Z80
    {
        public Z80(Memory memory, InPort inPort, OutPort outPort, TStateCounter tStateCounter)
        {
        }

        public bool Halted { get; set; }

        public void Execute()
        {
        }

        public bool Interrupt()
        {
            return false;
        }

        public void NonMaskableInterrupt()
        {
        }

        public event System.Action<int> MemoryRead;
        public event System.Action<int> MemoryWritten;

        public int A { get; set; }
        public int F { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public int E { get; set; }
        public int H { get; set; }
        public int L { get; set; }
        public int APrime { get; set; }
        public int FPrime { get; set; }
        public int BPrime { get; set; }
        public int CPrime { get; set; }
        public int DPrime { get; set; }
        public int EPrime { get; set; }
        public int HPrime { get; set; }
        public int LPrime { get; set; }
        public int I { get; set; }
        public int R { get; set; }
        public int X { get; set; }
        public int I1 { get; set; }
        public int Y { get; set; }
        public int I2 { get; set; }
        public int SP { get; set; }
        public int PC { get; set; }
        public bool IFF1 { get; set; }
        public bool IFF2 { get; set; }
        public int InterruptMode { get; set; }
        public int CarryFlag { get; set; }
        public int SubtractFlag { get; set; }
        public int Parity_OverflowFlag { get; set; }
        public int F3Flag { get; set; }
        public int HalfCarryFlag { get; set; }
        public int F5Flag { get; set; }
        public int ZeroFlag { get; set; }
        public int SignFlag { get; set; }
        public int DE { get { return D * 256 + E; } }
        public int IX { get { return I1 * 256 + X; } }
    }
}
