/*
 * Duo preauth outcome: account status, Duo's status message and an optional enrollment portal URL.
 */
using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class DuoPreauthResult
    {
        public DuoPreauthStatus Status { get; set; }
        public string Message { get; set; }
        public string EnrollmentUrl { get; set; }
    }
}
