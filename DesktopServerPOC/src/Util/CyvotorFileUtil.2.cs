namespace DesktopServerPOC.Util
{
    /// <summary>
    /// Only Succeeded counts as success; the step name and message are set only through Failed.
    /// </summary>
    public class CyvotorUploadResult<T>
    {
        public CyvotorUploadResultEnum UploadResult { get; private set; }
        public string FailureStep { get; private set; }
        public string ErrorMessage { get; private set; }
        public T Value { get; private set; }

        public bool WasSuccessful { get => UploadResult.Equals(CyvotorUploadResultEnum.Succeeded); }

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

    /// <summary>
    /// Success needs status 200 and no error message.
    /// </summary>
    public class HttpRequestResult<T>
    {
        public int StatusCode { get; private set; }

        public RequestResultFailureEnum ErrorReason { get; private set; }
        public T Value { get; set; }
        public bool RequestSuccessful { get => StatusCode == 200; }

        public bool WasSuccessful { get => RequestSuccessful && string.IsNullOrEmpty(ErrorMessage); }

        public string ErrorMessage { get; set; }

        public bool AuthorizationFailed { get => StatusCode == 401; }

        public HttpRequestResult<S> Convert<S>(S result)
        {
            HttpRequestResult<S> newResult = new HttpRequestResult<S>(StatusCode, result);
            newResult.ErrorMessage = ErrorMessage;
            newResult.ErrorReason = ErrorReason;
            return newResult;
        }

        /// <summary>
        /// Uses -1 as the status code, so RequestSuccessful is false.
        /// </summary>
        public static HttpRequestResult<T> Error(T result, RequestResultFailureEnum reason, string errorMessage)
        {
            var requestResult = new HttpRequestResult<T>(-1, result);
            requestResult.ErrorMessage = errorMessage;
            requestResult.ErrorReason = reason;

            return requestResult;
        }

        /// <summary>
        /// Sets the status to 200, so a result built here reports RequestSuccessful.
        /// </summary>
        public static HttpRequestResult<T> Ok(T result)
        {
            var requestResult = new HttpRequestResult<T>(200, result);
            return requestResult;
        }

        public HttpRequestResult(int statusCode, T result)
        {
            StatusCode = statusCode;
            Value = result;
        }
    }
}
