/*
 * Holds an HTTP status code, a typed value and optional error details, and derives its success and
 * authorization flags from the status code and the message.
 */
namespace DesktopServerPOC.Util
{
    public class HttpRequestResult<T>
    {
        public int StatusCode { get; private set; }

        public RequestResultFailureEnum ErrorReason { get; private set; }
        public T Value { get; set; }
        public bool RequestSuccessful { get => StatusCode == 200; }

        /// <summary>
        /// Success needs both status 200 and a null or empty ErrorMessage, so a 200 result with a
        /// message set still counts as failed.
        /// </summary>
        public bool WasSuccessful { get => RequestSuccessful && string.IsNullOrEmpty(ErrorMessage); }

        public string ErrorMessage { get; set; }

        public bool AuthorizationFailed { get => StatusCode == 401; }

        public HttpRequestResult<S> Convert<S>(S result)
        {
            // Keeps the status code, message and reason, and swaps only the value and its type.
            HttpRequestResult<S> newResult = new HttpRequestResult<S>(StatusCode, result);
            newResult.ErrorMessage = ErrorMessage;
            newResult.ErrorReason = ErrorReason;
            return newResult;
        }

        public static HttpRequestResult<T> Error(T result, RequestResultFailureEnum reason, string errorMessage)
        {
            // Status -1 matches no HTTP code, so both RequestSuccessful and AuthorizationFailed
            // report false for these results.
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
            return new HttpRequestResult<T>(200, result);
        }

        public HttpRequestResult(int statusCode, T result)
        {
            StatusCode = statusCode;
            Value = result;
        }
    }
}
