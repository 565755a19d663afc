/*
 * Emulates a Z80 one step at a time. Execute fetches an opcode, records a DD or FD prefix in
 * _index so that HL-based code reaches IX or IY through IndexHL, and dispatches on the opcode's
 * top two bits, or on a CB or ED prefix, to handlers that decode the y, z, p and q fields. Every
 * memory and I/O access goes through Fetch, ReadPC, Read, Write, In and Out, which charge T-states
 * and contention to the shared TStateCounter before touching Memory or the ports, so timing
 * follows the order of those calls. Flags come from the Sz53 and Sz53p tables plus per-operation
 * carry, half-carry and overflow bits, and _wz carries MEMPTR from one instruction to the next.
 * The caller interleaves Execute with Interrupt and NonMaskableInterrupt.
 */
namespace SP48
{
    /// <summary>
    /// The Z80 CPU. Opcodes are decoded by their bit fields x (bits 7-6), y (5-3), z (2-0), p (5-4) and q (3).
    /// Each memory cycle takes its contention delay before it (the per-instruction breakdown of the World of
    /// Spectrum FAQ, "Contended memory"); undocumented opcodes, F5/F3 and MEMPTR follow "The Undocumented Z80
    /// Documented".
    /// </summary>
    public class Z80
    {
        /// <summary>
        /// Bit masks within F. F3 and F5 are undocumented flags, filled from bits 3 and 5 of a
        /// result or operand.
        /// </summary>
        private const int FlagC = 0x01, FlagN = 0x02, FlagPV = 0x04, Flag3 = 0x08, FlagH = 0x10, Flag5 = 0x20, FlagZ = 0x40, FlagS = 0x80;

        // The flag tested by the conditions NZ/Z, NC/C, PO/PE, P/M.
        private static readonly int[] ConditionFlag = { FlagZ, FlagC, FlagPV, FlagS };

        // S, Z, F5 and F3 of each byte value; Sz53p adds the parity flag.
        private static readonly int[] Sz53 = new int[256];
        /// <summary>
        /// Filled once by the static constructor and indexed by a byte result 0..255, so flag
        /// building is a table lookup plus the carry-style bits.
        /// </summary>
        private static readonly int[] Sz53p = new int[256];

        private readonly Memory _memory;
        private readonly InPort _inPort;
        private readonly OutPort _outPort;
        private readonly TStateCounter _tStateCounter;

        /// <summary>
        /// Each 8-bit register is kept within 0..255 and IX, IY within 0..0xFFFF by the code that
        /// writes them.
        /// </summary>
        private int _a, _f, _b, _c, _d, _e, _h, _l, _ix, _iy, _r;
        private int _wz;        // MEMPTR: BIT n,(HL) copies its high byte into F5 and F3
        /// <summary>
        /// Reset to 0 at the start of each instruction and again for ED, so an ED opcode after DD
        /// or FD works on HL.
        /// </summary>
        private int _index;     // what HL means in the instruction under way: 0 HL, 1 IX (DD prefix), 2 IY (FD prefix)
        private bool _interruptBlocked; // the last step was EI or a lone DD/FD prefix: no interrupt before the next one
        private bool _afterLdAIR;       // the last instruction was LD A,I or LD A,R: an interrupt now clears P/V

        /// <summary>
        /// Sz53[i] puts the sign in bit 7 and zero in bit 6, and copies bits 5 and 3 of i: 0x28
        /// gives 0x28, 0x00 gives 0x40, 0x80 gives 0x80. Sz53p adds bit 2 from Flags.ParityFlag.
        /// </summary>
        static Z80()
        {
            for (int i = 0; i < 256; i++)
            {
                Sz53[i] = (Flags.SignFlag(i) << 7) | (Flags.ZeroFlag(i) << 6) | (i & (Flag5 | Flag3));
                Sz53p[i] = Sz53[i] | (Flags.ParityFlag(i) << 2);
            }
        }

        /// <summary>
        /// Keeps the passed objects for every access. The registers start at 0 as int fields do.
        /// </summary>
        public Z80(Memory memory, InPort inPort, OutPort outPort, TStateCounter tStateCounter)
        {
            _memory = memory;
            _inPort = inPort;
            _outPort = outPort;
            _tStateCounter = tStateCounter;
        }

        /// <summary>
        /// Raised with the address of each data read of an instruction (not its opcode and operand fetches).
        /// </summary>
        public event System.Action<int> MemoryRead;

        /// <summary>
        /// Raised with the address of each memory write of an instruction.
        /// </summary>
        public event System.Action<int> MemoryWritten;

        /// <summary>
        /// Set by HALT, which also steps PC back onto its own opcode. LeaveHalt clears it and moves
        /// PC past the HALT.
        /// </summary>
        public bool Halted { get; set; }

        /// <summary>
        /// The 8-bit setters keep only the low byte, so A = 0x1FF stores 0xFF.
        /// </summary>
        public int A { get { return _a; } set { _a = value & 0xFF; } }
        public int F { get { return _f; } set { _f = value & 0xFF; } }
        public int B { get { return _b; } set { _b = value & 0xFF; } }
        public int C { get { return _c; } set { _c = value & 0xFF; } }
        public int D { get { return _d; } set { _d = value & 0xFF; } }
        public int E { get { return _e; } set { _e = value & 0xFF; } }
        public int H { get { return _h; } set { _h = value & 0xFF; } }
        public int L { get { return _l; } set { _l = value & 0xFF; } }
        /// <summary>
        /// The shadow registers are stored as given. EX AF,AF' and EXX swap them with the main set.
        /// </summary>
        public int APrime { get; set; }
        public int FPrime { get; set; }
        public int BPrime { get; set; }
        public int CPrime { get; set; }
        public int DPrime { get; set; }
        public int EPrime { get; set; }
        public int HPrime { get; set; }
        public int LPrime { get; set; }
        public int I { get; set; }
        public int R { get { return _r; } set { _r = value & 0xFF; } }
        /// <summary>
        /// Each half setter splices one byte into IX or IY and leaves the other byte as it was.
        /// </summary>
        public int IXL { get { return _ix & 0xFF; } set { _ix = (_ix & 0xFF00) | (value & 0xFF); } }
        public int IXH { get { return _ix >> 8; } set { _ix = (_ix & 0xFF) | ((value & 0xFF) << 8); } }
        public int IYL { get { return _iy & 0xFF; } set { _iy = (_iy & 0xFF00) | (value & 0xFF); } }
        public int IYH { get { return _iy >> 8; } set { _iy = (_iy & 0xFF) | ((value & 0xFF) << 8); } }
        public int SP { get; set; }
        public int PC { get; set; }
        public bool IFF1 { get; set; }
        public bool IFF2 { get; set; }
        public int InterruptMode { get; set; }

