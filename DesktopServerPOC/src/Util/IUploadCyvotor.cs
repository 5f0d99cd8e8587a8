/*
 * Defines upload outcome codes and an interface that compresses, syncs, uploads and logs a typed
 * result using OAuth URIs and token details.
 */
using DesktopServerPOC.OAuth2;
using System;
using System.Threading.Tasks;

namespace DesktopServerPOC.Util {
	/// <summary>
	/// The members have no explicit values, so Succeeded is zero and is also the enum's default.
	/// </summary>
	public enum CyvotorUploadResultEnum {
		Succeeded,
		UnAuthorized,
		UnexpectedFailure,
		BadComputerGuid,
		UserError,
		Timeout,
		RequestError,
		BadPort
	}

	public interface IUploadCyvotor {
		string CompressCyvotor();
		void Close();
		Task<CyvotorUploadResult<int>> SyncCloudChanges(OAuthUris uris, TokenDetails token);
		Task<CyvotorUploadResult<int>> UploadCyvotor(OAuthUris uris, string compressedCyvotorPath, TokenDetails token);
		/// <summary>
		/// Because errorCode defaults to NoError, a call that omits it logs no error code.
		/// </summary>
		void LogResult<T>(CyvotorUploadResult<T> result, DateTime timeOfSync, bool isAutomated, ErrorType.ErrorCode errorCode = ErrorType.ErrorCode.NoError);
	}
}
