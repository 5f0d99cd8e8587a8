/*
 * Runs the main sync screen. A manual "Sync Now" (RunSync) or a cron callback (RunAutomaticSync)
 * claims the single upload slot through TryToStartUpload, creates a session manager, and starts
 * its session on a background thread. The session reports its authentication outcome through a
 * Subject. That Subject's subscriber, UploadCyvotorFileWithToken, closes the session, then applies
 * cloud changes, compresses, uploads, logs the result and releases the slot. Status text and the
 * taskbar error state are changed on the dispatcher thread. The interval and auto-sync flag are
 * saved through the session factory each time AutomaticallySync is assigned.
 */
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Cron;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using System.Diagnostics;
using System.IO;
using SyncGUI.Util;
using System.Windows.Shell;
using System.Windows;

namespace SyncGUI.View
{
    /// <summary>
    /// Main screen. Only one sync runs at a time, guarded by _isUploading under _SyncLock. A sync
    /// holds a session manager from its start until its authentication result arrives, or until
    /// the session fails to start; then the manager is closed and cleared.
    /// </summary>
    class MainWindowViewModel : Caliburn.Micro.Screen
    {
        /// <summary>
        /// Lock object for _isUploading, which is read and written both from the dispatcher and
        /// from the background sync threads.
        /// </summary>
        private object _SyncLock = new object();
        private const string ERROR_GENERIC = "Error occurred, please try again. If the problem persists please contact support.";
        private const string ERROR_AUTH_FAILED = "Failed to authenticate, please click 'Sync Now' button again to reauthenticate.";
        private const string ERROR_AUTH_FAILED_AUTO = "WARNING!!! Automated sync could not authenticate. Please press 'Sync Now' to reauthenticate.";

        /// <summary>
        /// Publishing a page here asks the shell to switch screens; reset and logout send Login.
        /// </summary>
        private ISubject<Pages> _changePage;
        private SyncCron _cron;
        private OAuthUris _uris;
        /// <summary>
        /// Manual-sync result channel; RunSync's DoRunSync replaces it with a fresh subject on each
        /// sync before subscribing.
        /// </summary>
        private Subject<Either<ErrorType, TokenDetails>> _onAuthenticate;
        /// <summary>
        /// Scheduled-sync result channel, recreated on each scheduled run the same way, with the
        /// subscriber passing isAutoSync true.
        /// </summary>
        private Subject<Either<ErrorType, TokenDetails>> _onAuthenticateAuto;
        /// <summary>
        /// True from a successful TryToStartUpload until a terminal status is applied; CanRunSync
        /// is its negation.
        /// </summary>
        private bool _isUploading;
        /// <summary>
        /// Set when the cloud changes or the upload return UnAuthorized, so the next manual sync
        /// resets the token before it starts a session.
        /// </summary>
        private bool _prevAuthFailed;
        private ISessionFactory _sessionFactory;
        /// <summary>
        /// Non-null only while a sync waits for its authentication result; EnsureSessionManagerNull
        /// throws if it is still set when a new sync claims the slot.
        /// </summary>
        private ISessionManager _sessionManager;
        private string _statusMessage;
        private string _syncReoccuranceInterval;
        private bool _automaticallySync;

        public MainWindowViewModel(ISubject<Pages> changePage, ISessionFactory sessionFactory, SyncCron cron)
        {
            _changePage = changePage;
            _cron = cron;
            _uris = OAuthUris.TestUris2();
            _prevAuthFailed = false;
            _statusMessage = "No sync has occurred yet.";
            _sessionFactory = sessionFactory;
            _syncReoccuranceInterval = "Day";
            _automaticallySync = false;

            lock (_SyncLock)
            {
                _isUploading = false;
            }
        }

        protected override void OnInitialize()
        {
            // Needs to be done here as it starts the cron running automatically
            var cronSettings = _sessionFactory.GetSyncCronSettings();
            // Order matters: the interval setter forces AutomaticallySync to false (disabling the
            // cron and saving), so the saved flag must be applied after it or it would be lost.
            SelectedSyncReoccuranceInterval = cronSettings.SyncInterval;
            AutomaticallySync = cronSettings.RunAutomaticSync;
            base.OnInitialize();
        }

