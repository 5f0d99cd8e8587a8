/*
 * Lists request failure kinds; NoError comes first, so it is zero and the default.
 */
namespace DesktopServerPOC.Util {
	 public enum RequestResultFailureEnum {
		NoError,
		BadStatusCode,
		TimedOut,
		RequestError,
		Auth_Failure,
		Failed_to_Connect,
		File_Upload_Rejected
	}
}