        /// <summary>
        /// Each flag reads as 0 or 1. SetFlag sets it for any nonzero value and clears it for 0.
        /// </summary>
        public int CarryFlag { get { return _f & FlagC; } set { SetFlag(FlagC, value); } }
        public int SubtractFlag { get { return (_f >> 1) & 1; } set { SetFlag(FlagN, value); } }
        public int Parity_OverflowFlag { get { return (_f >> 2) & 1; } set { SetFlag(FlagPV, value); } }
        public int F3Flag { get { return (_f >> 3) & 1; } set { SetFlag(Flag3, value); } }
        public int HalfCarryFlag { get { return (_f >> 4) & 1; } set { SetFlag(FlagH, value); } }
        public int F5Flag { get { return (_f >> 5) & 1; } set { SetFlag(Flag5, value); } }
        public int ZeroFlag { get { return (_f >> 6) & 1; } set { SetFlag(FlagZ, value); } }
        public int SignFlag { get { return (_f >> 7) & 1; } set { SetFlag(FlagS, value); } }

        /// <summary>
        /// A pair setter splits a 16-bit value: BC = 0x1234 gives B 0x12 and C 0x34. The getter
        /// joins the two registers back.
        /// </summary>
        public int AF { get { return (_a << 8) | _f; } set { _a = (value >> 8) & 0xFF; _f = value & 0xFF; } }
        public int BC { get { return (_b << 8) | _c; } set { _b = (value >> 8) & 0xFF; _c = value & 0xFF; } }
        public int DE { get { return (_d << 8) | _e; } set { _d = (value >> 8) & 0xFF; _e = value & 0xFF; } }
        public int HL { get { return (_h << 8) | _l; } set { _h = (value >> 8) & 0xFF; _l = value & 0xFF; } }
        public int IX { get { return _ix; } set { _ix = value & 0xFFFF; } }
        public int IY { get { return _iy; } set { _iy = value & 0xFFFF; } }

        // HL, or IX/IY under a DD/FD prefix.
        private int IndexHL
        {
            // _index, chosen in Execute, decides which register the HL-type instructions use. The
            // setter masks to 16 bits, either through HL or directly.
            get { return _index == 0 ? HL : _index == 1 ? _ix : _iy; }
            set
            {
                if (_index == 0)
                {
                    HL = value;
                }
                else if (_index == 1)
                {
                    _ix = value & 0xFFFF;
                }
                else
                {
                    _iy = value & 0xFFFF;
                }
            }
        }

        private int IR
        {
            get { return (I << 8) | _r; }
        }

        /// <summary>
        /// Executes one instruction with its prefixes (a DD/FD prefix followed by another is a step of its own);
        /// while halted, one HALT step of 4 T-states (PC stays on the HALT).
        /// </summary>
        public void Execute()
        {
            // Both markers describe only the previous step, so they are cleared before each new
            // one. EI or a lone prefix sets them again below.
            _interruptBlocked = false;
            _afterLdAIR = false;
            // A halted CPU repeats a 4 T-state fetch at PC, counting R, until Interrupt or
            // NonMaskableInterrupt calls LeaveHalt.
            if (Halted)
            {
                Contend(PC, 4);
                IncrementR();
                return;
            }

            // Fetch charges 4 T-states, advances PC and bumps R. A prefix therefore counts in R as
            // well.
            int opcode = Fetch();
            _index = 0;
            if (opcode == 0xDD || opcode == 0xFD)
            {
                // The byte after the prefix is peeked without timing and without moving PC. If it
                // is another prefix, this step ends and the next Execute begins with that prefix:
                // DD FD 21 nn nn is one 4 T-state step, then LD IY,nn.
                int next = _memory.ReadByte(PC);
                if (next == 0xDD || next == 0xFD)
                {
                    _interruptBlocked = true; // a prefix before another prefix is a NOP
                    return;
                }
                // DD selects IX (1) and FD selects IY (2). The real opcode then takes a second 4
                // T-state fetch.
                _index = opcode == 0xDD ? 1 : 2;
                opcode = Fetch();
            }

            if (opcode == 0xCB)
            {
                // A prefixed CB places its displacement before the operation byte, so it has its
                // own handler.
                if (_index == 0)
                {
                    ExecuteCB(Fetch());
                }
                else
                {
                    ExecuteIndexCB();
                }
            }
            else if (opcode == 0xED)
            {
                // ED ignores any DD or FD prefix before it.
                _index = 0;
                ExecuteED(Fetch());
            }
            else
            {
                ExecuteMain(opcode);
            }
        }

        /// <summary>
        /// The maskable interrupt: accepted (true) when IFF1 is set and the last step was not EI nor a lone prefix.
        /// IM 0 (0xFF on the bus: RST 38) and IM 1 go to 0x0038 in 13 T-states, IM 2 through the vector at I*256+0xFF in 19.
        /// </summary>
        public bool Interrupt()
        {
            if (!IFF1 || _interruptBlocked)
            {
                return false;
            }

            if (_afterLdAIR)
            {
                _f &= ~FlagPV;
                _afterLdAIR = false;
            }
            // Leaving HALT first makes the pushed return address the byte after the HALT.
            LeaveHalt();
            IFF1 = false;
            IFF2 = false;
            IncrementR();
            // 7 T-states, plus the push's two 3 T-state writes, make 13. IM 2 adds two 3 T-state
            // vector reads, for 19.
            _tStateCounter.AddPeriods(7);
            Push(PC);
            if (InterruptMode == 2)
            {
                // With I = 0x3B the low byte of the target comes from 0x3BFF and the high byte
                // from 0x3C00.
                int vector = (I << 8) | 0xFF;
                PC = Read(vector) | (Read(vector + 1) << 8);
            }
            else
            {
                PC = 0x0038;
            }
            _wz = PC;
            return true;
        }

