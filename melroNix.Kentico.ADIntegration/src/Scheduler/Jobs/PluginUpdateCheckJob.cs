/*
 * Quartz job that runs the paid maintenance orchestrator's update cycle with the job's
 * cancellation token. It skips the run when PluginUtils reports no internet connection or the
 * plugin service scope resolves no orchestrator, and the next trigger simply tries again.
 */
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using Quartz;

namespace melroNix.Kentico.ADIntegration.Scheduler.Jobs;

public sealed class PluginUpdateCheckJob : IJob
{
    public async Task Execute(IJobExecutionContext context)
    {
        if (!PluginUtils.HasInternetConnection())
        {
            return;
        }

        var orchestrator = PluginServiceScope.Resolve<IPaidMaintenanceOrchestrator>();
        if (orchestrator != null)
        {
            await orchestrator.RunUpdateCycleAsync(context.CancellationToken).ConfigureAwait(false);
        }
    }
}
