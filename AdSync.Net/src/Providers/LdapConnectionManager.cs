using System;
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Threading.Tasks;
using AdSync.Net.Configuration;
using AdSync.Net.Utilities;

namespace AdSync.Net.Providers
{
    /// <summary>
    /// Default implementation of ILdapConnectionManager providing thread-safe connection pooling.
    /// </summary>
    public class LdapConnectionManager : ILdapConnectionManager, IDisposable
    {
        // One pool for each server and account, so a pooled connection is only handed out under
        // the options it was bound with.
        private readonly ConcurrentDictionary<(string, int, bool, string, string), ConcurrentQueue<LdapConnection>> _connectionPools = new();
        private readonly object _lockObject = new();
        private bool _disposed = false;

        /// <inheritdoc />
        public async Task<bool> BindAsync(LdapConnectionOptions options)
        {
            // A simple bind with an empty password is an unauthenticated bind, which the directory
            // accepts without checking any password.
            if (string.IsNullOrEmpty(options.Password))
                return false;

            // Username forms are tried in order, and the first successful bind wins.
            string[] usernameStrategies = UsernameStrategyHelper.GenerateUsernameStrategies(options.Username, options.UserBaseDn);

            foreach (string username in usernameStrategies)
            {
                // Any exception, including an unreachable server, moves on to the next form, so
                // false does not separate bad credentials from connection failures.
                try
                {
                    // Create a copy of options with the attempted username
                    var testOptions = new LdapConnectionOptions
                    {
                        Server = options.Server,
                        Port = options.Port,
                        Username = username,
                        Password = options.Password,
                        UseSsl = options.UseSsl,
                        ConnectionTimeoutSeconds = options.ConnectionTimeoutSeconds,
                        UseConnectionPooling = options.UseConnectionPooling,
                        MaxConnectionPoolSize = options.MaxConnectionPoolSize
                    };

                    // Test bind
                    using var connection = CreateConnection(testOptions);
                    await Task.Run(() => connection.Bind());
                    return true;
                }
                catch (Exception)
                {
                    // Fail gracefully, proceed to the next username strategy
                }
            }

            return false;
        }

        /// <inheritdoc />
        public LdapConnection GetConnection(LdapConnectionOptions options)
        {
            if (options.UseConnectionPooling)
            {
                // Try to get an existing connection from the pool
                if (PoolFor(options).TryDequeue(out var pooledConnection))
                {
                    try
                    {
                        // Check if connection is still alive with a simple base-level lightweight search
                        var searchRequest = new SearchRequest("", "(objectClass=*)", SearchScope.Base, Array.Empty<string>());
                        searchRequest.Attributes.Add("1.1"); // No attributes
                        searchRequest.SizeLimit = 1;
                        searchRequest.TimeLimit = TimeSpan.FromSeconds(5);
                        // Only one pooled connection is probed. If it is stale, a new one is
                        // created rather than trying the next.
                        pooledConnection.SendRequest(searchRequest);
                        return pooledConnection;
                    }
                    catch
                    {
                        // Connection is stale, dispose of it and create a new one
                        try { pooledConnection.Dispose(); } catch { }
                    }
                }
            }

            // New connections are already bound, so bind failures surface here as exceptions.
            return CreateConnection(options);
        }

        /// <inheritdoc />
        public void ReturnConnection(LdapConnection connection, LdapConnectionOptions options)
        {
            if (!options.UseConnectionPooling || _disposed)
            {
                try { connection.Dispose(); } catch { }
                return;
            }

            // The lock makes the count check and the enqueue atomic among returners, which keeps
            // the pool at or below the maximum. Dequeues only shrink it.
            lock (_lockObject)
            {
                // A maximum of zero or less disposes every returned connection, as does a disposed
                // manager.
                var pool = PoolFor(options);
                if (!_disposed && pool.Count < options.MaxConnectionPoolSize)
                {
                    pool.Enqueue(connection);
                }
                else
                {
                    try { connection.Dispose(); } catch { }
                }
            }
        }

        private ConcurrentQueue<LdapConnection> PoolFor(LdapConnectionOptions options) =>
            _connectionPools.GetOrAdd((options.Server, options.Port, options.UseSsl, options.Username, options.Password), _ => new());

        private LdapConnection CreateConnection(LdapConnectionOptions options)
        {
            var directoryIdentifier = new LdapDirectoryIdentifier(options.Server, options.Port);
            var connection = new LdapConnection(directoryIdentifier)
            {
                AuthType = AuthType.Basic,
                Credential = new NetworkCredential(options.Username, options.Password),
                Timeout = TimeSpan.FromSeconds(options.ConnectionTimeoutSeconds)
            };

            // Configure protocol version
            connection.SessionOptions.ProtocolVersion = 3;

            // Configure SSL/TLS if requested
            if (options.UseSsl)
            {
                // Session options must be set before the bind below for them to apply.
                connection.SessionOptions.SecureSocketLayer = true;
            }

            // Configure referral chasing (often required for Global Catalog searches)
            // Setting to None prevents blocking operations on referrals
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

            // Configure keep-alive
            connection.SessionOptions.TcpKeepAlive = true;

            try
            {
                connection.Bind();
            }
            catch (Exception)
            {
                // Disposing the failed connection releases its native handle before the exception
                // propagates unchanged.
                connection.Dispose();
                throw;
            }

            return connection;
        }

        /// <summary>
        /// Properly releases all pooled LDAP connections.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first, and under the returners' lock, so later returns dispose their connection
            // instead of pooling it.
            lock (_lockObject)
            {
                _disposed = true;
            }

            // Only pooled connections are disposed here. Checked-out connections are not tracked.
            foreach (var pool in _connectionPools.Values)
            {
                while (pool.TryDequeue(out var connection))
                {
                    try { connection.Dispose(); } catch { }
                }
            }
        }
    }
}
