/*
 * Hosts the screens as a Caliburn conductor and decides which one is active. Screens publish Pages
 * on the shared _pages subject; the subscription sends Login to LoadLogin and Main to
 * LoadMainScreen, and ignores other page types. LoadLogin falls back to SetupViewModel when the
 * registry path is missing, cannot be set up or fails to load. Otherwise it shows a
 * MainWindowViewModel built over a SessionFactory for the loaded file service and the shared cron.
 */
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Cron;
using DesktopServerPOC.Util;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Win32;
using System.IO;
using SyncGUI.Util;

namespace SyncGUI.View
{
    class ShellViewModel : Caliburn.Micro.Conductor<Object>
    {
        /// <summary>
        /// Key under which the main page's file service is read from page.Args.
        /// </summary>
        public const String ARG_CYVOTOR_FILE_SERVICE = "cyvotorFileService";
        private ISubject<Pages> _pages;
        private RegistrySettings _registrySettings;
        private AuthService _authService;

        public ShellViewModel()
        {
            _registrySettings = new RegistrySettings();
            _authService = new AuthService(_registrySettings);

            // Needed to navigate between screens (this is used as a navigation controller
            _pages = new Subject<Pages>();
            // Subject delivery is synchronous, so navigation runs on the publishing thread;
            // SetupViewModel publishes from the dispatcher.
            _pages.Subscribe(page =>
            {
                switch (page.PageType)
                {
                    case PageType.Login:
                        LoadLogin();
                        break;
                    case PageType.Main:
                        // The main page expects its ICyvotorFileService under ARG_CYVOTOR_FILE_SERVICE in
                        // the page arguments.
                        LoadMainScreen((ICyvotorFileService)page.Args[ARG_CYVOTOR_FILE_SERVICE]);
                        break;
                    default:
                        break;
                }
            });

            // Picks the first screen during construction.
            LoadLogin();
        }

        private void LoadMainScreen(ICyvotorFileService cyvotorFileService)
        {
            var sessionFactory = new SessionFactory(cyvotorFileService);

            var cron = SyncCron.GetCron(); // Internally sets up a single instance of the cron, so lifetime does not matter

            // A new view model for each navigation, given the same _pages subject so it can send
            // the user back to login.
            var mainScreen = new MainWindowViewModel(_pages, sessionFactory, cron);
            // Activating a new item deactivates the current one, which for MainWindowViewModel
            // disables the cron and blocks new syncs.
            ActivateItem(mainScreen);
        }

        public void LoadLogin()
        {
            var cyvotorFile = _registrySettings.CyvotorFile;

            // A null or missing path clears the registry key and re-reads it.
            if (!FileExists(cyvotorFile))
            {
                // Quick hack, clear the cyvotor file key if it does not exist, this allows for easy clearing if someone has changed their CYVOTOR file name
                _registrySettings.ClearCyvotorFile();
                cyvotorFile = _registrySettings.CyvotorFile;
            }

            if (cyvotorFile == null)
            {
                var setup = new SetupViewModel(_pages, _registrySettings);
                ActivateItem(setup);
                return;
            }

            // When the auth service reports no setup, the file is set up with overwriting allowed;
            // any result other than SetupSuccessful goes to the setup screen.
            if (!_authService.IsCyvotorFileSetup)
            {
                var fileSetup = _authService.LoadFileSetup(cyvotorFile);
                var loadResult = fileSetup.SetupFile(allowsOverride: true);
                if (loadResult != CyvotorFileSetupResultEnum.SetupSuccessful)
                {
                    var setupModel = new SetupViewModel(_pages, _registrySettings);
                    ActivateItem(setupModel);
                    return;
                }
            }

            var loadedResult = _authService.LoadFile(cyvotorFile);
            // A file that fails to load also goes to the setup screen.
            if (loadedResult.WasSuccessful == false)
            {
                var setupModel = new SetupViewModel(_pages, _registrySettings);
                ActivateItem(setupModel);
                return;
            }

            LoadMainScreen(loadedResult.CyvotorFileService);
        }

        private bool FileExists(String file)
        {
            // Null counts as missing, so an absent registry value takes the clear-and-re-read
            // path.
            if(file == null ) 
            {
                return false;
            }
            return System.IO.File.Exists(file);
        }

    }
}
