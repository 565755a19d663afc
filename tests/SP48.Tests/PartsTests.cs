/*
 * Checks smaller emulator parts on their own: poke files, PC key mapping, per-mode contention and
 * frame timing, user settings, number parsing with limits, and screen address calculations. Each
 * test builds its object directly from literal input and compares the results with fixed expected
 * values.
 */
using System;
using System.IO;
using SP48;
using Xunit;

namespace SP48.Tests
{
    public class PartsTests
    {
        [Fact]
        public void PokFileReadsTrainersAndPokes()
        {
            // Each N line starts a trainer, and M and Z lines add pokes as bank, address, value
            // and original value. Y ends the file, so the trainer after it is never read.
            var trainers = PokeFile.Read(new[]
            {
                "NInfinite lives",
                "M  8 35136   0  53",
                "Z  8 35137 256 201",
                "NBank three",
                "Z  3 49152  12   7",
                "Y",
                "NNot read"
            });

            Assert.Equal(2, trainers.Count);
            Assert.Equal("Infinite lives", trainers[0].ToString());
            Assert.Equal(2, trainers[0].Pokes.Count);
            Assert.Equal(8, trainers[0].Pokes[0].MemoryBank);
            Assert.Equal(35136, trainers[0].Pokes[0].Address);
            Assert.Equal(53, trainers[0].Pokes[0].OriginalValue);
            Assert.False(trainers[0].Pokes[0].IsEditable);
            // A value of 256 marks the poke the user edits, and that poke's address becomes the
            // trainer's CustomAddress.
            Assert.True(trainers[0].Pokes[1].IsEditable);
            Assert.Equal(35137, trainers[0].CustomAddress);
            Assert.Equal(3, trainers[1].Pokes[0].MemoryBank);
            Assert.Equal(12, trainers[1].Pokes[0].Value);
            Assert.Equal(0, trainers[1].Pokes[0].Address); // bank 3's place 0, as Memory.WriteByteToRAMBank takes it
        }

        [Theory]
        [InlineData("A", null, 1, 0)]
        [InlineData("Return", null, 6, 0)]
        [InlineData("D6", null, 4, 4)]
        [InlineData("OemComma", "SYMB SHIFT", 7, 3)]
        [InlineData("Back", "CAPS SHIFT", 4, 0)]
        [InlineData("Oem1", "SYMB SHIFT", 5, 1)]
        public void PCKeyReachesItsHalfRowBit(string pcKey, string addKey, int halfRow, int bit)
        {
            // Lookups use the UK layout. A key that needs a shift on the Spectrum names that shift
            // in AddKey, as Back gives half row 4, bit 0 with CAPS SHIFT.
            PCKeyMap map = new PCKeyboardManager("UK").GetZXKey(pcKey);

            Assert.Equal((halfRow, bit), ZXKeyboardPortMap.Key(map.NormalKey));
            Assert.Equal(addKey, map.AddKey);
        }

        [Fact]
        public void UnknownPCKeyMapsToNothing()
        {
            // A key with no mapping gives null.
            Assert.Null(new PCKeyboardManager("UK").GetZXKey("F5"));
        }

        [Theory]
        [InlineData(0, 14335, 6, 69888)]
        [InlineData(1, 14361, 6, 70908)]
        [InlineData(3, 14365, 1, 70908)]
        public void ContentionAndFrameEndFollowTheHardware(int mode, int contentionStart, int firstDelay, int frameLength)
        {
            var settings = new UserSettings { HWMode = mode };
            var counter = new TStateCounter(new HardwareProperties(mode), settings);

            // Contention starts exactly at contentionStart: one T-state earlier the delay at
            // 0x4000 is 0, and at the start 0x8000 still gets no delay.
            counter.FrameTStates = contentionStart - 1;
            Assert.Equal(0, counter.ContendedMemoryDelay(0x4000, 0));
            counter.FrameTStates = contentionStart;
            Assert.Equal(firstDelay, counter.ContendedMemoryDelay(0x4000, 0));
            Assert.Equal(0, counter.ContendedMemoryDelay(0x8000, 0));

            // The frame counts as finished once FrameTStates reaches the frame length: frameLength
            // - 4 plus 3 is not enough, and one more is.
            counter.FrameTStates = frameLength - 4;
            counter.AddPeriods(3);
            Assert.False(counter.FrameIsFinished);
            counter.AddPeriods(1);
            Assert.True(counter.FrameIsFinished);
        }

        [Fact]
        public void UserSettingsSaveAndLoadBackWithDefaultsForMissingValues()
        {
            // Deleting the file before the asserts keeps it from being left behind when an assert
            // fails.
            string file = Path.GetTempFileName();
            var defaults = new UserSettings().LoadDefaultSettings();
            Assert.Equal(20, defaults.TimerPeriod);

            // Null and zero are read back as missing, so loading fills them from the defaults and
            // TimerPeriod returns as 20.
            var settings = new UserSettings { HWMode = 3, PCKeyboard = null, TimerPeriod = 0, BetaDiskToggle = true };
            settings.JoystickButton[2] = "Space";
            settings.Save(file);
            var loaded = new UserSettings().Load(file);
            File.Delete(file);

            Assert.Equal(3, loaded.HWMode);
            Assert.True(loaded.BetaDiskToggle);
            Assert.Equal("Space", loaded.JoystickButton[2]);
            Assert.Equal(defaults.PCKeyboard, loaded.PCKeyboard);
            Assert.Equal(20, loaded.TimerPeriod);
        }

        /// <summary>
        /// Hex text may carry a # prefix. Values outside 0 to 65535, unparsable text and empty text
        /// give null, so hex 10000, which is 65536, is rejected.
        /// </summary>
        [Theory]
        [InlineData("FF3B", true, 65339)]
        [InlineData("#4000", true, 16384)]
        [InlineData("1234", false, 1234)]
        [InlineData("10000", true, null)]
        [InlineData("-1", false, null)]
        [InlineData("zz", true, null)]
        [InlineData("", false, null)]
        public void ConversionsReadNumbersInRange(string text, bool hex, int? expected)
        {
            Assert.Equal(expected, Conversions.StringToInteger(text, hex, 0, 65535));
        }

        [Fact]
        public void ScreenCornersMapToTheirBytes()
        {
            // The asserts fit the index (y / 64) * 0x800 + (y % 8) * 0x100 + ((y / 8) % 8) * 0x20
            // + x: for row 191, column 31 that is 0x1000 + 0x700 + 0xE0 + 0x1F = 0x17FF.
            Assert.Equal(0x0000, DisplayCalculations.GetPixelByteIndex(0, 0));
            Assert.Equal(0x0100, DisplayCalculations.GetPixelByteIndex(1, 0));
            Assert.Equal(0x0020, DisplayCalculations.GetPixelByteIndex(8, 0));
            Assert.Equal(0x0800, DisplayCalculations.GetPixelByteIndex(64, 0));
            Assert.Equal(0x17FF, DisplayCalculations.GetPixelByteIndex(191, 31));
            // Attributes follow the pixels at 0x1800, one byte per 8-row cell: row 191 is cell row
            // 23, so 0x1800 + 23 * 32 + 31 = 0x1AFF.
            Assert.Equal(0x1800, DisplayCalculations.GetAttributeByteIndex(0, 0));
            Assert.Equal(0x1AFF, DisplayCalculations.GetAttributeByteIndex(191, 31));
        }
    }
}
