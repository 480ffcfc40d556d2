/*
 * Status and body of an HTTP reply; any 2xx code counts as success.
 */
namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public sealed class TfaHttpResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }

        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode <= 299;
    }
}
