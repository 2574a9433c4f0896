/*
 * Enforces a software trial: when Settings marks the run as a trial, it logs a warning, waits
 * SoftwareTrial.Duration and then stops the whole host; otherwise the background task ends at
 * once.
 */
namespace AlleRen.HostedServices
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    using AlleRen.Model;

    internal sealed class SoftwareTrialRunService : BackgroundService
    {
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ILogger<SoftwareTrialRunService> _logger;

        public SoftwareTrialRunService(
            IHostApplicationLifetime applicationLifetime,
            ILogger<SoftwareTrialRunService> logger)
        {
            _applicationLifetime = applicationLifetime;
            _logger = logger;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!Settings.Instance.IsSoftwareTrial)
            {
                return;
            }

            _logger.LogWarning(
                "Running without a software converter license as trial serial {Serial}. The converter will stop after {Duration} minutes.",
                Settings.Instance.DeviceSerial,
                SoftwareTrial.Duration.TotalMinutes);

            try
            {
                // The stopping token cuts the wait short on a normal shutdown, which surfaces as
                // OperationCanceledException.
                await Task.Delay(SoftwareTrial.Duration, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The filter catches only cancellation caused by host shutdown, so the expiry
                // warning and StopApplication are skipped; any other cancellation propagates.
                return;
            }

            _logger.LogWarning("The software converter trial period has expired. Stopping the converter.");
            _applicationLifetime.StopApplication();
        }
    }
}
