/*
 * Finds at most two DirectInput gamepads or joysticks when constructed, gamepads first, and
 * acquires each one. Each Poll call compares every controller's d-pad, X and Y axes and first
 * eight buttons with the values kept from the previous call, and raises an event only for what
 * changed. The controller index in each event is its place in that list. Poll must be called
 * repeatedly, because nothing is raised between calls.
 */
using System;
using System.Collections.Generic;
using SharpDX.DirectInput;

namespace SP48
{
    /// <summary>
    /// Polls up to two game controllers and raises an event when the d-pad, the stick or a button changes.
    /// </summary>
    public class Joystick
    {
        private readonly List<SharpDX.DirectInput.Joystick> _controllers = new List<SharpDX.DirectInput.Joystick>();
        /// <summary>
        /// These are the last values per controller. The starting -1 and 32768 make the first poll
        /// raise the d-pad event unless the state already holds exactly those values.
        /// </summary>
        private readonly int[] _lastDPad = { -1, -1 };
        private readonly int[] _lastX = { 32768, 32768 };
        private readonly int[] _lastY = { 32768, 32768 };
        /// <summary>
        /// Buttons start released, so the first poll reports only the buttons that are already
        /// held.
        /// </summary>
        private readonly bool[][] _lastButtons = { new bool[8], new bool[8] };

        public Joystick()
        {
            var directInput = new DirectInput();
            foreach (var deviceType in new[] { DeviceType.Gamepad, DeviceType.Joystick })
            {
                foreach (var device in directInput.GetDevices(deviceType, DeviceEnumerationFlags.AllDevices))
                {
                    // Devices past the second are ignored, which includes every joystick once two
                    // gamepads have been found.
                    if (_controllers.Count < 2)
                    {
                        var controller = new SharpDX.DirectInput.Joystick(directInput, device.InstanceGuid);
                        controller.Acquire();
                        _controllers.Add(controller);
                    }
                }
            }
        }

        public event ControllerJoystick_DpadEventHandler Joystick_DpadEvent;
        public event ControllerButtonEventHandler ButtonEvent;

        public void Poll()
        {
            for (int index = 0; index < _controllers.Count; index++)
            {
                _controllers[index].Poll();
                JoystickState state = _controllers[index].GetCurrentState();

                int dPad = state.PointOfViewControllers[0];
                if (dPad != _lastDPad[index] || state.X != _lastX[index] || state.Y != _lastY[index])
                {
                    _lastDPad[index] = dPad;
                    _lastX[index] = state.X;
                    _lastY[index] = state.Y;
                    Joystick_DpadEvent?.Invoke(index, dPad, state.X, state.Y);
                }

                for (int button = 0; button < 8; button++)
                {
                    if (state.Buttons[button] != _lastButtons[index][button])
                    {
                        _lastButtons[index][button] = state.Buttons[button];
                        ButtonEvent?.Invoke(index, button, state.Buttons[button]);
                    }
                }
            }
        }
    }
}
