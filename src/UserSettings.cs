/*
 * Holds the emulator's user options and saves and loads them as XML, with paths under the
 * application's base directory. Load fills gaps in a stored file from the default settings file,
 * so that file must be readable whenever Load or LoadCurrentSettings runs. LateTimingsOffset gives
 * the late-timing shift that CalculateDelayULA adds to the contention start.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SP48
{
    public class UserSettings
    {
        public const string DefaultSettingsPath = "Settings/Default.ssp";
        public const string CurrentSettingsPath = "Settings/Current.ssp";
        public const int LargeBorderWidth = 48;
        public const int MediumBorderWidth = 32;
        public const int SmallBorderWidth = 16;
        public const int ZeroBorderWidth = 0;

        public int HWMode { get; set; }
        public int RomIndex { get; set; }
        public int ScreenScaleFactor { get; set; }
        public string PCKeyboard { get; set; }
        public string Mouse { get; set; }
        public bool SoundToggle { get; set; }
        public bool AYStereoToggle { get; set; }
        public int Shader { get; set; }
        public bool ULAplusToggle { get; set; }
        public int LateTimingsToggle { get; set; }
        public int VisibleBorderWidth { get; set; }
        public string AssemblerPath { get; set; }
        public string AssemblerParameters { get; set; }
        public bool FullScreenToggle { get; set; }
        public int TimerPeriod { get; set; }
        public bool TapeSpeedLoad { get; set; }
        public bool TapeAutoPause { get; set; }
        public bool TapeEdgeDetect { get; set; }
        public bool TapeFlashLoad { get; set; }
        public string[] JoystickButton { get; set; }
        public string[] Joystick2Button { get; set; }
        public string JoystickDPad { get; set; }
        public string Joystick2DPad { get; set; }
        public bool AY48KToggle { get; set; }
        public bool BetaDiskToggle { get; set; }
        public string WindowNotActiveBehaviour { get; set; }

        public UserSettings()
        {
            // Each joystick gets eight button slots.
            JoystickButton = new string[8];
            Joystick2Button = new string[8];
        }

        /// <summary>
        /// HWMode values from SpectrumPlus2A upward in HardwareType order always give 0; earlier
        /// models get LateTimingsToggle unchanged.
        /// </summary>
        public int LateTimingsOffset
        {
            get
            {
                if (HWMode >= (int)HardwareType.SpectrumPlus2A)
                {
                    return 0;
                }
                else
                {
                    return LateTimingsToggle;
                }
            }
        }

        /// <summary>
        /// File.Create overwrites any existing file, and XmlSerializer writes every public
        /// property, including both joystick arrays.
        /// </summary>
        public void Save(string filename)
        {
            XmlSerializer x = new XmlSerializer(typeof(UserSettings));
            FileStream fs = File.Create(filename);
            x.Serialize(fs, this);
            fs.Close();
        }
        public void SaveCurrentSettings()
        {
            Save(AppDomain.CurrentDomain.BaseDirectory + CurrentSettingsPath);
        }
        /// <summary>
        /// Returns the default file exactly as stored, without the gap filling that Load applies.
        /// </summary>
        public UserSettings LoadDefaultSettings()
        {
            XmlSerializer x = new XmlSerializer(typeof(UserSettings));
            UserSettings result;
            using (StreamReader sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + DefaultSettingsPath))
            {
                result = x.Deserialize(sr) as UserSettings;
            }
            return result;
        }
        public UserSettings LoadCurrentSettings()
        {
            return Load(AppDomain.CurrentDomain.BaseDirectory + CurrentSettingsPath);
        }
        /// <summary>
        /// After reading, strings left null and the integers ScreenScaleFactor, RomIndex and
        /// TimerPeriod left at 0 take their values from the default file. So a stored 0 in those
        /// integers never survives a load; e.g. RomIndex 0 in the file comes back as the default's
        /// RomIndex. Booleans and all other fields keep the values read.
        /// </summary>
        public UserSettings Load(string filename)
        {
            XmlSerializer x = new XmlSerializer(typeof(UserSettings));
            UserSettings result;
            using (StreamReader sr = new StreamReader(filename))
            {
                result = x.Deserialize(sr) as UserSettings;
            }

            UserSettings defaults = LoadDefaultSettings();
            if (result.PCKeyboard == null) { result.PCKeyboard = defaults.PCKeyboard; }
            if (result.Mouse == null) { result.Mouse = defaults.Mouse; }
            if (result.AssemblerPath == null) { result.AssemblerPath = defaults.AssemblerPath; }
            if (result.AssemblerParameters == null) { result.AssemblerParameters = defaults.AssemblerParameters; }
            if (result.ScreenScaleFactor == 0) { result.ScreenScaleFactor = defaults.ScreenScaleFactor; }
            if (result.RomIndex == 0) { result.RomIndex = defaults.RomIndex; }
            if (result.TimerPeriod == 0) { result.TimerPeriod = defaults.TimerPeriod; }
            if (result.WindowNotActiveBehaviour == null) { result.WindowNotActiveBehaviour = defaults.WindowNotActiveBehaviour; }
            return result;
        }
    }
}
