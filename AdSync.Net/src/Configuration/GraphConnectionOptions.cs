/*
 * Carries tenant, client credentials and scopes for a Graph connection; Scopes stays null until
 * set.
 */
using System.Collections.Generic;

namespace AdSync.Net.Configuration
{
    public class GraphConnectionOptions
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public List<string> Scopes { get; set; }
    }
}
