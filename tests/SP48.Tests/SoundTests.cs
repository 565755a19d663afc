/*
 * Checks that AYController keeps its registers and generates tone, noise and envelope samples at
 * the expected periods and levels. It also checks that a frame with a full queue of writes still
 * plays them all. For Beeper, bit 4 writes must become samples at their T-state and again on a
 * timer tick. Set selects each register and writes its value, and Samples pulls interleaved left
 * and right floats from a provider.
 */
using System.Threading;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class SoundTests
    {
        private readonly TStateCounter _tStates = new TStateCounter(new HardwareProperties(0), new UserSettings());
        private readonly Multimedia.Timer _timer = new Multimedia.Timer();

        private AYController NewAY(bool stereo = false)
        {
            return new AYController(new UserSettings { AYStereoToggle = stereo }, _tStates, _timer);
        }

        private static void Set(AYController ay, params int[] registerValuePairs)
        {
            for (int n = 0; n < registerValuePairs.Length; n += 2)
            {
                ay.SelectRegister((byte)registerValuePairs[n]);
                ay.Write((byte)registerValuePairs[n + 1], 0);
            }
        }

        /// <summary>
        /// Each pair is one left and one right float, so pair n starts at index 2 * n.
        /// </summary>
        private static float[] Samples(NAudio.Wave.WaveProvider32 provider, int pairs)
        {
            var buffer = new float[pairs * 2];
            provider.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        [Theory]
        [InlineData(0, 0xFF, 0xFF)]
        [InlineData(1, 0xFF, 0x0F)]
        [InlineData(6, 0xFF, 0x1F)]
        [InlineData(7, 0xFF, 0xFF)]
        [InlineData(10, 0xFF, 0x1F)]
        [InlineData(12, 0xFF, 0xFF)]
        [InlineData(13, 0xFF, 0x0F)]
        [InlineData(14, 0xA5, 0xA5)]
        [InlineData(0x13, 0xFF, 0x0F)]
        public void RegisterReadsBackAsTheAYKeepsIt(int register, int written, int expected)
        {
            AYController ay = NewAY();
            // The write of 0x55 to register 2 comes between the write and the read, so the read
            // must return what the register kept, not the last value written. In the data, unused
            // high bits read back as zero, and 0x13 reads back like register 3.
            Set(ay, register, written, 2, 0x55);

            ay.SelectRegister((byte)register);
            Assert.Equal(expected, ay.Read());
        }

        [Theory]
        [InlineData(false, 0.8f, 0.8f)]
        [InlineData(true, 1.0f, 0.3f)]
        public void ToneOnChannelAAlternatesAtItsPeriodAndVolume(bool stereo, float left, float right)
        {
            AYController ay = NewAY(stereo);
            // Tone period 0x1E0: 1773400 / (16 * 480) Hz, 768 samples a cycle; tone A only; amplitude 12.
            Set(ay, 0, 0xE0, 1, 0x01, 7, 0x3E, 8, 0x0C);

            // Register 7 with only bit 0 clear enables tone A alone. Half a cycle is 384 samples,
            // so pair 385 is low and the first fall lands near pair 384.
            float[] s = Samples(ay.Channels[0], 1600);
            // In the data, mono scales both sides by 0.8, and stereo puts channel A at 1.0 left
            // and 0.3 right.
            float high = 0.493f * 0.5f;
            Assert.Equal(high * left, s[0], 5);
            Assert.Equal(high * right, s[1], 5);
            Assert.Equal(-high * left, s[2 * 384 + 2], 5);
            int firstLow = System.Array.FindIndex(s, x => x < 0) / 2;
            int nextHigh = System.Array.FindIndex(s, firstLow * 2, x => x > 0) / 2;
            Assert.InRange(firstLow, 383, 385);
            Assert.InRange(nextHigh, 767, 769);
            Assert.Equal(0.0f, Samples(ay.Channels[1], 10)[0]);
        }

        [Fact]
        public void NoiseOnChannelAFollowsTheNoiseGeneratorAtItsPeriod()
        {
            AYController ay = NewAY();
            // Noise period 10: 16 samples a period, two noise values each; noise A only; amplitude 15.
            Set(ay, 6, 10, 7, 0x37, 8, 0x0F);

            // Register 7 value 0x37 clears only bit 3, the noise enable of channel A. The loop
            // skips the first 16 samples and reads the middle of each 8-sample half, against the
            // sequence from a fresh AYNoiseData. The level 0.4 equals 1.0 times the 0.5 and mono
            // 0.8 factors of the tone test.
            float[] s = Samples(ay.Channels[0], 16 * 11);
            var noise = new AYNoiseData();
            for (int half = 0; half < 20; half++)
            {
                float expected = (noise.NextNoiseValue() == 1 ? 1 : -1) * 0.4f;
                Assert.Equal(expected, s[(16 + half * 8 + 4) * 2], 5);
            }
        }

        [Fact]
        public void EnvelopeTakesTheAmplitudeInEnvelopeModeAndRestartsOnAShapeWrite()
        {
            AYController ay = NewAY();
            // Envelope period 10: 256 * 10 / 1773400 s, 256 samples; shape 0x0D rises then holds.
            Set(ay, 11, 10, 12, 0, 13, 0x0D, 7, 0x3F, 8, 0x10);

            float[] s = Samples(ay.Channels[0], 400);
            // Bit 4 of register 8 selects envelope mode. The rise spans 256 samples in 16 steps of
            // 16, so sample 8 is step 0, sample 120 is step 7, and sample 390 is the held top.
            Assert.Equal(0.0f, s[8 * 2], 5);
            Assert.Equal(0.107f * 0.4f, s[(16 * 7 + 8) * 2], 5);
            Assert.Equal(1.0f * 0.4f, s[390 * 2], 5);

            Set(ay, 13, 0x0D);
            Assert.Equal(0.0f, Samples(ay.Channels[0], 1)[0], 5);

            // Amplitude 5 without bit 4 leaves envelope mode for the fixed level.
            Set(ay, 8, 0x05);
            Assert.Equal(0.046f * 0.4f, Samples(ay.Channels[0], 1)[0], 5);
        }

        [Theory]
        [InlineData(0x0E, 0.0f, 0.4f)]
        [InlineData(0x0A, 0.4f, 0.0f)]
        public void TriangleEnvelopesRunAtPeriodOneBeforeAPeriodIsWritten(int shape, float ends, float middle)
        {
            AYController ay = NewAY();
            // Power-on registers: envelope period 0 runs as 1, 25.6 samples; 0x0E rises then falls, 0x0A falls then rises.
            Set(ay, 13, shape, 7, 0x3F, 8, 0x10);

            // With ramps of 25.6 samples, pair 25 is the turn and pair 51 ends the second ramp.
            float[] s = Samples(ay.Channels[0], 60);
            Assert.Equal(ends, s[0], 5);
            Assert.Equal(middle, s[25 * 2], 5);
            Assert.Equal(ends, s[51 * 2], 5);
        }

        [Theory]
        [InlineData(2000)]
        [InlineData(2001)]
        public void AFrameOfMoreWritesThanTheQueueHoldsPlaysThemAll(int instructions)
        {
            AYController ay = NewAY();
            // Power-on leaves channel A ten instructions; a tone period write is one more, the amplitude write last two.
            for (int n = 0; n < instructions - 12; n++)
            {
                Set(ay, 0, n & 0xFF);
            }

            // The total is 10 + (instructions - 12) + 2 = instructions, either 2000 or one more;
            // Abs allows the tone to be high or low at that sample.
            Set(ay, 8, 0x0F);
            Assert.Equal(0.4f, System.Math.Abs(Samples(ay.Channels[0], 1)[0]), 5);
        }

        [Fact]
        public void BeeperSamplesFollowBit4AtTheirTimeInTheFrame()
        {
            var beeper = new Beeper(_tStates, _timer);
            Assert.Equal(NewAY().Channels[0].WaveFormat, beeper.WaveFormat);

            // Bit 4 drives the speaker: 0x10 and 0x17 set it, and 0x0F clears it. The 2000
            // T-states between writes become 100 samples, and a cleared bit gives 0.0 rather than
            // a negative level.
            beeper.ProcessBeeper(0x10, 0, 0);
            _tStates.FrameTStates = 2000;
            beeper.ProcessBeeper(0x0F, 2000, 7);
            _tStates.FrameTStates = 4000;
            beeper.ProcessBeeper(0x17, 4000, 7);

            float[] s = Samples(beeper, 300);
            Assert.True(s[0] > 0 && s[0] == s[1] && s[99 * 2] == s[0]);
            Assert.Equal(0.0f, s[100 * 2]);
            Assert.Equal(0.0f, s[199 * 2]);
            Assert.Equal(s[0], s[200 * 2]);
        }

        [Fact]
        public void BeeperTakesTheFramesLastLevelOnTheTimerTick()
        {
            var beeper = new Beeper(_tStates, _timer);
            _tStates.FrameTStates = 20000;
            // The level is set at T-state 20000, but the samples read 0.0 until the timer ticks
            // and the beeper takes the frame's last level.
            beeper.ProcessBeeper(0x10, 20000, 0);
            Assert.Equal(0.0f, Samples(beeper, 10)[0]);

            using (var ticked = new ManualResetEventSlim())
            {
                _timer.Tick += (sender, e) => ticked.Set();
                _timer.Period = 1;
                _timer.Start();
                Assert.True(ticked.Wait(5000));
                _timer.Stop();
            }

            Assert.True(Samples(beeper, 1)[0] > 0);
        }
    }
}
