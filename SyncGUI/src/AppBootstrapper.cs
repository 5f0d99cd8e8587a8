/*
 * Starts Caliburn.Micro and, at application startup, opens ShellViewModel's view as the root
 * window.
 */
using Caliburn.Micro;
using SyncGUI.View;
using System.Windows;

namespace SyncGUI
{
    public class AppBootstrapper : BootstrapperBase
    {
        public AppBootstrapper()
        {
            Initialize();
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            DisplayRootViewFor<ShellViewModel>();
        }
    }
}
