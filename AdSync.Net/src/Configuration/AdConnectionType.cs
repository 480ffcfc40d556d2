/*
 * Names the two connection kinds; LDAP, being first, is the enum's default.
 */
namespace AdSync.Net.Configuration
{
    public enum AdConnectionType
    {
        Ldap,
        Graph
    }
}