        /// <summary>
        /// The non maskable interrupt: to 0x0066 in 11 T-states, IFF1 cleared, IFF2 kept.
        /// </summary>
        public void NonMaskableInterrupt()
        {
            // 5 T-states plus the 6 of the push give 11. IFF2 is left alone, so RETN can restore
            // IFF1 from it.
            LeaveHalt();
            IFF1 = false;
            IncrementR();
            _tStateCounter.AddPeriods(5);
            Push(PC);
            PC = 0x0066;
            _wz = PC;
        }

        private void LeaveHalt()
        {
            if (Halted)
            {
                Halted = false;
                PC = (PC + 1) & 0xFFFF;
            }
        }

        /// <summary>
        /// x = 0 goes to ExecuteBlock0. x = 1 is LD r,r' and HALT. x = 2 is the ALU on A with a
        /// register or memory operand. x = 3 goes to ExecuteBlock3.
        /// </summary>
        private void ExecuteMain(int opcode)
        {
            int y = (opcode >> 3) & 7, z = opcode & 7;
            switch (opcode >> 6)
            {
                case 0:
                    ExecuteBlock0(y, z);
                    break;
                case 1:
                    // The opcode is tested after the prefix is stripped, so DD 76 also halts.
                    if (opcode == 0x76)
                    {
                        Halted = true;
                        // Fetch already moved PC past the HALT. Stepping it back keeps PC on the
                        // HALT while Halted is set.
                        PC = (PC - 1) & 0xFFFF;
                    }
                    else if (z == 6)
                    {
                        // With a memory operand the other register is a plain one, so LD H,(IX+d)
                        // loads H, not IXH.
                        SetPlainReg(y, Read(HLAddress()));
                    }
                    else if (y == 6)
                    {
                        Write(HLAddress(), PlainReg(z));
                    }
                    else
                    {
                        // Between registers, a prefix turns both codes 4 and 5 into IXH/IXL or
                        // IYH/IYL. LD IXH,IXL is one example.
                        SetReg(y, Reg(z));
                    }
                    break;
                case 2:
                    // z = 6 means the operand is (HL) or (IX+d), which HLAddress resolves with its
                    // displacement timing.
                    Alu(y, z == 6 ? Read(HLAddress()) : Reg(z));
                    break;
                default:
                    ExecuteBlock3(y, z);
                    break;
            }
        }

        // Opcodes 0x00-0x3F.
        private void ExecuteBlock0(int y, int z)
        {
            // p picks the register pair (BC, DE, HL, SP) and q picks the direction or variant.
            int p = y >> 1, q = y & 1;
            switch (z)
            {
                case 0:
                    // y = 0 is NOP and does nothing. y = 1 swaps A and F with the shadow pair.
                    if (y == 1)
                    {
                        int a = _a, f = _f;
                        _a = APrime;
                        _f = FPrime;
                        APrime = a;
                        FPrime = f;
                    }
                    else if (y == 2)
                    {
                        // DJNZ spends one internal T-state on IR and then decrements B. It jumps
                        // while B is nonzero, so B = 1 becomes 0 and falls through.
                        Internal(IR, 1);
                        _b = (_b - 1) & 0xFF;
                        JumpRelative(_b != 0);
                    }
                    else if (y >= 3)
                    {
                        // y = 3 is the unconditional JR. y = 4..7 are JR NZ, Z, NC, C through
                        // Condition(y - 4).
                        JumpRelative(y == 3 || Condition(y - 4));
                    }
                    break;
                case 1:
                    if (q == 0)
                    {
                        // LD rr,nn with the low byte first. Under a prefix, p = 2 loads IX or IY.
                        SetPair(p, ReadPCWord());
                    }
                    else
                    {
                        AddHL(Pair(p));
                    }
                    break;
                case 2:
                    LoadIndirect(p, q);
                    break;
                case 3:
                    // INC rr and DEC rr take two internal T-states and change no flags. The mask
                    // wraps 0xFFFF + 1 to 0 and 0 - 1 to 0xFFFF.
                    Internal(IR, 2);
                    SetPair(p, (Pair(p) + (q == 0 ? 1 : -1)) & 0xFFFF);
                    break;
                case 4:
                case 5:
                    // INC or DEC of (HL) or (IX+d) reads, spends one internal T-state on the same
                    // address, then writes back. Inc and Dec keep the carry.
                    if (y == 6)
                    {
                        int address = HLAddress();
                        int value = Read(address);
                        Internal(address, 1);
                        Write(address, z == 4 ? Inc(value) : Dec(value));
                    }
                    else
                    {
                        SetReg(y, z == 4 ? Inc(Reg(y)) : Dec(Reg(y)));
                    }
                    break;
                case 6:
                    // LD r,n. Under a prefix, codes 4 and 5 load IXH/IXL or IYH/IYL.
                    if (y != 6)
                    {
                        SetReg(y, ReadPC());
                    }
                    else if (_index == 0)
                    {
                        Write(HL, ReadPC());
                    }
                    else
                    {
                        // The displacement and the operand are read before the 2 internal
                        // T-states, so those T-states are contended on the operand's address, PC -
                        // 1.
                        int displacement = (sbyte)ReadPC();
                        int value = ReadPC();
                        Internal(PC - 1, 2);
                        _wz = (IndexHL + displacement) & 0xFFFF;
                        Write(_wz, value);
                    }
                    break;
                default:
                    // z = 7 covers the eight accumulator and flag operations.
                    AccumulatorOperation(y);
                    break;
            }
        }

