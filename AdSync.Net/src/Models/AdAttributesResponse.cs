/*
 * Wraps attribute discovery: a success flag, a message, and an attribute list that starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace AdSync.Net.Models
{
    public class AdAttributesResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<AdAttributeInfo> Attributes { get; set; } = new List<AdAttributeInfo>();
    }
}
