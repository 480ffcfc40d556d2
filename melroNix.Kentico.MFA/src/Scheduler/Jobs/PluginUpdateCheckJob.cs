/*
 * Quartz job that, when an internet connection is detected, resolves the paid maintenance
 * orchestrator and runs its update cycle with the job's cancellation token. With no connection or
 * no orchestrator it completes without doing anything.
 */
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using Quartz;
using System.Threading.Tasks;

namespace melroNix.Kentico.MFA.Scheduler.Jobs
{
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
}