        // Opcodes 0xC0-0xFF but the prefixes.
        private void ExecuteBlock3(int y, int z)
        {
            int p = y >> 1;
            switch (z)
            {
                case 0:
                    // RET cc spends its internal T-state whether or not the condition holds.
                    Internal(IR, 1);
                    if (Condition(y))
                    {
                        PC = _wz = Pop();
                    }
                    break;
                case 1:
                    // Even y is POP rr, where p = 3 means AF rather than SP.
                    if ((y & 1) == 0)
                    {
                        SetPair2(p, Pop());
                    }
                    else if (p == 0)
                    {
                        PC = _wz = Pop();
                    }
                    else if (p == 1)
                    {
                        Exx();
                    }
                    else if (p == 2)
                    {
                        // JP (HL) loads PC with the register itself. It reads no memory and does
                        // not touch MEMPTR.
                        PC = IndexHL;
                    }
                    else
                    {
                        // LD SP,HL, or LD SP,IX/IY, takes two internal T-states.
                        Internal(IR, 2);
                        SP = IndexHL;
                    }
                    break;
                case 2:
                    // Both operand bytes are read and MEMPTR is set even when the jump is not
                    // taken.
                    _wz = ReadPCWord();
                    if (Condition(y))
                    {
                        PC = _wz;
                    }
                    break;
                case 3:
                    ExecuteMiscellaneous(y);
                    break;
                case 4:
                    Call(Condition(y));
                    break;
                case 5:
                    // PUSH takes one internal T-state before its two writes.
                    if ((y & 1) == 0)
                    {
                        Internal(IR, 1);
                        Push(Pair2(p));
                    }
                    else
                    {
                        // Only CALL nn (y = 1) reaches this branch. The DD, ED and FD bytes (y =
                        // 3, 5, 7) are consumed in Execute before the dispatch.
                        Call(true);
                    }
                    break;
                case 6:
                    Alu(y, ReadPC());
                    break;
                default:
                    // RST jumps to y * 8: 0xEF has y = 5 and goes to 0x28.
                    Internal(IR, 1);
                    Push(PC);
                    PC = _wz = y * 8;
                    break;
            }
        }

        // JP nn, OUT (n),A, IN A,(n), EX (SP),HL, EX DE,HL, DI, EI.
        private void ExecuteMiscellaneous(int y)
        {
            switch (y)
            {
                case 0:
                    PC = _wz = ReadPCWord();
                    break;
                case 2:
                    // OUT (n),A puts A on the high address byte. A = 0xFE with n = 0xFE gives port
                    // 0xFEFE and MEMPTR 0xFEFF.
                    int n = ReadPC();
                    Out((_a << 8) | n, _a);
                    _wz = ((n + 1) & 0xFF) | (_a << 8);
                    break;
                case 3:
                    // IN A,(n) builds the port the same way and leaves the flags unchanged.
                    int port = (_a << 8) | ReadPC();
                    _wz = port + 1;
                    _a = In(port);
                    break;
                case 4:
                    // EX (SP),HL reads the pair, spends 1 internal T-state at SP+1, writes the
                    // high byte first, then spends 2 at SP. With the fetch this is 4+3+3+1+3+3+2 =
                    // 19 T-states.
                    int value = Read(SP) | (Read(SP + 1) << 8);
                    Internal(SP + 1, 1);
                    Write(SP + 1, IndexHL >> 8);
                    Write(SP, IndexHL & 0xFF);
                    Internal(SP, 2);
                    IndexHL = _wz = value;
                    break;
                case 5:
                    // EX DE,HL uses HL itself, so a DD or FD prefix does not change it.
                    int de = DE;
                    DE = HL;
                    HL = de;
                    break;
                case 6:
                    IFF1 = false;
                    IFF2 = false;
                    break;
                case 7:
                    // _interruptBlocked keeps Interrupt from accepting until the instruction after
                    // EI has run.
                    IFF1 = true;
                    IFF2 = true;
                    _interruptBlocked = true;
                    break;
            }
        }

        private void ExecuteCB(int opcode)
        {
            // x = 0 is the rotations, 1 is BIT, 2 is RES and 3 is SET. z is the register, and 6
            // means (HL).
            int y = (opcode >> 3) & 7, z = opcode & 7;
            if (z != 6)
            {
                if (opcode >> 6 == 1)
                {
                    // BIT on a register takes F5 and F3 from that register.
                    Bit(y, PlainReg(z), PlainReg(z));
                }
                else
                {
                    SetPlainReg(z, BitOperation(opcode, PlainReg(z)));
                }
                return;
            }

            // The (HL) forms read, spend one internal T-state at HL and write back, except BIT.
            // BIT takes F5 and F3 from MEMPTR's high byte.
            int value = Read(HL);
            Internal(HL, 1);
            if (opcode >> 6 == 1)
            {
                Bit(y, value, _wz >> 8);
            }
            else
            {
                Write(HL, BitOperation(opcode, value));
            }
        }

        // DD CB d op / FD CB d op: the result also goes to register z unless z is 6 (undocumented).
        private void ExecuteIndexCB()
        {
            // The displacement and the operation byte are plain reads: 3 T-states each, with R
            // unchanged. The 2 internal T-states that follow are contended on the operation byte's
            // address.
            int address = (IndexHL + (sbyte)ReadPC()) & 0xFFFF;
            int opcode = ReadPC();
            Internal(PC - 1, 2);
            _wz = address;
            int value = Read(address);
            Internal(address, 1);
            if (opcode >> 6 == 1)
            {
                // BIT (IX+d) writes nothing and takes F5 and F3 from the high byte of the computed
                // address.
                Bit((opcode >> 3) & 7, value, address >> 8);
                return;
            }

            value = BitOperation(opcode, value);
            Write(address, value);
            if ((opcode & 7) != 6)
            {
                // SetPlainReg is used here, so codes 4 and 5 copy the result into H and L, not
                // IXH/IXL.
                SetPlainReg(opcode & 7, value);
            }
        }

