using System.Windows;

namespace SP48
{
    // Shell until the start issue lands.
    public partial class Printer : Window
    {
        public Printer()
        {
            InitializeComponent();
        }

        public bool Newline { get; set; }

        public void Process(bool dot)
        {
        }
    }
}
