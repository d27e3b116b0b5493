/*
 * Carries whether a copy-with-offset run succeeded, plus its message, and is built only through
 * the Success and Fail factories.
 */
namespace BrivoVex.Minor.Models
{
    /// <summary>
    /// Outcome of one copy-with-offset run.
    /// </summary>
    public sealed class CopyOffsetResult
    {
        /// <summary>
        /// Private, so each instance comes from Success or Fail and IsSuccess matches the factory
        /// used.
        /// </summary>
        private CopyOffsetResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        public bool IsSuccess { get; }
        public string Message { get; }

        public static CopyOffsetResult Success(string message)
        {
            return new CopyOffsetResult(true, message);
        }

        public static CopyOffsetResult Fail(string message)
        {
            return new CopyOffsetResult(false, message);
        }
    }
}
