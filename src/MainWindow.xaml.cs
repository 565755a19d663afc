using System.Windows;

namespace SP48
{
    // Shell until the start issue lands.
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
