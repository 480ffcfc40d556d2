using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Configuration;

namespace melroNix.Kentico.ADIntegration.Application.Ports
{
    /// <summary>
    /// The LDAP connection the plugin binds with. The password is stored encrypted and loaded
    /// decrypted.
    /// </summary>
    public interface ILdapConnectionSettingsService
    {
        LdapConnectionSettings Load();

        /// <summary>
        /// A blank password keeps the stored one.
        /// </summary>
        void Save(LdapConnectionSettings settings);

        /// <summary>
        /// Copies the stored settings onto AdSync.Net's LDAP options.
        /// </summary>
        void ApplyTo(LdapConnectionOptions ldap);
    }

    public sealed class LdapConnectionSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserBaseDn { get; set; }
        public string GroupBaseDn { get; set; }
    }

    /// <summary>
    /// Checks the stored LDAP connection and reads the directory's OUs.
    /// </summary>
    public interface IAdConnectionTestService
    {
        Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
        Task<IList<string>> GetOusAsync();
    }

    /// <summary>
    /// Signs a user in against the directory; failures come back as results, never as exceptions.
    /// </summary>
    public interface IAdLoginService
    {
        Task<AdLoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Outcome of an AD sign-in with the user's mapped profile values on success.
    /// </summary>
    public sealed class AdLoginResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public string Username { get; private set; }
        public string Email { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }

        public static AdLoginResult Failed(string message) => new AdLoginResult { Message = message };

        public static AdLoginResult Succeeded(string username, string email, string firstName, string lastName) =>
            new AdLoginResult { Success = true, Username = username, Email = email, FirstName = firstName, LastName = lastName };
    }

    /// <summary>
    /// Signs the Kentico user matching a directory user in to Kentico.
    /// </summary>
    public interface IKenticoUserLoginService
    {
        Task<KenticoUserLoginResult> SignInFromAdUserAsync(string username, string email, string firstName, string lastName, CancellationToken cancellationToken = default);
    }

    public sealed class KenticoUserLoginResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public static KenticoUserLoginResult Succeeded() => new KenticoUserLoginResult { Success = true };

        public static KenticoUserLoginResult Failed(string message) => new KenticoUserLoginResult { Message = message };
    }

    /// <summary>
    /// Which directory attribute fills each Kentico user value (Username, Email, FirstName,
    /// LastName), keyed by the Kentico name.
    /// </summary>
    public interface IUserAttributeMappingService
    {
        IReadOnlyDictionary<string, string> GetBasicMappings(int siteId = 0);
    }
}
