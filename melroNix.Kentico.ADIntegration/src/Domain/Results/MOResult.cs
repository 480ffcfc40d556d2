/*
 * Immutable success flag plus an optional message, returned by the services instead of throwing;
 * Ok defaults the message to "Success", while the constructor defaults it to null.
 */
namespace melroNix.Kentico.ADIntegration.Domain.Results
{
    public sealed class MOResult
    {
        public bool Success { get; }
        public string Message { get; }

        public MOResult(bool success, string message = null)
        {
            Success = success;
            Message = message;
        }

        public static MOResult Ok(string message = "Success") => new MOResult(true, message);
        public static MOResult Fail(string message) => new MOResult(false, message);
    }
}
