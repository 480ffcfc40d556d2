using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Tfa.Methods.Contracts.Results
{
    /// <summary>
    /// Outcome of a send or verify. A send may hand back the transaction id, username or phone that its
    /// verify step needs.
    /// </summary>
    public sealed class TfaOperationResult
    {
        public TfaResultStatus Status { get; private set; }
        public string Message { get; private set; }
        public string TransactionId { get; private set; }
        public string Username { get; private set; }
        public string Phone { get; private set; }

        public static TfaOperationResult Ok(string message = null, string transactionId = null, string username = null, string phone = null)
        {
            return new TfaOperationResult
            {
                Status = TfaResultStatus.Success,
                Message = message,
                TransactionId = transactionId,
                Username = username,
                Phone = phone
            };
        }

        public static TfaOperationResult Fail(TfaResultStatus status, string message)
        {
            return new TfaOperationResult { Status = status, Message = message };
        }
    }
}
