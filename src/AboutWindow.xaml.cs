/*
 * Shows the about box and labels it with a build timestamp worked out from the assembly version.
 */
using System;
using System.Reflection;
using System.Windows;


namespace SP48
{
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();

            // Build counts days and Revision counts two-second steps after a fixed reference date;
            // e.g. Revision 100 adds 200 seconds.
            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime dt;
            DateTime referenceDate = new DateTime(2000, 1, 1);
            referenceDate = referenceDate.AddDays(appVersion.Build);
            dt = referenceDate.AddSeconds(appVersion.Revision * 2);
            lblVersion.Content = ("Build " + dt);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