        private void ExecuteED(int opcode)
        {
            int y = (opcode >> 3) & 7, z = opcode & 7, p = y >> 1;
            // x = 2 with z = 0..3 and y = 4..7 gives the sixteen block instructions. Every other x
            // = 2 opcode, and every x = 0 or 3 opcode, ends after its two fetches.
            if (opcode >> 6 == 2 && z <= 3 && y >= 4)
            {
                BlockTransfer(y, z);
                return;
            }
            if (opcode >> 6 != 1)
            {
                return; // the other ED opcodes are 8 T-state NOPs
            }

            switch (z)
            {
                case 0:
                    // IN r,(C) reads port BC and sets MEMPTR to BC + 1. The flags come from the
                    // byte with the carry kept, and H and N cleared. For y = 6 only the flags are
                    // set.
                    _wz = BC + 1;
                    int value = In(BC);
                    if (y != 6)
                    {
                        SetPlainReg(y, value);
                    }
                    _f = (_f & FlagC) | Sz53p[value];
                    break;
                case 1:
                    _wz = BC + 1;
                    // OUT (C),r. For y = 6 the byte sent is 0.
                    Out(BC, y == 6 ? 0 : PlainReg(y));
                    break;
                case 2:
                    // 7 internal T-states, then even y is SBC HL,rr and odd y is ADC HL,rr.
                    Internal(IR, 7);
                    AdcSbcHL(Pair(p), (y & 1) == 0);
                    break;
                case 3:
                    // LD (nn),rr and LD rr,(nn), low byte at nn and high at nn+1. Since _index is
                    // 0 here, p = 2 is HL.
                    int address = ReadPCWord();
                    _wz = address + 1;
                    if ((y & 1) == 0)
                    {
                        Write(address, Pair(p) & 0xFF);
                        Write(address + 1, Pair(p) >> 8);
                    }
                    else
                    {
                        SetPair(p, Read(address) | (Read(address + 1) << 8));
                    }
                    break;
                case 4:
                    // NEG clears A so that Sub computes 0 - old A. A = 0x01 gives 0xFF with the
                    // carry set.
                    int a = _a;
                    _a = 0;
                    _a = Sub(a, 0);
                    break;
                case 5:
                    // RETN and RETI both restore IFF1 from IFF2 and then return.
                    IFF1 = IFF2;
                    PC = _wz = Pop();
                    break;
                case 6:
                    // y & 3 of 0 or 1 gives mode 0, 2 gives mode 1 and 3 gives mode 2. ED 5E has y
                    // = 3, so it selects IM 2.
                    InterruptMode = (y & 3) == 0 ? 0 : (y & 3) - 1;
                    break;
                default:
                    ExecuteEDMiscellaneous(y);
                    break;
            }
        }

        // LD I,A, LD R,A, LD A,I, LD A,R, RRD, RLD.
        private void ExecuteEDMiscellaneous(int y)
        {
            if (y < 4)
            {
                Internal(IR, 1);
            }
            switch (y)
            {
                case 0:
                    I = _a;
                    break;
                case 1:
                    _r = _a;
                    break;
                case 2:
                case 3:
                    // S, Z, F5 and F3 come from the loaded value, H and N are cleared, and P/V
                    // copies IFF2. _afterLdAIR lets the next Interrupt clear that P/V.
                    _a = y == 2 ? I : _r;
                    _f = (_f & FlagC) | Sz53[_a] | (IFF2 ? FlagPV : 0);
                    _afterLdAIR = true;
                    break;
                case 4:
                case 5:
                    // Read, 4 internal T-states and write make 10, and 18 with the fetches. With A
                    // = 0x12 and (HL) = 0x34, RRD leaves (HL) 0x23 and A 0x14, while RLD leaves
                    // (HL) 0x42 and A 0x13.
                    int value = Read(HL);
                    Internal(HL, 4);
                    if (y == 4)
                    {
                        Write(HL, ((_a << 4) | (value >> 4)) & 0xFF);
                        _a = (_a & 0xF0) | (value & 0x0F);
                    }
                    else
                    {
                        Write(HL, ((value << 4) | (_a & 0x0F)) & 0xFF);
                        _a = (_a & 0xF0) | (value >> 4);
                    }
                    _f = (_f & FlagC) | Sz53p[_a];
                    _wz = HL + 1;
                    break;
            }
        }

        // LDI, CPI, INI, OUTI (y 4), their D forms (y 5) and repeating forms (y 6 and 7).
        private void BlockTransfer(int y, int z)
        {
            // Even y (LDI, LDIR, ...) steps addresses up and odd y steps them down.
            int step = (y & 1) == 0 ? 1 : -1;
            // hl names the address that the repeat's extra cycles are contended on. LDIR and OTIR
            // replace it below.
            int hl = HL;
            bool repeat;
            if (z == 0)
            {
                int value = Read(hl);
                int de = DE;
                Write(de, value);
                Internal(de, 2);
                DE = (de + step) & 0xFFFF;
                BC = (BC - 1) & 0xFFFF;
                // F3 comes from bit 3 and F5 from bit 1 of A + value. A = 0x01 with value 0x0A
                // gives n = 0x0B and sets both. P/V stays set while BC is not 0, and H and N are
                // cleared.
                int n = value + _a;
                _f = (_f & (FlagS | FlagZ | FlagC)) | (BC != 0 ? FlagPV : 0) | (n & Flag3) | ((n << 4) & Flag5);
                repeat = BC != 0;
                hl = de; // LDIR's extra cycles fall on DE
            }
            else if (z == 1)
            {
                // CPI compares A with (HL) and stores nothing. S, Z and H come from A - value, and
                // F3/F5 come from that result minus the half carry.
                int value = Read(hl);
                Internal(hl, 5);
                int result = _a - value;
                int halfCarry = Flags.HalfCarryFlagSub8(_a, value, 0);
                int n = result - halfCarry;
                BC = (BC - 1) & 0xFFFF;
                _f = (_f & FlagC) | FlagN | (Sz53[result & 0xFF] & (FlagS | FlagZ)) | (halfCarry << 4)
                     | (BC != 0 ? FlagPV : 0) | (n & Flag3) | ((n << 4) & Flag5);
                _wz += step;
                // CPIR and CPDR stop when BC reaches 0 or the byte matches A.
                repeat = BC != 0 && result != 0;
            }
            else
            {
                Internal(IR, 1);
                int value, k;
                if (z == 2)
                {
                    // INI reads port BC before B is decremented, and MEMPTR comes from the old BC.
                    _wz = BC + step;
                    value = In(BC);
                    Write(hl, value);
                    _b = (_b - 1) & 0xFF;
                    k = value + ((_c + step) & 0xFF);
                }
                else
                {
                    value = Read(hl);
                    // OUTI decrements B before the output, so the port's high byte is the new B.
                    _b = (_b - 1) & 0xFF;
                    _wz = BC + step;
                    Out(BC, value);
                    k = value + ((hl + step) & 0xFF);
                }
                // N copies bit 7 of the value. H and C are set when k exceeds 0xFF: a value of
                // 0xF0 with 0x20 added gives 0x110. P/V is the parity of (k & 7) ^ B.
                _f = Sz53[_b] | ((value >> 6) & FlagN) | (k > 0xFF ? FlagH | FlagC : 0) | (Sz53p[(k & 7) ^ _b] & FlagPV);
                repeat = _b != 0;
                if (z == 3)
                {
                    hl = BC; // OTIR's extra cycles fall on BC
                }
            }

            HL = (HL + step) & 0xFFFF;
            // A repeat that has not finished spends 5 more T-states and moves PC back 2 onto the
            // ED opcode, so the next Execute runs the same instruction again.
            if (y >= 6 && repeat)
            {
                Internal(hl, 5);
                PC = (PC - 2) & 0xFFFF;
                _wz = PC + 1;
            }
        }