        protected override void OnDeactivate(bool close)
        {
            // Ensures that if a sync is started when a user logs out it does not auto
            // reactivate the cron settings
            lock (_SyncLock)
            {
                _isUploading = true;
            }
            // Stops scheduled runs; with _isUploading left true, any later TryToStartUpload on
            // this instance returns false.
            _cron.DisableSync();
            base.OnDeactivate(close);
        }

        public void ResetCyvotorFile()
        {
            var result = System.Windows.MessageBox.Show("Are you sure, syncronization will have to be re-setup?", "Reset Confirmation", System.Windows.MessageBoxButton.YesNo);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Clears the stored file path before navigating, so the shell's LoadLogin re-reads
                // the registry and routes to the setup screen.
                new RegistrySettings().ClearCyvotorFile();
                _changePage.OnNext(Pages.Login());
            }
        }

        public String Port
        {
            get
            {
                return _uris.ServerPort.ToString();
            }
            set
            {
                // Text that is not a whole number, such as "abc", leaves ServerPort unchanged; the
                // notification still fires so the bound box shows the stored port again.
                int parsedPort;
                if (Int32.TryParse(value, out parsedPort))
                {
                    _uris.ServerPort = parsedPort;
                }

                NotifyOfPropertyChange(() => Port);
            }
        }

