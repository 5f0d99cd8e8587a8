using System.Windows;
using System.Windows.Controls;

namespace SyncGUI.View
{
    /// <summary>
    /// Interaction logic for SetupView.xaml
    /// </summary>
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            InitializeComponent();
            // Stays empty until Caliburn binds this label by name to the view model's
            // SpecifyCYVOTORFile.
            SpecifyCYVOTORFile.Content = ""; // Default text for the CYVOTOR file which cannot be set in UIDesign view :(
        }

        private void FinishSetup_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
