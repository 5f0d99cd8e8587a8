using DesktopServerPOC.OAuth2;

namespace DesktopServerPOC.Util
{
    /// <summary>
    /// Only Ok with a Value that is not null means success, so Ok(null) and Failed report as failed.
    /// </summary>
    public class Either<E, V>
    {
        public V Value { get; private set; }
        public E Error { get; private set; }

        public bool WasSuccessful { get; private set; }
        public bool HasFailed { get => !WasSuccessful; }

        public static Either<E, V> Failed(E error)
        {
            var result = new Either<E, V>();
            result.Error = error;
            return result;
        }

        public static Either<E, V> Ok(V result)
        {
            var eitherResult = new Either<E, V>();
            eitherResult.Value = result;
            eitherResult.WasSuccessful = result != null;
            return eitherResult;
        }
    }
}
