// Stand-in for the maker's cloud web service: starts the device service and the operator's JSON API on one port.
using System.Text.Json.Serialization;

namespace CloudService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>The configured server (not started); its state is the registered <see cref="CloudState"/>.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton<CloudState>();
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals;
                o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });

            var app = builder.Build();
            AdminApi.Map(app);
            DeviceService.Map(app);
            return app;
        }
    }
}
