/*
 * Starts one process-wide Quartz scheduler for the paid edition and registers two repeating jobs,
 * license validation and update check. The scheduler and lock are static, so every instance shares
 * them. A semaphore plus a second running check stops concurrent callers from starting the
 * scheduler twice. The outcome is written to the "moService" setting: "true" after both jobs are
 * scheduled, or "false" when anything throws, in which case the error is logged and rethrown.
 */
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Kentico.MFA.Scheduler.Jobs;
using Quartz;
using Quartz.Impl;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace melroNix.Kentico.MFA.Scheduler
{
    public sealed class PluginJobScheduler : IPluginJobScheduler
    {
        /// <summary>
        /// Allows one initializer at a time. It is static so it guards the static _scheduler across
        /// all instances.
        /// </summary>
        private static readonly SemaphoreSlim InitLock = new SemaphoreSlim(1, 1);
        private const string JobGroup = "moPluginCronJobs";
        private static IScheduler _scheduler;
        private readonly ISettingsRepository _settings;
        private readonly IPluginLogger _logger;

        public PluginJobScheduler(ISettingsRepository settings, IPluginLogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        public async Task InitializeSchedulingAsync(CancellationToken cancellationToken = default)
        {
            // For a free edition or with no connection, it returns without scheduling anything or
            // writing "moService".
            if (!PluginConstants.IsPaidEdition || !PluginUtils.HasInternetConnection())
            {
                return;
            }

            // This is a fast path that takes no lock. The check is repeated under the lock because
            // another caller may have finished starting the scheduler while this one waited.
            if (IsSchedulerRunning())
            {
                return;
            }

            await InitLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (IsSchedulerRunning())
                {
                    return;
                }

                _scheduler = await new StdSchedulerFactory().GetScheduler().ConfigureAwait(false);
                await _scheduler.Start().ConfigureAwait(false);

                // The two UtcNow readings are taken one after the other, so the difference is 15
                // days or a tick under; the int cast truncates this to 360 hours or 359.
                var intervalHours = (int)(DateTime.UtcNow.AddDays(15) - DateTime.UtcNow).TotalHours;
                if (intervalHours < 1)
                {
                    intervalHours = 24;
                }

                // Both jobs share the same interval and start immediately, then repeat forever.
                await ScheduleJobAsync<LicenseValidationJob>("LicenseValidation", intervalHours, cancellationToken).ConfigureAwait(false);
                await ScheduleJobAsync<PluginUpdateCheckJob>("PluginUpdateCheck", intervalHours, cancellationToken).ConfigureAwait(false);
                _settings.Set("moService", "true");
            }
            catch (Exception ex)
            {
                _settings.Set("moService", "false");
                _logger?.LogError("Plugin scheduler initialization failed.", ex);
                // Rethrowing lets the caller see the failure; the finally block still releases the
                // lock, so a later call can retry.
                throw;
            }
            finally
            {
                InitLock.Release();
            }
        }

        private static bool IsSchedulerRunning()
        {
            // Running means created, started and not shut down. A scheduler that was shut down is
            // replaced on the next initialization.
            return _scheduler != null && !_scheduler.IsShutdown && _scheduler.IsStarted;
        }

        private static async Task ScheduleJobAsync<T>(string jobName, int intervalInHours, CancellationToken cancellationToken)
            where T : IJob
        {
            // The job is named jobName and its trigger jobName + "_trigger", both in the fixed
            // group, so each job type has a stable key.
            var job = JobBuilder.Create<T>()
                .WithIdentity(jobName, JobGroup)
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity(jobName + "_trigger", JobGroup)
                .StartNow()
                .WithSimpleSchedule(x =>
                {
                    x.WithIntervalInHours(intervalInHours).RepeatForever();
                })
                .Build();

            // If the job key already exists, its existing schedule is left as is and the new
            // trigger is discarded.
            if (!await _scheduler.CheckExists(job.Key, cancellationToken).ConfigureAwait(false))
            {
                await _scheduler.ScheduleJob(job, trigger, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
