/*
 * Backs the first-run screen. ShowCtFileDialog stores a chosen existing .cyvotor path in
 * CyvotorFile, whose setter refreshes the computed label, error text and FinishSetup guard.
 * FinishSetup blocks repeat clicks with _isSaving and starts DoFinishSetup. DoFinishSetup, on a
 * worker task, loads the file's setup state, asks before overwriting a file that is already set
 * up, sets it up, closes it and loads it through AuthService. Back on the dispatcher it clears
 * _isSaving and either publishes the main page with the loaded file service or leaves the user
 * here.
 */
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Util;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Windows;
using SyncGUI.Util;
using System.Diagnostics;

namespace SyncGUI.View
{
    /// <summary>
    /// First-run screen. The user picks the cyvotor file, then FinishSetup prepares it and opens the
    /// main page.
    /// </summary>
    class SetupViewModel : Caliburn.Micro.PropertyChangedBase
    {
        private ISubject<Pages> _changePage;
        /// <summary>
        /// True from FinishSetup until DoFinishSetup's dispatcher callback runs; FinishSetup
        /// returns early while it is set.
        /// </summary>
        private bool _isSaving;
        private RegistrySettings _registrySettings;
        private AuthService _authService;
        private String _cyvotorFile;

        public SetupViewModel(ISubject<Pages> changePage, RegistrySettings registrySettings)
        {
            _changePage = changePage;
            _isSaving = false;
            _registrySettings = registrySettings;
            // Built from the same RegistrySettings instance the shell passes in.
            _authService = new AuthService(_registrySettings);
        }

        public String CyvotorFile
        {
            get
            {
                return _cyvotorFile;
            }
            set
            {
                // ErrorMessage, SpecifyCYVOTORFile, ErrorMessageIsVisible and CanFinishSetup are all
                // computed from this path, so each is refreshed.
                _cyvotorFile = value;
                NotifyOfPropertyChange(() => CyvotorFile);
                NotifyErrorMessageAndFinishSetup();
            }
        }

        private void NotifyErrorMessageAndFinishSetup()
        {
            NotifyOfPropertyChange(() => ErrorMessage);
            NotifyOfPropertyChange(() => SpecifyCYVOTORFile);
            NotifyOfPropertyChange(() => ErrorMessageIsVisible);
            NotifyOfPropertyChange(() => CanFinishSetup);
        }

        public Boolean ErrorMessageIsVisible
        {
            get
            {
                // The exact inverse of CanFinishSetup, so the error shows only while no file path
                // is set.
                return !CanFinishSetup;
            }
        }

        public String SpecifyCYVOTORFile
        {
            get
            {
                if(String.IsNullOrEmpty(_cyvotorFile))
                {
                    return "Please Specify your cyvotor file";
                }
                else
                {
                    return "File Selected";
                }
            }
        }

        public String ErrorMessage
        {
            get
            {
                if (String.IsNullOrEmpty(_cyvotorFile))
                {
                    return "Please select a file";
                }
                else
                {
                    return "";
                }
            }
        }

        public void ShowCtFileDialog()
        {
            OpenFileDialog OFD = new OpenFileDialog();
            OFD.DefaultExt = ".cyvotor"; // Default file extension
            OFD.Filter = "Cyvotor file (.cyvotor)|*.cyvotor"; // Filter files by extension
            bool? result = OFD.ShowDialog(); // Show open file dialog box

            // A cancelled dialog (false or null) or a path that does not exist leaves the previous
            // selection unchanged.
            if (result == true && System.IO.File.Exists(OFD.FileName)) // File exists and is not something else
            {
                CyvotorFile = OFD.FileName;
                Trace.WriteLine("Correct File");
            }
        }

        public Boolean CanFinishSetup
        {
            get
            {
                return !String.IsNullOrEmpty(_cyvotorFile);
            }
        }

        public void FinishSetup()
        {
            if (_isSaving == true)
            {
                return;
            }
            _isSaving = true;
            // Not awaited, so FinishSetup returns while setup continues on the worker task.
            DoFinishSetup();
        }

        private async Task DoFinishSetup()
        {
            // A file that cannot be read or set up ends like a cancel, so the user stays on this
            // screen and can choose again.
            AuthResult result = await Task.Factory.StartNew(() =>
            {
                var fileSetup = _authService.LoadFileSetup(_cyvotorFile);
                // Prompts only for a file already set up; any answer but Yes closes the file and
                // cancels.
                if ((fileSetup.IsFileSetup == true) &&
                    (System.Windows.MessageBox.Show("File already appears to be setup, are you sure you want to reset the values?",
                     "Reset Confirmation", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) )
                {
                    fileSetup.Close();
                    return AuthResult.UserCancelled();
                }
                try
                {
                    // The finally block closes the file even if SetupFile throws; that throw
                    // faults the task, which the continuation turns into UserCancelled.
                    fileSetup.SetupFile(allowsOverride: true );
                }
                finally
                {
                    fileSetup.Close();
                }
                // The file is loaded only after the setup handle has been closed.
                return _authService.LoadFile(_cyvotorFile);
            }).ContinueWith(setup => setup.IsFaulted ? AuthResult.UserCancelled() : setup.Result);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Cleared before branching so a failed attempt can be retried.
                _isSaving = false;
                if (result.WasSuccessful)
                {
                    _changePage.OnNext(Pages.MainPage(result.CyvotorFileService));
                    return;
                }
                // Re-raises the guard so the Finish button re-evaluates after a failed or
                // cancelled attempt.
                NotifyOfPropertyChange(() => CanFinishSetup);
            });
        }
    }
}
