/*
 * Sends a TfaHttpRequest and asynchronously returns its status and body.
 */
using System.Threading;
using System.Threading.Tasks;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITfaHttpClient
    {
        Task<TfaHttpResponse> SendAsync(TfaHttpRequest request, CancellationToken cancellationToken = default);
    }
}
