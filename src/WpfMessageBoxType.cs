/*
 * Declares two enums for message box kinds and icons, plus delegate signatures for controller,
 * port, command, RZX frame and T-state events.
 */
namespace SP48
{
    public enum WpfMessageBoxType
    {
        ConfirmationWithYesNo = 0,
        ConfirmationWithYesNoCancel = 1,
        Information = 2,
        Error = 3,
        Warning = 4
    }

    /// <summary>
    /// Numbered separately from WpfMessageBoxType, so a shared name like Warning has a different
    /// value in each enum (0 here, 4 there).
    /// </summary>
    public enum WpfMessageBoxImage
    {
        Warning = 0,
        Question = 1,
        Information = 2,
        Error = 3,
        None = 4
    }



    public delegate void ControllerButtonEventHandler(int controllerIndex, int buttonIndex, bool buttonState);
    public delegate void ControllerJoystick_DpadEventHandler(int controllerIndex, int dpadValue, int x, int y);
    public delegate void InPortEventHandler(int port, string function);
    public delegate void OutCommandEventHandler(string command);
    public delegate void OutPortEventHandler(int port);
    public delegate void RZXFileEventHandler(int currentFrame, int totalFrames);
    public delegate void TStateCounterEventHandler(int currentTState, int addedTStates);
}
