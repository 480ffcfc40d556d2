/*
 * No-op IPluginJobScheduler: initialization completes at once, starts no jobs and ignores the
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Scheduler;

public sealed class NullPluginJobScheduler : IPluginJobScheduler
{
    public Task InitializeSchedulingAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
