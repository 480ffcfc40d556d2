/*
 * Describes an outgoing HTTP call. The content type defaults to JSON, and the header dictionary
 * always exists, so callers add to it directly.
 */
using System.Collections.Generic;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public sealed class TfaHttpRequest
    {
        public string Method { get; set; }
        public string Url { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; } = "application/json";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }
}
