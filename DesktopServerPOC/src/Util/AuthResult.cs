/*
 * Carries the outcome of an authentication attempt. Static factories set WasSuccessful, Failure
 * and, on success, the file service together. Callers check WasSuccessful first, then either read
 * CyvotorFileService or use Failure to tell apart a wrong password, a cancelled prompt, and a
 * missing or mismatched computer GUID.
 */
using DesktopServerPOC.CyvotorFile;

namespace DesktopServerPOC.Util
{
    /// <summary>
    /// Exactly one factory sets WasSuccessful to true, and only that one carries a file service;
    /// for every failure CyvotorFileService stays null.
    /// </summary>
    public class AuthResult
    {
        public bool WasSuccessful { get; private set; }
        public ICyvotorFileService CyvotorFileService { get; private set; }
        public FailureType Failure { get; private set; }

        /// <summary>
        /// NoFailure is the first member and so the enum's default. An AuthResult built with the
        /// implicit constructor therefore reads as failed with NoFailure; only AuthSuccessful pairs
        /// NoFailure with success.
        /// </summary>
        public enum FailureType
        {
            NoFailure,
            BadPassword,
            MissingComputerGuid,
            UserCancelled,
            ComputerGuidMismatch
        }

        public static AuthResult UserCancelled()
        {
            AuthResult a = new AuthResult();
            a.WasSuccessful = false;
            a.Failure = FailureType.UserCancelled;
            return a;
        }

        public static AuthResult AuthSuccessful(ICyvotorFileService cyvotorFileService)
        {
            AuthResult a = new AuthResult();
            a.WasSuccessful = true;
            a.Failure = FailureType.NoFailure;
            a.CyvotorFileService = cyvotorFileService;
            return a;
        }

        public static AuthResult MissingComputerGuid()
        {
            AuthResult a = new AuthResult();
            a.WasSuccessful = false;
            a.Failure = FailureType.MissingComputerGuid;
            return a;
        }

        public static AuthResult FailedBadPassword()
        {
            AuthResult a = new AuthResult();
            a.WasSuccessful = false;
            a.Failure = FailureType.BadPassword;
            return a;
        }

        public static AuthResult ComputerGuidMismatch()
        {
            AuthResult a = new AuthResult();
            a.WasSuccessful = false;
            a.Failure = FailureType.ComputerGuidMismatch;
            return a;
        }
    }
}
