using AlleRen.Controller;
using AlleRen.Endpoints;
using AlleRen.HostedServices;
using AlleRen.Model;

var builder = WebApplication.CreateBuilder(args);

// The page models live in src/Pages, not in the default Pages folder.
builder.Services.AddRazorPages(options => options.RootDirectory = "/src/Pages");
builder.Services.AddSingleton<WebServiceHttpClient>();
builder.Services.AddSingleton<MainController>();
// MainControllerRunService first: it sets up CLog before anything else touches Settings.
builder.Services.AddHostedService<MainControllerRunService>();
builder.Services.AddHostedService<SoftwareTrialRunService>();

var app = builder.Build();

// Ahead of routing, so the gateway branch takes its requests before any endpoint does.
app.MapDeviceServiceGatewayMiddleware();
app.UseRouting();
app.MapWebInterfaceEndpoints();
app.MapWebInterfaceModbusEndpoints();
app.MapPairingEndpoints();
app.MapRazorPages();

app.Run();

public partial class Program { }
