// Stand-in for SharpDX.DirectInput (DirectX game controller input), which no package registry serves.
// Only the members that SP48.Joystick calls; it finds no game controller attached.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Gamepad,
        Joystick
    }

    public enum DeviceEnumerationFlags
    {
        AllDevices
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
    }

    public class DirectInput
    {
        /// <summary>
        /// This stub always returns an empty list, so no controller is found; the real DirectInput
        /// lists the attached devices of the given type.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }
    }

    public class JoystickState
    {
        public int X { get; set; } = 32768;
        public int Y { get; set; } = 32768;
        public int[] PointOfViewControllers { get; } = { -1, -1, -1, -1 };
        public bool[] Buttons { get; } = new bool[128];
    }

    public class Joystick
    {
        private readonly JoystickState _state = new JoystickState();

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
        }

        public void Acquire()
        {
        }

        public void Poll()
        {
        }

        public JoystickState GetCurrentState()
        {
            return _state;
        }
    }
}
