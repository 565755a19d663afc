namespace SP48
{
    /// <summary>
    /// The AY-3-8912: its 16 registers, turned into instructions for the three AYSignal channels.
    /// </summary>
    public class AYController
    {
        /// <summary>
        /// The AY's clock on the Spectrum, Hz.
        /// </summary>
        private const double Clock = 1773400;

        /// <summary>
        /// The bits each register keeps (AY-3-8912 data sheet): 12-bit tone periods, 5-bit noise period,
        /// 5-bit amplitudes (bit 4 = envelope mode), 16-bit envelope period, 4-bit envelope shape.
        /// </summary>
        private static readonly byte[] RegisterMasks =
        {
            0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0xFF,
            0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF
        };

        private readonly byte[] _registers = new byte[16];
        private int _selectedRegister;

        /// <summary>
        /// Creates channels A, B and C (ABC stereo when UserSettings.AYStereoToggle, else mono), ticked by the frame timer.
        /// </summary>
        public AYController(UserSettings userSettings, TStateCounter tStateCounter, Multimedia.Timer timer)
        {
            Properties.Settings settings = Properties.Settings.Default;

            if (userSettings.AYStereoToggle)
            {
                // ABC stereo: A on the left, B in the middle, C on the right.
                Channels = new[]
                {
                    new AYSignal(settings.AYHighVolume, settings.AYLowVolume, new AYNoiseData(), tStateCounter, timer),
                    new AYSignal(settings.AYMonoVolume, settings.AYMonoVolume, new AYNoiseData(), tStateCounter, timer),
                    new AYSignal(settings.AYLowVolume, settings.AYHighVolume, new AYNoiseData(), tStateCounter, timer)
                };
            }
            else
            {
                Channels = new[]
                {
                    new AYSignal(settings.AYMonoVolume, settings.AYMonoVolume, new AYNoiseData(), tStateCounter, timer),
                    new AYSignal(settings.AYMonoVolume, settings.AYMonoVolume, new AYNoiseData(), tStateCounter, timer),
                    new AYSignal(settings.AYMonoVolume, settings.AYMonoVolume, new AYNoiseData(), tStateCounter, timer)
                };
            }

            // The channels start as the registers do at power-on: all 0.
            for (byte register = 0; register < 16; register++)
            {
                SelectRegister(register);
                Write(0, 0);
            }

            SelectRegister(0);
        }

        /// <summary>
        /// Channels A, B and C.
        /// </summary>
        public AYSignal[] Channels { get; }

        /// <summary>
        /// The selected register, as the AY keeps it.
        /// </summary>
        public int Read()
        {
            return _registers[_selectedRegister];
        }

        /// <summary>
        /// Selects the register the next Read or Write takes (its low 4 bits).
        /// </summary>
        public void SelectRegister(byte register)
        {
            _selectedRegister = register & 0x0F;
        }

        /// <summary>
        /// Writes the selected register and passes its meaning to the channels.
        /// </summary>
        /// <param name="value">Value written.</param>
        /// <param name="totalTStates">Time of the write; the channels place it by the frame's T-states.</param>
        public void Write(byte value, long totalTStates)
        {
            int register = _selectedRegister;
            _registers[register] = (byte)(value & RegisterMasks[register]);

            switch (register)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                    int channel = register >> 1;
                    int tonePeriod = (_registers[channel * 2 + 1] << 8) | _registers[channel * 2];
                    Channels[channel].ReceiveInstruction(2, Clock / (16 * Period(tonePeriod)));
                    break;

                case 6:
                    ToAllChannels(3, Clock / (16 * Period(_registers[6])));
                    break;

                case 7:
                    // Active low: bits 0-2 tone A, B, C; bits 3-5 noise A, B, C.
                    for (int n = 0; n < 3; n++)
                    {
                        Channels[n].ReceiveInstruction(BitOps.CheckBit(_registers[7], n) ? 8 : 6, 0);
                        Channels[n].ReceiveInstruction(BitOps.CheckBit(_registers[7], n + 3) ? 9 : 7, 0);
                    }

                    break;

                case 8:
                case 9:
                case 10:
                    AYSignal amplitudeChannel = Channels[register - 8];

                    if (BitOps.CheckBit(_registers[register], 4))
                    {
                        amplitudeChannel.ReceiveInstruction(10, 0);
                    }
                    else
                    {
                        amplitudeChannel.ReceiveInstruction(11, 0);
                        amplitudeChannel.ReceiveInstruction(1, _registers[register] & 0x0F);
                    }

                    break;

                case 11:
                case 12:
                    int envelopePeriod = (_registers[12] << 8) | _registers[11];
                    ToAllChannels(5, 256 * Period(envelopePeriod) / Clock);
                    break;

                case 13:
                    // Writing the shape restarts the envelope.
                    ToAllChannels(4, _registers[13]);
                    break;
            }
        }

        /// <summary>
        /// A period of 0 counts as 1.
        /// </summary>
        private static int Period(int period)
        {
            return period == 0 ? 1 : period;
        }

        private void ToAllChannels(int instruction, double parameter)
        {
            foreach (AYSignal channel in Channels)
            {
                channel.ReceiveInstruction(instruction, parameter);
            }
        }
    }
}
