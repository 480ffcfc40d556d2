/*
 * Selects the directory connection type, defaulting to LDAP, and carries pre-created LDAP and
 * Graph settings objects.
 */
namespace AdSync.Net.Configuration
{
    public class AdConnectionOptions
    {
        public AdConnectionType Type { get; set; } = AdConnectionType.Ldap;
        public LdapConnectionOptions Ldap { get; set; } = new LdapConnectionOptions();
        public GraphConnectionOptions Graph { get; set; } = new GraphConnectionOptions();
    }
}
