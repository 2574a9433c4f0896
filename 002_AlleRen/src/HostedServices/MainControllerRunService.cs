namespace AlleRen.HostedServices
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Hosting.Server;
    using Microsoft.AspNetCore.Hosting.Server.Features;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    using AlleRen.Controller;
    using AlleRen.Tools;

    using JaldaTro.Model;

    /// <summary>
    /// This provides the primary boundary between the generic framework of ASP.NET Core
    /// and our domain logic, which mostly resides inside <see cref="MainController"/>
    /// by creating and managing the lifetime of this object.
    /// </summary>
    /// <remarks>
    /// We could have skipped the fist layer and put all the logic directly into
    /// <see cref="BackgroundService.ExecuteAsync(CancellationToken)"/>,
    /// but for now we try to keep the web-specific stuff as easy to separate
    /// out as eventually desired.
    /// </remarks>
    public class MainControllerRunService : IHostedService
    {
        private readonly MainController _mainController;
        private readonly ILoggerFactory _loggerFactory;

        public MainControllerRunService(
            MainController mainController,
            ILoggerFactory loggerFactory,
            IHostApplicationLifetime hostApplicationLifetime,
            IServer server)
        {
            _mainController = mainController;
            _loggerFactory = loggerFactory;
            // Bound addresses are known only once the server has started, hence the callback. The
            // port is passed only when exactly one address is bound. It must also fit 1..65535,
            // checked before the ushort cast; otherwise the controller never receives a port.
            hostApplicationLifetime.ApplicationStarted.Register(() =>
            {
                var uri = server?.Features.GetRequiredFeature<IServerAddressesFeature>()?.Addresses?.Count == 1
                    ? new UriBuilder(server.Features.GetRequiredFeature<IServerAddressesFeature>().Addresses.First())
                    : null;
                var port = uri?.Port ?? -1;
                if (port > 0 && port <= ushort.MaxValue)
                {
                    _mainController.SetWebInterfacePort((ushort)port);
                }
            });
        }
         
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            if (Helper.IsLinux)
            {
                // On Linux the ftdi_sio kernel module is loaded before the controller starts.
                Helper.StartProcessSilent("modprobe", "ftdi_sio", false, 0, true);
            }

            //Providing the decoder path and executable names to RoFlexGatII
            var decoderPath = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory), "FG2");
            // The decoder is looked up in the FG2 folder next to the application. It carries the
            // .exe suffix everywhere except Linux.
            var decoderExecutable = string.Format("{0}{1}", "decoder3", Helper.IsLinux ? string.Empty : ".exe");

            // Decoder location and the log factory are set before _mainController.Start().
            Decode.DecoderPath = decoderPath;
            Decode.DecoderExecutable = decoderExecutable;

            // Intializing the logging with the current LoggerFactory
            CLog.SetLoggerFactory(_loggerFactory);

            _mainController.Start();

            // All work above is synchronous, so host startup waits until Start returns.
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The controller is stopped before the log, so its shutdown can still write to CLog.
            _mainController.Stop();
            CLog.Instance.Stop();
            await Task.CompletedTask;
        }
    }
}
