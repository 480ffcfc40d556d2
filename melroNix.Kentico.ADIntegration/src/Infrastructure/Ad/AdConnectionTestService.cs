/*
 * Wraps the AD library's service and reader for connection checks, OU listing and attribute
 * discovery, turning null or unsuccessful results into empty lists so callers get a list instead
 * of null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using AdSync.Net.Services;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Ad
{
    public sealed class AdConnectionTestService : IAdConnectionTestService
    {
        private readonly AdService _adService;
        private readonly IAdReader _adReader;

        public AdConnectionTestService(AdService adService, IAdReader adReader)
        {
            _adService = adService ?? throw new ArgumentNullException(nameof(adService));
            _adReader = adReader ?? throw new ArgumentNullException(nameof(adReader));
        }

        /// <summary>
        /// Both test methods pass the token straight through and return the library's result
        /// unchanged; exceptions it throws are not caught here.
        /// </summary>
        public Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            return _adService.TestConnectionAsync(cancellationToken);
        }

        public Task<bool> TestWriteConnectionAsync(CancellationToken cancellationToken = default)
        {
            return _adService.TestWriteConnectionAsync(cancellationToken);
        }

        /// <summary>
        /// Takes no cancellation token because the reader call accepts none; a null result becomes
        /// an empty list.
        /// </summary>
        public async Task<IList<string>> GetOusAsync()
        {
            var ous = await _adReader.GetOusOfAdAsync().ConfigureAwait(false);
            return ous ?? new List<string>();
        }

        public async Task<IList<string>> DiscoverAttributeNamesAsync(CancellationToken cancellationToken = default)
        {
            var response = await _adService.DiscoverAttributesAsync(cancellationToken).ConfigureAwait(false);

            if (response == null || !response.Success || response.Attributes == null)
            {
                return new List<string>();
            }

            // Null entries and blank names are dropped, names are trimmed, case-insensitive
            // duplicates keep the first one seen, then the rest is sorted; for example " mail",
            // "Mail", "cn" gives "cn", "mail".
            return response.Attributes
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name))
                .Select(a => a.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
