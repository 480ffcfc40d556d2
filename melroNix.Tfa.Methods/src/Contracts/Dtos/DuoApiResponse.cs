/*
 * Raw HTTP status code and unparsed body of one Duo API call.
 */
namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class DuoApiResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
    }
}
