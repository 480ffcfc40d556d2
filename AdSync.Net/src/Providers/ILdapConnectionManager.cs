using System;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;
using AdSync.Net.Configuration;

namespace AdSync.Net.Providers
{
    /// <summary>Opens bound LDAP connections and pools them for reuse.</summary>
    public interface ILdapConnectionManager : IDisposable
    {
        /// <summary>True when one of the username forms binds with the password.</summary>
        Task<bool> BindAsync(LdapConnectionOptions options);

        /// <summary>A bound connection, from the pool when pooling is on.</summary>
        LdapConnection GetConnection(LdapConnectionOptions options);

        void ReturnConnection(LdapConnection connection, LdapConnectionOptions options);
    }
}
