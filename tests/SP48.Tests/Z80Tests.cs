using System;
using System.Collections.Generic;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class Z80Tests
    {
        private Memory _memory;
        private TStateCounter _counter;

        // A 48K machine without ROM file, the program (hex bytes) at address, SP at 0xFF00.
        private Z80 Cpu(string program, int address = 0x8000)
        {
            _memory = new Memory(0, new string[5]);
            _counter = new TStateCounter(new HardwareProperties(0), new UserSettings { HWMode = 0 });
            Poke(address, program);
            return new Z80(_memory, null, null, _counter) { PC = address, SP = 0xFF00 };
        }

        private void Poke(int address, string bytes)
        {
            _memory.WriteDataBlock(Convert.FromHexString(bytes.Replace(" ", "")), address);
        }

        // Runs until PC leaves the program (straight-line code and repeats that step back into it).
        private int RunToEnd(Z80 cpu, string program, int address = 0x8000)
        {
            // end is one past the last program byte, counting two hex digits a byte.
            int start = _counter.FrameTStates, end = address + program.Replace(" ", "").Length / 2;
            while (cpu.PC >= address && cpu.PC < end)
            {
                cpu.Execute();
            }
            return _counter.FrameTStates - start;
        }

        [Theory]
        [InlineData("3E7F B7 C601", 0x80, 0x94, 0)]          // ADD: overflow and half carry
        [InlineData("3EFF B7 C601", 0x00, 0x51, 0)]          // ADD: zero, carry
        [InlineData("3E0F 37 CE00", 0x10, 0x10, 0)]          // ADC takes the carry
        [InlineData("3E80 B7 D601", 0x7F, 0x3E, 0)]          // SUB: overflow, half borrow, F5/F3 of the result
        [InlineData("3E00 37 DE00", 0xFF, 0xBB, 0)]          // SBC takes the carry
        [InlineData("3E10 B7 FE28", 0x10, 0xBB, 0)]          // CP: A kept, F5/F3 of the operand
        [InlineData("3EF0 37 E60F", 0x00, 0x54, 0)]          // AND sets H and parity
        [InlineData("3E5A B7 EEFF", 0xA5, 0xA4, 0)]          // XOR
        [InlineData("3E7F 37 3C", 0x80, 0x95, 0)]            // INC keeps the carry
        [InlineData("3E80 B7 3D", 0x7F, 0x3E, 0)]            // DEC
        [InlineData("3E3C B7 27", 0x42, 0x14, 0)]            // DAA after an addition
        [InlineData("3E3C 37 27", 0xA2, 0xB1, 0)]            // DAA with carry
        [InlineData("3E01 B7 ED44", 0xFF, 0xBB, 0)]          // NEG
        [InlineData("3E80 B7 ED44", 0x80, 0x87, 0)]          // NEG of 0x80 overflows
        [InlineData("3E81 B7 CB07", 0x03, 0x05, 0)]          // RLC A
        [InlineData("3E01 37 CB1F", 0x80, 0x81, 0)]          // RR A through the carry
        [InlineData("3E81 B7 CB2F", 0xC0, 0x85, 0)]          // SRA keeps bit 7
        [InlineData("3E81 B7 CB3F", 0x40, 0x01, 0)]          // SRL
        [InlineData("3E40 B7 CB37", 0x81, 0x84, 0)]          // SLL (undocumented) shifts a 1 in
        [InlineData("3E80 B7 17", 0x00, 0x81, 0)]            // RLA keeps S, Z, P/V
        [InlineData("21FF0F 010100 B7 09", 0x00, 0x54, 0x1000)]   // ADD HL,BC: half carry from bit 11
        [InlineData("210080 110100 B7 ED52", 0x00, 0x3E, 0x7FFF)] // SBC HL,DE overflows
        [InlineData("21FFFF 110000 37 ED5A", 0x00, 0x51, 0x0000)] // ADC HL,DE: zero of 16 bits, carry
        public void ArithmeticGivesTheDocumentedResultAndFlags(string program, int a, int f, int hl)
        {
            var cpu = Cpu(program);
            RunToEnd(cpu, program);

            Assert.Equal(a, cpu.A);
            Assert.Equal(f, cpu.F);
            Assert.Equal(hl, cpu.HL);
        }

        [Fact]
        public void FlagPropertiesAreTheBitsOfF()
        {
            var cpu = Cpu("00");
            cpu.F = 0xC1;
            Assert.Equal((1, 1, 0, 1), (cpu.SignFlag, cpu.ZeroFlag, cpu.HalfCarryFlag, cpu.CarryFlag));

            cpu.ZeroFlag = 0;
            cpu.F5Flag = 1;
            cpu.Parity_OverflowFlag = 1;
            // 0xC1 with Z cleared is 0x81; F5 adds 0x20 and P/V adds 0x04, giving 0xA5.
            Assert.Equal(0xA5, cpu.F);
        }

        [Fact]
        public void LdirCopiesAndShowsEveryAddressItReadsAndWrites()
        {
            const string program = "210090 1100A0 010300 EDB0";
            var cpu = Cpu(program);
            Poke(0x9000, "010203");
            var reads = new List<int>();
            var writes = new List<int>();
            cpu.MemoryRead += reads.Add;
            cpu.MemoryWritten += writes.Add;

            // Three 10-T-state loads, then LDIR at 21 for each repeat and 16 for the last byte.
            Assert.Equal(30 + 21 + 21 + 16, RunToEnd(cpu, program));

            Assert.Equal(new[] { 0x9000, 0x9001, 0x9002 }, reads);
            Assert.Equal(new[] { 0xA000, 0xA001, 0xA002 }, writes);
            Assert.Equal(3, _memory.ReadByte(0xA002));
            Assert.Equal((0, 0x9003, 0xA003), (cpu.BC, cpu.HL, cpu.DE));
            Assert.Equal(0x20, cpu.F & 0x2C); // P/V clear with BC 0; F5 is bit 1 and F3 bit 3 of A + the last byte
        }

        [Theory]
        [InlineData(0x03, 0x9003, 5, 0x44, 85)]  // found: Z set, BC left so P/V set
        [InlineData(0x09, 0x9008, 0, 0x00, 190)] // not found: runs out of BC
        public void CpirStopsOnTheByteOrAtTheEnd(int searched, int hl, int bc, int zeroAndParity, int tStates)
        {
            string program = "210090 010800 3E" + searched.ToString("X2") + " EDB1";
            var cpu = Cpu(program);
            Poke(0x9000, "0504030201000706");

            // A search for 0x03 stops on the third byte: 27 for the loads plus 21 + 21 + 16 for
            // CPIR is 85, and BC is left at 8 - 3 = 5. A missing byte runs through all eight: 27 +
            // 7 * 21 + 16 = 190.
            Assert.Equal(tStates, RunToEnd(cpu, program));
            Assert.Equal((hl, bc, zeroAndParity), (cpu.HL, cpu.BC, cpu.F & 0x44));
        }

        [Fact]
        public void BitOperationsThroughIndexWithDisplacement()
        {
            const string program = "DD2100A8 DDCB0506 DDCB0500 DDCB05F6 DDCB058E CB30 DDCB057E";
            var cpu = Cpu(program);
            Poke(0xA805, "81");

            // LD IX 14, RLC/RLC,B/SET/RES 23 each, SLL B 8, BIT 20
            Assert.Equal(14 + 4 * 23 + 8 + 20, RunToEnd(cpu, program));

            Assert.Equal(0x44, _memory.ReadByte(0xA805)); // 0x81 -> RLC 0x03 -> RLC 0x06 -> SET 6 0x46 -> RES 1 0x44
            Assert.Equal(0x0D, cpu.B);                    // RLC (IX+5),B copied 0x06, SLL made it 0x0D
            Assert.Equal(0x7C, cpu.F);                    // BIT 7: Z, P/V, H; F5/F3 from the address's high byte 0xA8
        }

        [Fact]
        public void IndexPrefixUsesIxHalvesButTheRealHBesideADisplacement()
        {
            const string program = "DD2690 DD2E10 DD6601 DD7D DDEB";
            var cpu = Cpu(program);
            Poke(0x9011, "5A");
            cpu.DE = 0x1234;

            // Without a displacement, H and L after DD mean IXH and IXL. LD H,(IX+1) loads the
            // real H from 0x9011 while L stays 0, so DE is 0x5A00 after the exchange.
            Assert.Equal(11 + 11 + 19 + 8 + 8, RunToEnd(cpu, program));

            Assert.Equal(0x9010, cpu.IX);
            Assert.Equal(0x10, cpu.A);
            Assert.Equal(0x1234, cpu.HL); // EX DE,HL ignores the prefix
            Assert.Equal(0x5A00, cpu.DE);
        }

        [Fact]
        public void CallsReturnsStackAndRelativeJumps()
        {
            // LD B,3; LD A,0; loop: INC A; DJNZ loop; CALL 0x8010; JR 0x800C ... 0x8010: PUSH BC; POP DE; RET
            const string program = "0603 3E00 3C 10FD CD1080 1800 0000 0000 C5 D1 C9";
            var cpu = Cpu(program);
            cpu.C = 0x77;
            int start = _counter.FrameTStates;
            while (cpu.PC != 0x800C)
            {
                cpu.Execute();
            }

            // DJNZ costs 13 on its two jumps back and 8 when B reaches 0; JR costs 12.
            Assert.Equal(7 + 7 + 3 * 4 + 2 * 13 + 8 + 17 + 11 + 10 + 10 + 12, _counter.FrameTStates - start);
            Assert.Equal((3, 0, 0x0077), (cpu.A, cpu.B, cpu.DE));
            Assert.Equal(0xFF00, cpu.SP);
            // The return address 0x800A stays in memory at 0xFEFE after RET.
            Assert.Equal(0x800A, _memory.ReadByte(0xFEFE) + 256 * _memory.ReadByte(0xFEFF));
        }

        [Fact]
        public void ExchangesSwapTheRegisterSets()
        {
            const string program = "211111 112222 3E33 EB D9 08 E3";
            var cpu = Cpu(program);
            cpu.HPrime = 0x44;
            cpu.LPrime = 0x45;
            cpu.APrime = 0x55;
            cpu.SP = 0x9000;
            Poke(0x9000, "6677");

            // After EX DE,HL and EXX, the live HL is the primed pair 0x4445, which EX (SP),HL
            // swaps with 0x7766 at 0x9000. The live DE is the primed DE, which is 0.
            Assert.Equal(10 + 10 + 7 + 4 + 4 + 4 + 19, RunToEnd(cpu, program));

            Assert.Equal((0x7766, 0x0000), (cpu.HL, cpu.DE));
            Assert.Equal((0x22, 0x22, 0x11, 0x11), (cpu.HPrime, cpu.LPrime, cpu.DPrime, cpu.EPrime));
            Assert.Equal((0x55, 0x33), (cpu.A, cpu.APrime));
            Assert.Equal((0x45, 0x44), (_memory.ReadByte(0x9000), _memory.ReadByte(0x9001)));
        }

        [Theory]
        [InlineData("ED46", 0x0038, 13)] // IM 0: the bus holds 0xFF, RST 38
        [InlineData("ED56", 0x0038, 13)]
        [InlineData("ED5E", 0x1234, 19)] // IM 2: vector at I*256+0xFF
        public void InterruptIsTakenOneInstructionAfterEi(string interruptMode, int target, int tStates)
        {
            // The program sets the mode, then runs EI and NOP. The interrupt is refused before EI
            // and straight after it, and is accepted after the NOP, which pushes 0x8004.
            var cpu = Cpu(interruptMode + "FB00");
            cpu.I = 0x90;
            Poke(0x90FF, "3412");

            cpu.Execute();
            Assert.False(cpu.Interrupt()); // IFF1 clear
            cpu.Execute();
            Assert.False(cpu.Interrupt()); // just after EI
            cpu.Execute();
            int r = cpu.R, start = _counter.FrameTStates;
            Assert.True(cpu.Interrupt());

            Assert.Equal(tStates, _counter.FrameTStates - start);
            // Accepting the interrupt counts as one fetch for R. IM 0 and 1 take 13 T-states, and
            // IM 2 takes 19 for the vector read.
            Assert.Equal((target, 0xFEFE, r + 1), (cpu.PC, cpu.SP, cpu.R));
            Assert.Equal(0x8004, _memory.ReadByte(0xFEFE) + 256 * _memory.ReadByte(0xFEFF));
            Assert.False(cpu.IFF1 || cpu.IFF2);
        }

        [Fact]
        public void PrefixBeforeAPrefixIsAStepThatTheInterruptWaitsFor()
        {
            var cpu = Cpu("DDFD2100A8");
            cpu.IFF1 = true;

            cpu.Execute();
            // DD followed by FD runs as its own 4 T-state step. The interrupt still waits, and
            // only FD applies to the LD, which loads IY.
            Assert.Equal((0x8001, 4), (cpu.PC, _counter.FrameTStates));
            Assert.False(cpu.Interrupt());
            cpu.Execute();
            Assert.Equal((0xA800, 0), (cpu.IY, cpu.IX));
            Assert.True(cpu.Interrupt());
        }

        [Fact]
        public void HaltStepsUntilTheInterruptAndNmiKeepsIff2()
        {
            var cpu = Cpu("FB7600");
            cpu.R = 0xFE;
            for (int i = 0; i < 5; i++)
            {
                cpu.Execute();
            }

            Assert.True(cpu.Halted);
            Assert.Equal(0x8001, cpu.PC);
            // R counts only its low seven bits: 0x7E + 5 wraps to 0x03, and bit 7 of 0xFE stays,
            // giving 0x83.
            Assert.Equal(0x83, cpu.R);            // five fetches, bit 7 kept
            // EI, HALT, then three halted steps at 4 T-states each make 20.
            Assert.Equal(20, _counter.FrameTStates);

            Assert.True(cpu.Interrupt());
            Assert.False(cpu.Halted);
            // The pushed return address is the instruction after HALT.
            Assert.Equal(0x8002, _memory.ReadByte(0xFEFE) + 256 * _memory.ReadByte(0xFEFF));

            cpu.IFF1 = cpu.IFF2 = true;
            int start = _counter.FrameTStates;
            cpu.NonMaskableInterrupt();
            // NMI takes 11 T-states to reach 0x0066 and pushes the PC it interrupts, 0x0038 from
            // the interrupt just taken. IFF1 is cleared while IFF2 keeps the earlier state.
            Assert.Equal((0x0066, 11), (cpu.PC, _counter.FrameTStates - start));
            Assert.Equal(0x0038, _memory.ReadByte(0xFEFC) + 256 * _memory.ReadByte(0xFEFD));
            Assert.False(cpu.IFF1);
            Assert.True(cpu.IFF2);
        }

        [Theory]
        [InlineData("7E", 7)]         // LD A,(HL)
        [InlineData("34", 11)]        // INC (HL)
        [InlineData("360A", 10)]      // LD (HL),n
        [InlineData("DD7E05", 19)]    // LD A,(IX+d)
        [InlineData("DD3405", 23)]    // INC (IX+d)
        [InlineData("DD36050A", 19)]  // LD (IX+d),n
        [InlineData("CB46", 12)]      // BIT 0,(HL)
        [InlineData("CBC6", 15)]      // SET 0,(HL)
        [InlineData("DDCB0546", 20)]  // BIT 0,(IX+d)
        [InlineData("C5", 11)]        // PUSH BC
        [InlineData("DDE5", 15)]      // PUSH IX
        [InlineData("E3", 19)]        // EX (SP),HL
        [InlineData("ED4A", 15)]      // ADC HL,BC
        [InlineData("ED4B0000", 20)]  // LD BC,(nn)
        [InlineData("C0", 11)]        // RET NZ taken
        [InlineData("C8", 5)]         // RET Z not taken
        [InlineData("2800", 7)]       // JR Z not taken
        [InlineData("1000", 13)]      // DJNZ taken
        [InlineData("F9", 6)]         // LD SP,HL
        [InlineData("ED57", 9)]       // LD A,I
        [InlineData("ED67", 18)]      // RRD
        [InlineData("FF", 11)]        // RST 38
        [InlineData("DDE9", 8)]       // JP (IX)
        public void InstructionTakesItsDocumentedTStates(string instruction, int tStates)
        {
            var cpu = Cpu(instruction);
            cpu.Execute();

            Assert.Equal(tStates, _counter.FrameTStates);
        }

        // From T-state 14335 of a 48K frame the ULA delays contended cycles by 6,5,4,3,2,1,0,0 (World of Spectrum FAQ).
        [Theory]
        [InlineData(0x8000, 0x4000, "00", 4)]      // nothing contended
        [InlineData(0x6000, 0x8000, "00", 10)]     // pc:4 at 14335 waits 6
        [InlineData(0x8000, 0x4000, "7E", 9)]      // pc:4, hl:3 at 14339 waits 2
        [InlineData(0x8000, 0x4000, "34", 18)]     // pc:4, hl:3 (+2), hl:1 (+5), hl:3
        [InlineData(0x8000, 0x4002, "C5", 17)]     // pc:4, ir:1, sp-1:3 (+1), sp-2:3 (+5)
        [InlineData(0x6000, 0x8000, "1800", 39)]   // pc:4 (+6), pc+1:3 (+4), pc+1:1 x5 (+5, +6, +6)
        public void ContendedMemoryDelaysTheCycles(int pc, int hlAndSp, string instruction, int tStates)
        {
            var cpu = Cpu(instruction, pc);
            cpu.HL = hlAndSp;
            cpu.SP = hlAndSp;
            // Starting where contention begins means the first contended cycle waits the full 6.
            _counter.FrameTStates = 14335;
            cpu.Execute();

            Assert.Equal(tStates, _counter.FrameTStates - 14335);
        }
    }
}