        // RLCA, RRCA, RLA, RRA, DAA, CPL, SCF, CCF.
        private void AccumulatorOperation(int y)
        {
            switch (y)
            {
                case 4:
                    Daa();
                    break;
                case 5:
                    // CPL inverts A and sets H and N. S, Z, P/V and C are kept.
                    _a ^= 0xFF;
                    _f = (_f & (FlagS | FlagZ | FlagPV | FlagC)) | FlagH | FlagN | (_a & (Flag5 | Flag3));
                    break;
                case 6:
                    // SCF sets the carry and clears H and N.
                    _f = (_f & (FlagS | FlagZ | FlagPV)) | FlagC | (_a & (Flag5 | Flag3));
                    break;
                case 7:
                    // CCF moves the old carry into H and inverts the carry.
                    _f = (_f & (FlagS | FlagZ | FlagPV)) | ((_f & FlagC) << 4) | ((_f & FlagC) ^ FlagC) | (_a & (Flag5 | Flag3));
                    break;
                default:
                    // RLCA, RRCA, RLA and RRA run Rotate, then restore S, Z and P/V from before.
                    // The carry and F5/F3 come from the rotation, and H and N end up cleared.
                    int kept = _f & (FlagS | FlagZ | FlagPV);
                    _a = Rotate(y, _a);
                    _f = kept | (_f & (Flag5 | Flag3 | FlagC));
                    break;
            }
        }

        private void Daa()
        {
            int correction = 0, carry = _f & FlagC, halfCarry;
            // BCD adjust. 0x38 + 0x45 leaves 0x7D with N clear: the low digit 0xD is above 9, so
            // 0x06 is added, A is not above 0x99, the carry stays clear, H is set and A becomes
            // 0x83.
            if ((_f & FlagH) != 0 || (_a & 0x0F) > 9)
            {
                correction = 0x06;
            }
            if (carry != 0 || _a > 0x99)
            {
                correction |= 0x60;
                carry = FlagC;
            }
            if ((_f & FlagN) != 0)
            {
                // After a subtraction, H stays set only if it was set and the low digit is below
                // 6.
                halfCarry = (_f & FlagH) != 0 && (_a & 0x0F) < 6 ? FlagH : 0;
                _a = (_a - correction) & 0xFF;
            }
            else
            {
                halfCarry = (_a & 0x0F) > 9 ? FlagH : 0;
                _a = (_a + correction) & 0xFF;
            }
            _f = Sz53p[_a] | halfCarry | (_f & FlagN) | carry;
        }

        // ADD, ADC, SUB, SBC, AND, XOR, OR, CP by y.
        private void Alu(int y, int value)
        {
            switch (y)
            {
                case 0:
                case 1:
                    // ADD and ADC: the sum is at most 0x1FF, so result >> 8 is the carry bit. A =
                    // 0xFF plus 1 gives A = 0 with Z, C and H set.
                    int carry = y == 1 ? _f & FlagC : 0;
                    int result = _a + value + carry;
                    _f = Sz53[result & 0xFF] | (result >> 8) | (Flags.HalfCarryFlagAdd8(_a, value, carry) << 4)
                         | (Flags.OverflowFlagAdd8(_a, value, result) << 2);
                    _a = result & 0xFF;
                    break;
                case 2:
                case 3:
                    _a = Sub(value, y == 3 ? _f & FlagC : 0);
                    break;
                case 4:
                    _a &= value;
                    // AND sets H. XOR and OR clear H, N and C.
                    _f = Sz53p[_a] | FlagH;
                    break;
                case 5:
                    _a ^= value;
                    _f = Sz53p[_a];
                    break;
                case 6:
                    _a |= value;
                    _f = Sz53p[_a];
                    break;
                default:
                    // CP sets the flags of A - value and keeps A, except that F5 and F3 are taken
                    // from the operand.
                    Sub(value, 0);
                    _f = (_f & ~(Flag5 | Flag3)) | (value & (Flag5 | Flag3));
                    break;
            }
        }

        // A - value - carry with its flags; A is not changed here.
        private int Sub(int value, int carry)
        {
            // A negative result makes (result >> 8) & FlagC equal 1. A = 0x10 minus 0x20 returns
            // 0xF0 with the carry set.
            int result = _a - value - carry;
            _f = Sz53[result & 0xFF] | ((result >> 8) & FlagC) | FlagN | (Flags.HalfCarryFlagSub8(_a, value, carry) << 4)
                 | (Flags.OverflowFlagSub8(_a, value, result) << 2);
            return result & 0xFF;
        }

        private int Inc(int value)
        {
            // INC keeps the carry. 0xFF becomes 0x00 with Z set.
            int result = (value + 1) & 0xFF;
            _f = (_f & FlagC) | Sz53[result] | (Flags.HalfCarryFlagAdd8(value, 1, 0) << 4) | (Flags.OverflowFlagAdd8(value, 1, result) << 2);
            return result;
        }

        private int Dec(int value)
        {
            // DEC keeps the carry and sets N. 0x00 becomes 0xFF with S set.
            int result = (value - 1) & 0xFF;
            _f = (_f & FlagC) | FlagN | Sz53[result] | (Flags.HalfCarryFlagSub8(value, 1, 0) << 4) | (Flags.OverflowFlagSub8(value, 1, result) << 2);
            return result;
        }

        private void AddHL(int value)
        {
            // 7 internal T-states: 11 T-states in all, or 15 with a prefix. MEMPTR takes the old
            // register + 1.
            Internal(IR, 7);
            int hl = IndexHL, result = hl + value;
            _wz = hl + 1;
            // S, Z and P/V are kept. F5/F3 come from the result's high byte, H from the carry out
            // of bit 11, and C from bit 16. 0x0FFF + 0x0001 sets H.
            _f = (_f & (FlagS | FlagZ | FlagPV)) | ((result >> 8) & (Flag5 | Flag3)) | (((hl ^ value ^ result) >> 8) & FlagH) | (result >> 16);
            IndexHL = result & 0xFFFF;
        }

