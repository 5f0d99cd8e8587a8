namespace DesktopServerPOC.OAuth2
{
    /// <summary>
    /// Why a sign-in failed. Codes that one side sets and another reads under a second name are
    /// aliases of one value.
    /// </summary>
    public class ErrorType
    {
        public enum ErrorCode
        {
            NoError,
            NONE = NoError,
            FailedToAquireClient,
            TokenRequired,
            BrowserCloseTimeout = TokenRequired,
            BadPort,
            BadOAuth2CodeResponse,
            PermissionDenied,
            UserNotLegit = PermissionDenied,
            BadOAuth2StateResponse,
            RequestTimeout,
            TokenResponseError,
            ServerCrashed,
            ComputerGuidIncorrect,
            LibraryShellTimeout,
            CyvotorServiceNotSetup
        }

        public ErrorCode Code { get; private set; }
        public string Message { get; private set; }

        public static ErrorType Failed(ErrorCode code, string message)
        {
            return new ErrorType { Code = code, Message = message };
        }
    }
}
