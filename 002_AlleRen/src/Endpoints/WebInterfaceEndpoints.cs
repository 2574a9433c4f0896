/*
 * Maps the minimal-API HTTP routes behind the device's web configuration pages: commands, network
 * and proxy settings, web service settings, pairing, firmware and certificate upload, and
 * diagnostic downloads. Most handlers read or write the Settings and ProxyConfiguration singletons
 * directly, or hand the work to the injected MainController. Writes that would change the device
 * go through IsWriteProtect first. Failures are reported as HTTP 200 with an object carrying an
 * error property, so clients must inspect the body rather than the status code. Slow operations
 * are started on a background task, so their response only confirms acceptance, not the outcome.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using AlleRen.Controller;
using AlleRen.Model;
using AlleRen.Tools;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static AlleRen.Controller.DiscoveryServerController.EthConfig;

namespace AlleRen.Endpoints;

public static class WebInterfaceEndpoints
{
    /// <summary>
    /// Shared error text that write-guarded handlers return in an error object with a 200 status.
    /// </summary>
    private const string PROTECTED = "Error: Write protected";

    public static void MapWebInterfaceEndpoints(this IEndpointRouteBuilder app)
    {
        // Commands
        app.MapGet("cmd/restart", ([FromServices] MainController main) => {
            main.RestartConverter();
            return Results.Ok("Ok");
        });

        // Changes the web login. The caller must prove the current credentials first; on success
        // the stored credentials are replaced and persisted.
        app.MapPost("cmd/savenewpassword", ([FromServices] MainController main, HttpContext context, [FromBody] JsonObject data) => {
            var loginUser = data["User"]?.GetValue<string>() ?? string.Empty;
            var loginPassword = data["Password"]?.GetValue<string>() ?? string.Empty;
            var newUser = data["NewUser"]?.GetValue<string>() ?? string.Empty;
            var newPassword = data["NewPassword"]?.GetValue<string>() ?? string.Empty;
            bool authenticated = false;
            // The configured credentials are always accepted, but the default credentials only
            // while IsWriteProtect is false.
            if ((Settings.Instance.WebUserName == loginUser) && (Settings.Instance.WebUserPassword == loginPassword))
            {
                authenticated = true;
            }
            else if (!IsWriteProtect(main))
            {
                if ((Settings.Instance.DefaultUser == loginUser) && (Settings.Instance.DefaultPassword == loginPassword))
                {
                    authenticated = true;
                }
            }
            if (authenticated)
            {
                // Both fields are checked, although the message only mentions the password. For
                // example, user "abc" with password "12345" passes, while user "ab" is rejected.
                if (newUser.Length >= 3 && newPassword.Length >= 5)
                {
                    // The login cookie is reissued with the new password so the browser session
                    // stays in step with the changed credentials. It uses the same name, path and
                    // 8-hour lifetime as cmd/login.
                    context.Response.Cookies.Append("RMSConvLogin", AES128.Encrypt(newPassword), new CookieOptions
                    {
                        Path = "/",
                        Expires = DateTime.UtcNow.AddHours(8)
                    });
                    Settings.Instance.WebUserName = newUser;
                    Settings.Instance.WebUserPassword = newPassword;
                    Settings.Instance.Save();
                    return Results.Ok(true);
                }
                else
                {
                    return Results.Ok(new { error = "Minimum Password length of 5 characters required." });
                }
            }
            else
                return Results.Ok(new { error = "Wrong user or password!" });
        });

        app.MapGet("cmd/getmac", () => {
            return Results.Ok(Helper.GetMACAddress().ToString());
        });

        app.MapGet("cmd/getsn", () => {
            return Results.Ok(Settings.Instance.DeviceSerial);
        });

        // The serial binds as uint from the "sn" query value, so a missing or non-numeric value
        // fails binding before this body runs.
        app.MapGet("cmd/setsn", ([FromServices] MainController main, [FromQuery(Name = "sn")] uint serial) => {
            if (IsWriteProtect(main))
            {
                return Results.Ok(new { error = PROTECTED });
            }
            // SetSerial runs in the background, so true only means the request was accepted.
            _ = Task.Factory.StartNew(() => main.SetSerial(serial));
            return Results.Ok(true);
        });

        app.MapGet("cmd/getmpl", () => {
            return Results.Ok(Settings.Instance.MaxMeasurePoints);
        });

        app.MapGet("cmd/setmpl", ([FromServices] MainController main, [FromQuery(Name = "mpl")] int measurePointLimit) => {
            if (IsWriteProtect(main))
            {
                return Results.Ok(new { error = PROTECTED });
            }
            main.SetMeasurePointLimit(measurePointLimit);
            return Results.Ok(true);
        });

        app.MapPost("cmd/login", ([FromServices] MainController main, [FromBody] JsonObject data, HttpContext context) => {
            var user = data["User"]?.GetValue<string>() ?? string.Empty;
            var password = data["Password"]?.GetValue<string>() ?? string.Empty;
            var settings = Settings.Instance;
            bool authenticated = false;
            // Uses the same two-tier check as cmd/savenewpassword: the stored credentials always
            // work, and the defaults only while not write protected.
            if ((user == settings.WebUserName) && (password == settings.WebUserPassword))
            {
                authenticated = true;
            }
            else if (!IsWriteProtect(main))
            {
                if ((user == settings.DefaultUser) && (password == settings.DefaultPassword))
                {
                    authenticated = true;
                }
            }
            if (authenticated)
            {
                context.Response.Cookies.Append("RMSConvLogin", AES128.Encrypt(password), new CookieOptions
                {
                    Path = "/",
                    Expires = DateTime.UtcNow.AddHours(8)
                });
                var query = Uri.TryCreate(context.Request.Headers["Referer"], UriKind.Absolute, out var uri) ? QueryHelpers.ParseNullableQuery(uri.Query) : null;
                var redirectUrl = query != null && query.TryGetValue("RedirectUrl", out var redirect) ? redirect : new StringValues("/Network");
                return Results.Ok(new { redirectUrl });
            }
            else
                return Results.Ok(new { error = "Wrong user or password!" });
        });

        app.MapPost("cmd/checkwspath", async ([FromServices] MainController main, [FromBody] JsonObject data, HttpContext context) =>
        {
            // The posted path is probed by appending "/GetTimeString" and checking that the reply
            // body contains "CurrentTime".
            var url = $"{data["Path"]}/GetTimeString";
            try
            {
                using var client = WebServiceHttpClient.CreateClient();
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsStringAsync();
                return Results.Ok(result.Contains("CurrentTime"));
            }
            catch
            {
                return Results.Ok(false);
            }
        });

        // Config Web Interface: Network
        app.MapGet("wi/data/getnetcfg", ([FromServices] MainController main) => {
            var netConfig = main.GetNetConfig();
            return Results.Ok(new {
                netConfig.Mode,
                IP = netConfig.IPAddress.ToString(),
                Subnet = netConfig.Netmask.ToString(),
                Gateway = netConfig.Gateway.ToString(),
                DNS = netConfig.DNS.ToString(),
                DNS2 = netConfig.DNS2?.ToString(),
                netConfig.Hostname
            });
        });

        app.MapPost("wi/data/savenetcfg", ([FromServices] MainController main, [FromBody] JsonObject data) => {
            var cfg = new DiscoveryServerController.EthConfig
            {
                Mode = (EMode?) data["Mode"]?.GetValue<int>() ?? EMode.DHCP,
            };
            if (cfg.Mode == EMode.Static)
            {
                cfg.IPAddress = System.Net.IPAddress.Parse(data["IP"]?.GetValue<string>() ?? "0.0.0.0");
                cfg.Netmask = System.Net.IPAddress.Parse(data["Subnet"]?.GetValue<string>() ?? "0.0.0.0");
                cfg.Gateway = System.Net.IPAddress.Parse(data["Gateway"]?.GetValue<string>() ?? "0.0.0.0");
                cfg.DNS = System.Net.IPAddress.Parse(data["DNS"]?.GetValue<string>() ?? "0.0.0.0");
                // The second DNS server is optional: if it is absent or unparsable, it stays null
                // instead of failing the request.
                cfg.DNS2 = System.Net.IPAddress.TryParse(data["DNS2"]?.GetValue<string>(), out var dnsNumber) ? dnsNumber : default;
            }
            _ = Task.Factory.StartNew(() => main.SetNetConfig(cfg));
            return Results.Ok(true);
        });

        app.MapGet("wi/data/getproxycfg", () => {
            return Results.Ok(ProxyConfiguration.Instance);
        });

        app.MapPost("wi/data/saveproxycfg", ([FromServices] WebServiceHttpClient httpClient, [FromBody] JsonObject data) => {
            var proxy = ProxyConfiguration.Instance;
            proxy.Enabled = data["Enabled"]?.GetValue<bool>() ?? false;
            proxy.Address = data["Address"]?.GetValue<string>() ?? string.Empty;
            // Port is expected as a JSON string. "8080" gives 8080, and an unparsable value gives
            // 0.
            proxy.Port = int.TryParse(data["Port"]?.GetValue<string>() ?? "0", out var port) ? port : 0;
            proxy.UseCredentials = data["UseCredentials"]?.GetValue<bool>() ?? false;
            proxy.Username = data["Username"]?.GetValue<string>() ?? string.Empty;
            proxy.Password = data["Password"]?.GetValue<string>() ?? string.Empty;
            proxy.Save();
            // Tells the shared HTTP client to pick up the changed proxy settings after they are
            // saved.
            httpClient.ConfigChanged();
            return Results.Ok(true);
        });

        // Config Web Interface: Settings
        app.MapGet("wi/data/getsettings", () => {
            var settings = Settings.Instance;
            return Results.Ok(new {
                Version = $"{Assembly.GetExecutingAssembly().GetName().Version}",
                settings.WebServicePath,
                settings.CustomNTPServers,
                settings.WebServiceHttps,
                settings.DeviceServiceGateway,
            });
        });

        app.MapPost("wi/data/savesettings", ([FromServices] MainController main, [FromBody] JsonObject data) => {
            var path = data["WebServicePath"]?.GetValue<string>();
            var https = data["WebServiceHttps"]?.GetValue<bool>();
            var rocommGW = data["DeviceServiceGateway"]?.GetValue<bool>() ?? false;
            var mode = data["Mode"]?.GetValue<int>();
            // In cloud mode the fixed server constant is always used, whatever IP was posted. In
            // any other mode a missing IP also falls back to that constant.
            var ip = mode == (int) ConnectionMode.RO_CLOUD ? Settings.ROCLOUDSERVER : data["IP"]?.GetValue<string>() ?? Settings.ROCLOUDSERVER;

            // These two flags are set on the singleton here. Persisting them is left to
            // SetConnectWebServiceSettings, which receives the address and path.
            Settings.Instance.WebServiceHttps = https ?? false;
            Settings.Instance.DeviceServiceGateway = rocommGW;
            // A blank or whitespace-only path is replaced by the default path.
            var wsPath = string.IsNullOrWhiteSpace(path) ? Settings.DEFAULTPATH : path;
            main.SetConnectWebServiceSettings(ip, wsPath);
            return Results.Ok(true);
        });

        // Config Web Interface: Pairing
        app.MapGet("wi/pair/getstatus", ([FromServices] MainController main) => {
            var address = Settings.Instance.WebServiceAddress;
            var mode = (int) (Settings.Instance.IsCloudServer ? ConnectionMode.RO_CLOUD : ConnectionMode.CUSTOM);
            // In cloud mode the address is hidden from the page, which shows only the mode.
            if (Settings.Instance.IsCloudServer)
            {
                address = string.Empty;
            }
            var connected = main.WebServiceIsConnected();
            // Pending is true only when the web service is both connected and enabled.
            var pending = connected && main.WebServiceIsEnabled();
            return Results.Ok(new {
                mode,
                address,
                connected,
                pending
            });
        });

        app.MapPost("wi/pair/trypair", ([FromServices] MainController main, [FromBody] JsonObject data) => {
            // The token must be a decimal string that fits in a uint. A missing token becomes 0,
            // and any other unparsable value makes uint.Parse throw.
            uint token = uint.Parse(data["Token"]?.GetValue<string>() ?? "0");
            main.ConfirmPairingCommand(token);
            return Results.Ok(true);
        });

        // Config Web Interface: Update
        app.MapPost("wi/update/upload", async ([FromServices] MainController main, IFormFile file) => {
            // The upload is copied into memory before the handler returns, because the form file
            // stream belongs to the request and can be gone by the time the background task reads
            // it.
            await using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var data = ms.ToArray();
            _ = Task.Factory.StartNew(() => main.UpdateApplication(data));
            return Results.Ok(true);
        }).DisableAntiforgery();

        app.MapPost("wi/update/uploadcertificate", async ([FromServices] MainController main, IFormFile file) => {
            await using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var data = ms.ToArray();
            // The original file name is passed along with the bytes.
            _ = Task.Factory.StartNew(() => main.UploadCertificate(data, file.FileName));
            return Results.Ok(true);
        }).DisableAntiforgery();

        // Diagnostic Web Endpoints
        app.MapGet("dbg/stdout", async () => {
            var path = Path.Combine(AppContext.BaseDirectory, "alleren-stdout.log");
            // The log is read whole into memory. If the file does not exist, ReadAllBytesAsync
            // throws FileNotFoundException.
            var bytes = await File.ReadAllBytesAsync(path);
            // A null content type leaves the default binary type in place, and the file name makes
            // the browser download it as an attachment.
            return Results.File(bytes, null, Path.GetFileName(path));
        });
        app.MapGet("dbg/stderr", async () => {
            var path = Path.Combine(AppContext.BaseDirectory, "alleren-stderr.log");
            var bytes = await File.ReadAllBytesAsync(path);
            return Results.File(bytes, null, Path.GetFileName(path));
        });
        app.MapGet("dbg/rf", ([FromServices] MainController main) => {
            // The RF debug object is serialized as indented JSON and served as a download named
            // rf.log.
            var json = System.Text.Json.JsonSerializer.Serialize(main.GetRFDebugObject(), new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            return Results.File(System.Text.Encoding.UTF8.GetBytes(json), null, "rf.log");
        });
    }

    /// <summary>
    /// Decides whether write commands and the default login are blocked. Protection applies only
    /// once the web service is both connected and enabled.
    /// </summary>
    private static bool IsWriteProtect(MainController main)
    {
        // Up to 10 minutes after power on, write commands are allowed even if write protected.
        if (main.StartupTime.Elapsed.TotalSeconds < 600)
        {
            // For example, a request made 599 seconds after start is never protected. One made at
            // 600 seconds depends on the web service state.
            return false;
        }
        return main.WebServiceIsConnected() && main.WebServiceIsEnabled();
    }
}