        private void AdcSbcHL(int value, bool subtract)
        {
            // Always HL, because ED clears _index.
            int hl = HL, carry = _f & FlagC;
            int result = subtract ? hl - value - carry : hl + value + carry;
            // The overflow bit lands in bit 15 and >> 13 moves it to P/V (bit 2). Z tests all 16
            // bits of the result.
            int overflow = subtract ? (hl ^ value) & (hl ^ result) : ~(hl ^ value) & (hl ^ result);
            _f = ((result >> 8) & (FlagS | Flag5 | Flag3)) | ((result & 0xFFFF) == 0 ? FlagZ : 0) | (((hl ^ value ^ result) >> 8) & FlagH)
                 | ((overflow >> 13) & FlagPV) | (subtract ? FlagN : 0) | ((result >> 16) & FlagC);
            _wz = hl + 1;
            HL = result & 0xFFFF;
        }

        // RLC, RRC, RL, RR, SLA, SRA, SLL (undocumented), SRL by y, with their flags.
        private int Rotate(int y, int value)
        {
            // Left shifts (even y) push bit 7 into the carry and right shifts (odd y) push bit 0.
            int carry = (y & 1) == 0 ? value >> 7 : value & 1;
            switch (y)
            {
                case 0:
                    value = (value << 1) | carry;
                    break;
                case 1:
                    value = (value >> 1) | (carry << 7);
                    break;
                case 2:
                    // RL and RR shift the old carry in. RLC and RRC wrap the bit that left.
                    value = (value << 1) | (_f & FlagC);
                    break;
                case 3:
                    value = (value >> 1) | ((_f & FlagC) << 7);
                    break;
                case 4:
                    value <<= 1;
                    break;
                case 5:
                    // SRA keeps bit 7, so 0x81 becomes 0xC0 with the carry set.
                    value = (value >> 1) | (value & 0x80);
                    break;
                case 6:
                    // SLL shifts in a 1: 0x80 becomes 0x01 with the carry set.
                    value = (value << 1) | 1;
                    break;
                default:
                    value >>= 1;
                    break;
            }
            value &= 0xFF;
            // S, Z, F5, F3 and P/V come from the result. H and N end up cleared, and C holds the
            // bit shifted out.
            _f = Sz53p[value] | carry;
            return value;
        }

        // CB opcodes but BIT: rotates (x 0), RES (x 2), SET (x 3).
        private int BitOperation(int opcode, int value)
        {
            int y = (opcode >> 3) & 7;
            // BIT (x = 1) is handled by Bit and never reaches here. x = 2 clears bit y and x = 3
            // sets it.
            switch (opcode >> 6)
            {
                case 0:
                    return Rotate(y, value);
                case 2:
                    return value & ~(1 << y);
                default:
                    return value | (1 << y);
            }
        }

        // BIT y: F5 and F3 come from the register, from MEMPTR for (HL) and from the address's high byte for (IX+d).
        private void Bit(int y, int value, int undocumented)
        {
            int bit = value & (1 << y);
            // S is set only when bit 7 is tested and is 1. Z and P/V are set when the tested bit
            // is 0. BIT 7 of 0x80 sets S and clears Z.
            _f = (_f & FlagC) | FlagH | (undocumented & (Flag5 | Flag3)) | (bit & FlagS) | (bit == 0 ? FlagZ | FlagPV : 0);
        }

        private void Exx()
        {
            // EXX swaps BC, DE and HL with their shadows and leaves AF, IX and IY alone.
            int b = _b, c = _c, d = _d, e = _e, h = _h, l = _l;
            _b = BPrime;
            _c = CPrime;
            _d = DPrime;
            _e = EPrime;
            _h = HPrime;
            _l = LPrime;
            BPrime = b;
            CPrime = c;
            DPrime = d;
            EPrime = e;
            HPrime = h;
            LPrime = l;
        }

        private bool Condition(int y)
        {
            // y >> 1 picks the flag and y & 1 is the state required. y = 0 (NZ) holds when Z is
            // clear, and y = 5 (PE) holds when P/V is set.
            return ((_f & ConditionFlag[y >> 1]) != 0) == ((y & 1) != 0);
        }

        private void JumpRelative(bool jump)
        {
            // The displacement is always read. A taken jump adds 5 internal T-states, and the
            // target is relative to the address after the operand, so 18 FE at 0x8000 jumps back
            // to 0x8000.
            int displacement = (sbyte)ReadPC();
            if (jump)
            {
                Internal(PC - 1, 5);
                PC = _wz = (PC + displacement) & 0xFFFF;
            }
        }

        private void Call(bool call)
        {
            // The operand is always read into MEMPTR. A taken call adds 1 internal T-state on the
            // operand's high byte, then pushes the return address.
            _wz = ReadPCWord();
            if (call)
            {
                Internal(PC - 1, 1);
                Push(PC);
                PC = _wz;
            }
        }

        // LD (BC),A, LD A,(BC), LD (DE),A, LD A,(DE), LD (nn),HL, LD HL,(nn), LD (nn),A, LD A,(nn) by p and q.
        private void LoadIndirect(int p, int q)
        {
            // p = 0 uses BC, p = 1 uses DE, and p = 2 or 3 read nn from the instruction.
            int address = p == 0 ? BC : p == 1 ? DE : ReadPCWord();
            if (p == 2)
            {
                if (q == 0)
                {
                    Write(address, IndexHL & 0xFF);
                    Write(address + 1, IndexHL >> 8);
                }
                else
                {
                    IndexHL = Read(address) | (Read(address + 1) << 8);
                }
                _wz = address + 1;
            }
            else if (q == 0)
            {
                Write(address, _a);
                // For a store of A, MEMPTR gets the address's low byte + 1 with A as its high
                // byte. A = 0x12 at address 0x40FF gives MEMPTR 0x1200.
                _wz = ((address + 1) & 0xFF) | (_a << 8);
            }
            else
            {
                _a = Read(address);
                _wz = address + 1;
            }
        }