        public String StatusMessage
        {
            get
            {
                return _statusMessage;
            }
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(() => StatusMessage);
            }
        }

        public List<String> SyncReoccuranceInterval
        {
            get
            {
                // A new list on each read; these four strings are the values later passed to
                // _cron.SetAutomaticSync and settings.SetInterval.
                return new List<string>()
                {
                    "Hour",
                    "Half Day",
                    "Day",
                    "Week"
                };
            }
        }

        public String SelectedSyncReoccuranceInterval
        {
            get
            {
                return _syncReoccuranceInterval;
            }
            set
            {
                _syncReoccuranceInterval = value;
                // Changing the interval turns auto sync off (disables the cron and saves
                // settings), so the user must re-enable it to schedule with the new interval.
                AutomaticallySync = false;
                NotifyOfPropertyChange(() => SelectedSyncReoccuranceInterval);
            }
        }

        public bool AutomaticallySync
        {
            get
            {
                return _automaticallySync;
            }
            set
            {
                if (value)
                {
                    // Stores whatever SetAutomaticSync returns, so if scheduling is refused the
                    // flag stays false; RunAutomaticSync is the callback the cron will invoke.
                    _automaticallySync = _cron.SetAutomaticSync(_syncReoccuranceInterval, RunAutomaticSync);
                }
                else
                {
                    _cron.DisableSync();
                    _automaticallySync = false;
                }
                // Settings start from defaults rather than being loaded, so only the flag and
                // interval from this screen are carried into the saved copy.
                var settings = SyncCronSettings.Defaults();
                settings.RunAutomaticSync = _automaticallySync;
                settings.SetInterval(SelectedSyncReoccuranceInterval);
                _sessionFactory.SaveSyncCronSettings(settings);
                NotifyOfPropertyChange(() => AutomaticallySync);
            }
        }

        private void RunAutomaticSync()
        {
            // Marshals to the UI thread so the slot claim, status text and taskbar changes happen
            // there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A sync already in progress makes this scheduled tick do nothing.
                if (TryToStartUpload() == false)
                {
                    return;
                }
                ShowTaskBarError(false);
                NotifySyncPropertyChange();
                StatusMessage = "Running scheduled sync...";

                // Created before the thread starts so TerminateFailedSessionStart can close it if
                // starting the session throws.
                _sessionManager = _sessionFactory.SessionManager(_uris);
                new Thread(async () =>
                {
                    Thread.CurrentThread.IsBackground = true; // Ensures app can close down while sync is running
                    _onAuthenticateAuto = new Subject<Either<ErrorType, TokenDetails>>();
                    // Subscribed before StartSessionAsync because a Subject does not replay, so a
                    // result published during start would otherwise be lost.
                    _onAuthenticateAuto.Subscribe(r => UploadCyvotorFileWithToken(isAutoSync: true, authenticationResult: r));
                    try
                    {
                        // Passes false here, where the manual path passes true.
                        await _sessionManager.StartSessionAsync(_onAuthenticateAuto, false);
                    }
                    catch (Exception)
                    {
                        TerminateFailedSessionStart();
                    }
                }).Start();
            });
        }

        /// <summary>
        /// Split out to make it easier to unittest
        /// </summary>
        /// <returns>Returns true if it succeeds to start an upload, this can then be killed on failure</returns>
        private bool TryToStartUpload()
        {
            // Check and set happen under one lock, so two concurrent callers cannot both claim the
            // slot.
            lock (_SyncLock)
            {
                if (_isUploading == true)
                {
                    return false;
                }
                // Runs before the claim; if a manager is still present it throws from inside the
                // lock and the slot stays as it was.
                EnsureSessionManagerNull();
                _isUploading = true;
                return true;
            }
        }

        private void EnsureSessionManagerNull()
        {
            if (_sessionManager != null)
            {
                throw new Exception("Invariant failed, sessionManager must always be null (generally indicates threading issue)");
            }
        }

        public bool CanRunSync
        {
            get
            {
                return _isUploading == false;
            }
        }

        public void RunSync()
        {
            if (TryToStartUpload() == false)
            {
                return;
            }
            ShowTaskBarError(false);
            NotifySyncPropertyChange();
            StatusMessage = "Uploading data (connecting...)";

            // Snapshot then clear, so only an UnAuthorized outcome recorded during this sync marks
            // the next one for a token reset.
            var prevAuthFailed = _prevAuthFailed;
            _prevAuthFailed = false;
            _sessionManager = _sessionFactory.SessionManager(_uris);
            new Thread(async () =>
            {
                Thread.CurrentThread.IsBackground = true; // Ensures app can close down while sync is running
                // Catches failures from DoRunSync, including those raised after its awaits resume,
                // and ends the sync with the generic error.
                try
                {
                    await DoRunSync(prevAuthFailed);
                }
                catch (Exception)
                {
                    TerminateFailedSessionStart();
                }
            }).Start();
        }

        private async Task DoRunSync(bool prevAuthFailed)
        {
            // StartNew with an async lambda yields a nested task; Unwrap makes the await wait for
            // the inner work and rethrow its exceptions to RunSync's catch.
            await Task.Factory.StartNew(async () =>
            {
                if (prevAuthFailed)
                {
                    // Discards the stored token after an UnAuthorized result, so this session
                    // asks the user to sign in again.
                    _sessionManager.ResetToken();
                }
                _onAuthenticate = new Subject<Either<ErrorType, TokenDetails>>();
                // Subscribed before the session starts for the same no-replay reason as the
                // scheduled path.
                _onAuthenticate.Subscribe(result => UploadCyvotorFileWithToken(isAutoSync: false, authenticationResult: result));

                bool requiresUserAction = await _sessionManager.StartSessionAsync(_onAuthenticate, true);
                // Only adds a status hint; the authentication result still arrives through
                // _onAuthenticate.
                if (requiresUserAction == true)
                {
                    UpdateStatus("Authentication required. A browser window should open in a few moments. Please follow the instructions in it to continue.");
                };
            }).Unwrap();
        }

        /// <summary>
        /// Invoked from the subject's OnNext, so it runs on whatever thread publishes the result;
        /// being async void, its exceptions do not reach RunSync's catch.
        /// </summary>
        private async void UploadCyvotorFileWithToken(bool isAutoSync, Either<ErrorType, TokenDetails> authenticationResult)
        {
            if (_sessionManager != null)
            {
                // Clearing the manager first is what lets the next TryToStartUpload pass
                // EnsureSessionManagerNull.
                _sessionManager.CloseSession();
                _sessionManager = null;
            }

            // Every branch below closes this uploader before returning.
            var uploader = _sessionFactory.GetCyvotorUploader();

            if (!authenticationResult.WasSuccessful)
            {
                CyvotorUploadResultEnum uploadResult;
                // Maps the authentication error to the logged upload result; for example
                // LibraryShellTimeout shows the error's own message and logs Timeout.
                switch (authenticationResult.Error.Code)
                {
                    case ErrorType.ErrorCode.PermissionDenied:
                        TerminateUploadWithErrorStatus($"Permission was denied. You can click 'Sync Now' to try again");
                        uploadResult = CyvotorUploadResultEnum.UserError;
                        break;
                    case ErrorType.ErrorCode.ComputerGuidIncorrect:
                        TerminateUploadWithErrorStatus($"The current Computer Guid is incorrect, try restarting the application");
                        uploadResult = CyvotorUploadResultEnum.BadComputerGuid;
                        break;
                    case ErrorType.ErrorCode.TokenRequired:
                        // A token is required without signing in only in scheduled syncs; a manual
                        // sync reaching here throws.
                        if (isAutoSync == false)
                        {
                            throw new Exception("INVARIANT ERROR: code " + ErrorType.ErrorCode.TokenRequired + " should never occur unless Auto sync is being used");
                        }
                        TerminateUploadWithErrorStatus(ERROR_AUTH_FAILED_AUTO);
                        uploadResult = CyvotorUploadResultEnum.UnAuthorized;
                        break;
                    case ErrorType.ErrorCode.LibraryShellTimeout:
                        TerminateUploadWithErrorStatus(authenticationResult.Error.Message);
                        uploadResult = CyvotorUploadResultEnum.Timeout;
                        break;
                    default:
                        Trace.WriteLine("WTF");
                        TerminateUploadWithErrorStatus(ERROR_GENERIC);
                        uploadResult = CyvotorUploadResultEnum.UnexpectedFailure;
                        break;
                }
                // Logged under the "Authentication" stage together with the original error code.
                uploader.LogResult(CyvotorUploadResult<string>.Failed(uploadResult, "Authentication", authenticationResult.Error.Message),
                    DateTime.UtcNow, isAutoSync, authenticationResult.Error.Code);
                uploader.Close();
                return;
            }

            var token = authenticationResult.Value;
            UpdateStatus("Applying cloud changes...");
            // Cloud changes are applied before anything is compressed or uploaded; a failure here
            // ends the sync.
            var syncResult = await uploader.SyncCloudChanges(_uris, token);
            if (!syncResult.WasSuccessful)
            {
                uploader.LogResult(syncResult, DateTime.UtcNow, isAutoSync, ErrorType.ErrorCode.NoError);
                uploader.Close();
                Trace.WriteLine("WTF 2");
                var reauthenticate = syncResult.UploadResult == CyvotorUploadResultEnum.UnAuthorized;
                _prevAuthFailed |= reauthenticate;
                // Trace: UnAuthorized in a manual sync shows ERROR_AUTH_FAILED, in a scheduled
                // sync ERROR_AUTH_FAILED_AUTO; any other failure shows ERROR_GENERIC.
                TerminateUploadWithErrorStatus(!reauthenticate ? ERROR_GENERIC : isAutoSync ? ERROR_AUTH_FAILED_AUTO : ERROR_AUTH_FAILED);
                return;
            }

            // Replaced by the path CompressCyvotor returns. That file is deleted after the upload.
            var compressedCyvotorFile = "NOT YET SET";
            UpdateStatus("Uploading data (compressing...)");
            try
            {
                // A throw here is logged with the CyvotorServiceNotSetup code and ends the sync
                // with the generic error.
                compressedCyvotorFile = uploader.CompressCyvotor();
            }
            catch (Exception e)
            {
                uploader.LogResult(CyvotorUploadResult<string>.Failed(CyvotorUploadResultEnum.UnexpectedFailure, "Compressing Cyvotor", e.Message),
                    DateTime.UtcNow, isAutoSync, ErrorType.ErrorCode.CyvotorServiceNotSetup);
                uploader.Close();
                TerminateUploadWithErrorStatus(ERROR_GENERIC);
                return;
            }

            UpdateStatus("Uploading data (uploading...)");
            var result = await uploader.UploadCyvotor(_uris, compressedCyvotorFile, token);
            // The compressed file is removed whatever the upload result, before it is logged.
            File.Delete(compressedCyvotorFile);
            uploader.LogResult(result, DateTime.UtcNow, isAutoSync, ErrorType.ErrorCode.NoError);
            var status = result.UploadResult;

            uploader.Close();

            // The final status and slot release run on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Results other than the three cases below leave this text as the status.
                String newStatus = "IF THIS HAS NOT BE SET SOMETHING ELSE, SOMETHING HAS GONE HORRIBLY WRONG";
                switch (status)
                {
                    case CyvotorUploadResultEnum.Succeeded:
                        newStatus = "Finished Syncing Successfully at " + DateTime.Now.ToString() + ".";
                        break;
                    case CyvotorUploadResultEnum.UnAuthorized:
                        // Marks the next manual sync to reset its token before starting a session.
                        _prevAuthFailed = true;
                        newStatus = isAutoSync ? ERROR_AUTH_FAILED_AUTO : ERROR_AUTH_FAILED;
                        break;
                    case CyvotorUploadResultEnum.UnexpectedFailure:
                        // A scheduled sync shows the authentication warning for an unexpected
                        // failure as well.
                        newStatus = isAutoSync ? ERROR_AUTH_FAILED_AUTO : "Failed to sync, please click 'Sync Now' button to try again";
                        break;
                };

                lock (_SyncLock)
                {
                    // Released before notifying so the CanRunSync refresh below reads true.
                    _isUploading = false;
                }
                StatusMessage = newStatus;
                NotifySyncPropertyChange();
                // Any result other than Succeeded turns the taskbar entry to the error state.
                ShowTaskBarError(status != CyvotorUploadResultEnum.Succeeded);
            });
        }

        public void Exit()
        {
            Application.Current.Shutdown();
        }

        public void Logout()
        {
            _changePage.OnNext(Pages.Login());
        }

        private void NotifySyncPropertyChange()
        {
            // Caliburn pairs CanRunSync with RunSync by name, so this refreshes the button's
            // enabled state.
            NotifyOfPropertyChange(() => CanRunSync);
        }

        private void UpdateStatus(String message)
        {
            // Invoke blocks the calling background thread until the UI thread has applied the
            // text.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = message;
            });
        }

        private void TerminateUploadWithErrorStatus(String message)
        {
            // Releases the slot, sets the message, refreshes the button and shows the taskbar
            // error, all on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_SyncLock)
                {
                    _isUploading = false;
                }
                StatusMessage = message;
                NotifySyncPropertyChange();
                ShowTaskBarError(true);
            });
        }

        /// <summary>
        /// A session that throws while starting delivers no authentication result, so its manager
        /// is closed and cleared here and the sync ends with the generic error.
        /// </summary>
        private void TerminateFailedSessionStart()
        {
            if (_sessionManager != null)
            {
                _sessionManager.CloseSession();
                _sessionManager = null;
            }
            TerminateUploadWithErrorStatus(ERROR_GENERIC);
        }

        private void ShowTaskBarError(bool showError)
        {
            // Uses the application's main window, so it must run on the UI thread; callers invoke
            // it from there.
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow.TaskbarItemInfo == null)
            {
                mainWindow.TaskbarItemInfo = new TaskbarItemInfo();
            }
            // Writes only when the state changes: an error shows a full bar (1.0) in the Error
            // state, and clearing returns to None with 0.0.
            if ((showError == true) && (mainWindow.TaskbarItemInfo.ProgressState != TaskbarItemProgressState.Error))
            {
                mainWindow.TaskbarItemInfo.ProgressValue = 1.0;
                mainWindow.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
            }
            if ((showError == false) && (mainWindow.TaskbarItemInfo.ProgressState != TaskbarItemProgressState.None))
            {
                mainWindow.TaskbarItemInfo.ProgressValue = 0.0;
                mainWindow.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            }
        }
    }

}
