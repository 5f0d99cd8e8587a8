/*
 * Wraps one file session to carry out a cloud sync in steps: SyncCloudChanges fetches remote
 * changes and applies them to the session's file, CompressCyvotor produces a compressed copy,
 * UploadCyvotor sends it and then polls its status, and LogResult writes an outcome back into the
 * file. Request failures come back as a CyvotorUploadResult<int> holding a result enum, a step
 * label and a message. The one session is shared by every method, and Close hands straight through
 * to it.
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
    class CyvotorUploader : IUploadCyvotor
    {
        /// <summary>
        /// The session whose CyvotorFile each short-lived CyvotorFileUtil in this class is opened
        /// on.
        /// </summary>
        ICyvotorFileSession _cyvotorFileSession;
        public CyvotorUploader(DesktopServerPOC.CyvotorFile.ICyvotorFileSession cyvotorFileSession)
        {
            _cyvotorFileSession = cyvotorFileSession;
        }

        public void Close()
        {
           
            _cyvotorFileSession.Close();
            
        }

        /// <summary>
        /// On success the result always carries 0, so callers read the outcome from the result's
        /// status rather than its value.
        /// </summary>
        public async Task<CyvotorUploadResult<int>> SyncCloudChanges(OAuthUris uris, TokenDetails token)
        {
            // A new Requests is built from the given uris on each call; nothing is cached between
            // syncs.
            HttpRequestResult<string> cloudChangesResult = await new Requests(uris).GetCloudChanges(token);
            if(!cloudChangesResult.RequestSuccessful)
            {
                var uploadResult = CyvotorUploadResultEnum.UnexpectedFailure;
                // Only a refused token gives UnAuthorized; a failed connection, a rejected upload
                // and any other failure reason give UnexpectedFailure.
                switch (cloudChangesResult.ErrorReason)
                {
                    case RequestResultFailureEnum.Auth_Failure:
                        uploadResult = CyvotorUploadResultEnum.UnAuthorized;
                        break;
                    case RequestResultFailureEnum.Failed_to_Connect:
                        uploadResult = CyvotorUploadResultEnum.UnexpectedFailure;
                        break;
                    case RequestResultFailureEnum.File_Upload_Rejected:
                        uploadResult = CyvotorUploadResultEnum.UnexpectedFailure;
                        break;
                }
                // Returns before any CyvotorFileUtil is opened, so nothing is applied to the file
                // on this path.
                return CyvotorUploadResult<int>.Failed(uploadResult, "Sync Cloud Changes", cloudChangesResult.ErrorMessage);
            }

            // A fresh CyvotorFileUtil is opened for this apply and closed straight away, before the
            // error is checked, so it is closed on both paths.
            CyvotorFileUtil cyvotorFileUtil = new CyvotorFileUtil(_cyvotorFileSession.CyvotorFile);
            // A null return means the changes were applied; any other string is treated as the
            // failure message.
            string error = cyvotorFileUtil.ApplyCloudChanges(cloudChangesResult.Value);
            cyvotorFileUtil.Close();
            if(error != null)
            {
                return CyvotorUploadResult<int>.Failed(CyvotorUploadResultEnum.UnexpectedFailure, "Sync Cloud Changes", error);
            }
            return CyvotorUploadResult<int>.Success(0);
            
        }

        public string CompressCyvotor()
        {
            // The returned string is passed back unchanged.
            return CyvotorFileUtil.CompressCyvotorFile(_cyvotorFileSession.CyvotorFile);
        }

        public async Task<CyvotorUploadResult<int>> UploadCyvotor(OAuthUris uris, string compressedCyvotorPath, TokenDetails token)
        {
            Requests requests = new Requests(uris);
            // The same Requests instance serves both the upload and the status poll that follows
            // it.
            HttpRequestResult<int> result = await requests.UploadCyvotor(compressedCyvotorPath, token);
            if(!result.WasSuccessful)
            {
                return CyvotorUploadResult<int>.Failed(RequestResultToUploadResult(result.ErrorReason), "Sync Cloud Changes", result.ErrorMessage);
            }


            // The poll only runs once the upload has succeeded; a failed upload has already
            // returned with its own reason and message.
            HttpRequestResult<int> status = await requests.PollCyvotorStatus(token);
            if(!status.WasSuccessful)
            {                
                return CyvotorUploadResult<int>.Failed(RequestResultToUploadResult(status.ErrorReason), "Sync Cloud Changes", status.ErrorMessage);
                
            }
            return CyvotorUploadResult<int>.Success(0);
        }

        /// <summary>
        /// Uses the same mapping as the switch in SyncCloudChanges; unlisted reasons fall back to
        /// UnexpectedFailure.
        /// </summary>
        private CyvotorUploadResultEnum RequestResultToUploadResult(RequestResultFailureEnum result)
        {
            switch (result)
            {
                // Example: Auth_Failure maps to UnAuthorized, while Failed_to_Connect maps to
                // UnexpectedFailure.
                case RequestResultFailureEnum.Auth_Failure:
                    return CyvotorUploadResultEnum.UnAuthorized;

                case RequestResultFailureEnum.Failed_to_Connect:
                    return CyvotorUploadResultEnum.UnexpectedFailure;

                case RequestResultFailureEnum.File_Upload_Rejected:
                    return CyvotorUploadResultEnum.UnexpectedFailure;

            }
            
            return CyvotorUploadResultEnum.UnexpectedFailure;
        }

        /// <summary>
        /// isAutomated and errorCode, which defaults to NoError, are passed to LogSyncResult
        /// unchanged.
        /// </summary>
        public void LogResult<T>(CyvotorUploadResult<T> result, DateTime timeOfSync, bool isAutomated, ErrorType.ErrorCode errorCode = ErrorType.ErrorCode.NoError)
        {
            CyvotorFileUtil cyvotorFileUtil = new CyvotorFileUtil(_cyvotorFileSession.CyvotorFile);

            // Example: FailureStep "Sync Cloud Changes" with ErrorMessage "timeout" gives
            // "(Occurred during step 'Sync Cloud Changes') timeout"; a successful result logs an
            // empty string.
            string failureMessage = result.WasSuccessful ? "" : $"(Occurred during step '{result.FailureStep}') {result.ErrorMessage}";
            cyvotorFileUtil.LogSyncResult(result.UploadResult, timeOfSync, failureMessage, isAutomated, errorCode);
            cyvotorFileUtil.Close();
        }
    }
}
