/*
 * Pairs a failure code with a message. Both properties have private setters, so outside this class
 * an instance comes only from Failed.
 */
namespace DesktopServerPOC.OAuth2
{
    /// <summary>
    /// Why a sign-in failed.
    /// </summary>
    public class ErrorType
    {
        /// <summary>
        /// NoError is the enum's zero value, so it is what Code holds before any value is assigned.
        /// </summary>
        public enum ErrorCode
        {
            NoError,
            FailedToAquireClient,
            TokenRequired,
            BadPort,
            BadOAuth2CodeResponse,
            PermissionDenied,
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
