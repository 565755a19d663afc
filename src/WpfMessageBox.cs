/*
 * A modal message dialog built on a XAML window whose named parts are a text block, an image and
 * OK, Yes, No and Cancel buttons. Every Show overload leads to the four-argument version. That
 * version creates a new window, sets the text and caption, hides unused buttons, picks an icon,
 * presets a default result and then blocks in ShowDialog. Static fields carry the open window and
 * the answer between Show and the click handler, which writes the result that Show returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace SP48
{
    public partial class WpfMessageBox : Window
    {
        /// <summary>
        /// The window currently shown; Show sets it and the click handler clears it.
        /// </summary>
        static WpfMessageBox _messageBox;

        /// <summary>
        /// The answer Show returns. A window closed without a button click keeps the default that
        /// Show set before opening it.
        /// </summary>
        static MessageBoxResult _result = MessageBoxResult.No;

        private WpfMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Maps the message type to a button set and an icon; a type outside the listed ones shows
        /// nothing and returns No.
        /// </summary>
        public static MessageBoxResult Show(string caption , string msg, WpfMessageBoxType type)
        {
            switch(type)
            {
                case WpfMessageBoxType.ConfirmationWithYesNo:
                    return WpfMessageBox.Show(caption, msg, MessageBoxButton.YesNo, WpfMessageBoxImage.Question);                               

                case WpfMessageBoxType.ConfirmationWithYesNoCancel:
                    return WpfMessageBox.Show(caption, msg, MessageBoxButton.YesNoCancel, WpfMessageBoxImage.Question);                   
                    
                case WpfMessageBoxType.Information:
                    return WpfMessageBox.Show(caption, msg, MessageBoxButton.OK, WpfMessageBoxImage.Information);
                    
                case WpfMessageBoxType.Error:
                    return WpfMessageBox.Show(caption, msg, MessageBoxButton.OK, WpfMessageBoxImage.Error);

                case WpfMessageBoxType.Warning:
                    return WpfMessageBox.Show(caption, msg, MessageBoxButton.OK, WpfMessageBoxImage.Warning);                   

                default:
                    break;
            }

            return MessageBoxResult.No;
        }

        /// <summary>
        /// Uses an empty caption.
        /// </summary>
        public static MessageBoxResult Show(string msg, WpfMessageBoxType type)
        {
            return WpfMessageBox.Show(string.Empty, msg, type);
        }

        public static MessageBoxResult Show(string msg)
        {
            return WpfMessageBox.Show(string.Empty, msg, MessageBoxButton.OK, WpfMessageBoxImage.None);
        }

        public static MessageBoxResult Show(string caption, string text)
        {
            return WpfMessageBox.Show(caption, text, MessageBoxButton.OK, WpfMessageBoxImage.None);
        }

        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button)
        {
            return WpfMessageBox.Show(caption, text, button, WpfMessageBoxImage.None);
        }

        /// <summary>
        /// The default is No for Yes/No and Cancel for every other button set, so closing the
        /// window from its title bar returns that value.
        /// </summary>
        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button, WpfMessageBoxImage image)
        {
            _messageBox = new WpfMessageBox();

            _messageBox.txtMsg.Text = text;
            _messageBox.Title = caption;

            SetVisibilityOfButtons(button);
            SetImageOfMessageBox(image);

            _result = button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            _messageBox.ShowDialog();

            return _result;
        }

        /// <summary>
        /// Collapses only the buttons that are not needed, so YesNoCancel keeps Yes, No and Cancel
        /// visible and OKCancel keeps OK and Cancel. Keyboard focus starts on OK, Cancel or No, as
        /// listed per case.
        /// </summary>
        static void SetVisibilityOfButtons(MessageBoxButton button)
        {
            switch (button)
            {
                case MessageBoxButton.OK:
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox.btnOk.Focus();
                    break;
                case MessageBoxButton.OKCancel:
                    _messageBox.btnNo.Visibility = Visibility.Collapsed;
                    _messageBox.btnYes.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Focus();
                    break;
                case MessageBoxButton.YesNo:
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnNo.Focus();
                    break;
                case MessageBoxButton.YesNoCancel:
                    _messageBox.btnOk.Visibility = Visibility.Collapsed;
                    _messageBox.btnCancel.Focus();
                    break;
            }
        }

        /// <summary>
        /// Loads the icon from the Icons folder by relative URI; None or any unlisted value
        /// collapses the image instead.
        /// </summary>
        static void SetImageOfMessageBox(WpfMessageBoxImage image)
        {
            switch (image)
            {
                case WpfMessageBoxImage.Warning:
                    _messageBox.SetImage("messagebox-exclamation.png");
                    break;
                case WpfMessageBoxImage.Question:
                    _messageBox.SetImage("messagebox-question.png");
                    break;
                case WpfMessageBoxImage.Information:
                    _messageBox.SetImage("messagebox-information.png");
                    break;
                case WpfMessageBoxImage.Error:
                    _messageBox.SetImage("messagebox-error.png");
                    break;
                default:
                    _messageBox.img.Visibility = Visibility.Collapsed;
                    break;
            }

        }

        /// <summary>
        /// Shared handler for all four buttons. It records which button was pressed and closes the
        /// window, which ends ShowDialog inside Show.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnOk) _result = MessageBoxResult.OK;
            else if (sender == btnYes) _result = MessageBoxResult.Yes;
            else if (sender == btnNo) _result = MessageBoxResult.No;           
            else if (sender == btnCancel) _result = MessageBoxResult.Cancel;
            else _result = MessageBoxResult.None;

            _messageBox.Close();
            // Cleared after closing, so the next Show starts from a new window.
            _messageBox = null;
        }

        private void SetImage(string imageName)
        {
            // For example, "messagebox-error.png" becomes "/Icons/messagebox-error.png", resolved
            // relative to the application.
            var uri = new Uri(string.Format("/Icons/{0}", imageName), UriKind.RelativeOrAbsolute);
            img.Source = new BitmapImage(uri);
        }
    }
}
