/*
 * Holds an upload step's outcome: a value on success, or the failing step's name and a message on
 * failure.
 */
namespace DesktopServerPOC.Util
{
    public class CyvotorUploadResult<T>
    {
        public CyvotorUploadResultEnum UploadResult { get; private set; }
        public string FailureStep { get; private set; }
        public string ErrorMessage { get; private set; }
        public T Value { get; private set; }

        /// <summary>
        /// Only Succeeded counts as success, and every other enum value is a failure.
        /// </summary>
        public bool WasSuccessful { get => UploadResult.Equals(CyvotorUploadResultEnum.Succeeded); }

        /// <summary>
        /// Private, so results come only from Success or Failed. On failure, Value stays
        /// default(T).
        /// </summary>
        private CyvotorUploadResult() { }

        public static CyvotorUploadResult<T> Success(T value)
        {
            var result = new CyvotorUploadResult<T>();
            result.Value = value;
            result.UploadResult = CyvotorUploadResultEnum.Succeeded;
            return result;
        }

        public static CyvotorUploadResult<T> Failed(CyvotorUploadResultEnum result, string failureStep, string errorMessage)
        {
            var failedResult = new CyvotorUploadResult<T>();
            failedResult.UploadResult = result;
            failedResult.FailureStep = failureStep;
            failedResult.ErrorMessage = errorMessage;
            return failedResult;
        }
    }
}
