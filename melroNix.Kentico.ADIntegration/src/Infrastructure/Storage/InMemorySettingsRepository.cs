/*
 * Holds settings in a thread-safe dictionary that lasts only as long as this instance, with no
 * persistence.
 */
using System.Collections.Concurrent;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Storage
{
    /// <summary>
    /// Process-memory settings (no disk, DB, or session).
    /// </summary>
    public sealed class InMemorySettingsRepository : ISettingsRepository, IBootstrapConfigStore
    {
        private readonly ConcurrentDictionary<string, string> _values =
            new ConcurrentDictionary<string, string>();

        public string Get(string key)
        {
            // Absent keys read as empty rather than null, as in the file store, but Get does not
            // add them, so Contains stays false.
            return _values.TryGetValue(key, out var value) ? value : string.Empty;
        }

        public void Set(string key, string value)
        {
            // Null values are stored as empty strings, so Get never returns null.
            _values[key] = value ?? string.Empty;
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }
    }
}
