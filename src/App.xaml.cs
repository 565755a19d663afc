using System.Windows;

namespace SP48
{
    public partial class App : Application
    {
    }
}
