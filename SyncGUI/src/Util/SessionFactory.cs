/*
 * ISessionFactory hands out objects built on a single ICyvotorFileService. Each uploader it
 * creates and each SessionManagerImpl opens its own file session through StartSession, while the
 * cron settings calls go straight to the service. SessionManagerImpl opens its session when it is
 * constructed and creates the inner SessionManager only in StartSessionAsync. CloseSession closes
 * both and sets them to null. ResetToken needs the file session to still be open, so it belongs
 * before CloseSession.
 */
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Cron;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using System;
using System.Threading.Tasks;

namespace SyncGUI.Util
{
    interface ISessionManager
    {
        void ResetToken();
        Task<bool> StartSessionAsync(IObserver<Either<ErrorType, TokenDetails>> clientSubject, bool runAuthentication);
        void CloseSession();
    }

    interface ISessionFactory
    {
        IUploadCyvotor GetCyvotorUploader();
        ISessionManager SessionManager(OAuthUris uris);
        SyncCronSettings GetSyncCronSettings();
        void SaveSyncCronSettings(SyncCronSettings settings);
    }

    class SessionFactory : ISessionFactory
    {
        private ICyvotorFileService _cyvotorFileService;

        public SessionFactory(ICyvotorFileService cyvotorFileService)
        {
            _cyvotorFileService = cyvotorFileService;
        }

        public IUploadCyvotor GetCyvotorUploader()
        {
            // Every call opens a new file session that is owned by the returned uploader and is
            // ended through its Close.
            return new CyvotorUploader(_cyvotorFileService.StartSession());
        }


        public SyncCronSettings GetSyncCronSettings()
        {
            return _cyvotorFileService.GetSyncCronSettings();
        }

        public void SaveSyncCronSettings(SyncCronSettings settings)
        {
            _cyvotorFileService.SaveSyncCronSettings(settings);
        }

        public ISessionManager SessionManager(OAuthUris uris)
        {
            // Constructing the manager opens a file session straight away, before
            // StartSessionAsync is ever called.
            return new SessionManagerImpl(_cyvotorFileService, uris);
        }
    }
    class SessionManagerImpl : ISessionManager
    {
        OAuthUris _uris;
        ICyvotorFileService _cyvotorFileService;
        ICyvotorFileSession _cyvotorFileSession;
        SessionManager _sessionManager;

        public SessionManagerImpl(ICyvotorFileService cyvotorFileService, OAuthUris uris)
        {
            _cyvotorFileService = cyvotorFileService;
            // Opening the session here lets ResetToken work before any session has been started.
            _cyvotorFileSession = _cyvotorFileService.StartSession();
            _uris = uris;
        }

        public void CloseSession()
        {
            // Each field is set to null after it is closed, so calling CloseSession again does
            // nothing.
            if( _cyvotorFileSession != null)
            {
                _cyvotorFileSession.Close();
                _cyvotorFileSession = null;
            }
            if( _sessionManager != null)
            {
                _sessionManager.Close();
                _sessionManager = null;
            }
        }

        public void ResetToken()
        {
            _cyvotorFileSession.ClearToken();
        }

        public async Task<bool> StartSessionAsync(IObserver<Either<ErrorType, TokenDetails>> clientSubject, bool runAuthentication)
        {
            // The inner SessionManager shares this object's file session and reports its token or
            // error to clientSubject.
            _sessionManager = new SessionManager(_uris, _cyvotorFileSession, clientSubject);
            return await _sessionManager.StartSessionAsync(runAuthentication);
        }
    }
}
