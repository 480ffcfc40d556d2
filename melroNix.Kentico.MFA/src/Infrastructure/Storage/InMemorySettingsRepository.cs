/*
 * Keeps settings in a thread-safe dictionary for the life of the process. Missing keys read as
 * empty and null values are stored as empty strings.
 */
using System.Collections.Concurrent;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Storage
{
    /// <summary>
    /// Volatile in-process settings storage.
    /// </summary>
    public sealed class InMemorySettingsRepository : ISettingsRepository, IBootstrapConfigStore
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public string Get(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : string.Empty;
        }

        public void Set(string key, string value)
        {
            _values[key] = value ?? string.Empty;
        }

        public bool Contains(string key)
        {
            // Unlike Get, this tells a key set to an empty string apart from a key never set.
            return _values.ContainsKey(key);
        }
    }
}
