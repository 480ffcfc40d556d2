/*
 * Starts one process-wide Quartz scheduler and registers the licence-validation and update-check
 * jobs on a repeating interval, but only for paid editions with an internet connection. The
 * scheduler lives in a static field shared by every instance, and a static semaphore plus a second
 * running-check stop concurrent callers from starting it twice. Success or failure is recorded in
 * the "moService" setting; a failure is also logged and rethrown to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using melroNix.Kentico.ADIntegration.Scheduler.Jobs;
using Quartz;
using Quartz.Impl;

namespace melroNix.Kentico.ADIntegration.Scheduler;

public sealed class PluginJobScheduler : IPluginJobScheduler
{
    private const string JobGroup = "moPluginCronJobs";
    private static readonly SemaphoreSlim InitLock = new(1, 1);
    private static IScheduler? _scheduler;

    private readonly ISettingsRepository _settings;
    private readonly IPluginLogger _logger;

    public PluginJobScheduler(ISettingsRepository settings, IPluginLogger logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public async Task InitializeSchedulingAsync(CancellationToken cancellationToken = default)
    {
        if (!PluginConstants.IsPaidEdition || !PluginUtils.HasInternetConnection())
        {
            return;
        }

        // Fast path outside the lock: once the scheduler is started, later calls return without
        // waiting on the semaphore.
        if (IsSchedulerRunning())
        {
            return;
        }

        await InitLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the lock, since another caller may have started the scheduler
            // while this one waited.
            if (IsSchedulerRunning())
            {
                return;
            }

            var factory = new StdSchedulerFactory();
            _scheduler = await factory.GetScheduler().ConfigureAwait(false);
            await _scheduler.Start().ConfigureAwait(false);

            // Fifteen days in whole hours, about 360; both jobs repeat at this interval.
            var intervalHours = (int)(DateTime.UtcNow.AddDays(15) - DateTime.UtcNow).TotalHours;
            if (intervalHours < 1)
            {
                intervalHours = 24;
            }

            await ScheduleJobAsync<LicenseValidationJob>("LicenseValidation", intervalHours, cancellationToken)
                .ConfigureAwait(false);
            await ScheduleJobAsync<PluginUpdateCheckJob>("PluginUpdateCheck", intervalHours, cancellationToken)
                .ConfigureAwait(false);

            _settings.Set("moService", "true");
        }
        catch (Exception ex)
        {
            _settings.Set("moService", "false");
            _logger?.LogError("Plugin scheduler initialization failed.", ex);
            throw;
        }
        finally
        {
            InitLock.Release();
        }
    }

    private static bool IsSchedulerRunning() => _scheduler != null && !_scheduler.IsShutdown && _scheduler.IsStarted;

    /// <summary>
    /// The trigger is named jobName + "_trigger" and fires at once, then every intervalInHours
    /// hours without end.
    /// </summary>
    private static async Task ScheduleJobAsync<T>(string jobName, int intervalInHours, CancellationToken cancellationToken)
        where T : IJob
    {
        var job = JobBuilder.Create<T>()
            .WithIdentity(jobName, JobGroup)
            .Build();

        var trigger = TriggerBuilder.Create()
            .WithIdentity(jobName + "_trigger", JobGroup)
            .StartNow()
            .WithSimpleSchedule(x => x.WithIntervalInHours(intervalInHours).RepeatForever())
            .Build();

        // Skips a job whose name already exists in the group, so it is not scheduled twice.
        if (!await _scheduler!.CheckExists(job.Key, cancellationToken).ConfigureAwait(false))
        {
            await _scheduler.ScheduleJob(job, trigger, cancellationToken).ConfigureAwait(false);
        }
    }
}
