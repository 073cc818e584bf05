using System.Windows;

namespace AudioLogger.GUI
{
    public partial class App : Application
    {
    }
}
