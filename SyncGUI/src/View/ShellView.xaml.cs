using System.Windows;
using System.Windows.Controls;

namespace SyncGUI.View
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : UserControl
    {
        /// <summary>
        /// Hosts the current page; Caliburn binds ActiveItem to the conductor's active screen.
        /// </summary>
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
