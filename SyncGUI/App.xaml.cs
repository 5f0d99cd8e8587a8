using System.Windows;

namespace SyncGUI
{
    public partial class App : Application
    {
    }
}
