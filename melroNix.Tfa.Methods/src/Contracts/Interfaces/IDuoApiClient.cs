/*
 * Low-level Duo call that takes an HTTP method, an API path and form parameters, and returns the
 * raw status and body.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface IDuoApiClient
    {
        Task<DuoApiResponse> CallAsync(string method, string path, IDictionary<string, string> parameters, CancellationToken cancellationToken = default);
    }
}
