namespace DesktopServerPOC.Util {
	 public enum RequestResultFailureEnum {
		NoError,
		BadStatusCode,
		TimedOut,
		RequestError
	}
}