        // The address of (HL), or of (IX+d)/(IY+d) with the displacement read and its 5 T-states.
        private int HLAddress()
        {
            // Without a prefix, (HL) needs no displacement and no extra T-states.
            if (_index == 0)
            {
                return HL;
            }
            int displacement = (sbyte)ReadPC();
            Internal(PC - 1, 5);
            _wz = (IndexHL + displacement) & 0xFFFF;
            return _wz;
        }

        // Register by its 3 bit code (not 6); H and L are IXH/IXL or IYH/IYL under a prefix.
        private int Reg(int r)
        {
            // Code 6 is never passed here: the callers send memory operands to HLAddress.
            if (_index == 0 || (r != 4 && r != 5))
            {
                return PlainReg(r);
            }
            return r == 4 ? IndexHL >> 8 : IndexHL & 0xFF;
        }

        private void SetReg(int r, int value)
        {
            if (_index == 0 || (r != 4 && r != 5))
            {
                SetPlainReg(r, value);
            }
            else
            {
                IndexHL = r == 4 ? (value << 8) | (IndexHL & 0xFF) : (IndexHL & 0xFF00) | value;
            }
        }

        private int PlainReg(int r)
        {
            switch (r)
            {
                case 0:
                    return _b;
                case 1:
                    return _c;
                case 2:
                    return _d;
                case 3:
                    return _e;
                case 4:
                    return _h;
                case 5:
                    return _l;
                default:
                    return _a;
            }
        }

        private void SetPlainReg(int r, int value)
        {
            switch (r)
            {
                case 0:
                    _b = value;
                    break;
                case 1:
                    _c = value;
                    break;
                case 2:
                    _d = value;
                    break;
                case 3:
                    _e = value;
                    break;
                case 4:
                    _h = value;
                    break;
                case 5:
                    _l = value;
                    break;
                default:
                    _a = value;
                    break;
            }
        }

        // BC, DE, HL (or IX/IY), SP by p.
        private int Pair(int p)
        {
            switch (p)
            {
                case 0:
                    return BC;
                case 1:
                    return DE;
                case 2:
                    return IndexHL;
                default:
                    return SP;
            }
        }

        private void SetPair(int p, int value)
        {
            switch (p)
            {
                case 0:
                    BC = value;
                    break;
                case 1:
                    DE = value;
                    break;
                case 2:
                    IndexHL = value;
                    break;
                default:
                    SP = value & 0xFFFF;
                    break;
            }
        }

        // As Pair, with AF in place of SP (PUSH and POP).
        private int Pair2(int p)
        {
            return p == 3 ? AF : Pair(p);
        }

        private void SetPair2(int p, int value)
        {
            if (p == 3)
            {
                AF = value;
            }
            else
            {
                SetPair(p, value);
            }
        }

        private void SetFlag(int flag, int value)
        {
            _f = value != 0 ? _f | flag : _f & ~flag;
        }

        private void IncrementR()
        {
            // R counts in its low 7 bits and keeps bit 7, so 0x7F becomes 0x00 and 0xFF becomes
            // 0x80.
            _r = (_r & 0x80) | ((_r + 1) & 0x7F);
        }

        // A memory cycle of the given length after its contention delay.
        private void Contend(int address, int tStates)
        {
            // The contention delay depends on the address and on which bank is paged into the top
            // section.
            _tStateCounter.AddPeriods(_tStateCounter.ContendedMemoryDelay(address, _memory.Section3BankIndex) + tStates);
        }

        // Internal 1 T-state cycles with the address on the bus: contended on the ULA machines, not on the +2A/+3.
        private void Internal(int address, int count)
        {
            // From the +2A onwards the internal cycles are charged without contention.
            if (_memory.HardwareMode >= (int)HardwareType.SpectrumPlus2A)
            {
                _tStateCounter.AddPeriods(count);
                return;
            }
            for (int i = 0; i < count; i++)
            {
                Contend(address & 0xFFFF, 1);
            }
        }

        // The opcode fetch (M1): 4 T-states, R counts.
        private int Fetch()
        {
            // The contention is charged before the byte is read, so the time reaches the fetch
            // moment before memory is touched.
            Contend(PC, 4);
            int opcode = _memory.ReadByte(PC);
            PC = (PC + 1) & 0xFFFF;
            IncrementR();
            return opcode;
        }

        private int ReadPC()
        {
            Contend(PC, 3);
            int value = _memory.ReadByte(PC);
            PC = (PC + 1) & 0xFFFF;
            return value;
        }

        private int ReadPCWord()
        {
            return ReadPC() | (ReadPC() << 8);
        }

        private int Read(int address)
        {
            // The mask wraps nn + 1 at 0xFFFF round to 0, and the read events fire only for data
            // reads.
            address &= 0xFFFF;
            Contend(address, 3);
            MemoryRead?.Invoke(address);
            return _memory.ReadByte(address);
        }

        private void Write(int address, int value)
        {
            address &= 0xFFFF;
            Contend(address, 3);
            MemoryWritten?.Invoke(address);
            _memory.WriteByte(address, (byte)value);
        }

        private void Push(int value)
        {
            // The high byte goes to SP - 1 and the low byte to SP - 2, so Pop reads the low byte
            // first.
            SP = (SP - 1) & 0xFFFF;
            Write(SP, value >> 8);
            SP = (SP - 1) & 0xFFFF;
            Write(SP, value & 0xFF);
        }

        private int Pop()
        {
            int value = Read(SP);
            SP = (SP + 1) & 0xFFFF;
            value |= Read(SP) << 8;
            SP = (SP + 1) & 0xFFFF;
            return value;
        }

        // The I/O cycle: ContendedIODelay adds its 4 T-states with their contention.
        private int In(int port)
        {
            _tStateCounter.ContendedIODelay(port, _memory.Section3BankIndex);
            // InPort receives the T-state within the frame and OutPort the running total, each
            // taken after the I/O cycle's delay.
            return _inPort.In(port, _tStateCounter.FrameTStates);
        }

        private void Out(int port, int value)
        {
            _tStateCounter.ContendedIODelay(port, _memory.Section3BankIndex);
            _outPort.Process(port, value, _tStateCounter.TotalTStates);
        }
    }
}
