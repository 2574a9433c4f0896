/*
 * Runs the converter's ASP.NET host in-process through WebApplicationFactory and drives its web
 * interface as a browser would. ConverterHost does its setup once, before the host starts, for all
 * tests. It puts shell shims for modprobe, passwd, reboot, route, date and supervisorctl first on
 * PATH, each appending its command line to a log. It also sets the environment switches and a
 * cloud address where nothing listens. Tests log in through cmd/login, keep the cookie in their
 * HttpClient, then call pages and endpoints and check the answers, Settings.Instance and the shim
 * log. Listeners on loopback ports play the proxy, the cloud and Modbus TCP devices.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using AlleRen.Endpoints;
using AlleRen.Model;
using Xunit;

namespace AlleRen.Tests;

/// <summary>
/// One converter host for the web-interface tests: a software converter with the code's own
/// integration-test switch (pages behind the login), the host commands replaced by shims that only
/// record their calls, and a cloud address on loopback where nothing answers.
/// </summary>
public sealed class ConverterHost : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    public string ShimLog { get; }
    private readonly string _shimDir;

    public ConverterHost()
    {
        // The shims live in a fresh temp folder, which Dispose removes together with the log.
        _shimDir = Directory.CreateTempSubdirectory("alleren-shims").FullName;
        ShimLog = Path.Combine(_shimDir, "calls.log");
        foreach (var command in new[] { "modprobe", "passwd", "reboot", "route", "date", "supervisorctl" })
        {
            var file = Path.Combine(_shimDir, command);
            // The passwd shim first reads two input lines, a password and its repeat, and then
            // logs like the others.
            var readInput = command == "passwd" ? "read -r password\nread -r again\n" : string.Empty;
            // Each shim appends its name and arguments to calls.log, so a call such as
            // supervisorctl restart alleren appears there word for word.
            File.WriteAllText(file, $"#!/bin/sh\n{readInput}echo \"{command} $*\" >> \"{ShimLog}\"\n");
            // Without the owner execute bit the shell couldn't run the shim as a command.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Prepending the folder makes these shims win over system commands of the same name for
        // the whole test process.
        Environment.SetEnvironmentVariable("PATH", _shimDir + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER", "true");
        // Set before the factory is built, so the host sees the switch from its first request on.
        Environment.SetEnvironmentVariable("RunningIntegrationTest", "1");

        // The integration switch makes the converter skip the RMS_CONVERTER_* settings, so the
        // cloud address goes onto the settings themselves.
        Settings.Instance.WebServiceAddress = "127.0.0.1:" + WebInterfaceTests.ClosedPort();
        Settings.Instance.WebServiceHttps = false;

        Factory = new WebApplicationFactory<Program>();
        // Creating and disposing a client forces the host to start here, once, rather than inside
        // the first test.
        Factory.CreateClient().Dispose();
    }

    /// <summary>
    /// Empty until some shim has run.
    /// </summary>
    public string Calls() => File.Exists(ShimLog) ? File.ReadAllText(ShimLog) : string.Empty;

    public void Dispose()
    {
        // Only the test switch and the shim folder are undone here; PATH and the Settings values
        // stay as they are.
        Factory.Dispose();
        Environment.SetEnvironmentVariable("RunningIntegrationTest", null);
        Directory.Delete(_shimDir, true);
    }
}

/// <summary>
/// The Converter collection keeps these tests from running at the same time as the RF tests, since
/// both share the process's environment and Settings.Instance.
/// </summary>
[Collection("Converter")]
public class WebInterfaceTests : IClassFixture<ConverterHost>
{
    private readonly ConverterHost _host;

    public WebInterfaceTests(ConverterHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Binds an ephemeral loopback port and frees it again, giving a port number with nothing
    /// listening, for refused connections or a fresh listener.
    /// </summary>
    internal static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The converter's own build output (recorded by AlleRen.Tests.csproj).</summary>
    internal static string ConverterOutDir =>
        typeof(WebInterfaceTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConverterOutDir").Value;

    /// <summary>
    /// Serializes any object, anonymous ones included, into a JSON body; a plain string becomes a
    /// JSON string literal, which is the body deletedevice takes.
    /// </summary>
    private static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// Polls every 100 ms up to 100 times, about ten seconds in all, then asserts the condition, so
    /// a slow background step fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Redirects aren't followed, so tests see the 302 to the login page; the factory's client
    /// keeps cookies, so a login carries over to that client's later requests.
    /// </summary>
    private HttpClient Browser() =>
        _host.Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// The referer carries the page to return to: a Login?RedirectUrl=%2FProxy referer yields
    /// /Proxy, while the default Login, or no referer at all, yields /Network.
    /// </summary>
    private static async Task<JsonNode> Login(HttpClient browser, string user, string password, string referer = "Login")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "cmd/login") { Content = Json(new { User = user, Password = password }) };
        request.Headers.Referrer = referer == null ? null : new Uri(browser.BaseAddress, referer);
        var response = await browser.SendAsync(request);
        // A refused login still answers 200; the failure shows in the JSON's error field.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<HttpClient> LoggedIn()
    {
        var browser = Browser();
        // Reads whatever credentials Settings holds now, so logging in keeps working after
        // NewPassword_ChangesTheLogin changes them.
        var answer = await Login(browser, Settings.Instance.WebUserName, Settings.Instance.WebUserPassword);
        Assert.NotNull(answer["redirectUrl"]);
        return browser;
    }

    private static async Task<JsonNode> GetJson(HttpClient browser, string url)
    {
        var response = await browser.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private static async Task<string> Post(HttpClient browser, string url, object body)
    {
        var response = await browser.PostAsync(url, Json(body));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    // Pages: each opens only behind the login and carries the script that calls its endpoints.
    [Theory]
    [InlineData("Network", "wi/data/savenetcfg")]
    [InlineData("Proxy", "wi/data/saveproxycfg")]
    [InlineData("Settings", "wi/data/savesettings")]
    [InlineData("Pair", "wi/pair/trypair")]
    [InlineData("Debug", "setsn?sn=")]
    [InlineData("Modbus", "wi/modbus/postsavemodbusconfig")]
    [InlineData("NewPassword", "cmd/savenewpassword")]
    public async Task Page_OpensBehindLoginWithItsForm(string page, string endpoint)
    {
        // A fresh client has no cookie, so it gets a 302 to Login with the page escaped in
        // RedirectUrl; for example, Network gives Login?RedirectUrl=%2FNetwork.
        var stranger = await Browser().GetAsync(page);
        Assert.Equal(HttpStatusCode.Redirect, stranger.StatusCode);
        Assert.Equal($"Login?RedirectUrl=%2F{page}", stranger.Headers.Location.OriginalString);

        var response = await (await LoggedIn()).GetAsync(page);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        // Every page, Network included, must also carry the link to Network.
        Assert.Contains(endpoint, html);
        Assert.Contains("<a href=\"Network\">", html);
    }

    [Fact]
    public async Task Login_SetsCookieAndReturnsToTheRequestedPage()
    {
        var browser = Browser();
        var redirect = await browser.GetAsync("Proxy");
        // The redirect is followed by hand, so the login page's own URL with its RedirectUrl can
        // be sent as the referer.
        var loginPage = await browser.GetAsync(redirect.Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.OK, loginPage.StatusCode);
        Assert.Contains("cmd/login", await loginPage.Content.ReadAsStringAsync());

        var answer = await Login(browser, Settings.Instance.WebUserName, Settings.Instance.WebUserPassword, redirect.Headers.Location.OriginalString);

        // redirectUrl comes as a JSON array whose first element is the page to return to.
        Assert.Equal("/Proxy", answer["redirectUrl"]?.AsArray()[0]?.GetValue<string>());
        // The same client now opens Proxy without a redirect, because it kept the login cookie.
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("Proxy")).StatusCode);
    }

    [Fact]
    public async Task Login_WithoutRedirectUrlLandsOnNetwork_WrongPasswordIsRefused()
    {
        var browser = Browser();
        Assert.Equal("/Network", (await Login(browser, Settings.Instance.WebUserName, Settings.Instance.WebUserPassword))["redirectUrl"]?.AsArray()[0]?.GetValue<string>());
        // A second fresh client that sends no referer also lands on Network.
        Assert.Equal("/Network", (await Login(Browser(), Settings.Instance.WebUserName, Settings.Instance.WebUserPassword, null))["redirectUrl"]?.AsArray()[0]?.GetValue<string>());

        var stranger = Browser();
        // Appending x makes the password wrong; this client gets no cookie and is still
        // redirected.
        var answer = await Login(stranger, Settings.Instance.WebUserName, Settings.Instance.WebUserPassword + "x");
        Assert.Equal("Wrong user or password!", answer["error"]?.GetValue<string>());
        Assert.Equal(HttpStatusCode.Redirect, (await stranger.GetAsync("Network")).StatusCode);
    }

    [Fact]
    public async Task Login_CookieOfAnotherPasswordIsRedirected()
    {
        var browser = Browser();
        // The cookie is the AES128 encryption of a password other than the current one, so the
        // page still redirects.
        browser.DefaultRequestHeaders.Add("Cookie", "RMSConvLogin=" + AES128.Encrypt(Settings.Instance.WebUserPassword + "x"));
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("Debug")).StatusCode);
    }

    [Fact]
    public async Task WriteProtectWindow_DefaultLoginAcceptedDuringFirstTenMinutes()
    {
        // The credentials are swapped for non-default ones and restored in finally, because every
        // other test logs in through Settings.
        var (user, password) = (Settings.Instance.WebUserName, Settings.Instance.WebUserPassword);
        Settings.Instance.WebUserName = "operator";
        Settings.Instance.WebUserPassword = "operator-secret";
        try
        {
            // The default user and password are still accepted, although Settings now names
            // another login.
            var answer = await Login(Browser(), Settings.Instance.DefaultUser, Settings.Instance.DefaultPassword);
            Assert.NotNull(answer["redirectUrl"]);
        }
        finally
        {
            Settings.Instance.WebUserName = user;
            Settings.Instance.WebUserPassword = password;
        }
    }

    [Fact]
    public async Task SoftwareConverter_WithoutTestSwitch_ServesOnlyTheModbusEditor()
    {
        // Clearing the switch changes the already running host: Login and Network then answer 404,
        // and only Modbus is still served.
        Environment.SetEnvironmentVariable("RunningIntegrationTest", null);
        try
        {
            var browser = Browser();
            Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("Login")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("Network")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("Modbus")).StatusCode);
        }
        finally
        {
            // Restored in finally, so the remaining tests find the pages behind the login again.
            Environment.SetEnvironmentVariable("RunningIntegrationTest", "1");
        }
    }

    [Fact]
    public async Task NewPassword_ChangesTheLogin()
    {
        var browser = await LoggedIn();
        // The current pair must come with the new one; the new password gets a random four-digit
        // suffix, such as secret-4821.
        var answer = await Post(browser, "cmd/savenewpassword", new
        {
            User = Settings.Instance.WebUserName,
            Password = Settings.Instance.WebUserPassword,
            NewUser = "operator",
            NewPassword = "secret-" + Random.Shared.Next(1000, 9999)
        });

        Assert.Equal("true", answer);
        // The change lands in Settings at once and isn't put back, so later tests log in with
        // whatever Settings holds.
        Assert.Equal("operator", Settings.Instance.WebUserName);
        // The old client's cookie still opens Settings, and a new login with the changed pair
        // works too.
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("Settings")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await LoggedIn()).GetAsync("Settings")).StatusCode);
    }

    [Theory]
    [InlineData(false, "operator", "secret", "Wrong user or password!")]
    [InlineData(true, "op", "secret", "Minimum Password length of 5 characters required.")]
    [InlineData(true, "operator", "1234", "Minimum Password length of 5 characters required.")]
    [InlineData(true, "operator", "", "Minimum Password length of 5 characters required.")]
    public async Task NewPassword_InputErrors(bool rightPassword, string newUser, string newPassword, string error)
    {
        // Posted without a login; each row must get its error and leave WebUserPassword unchanged.
        // The rows are a wrong current password, a two-letter user name (which gets the
        // password-length message), a four-character password and an empty one.
        var (user, password) = (Settings.Instance.WebUserName, Settings.Instance.WebUserPassword);
        var answer = await Post(Browser(), "cmd/savenewpassword", new
        {
            User = user,
            Password = rightPassword ? password : password + "x",
            NewUser = newUser,
            NewPassword = newPassword
        });

        Assert.Equal(error, JsonNode.Parse(answer)["error"]?.GetValue<string>());
        Assert.Equal(password, Settings.Instance.WebUserPassword);
    }

    [Fact]
    public async Task Network_ReadsConfigAndSavingChangesNothingOnASoftwareConverter()
    {
        var browser = await LoggedIn();
        var config = await GetJson(browser, "wi/data/getnetcfg");
        Assert.NotNull(config["mode"]);

        var answer = await Post(browser, "wi/data/savenetcfg", new { Mode = 2, IP = "127.0.0.2", Subnet = "255.0.0.0", Gateway = "127.0.0.1", DNS = "127.0.0.1", DNS2 = "" });
        Assert.Equal("true", answer);
        // The half second gives a background reboot time to reach the shim log before the check
        // that none came.
        await Task.Delay(500);
        Assert.DoesNotContain("reboot", _host.Calls());
    }

    [Fact]
    public async Task Network_PageReadsTheSecondDnsAsTheEndpointNamesIt()
    {
        var browser = await LoggedIn();
        // dnS2 is what camel-casing DNS2 gives, and the page script must read that exact key.
        Assert.True((await GetJson(browser, "wi/data/getnetcfg")).AsObject().ContainsKey("dnS2"));
        Assert.Contains("'dnS2'", await browser.GetStringAsync("Network"));
    }

    [Fact]
    public async Task Mac_IsTheFirstNetworkCardsAddress()
    {
        // No login is needed; the answer is a JSON string, compared with the first up Ethernet or
        // Wi-Fi card's address as PhysicalAddress.ToString prints it, twelve hex digits with no
        // separators.
        var mac = (await GetJson(Browser(), "cmd/getmac")).GetValue<string>();
        Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .First(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                && n.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
            .GetPhysicalAddress().ToString(), mac);
    }

    [Fact]
    public async Task Proxy_SavedConfigIsReadBack()
    {
        var browser = await LoggedIn();
        // With Enabled false the saved proxy isn't used; the port is posted as a string and read
        // back as a number.
        Assert.Equal("true", await Post(browser, "wi/data/saveproxycfg",
            new { Enabled = false, Address = "127.0.0.1", Port = "3128", UseCredentials = true, Username = "proxyuser", Password = "proxypass" }));

        var proxy = await GetJson(browser, "wi/data/getproxycfg");
        Assert.Equal("127.0.0.1", proxy["address"]?.GetValue<string>());
        Assert.Equal(3128, proxy["port"]?.GetValue<int>());
        Assert.True(proxy["useCredentials"]?.GetValue<bool>());
        Assert.Equal("proxypass", proxy["password"]?.GetValue<string>());
    }

    [Fact]
    public async Task Proxy_SavedConfigIsUsedByTheCloudClientAtOnce()
    {
        // A bare TcpListener acts as the proxy, because only the request line has to be read.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var settings = new { Enabled = true, Address = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString(), UseCredentials = false, Username = "", Password = "" };
        var served = Task.Run(async () =>
        {
            // The proxy answers every request (the converter's own cloud calls too) until the test's arrives.
            while (true)
            {
                using var client = await proxy.AcceptTcpClientAsync();
                var line = await new StreamReader(client.GetStream()).ReadLineAsync();
                // An empty 204 with Connection: close lets the client finish each exchange after
                // this single write.
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"));
                // cloud.invalid is in the reserved .invalid domain, which never resolves, so the
                // test's request can only succeed through the proxy.
                if (line?.Contains("cloud.invalid") == true) return line;
            }
        });
        var browser = await LoggedIn();
        try
        {
            Assert.Equal("true", await Post(browser, "wi/data/saveproxycfg", settings));
            // The client comes from the host's own services after the save, so it is the one the
            // converter uses for the cloud, now with the new proxy.
            var cloud = _host.Factory.Services.GetRequiredService<WebServiceHttpClient>().GetClient();
            Assert.Equal(HttpStatusCode.NoContent, (await cloud.GetAsync("http://cloud.invalid/GetTime")).StatusCode);
            // Through a proxy the request line carries the absolute URI, and that line is what the
            // listener returned.
            Assert.Equal("GET http://cloud.invalid/GetTime HTTP/1.1", await served);
        }
        finally
        {
            // A copy of the settings with Enabled false turns the proxy off again, so later tests
            // reach the cloud directly.
            await Post(browser, "wi/data/saveproxycfg", settings with { Enabled = false });
            proxy.Stop();
        }
    }

    [Fact]
    public async Task Settings_ChecksPathAndSavesCloudAddress()
    {
        var browser = await LoggedIn();
        var settings = await GetJson(browser, "wi/data/getsettings");
        Assert.NotNull(settings["version"]);
        Assert.NotNull(settings["webServicePath"]);

        using var cloud = new HttpListener();
        var port = ClosedPort();
        cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
        cloud.Start();
        // The cloud listener answers once: a path ending in /GetTimeString gets a JSON body with
        // CurrentTime, and any other path gets no.
        var served = Task.Run(async () =>
        {
            var context = await cloud.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("/GetTimeString") ? "{\"CurrentTime\":\"x\"}" : "no");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // true means the converter reached GetTimeString under the given service path and took the
        // answer; a port where nothing listens gives false.
        Assert.Equal("true", await Post(browser, "cmd/checkwspath", new { Path = $"http://127.0.0.1:{port}/wService/wService3.DeviceService.svc" }));
        await served;
        Assert.Equal("false", await Post(browser, "cmd/checkwspath", new { Path = $"http://127.0.0.1:{ClosedPort()}/wService" }));

        var address = "127.0.0.1:" + ClosedPort();
        // An empty WebServicePath falls back to Settings.DEFAULTPATH, and in CUSTOM mode the IP
        // field becomes the cloud address; a fresh closed port keeps the converter away from any
        // real cloud.
        Assert.Equal("true", await Post(browser, "wi/data/savesettings",
            new { WebServicePath = "", WebServiceHttps = false, DeviceServiceGateway = true, Mode = (int)ConnectionMode.CUSTOM, IP = address }));
        Assert.Equal(address, Settings.Instance.WebServiceAddress);
        Assert.Equal(Settings.DEFAULTPATH, Settings.Instance.WebServicePath);
    }

    [Fact]
    public async Task Pairing_ReportsStatusAndTakesTokens()
    {
        var browser = await LoggedIn();
        var status = await GetJson(browser, "wi/pair/getstatus");
        Assert.Equal((int)ConnectionMode.CUSTOM, status["mode"]?.GetValue<int>());
        // The reported address is the one in Settings, where nothing answers, so the converter is
        // neither connected nor pending.
        Assert.Equal(Settings.Instance.WebServiceAddress, status["address"]?.GetValue<string>());
        Assert.False(status["connected"]?.GetValue<bool>());
        Assert.False(status["pending"]?.GetValue<bool>());

        Assert.Equal("true", await Post(browser, "wi/pair/trypair", new { Token = "1234" }));
        // pairing?t=1234 answers the JSON string Ok, while trypair with a token containing a
        // letter fails with 500.
        Assert.Equal("\"Ok\"", await browser.GetStringAsync("pairing?t=1234"));
        Assert.Equal(HttpStatusCode.InternalServerError, (await browser.PostAsync("wi/pair/trypair", Json(new { Token = "12a4" }))).StatusCode);
    }

    [Fact]
    public async Task Restart_AsksSupervisorToRestartTheConverter()
    {
        // The restart only reaches the supervisorctl shim, whose log line shows the program name
        // passed to it.
        Assert.Equal("\"Ok\"", await (await LoggedIn()).GetStringAsync("cmd/restart"));
        Assert.Contains("supervisorctl restart alleren", _host.Calls());
    }

    [Fact]
    public async Task Serial_IsSetAndRootPasswordChanged()
    {
        var browser = await LoggedIn();
        var serial = Settings.Instance.DeviceSerial;
        try
        {
            // setsn also runs passwd in the background, so the test waits for the shim's log line
            // before reading the serial back; the old serial is restored in finally.
            Assert.Equal("true", await browser.GetStringAsync("cmd/setsn?sn=12345678"));
            await Until(() => _host.Calls().Contains("passwd"));
            Assert.Equal("12345678", await browser.GetStringAsync("cmd/getsn"));
        }
        finally
        {
            Settings.Instance.DeviceSerial = serial;
        }
    }

    [Fact]
    public async Task MeasurePointLimit_IsSet()
    {
        var browser = await LoggedIn();
        // The limit goes in the query and is read back as plain text.
        Assert.Equal("true", await browser.GetStringAsync("cmd/setmpl?mpl=25"));
        Assert.Equal("25", await browser.GetStringAsync("cmd/getmpl"));
    }

    [Fact]
    public async Task Update_RunsThePackagesScript()
    {
        // A unique marker path, so this run's script output can't be confused with another's.
        var marker = Path.Combine(Path.GetTempPath(), $"alleren-update-{Guid.NewGuid():N}");
        using var package = new MemoryStream();
        // The upload is a password-protected zip holding update.sh, which writes the marker when
        // it runs.
        using (var zip = new Ionic.Zip.ZipFile())
        {
            zip.Password = "<update-package-password>";
            zip.AddEntry("update.sh", $"echo updated > {marker}\n");
            zip.Save(package);
        }
        var form = new MultipartFormDataContent { { new ByteArrayContent(package.ToArray()), "file", "update.zip" } };

        // The marker is polled, because the script may finish after the upload has been answered.
        var response = await (await LoggedIn()).PostAsync("wi/update/upload", form);

        Assert.Equal("true", await response.Content.ReadAsStringAsync());
        await Until(() => File.Exists(marker));
        File.Delete(marker);
    }

    [Fact]
    public async Task Certificate_IsStoredForTheSystem()
    {
        // The system CA folder is written for real, and existed records whether the test may
        // remove that folder afterwards.
        const string folder = "/usr/share/ca-certificates/alleren";
        var existed = Directory.Exists(folder);
        var name = $"hstart-{Guid.NewGuid():N}";
        // The upload is named .pem and must be stored under the same name with .crt; its body is
        // only the PEM header line.
        var form = new MultipartFormDataContent { { new StringContent("-----BEGIN CERTIFICATE-----\n"), "file", name + ".pem" } };
        try
        {
            var response = await (await LoggedIn()).PostAsync("wi/update/uploadcertificate", form);
            Assert.Equal("true", await response.Content.ReadAsStringAsync());
            await Until(() => File.Exists(Path.Combine(folder, name + ".crt")));
        }
        finally
        {
            File.Delete(Path.Combine(folder, name + ".crt"));
            // The folder is removed only if this test created it, and the non-recursive
            // Directory.Delete succeeds only while the folder is empty.
            if (!existed && Directory.Exists(folder))
            {
                Directory.Delete(folder);
            }
        }
    }

    [Fact]
    public void Certificate_TrustScriptShipsBesideTheConverter()
    {
        // The trust script must sit in the converter's build output and call
        // update-ca-certificates.
        Assert.Contains("update-ca-certificates", File.ReadAllText(Path.Combine(ConverterOutDir, "updateca.sh")));
    }

    [Fact]
    public async Task Diagnostics_ServeTheLogsBesideTheBinary()
    {
        var browser = await LoggedIn();
        foreach (var stream in new[] { "stdout", "stderr" })
        {
            // Each log is written next to the binary, which the in-process host shares, and
            // removed in finally.
            var file = Path.Combine(AppContext.BaseDirectory, $"alleren-{stream}.log");
            File.WriteAllText(file, $"{stream} line");
            try
            {
                Assert.Equal($"{stream} line", await browser.GetStringAsync("dbg/" + stream));
            }
            finally
            {
                File.Delete(file);
            }
        }
        // dbg/rf must come as an attachment named rf.log whose body parses as JSON; the parsed
        // document is disposed at once.
        var rf = await browser.GetAsync("dbg/rf");
        Assert.Equal("rf.log", rf.Content.Headers.ContentDisposition?.FileName);
        JsonDocument.Parse(await rf.Content.ReadAsStringAsync()).Dispose();
    }

    [Fact]
    public async Task Modbus_ConfigIsSavedListedExportedImportedAndDeleted()
    {
        var browser = await LoggedIn();
        // A random five-digit suffix keeps the name clear of configs left by other runs.
        var name = $"hstart{Random.Shared.Next(10000, 99999)}";
        // The same register item serves as both the device entry and the measure point.
        var item = new { ModbusCommand = 4, Address = 3, Length = 2, DataType = 8 };
        Assert.Equal("Ok", await Post(browser, "wi/modbus/postsavemodbusconfig",
            new { OldName = "", FileName = name, DeviceName = item, Measurepoints = new[] { new { MeasurepointTyp = 0, Comment = "input", Modbus = item } } }));

        Assert.Contains(name, (await GetJson(browser, "wi/modbus/getmodusdevices")).AsArray().Select(n => n.GetValue<string>()));
        var config = JsonNode.Parse(await Post(browser, "wi/modbus/postmodbusconfig", new { Name = name }));
        Assert.Equal("input", config["measurepoints"]?[0]?["comment"]?.GetValue<string>());
        Assert.NotEmpty((await GetJson(browser, "wi/modbus/getmeasurepointtypes")).AsArray());

        // Export sends the stored JSON as an attachment named after the config, with .config
        // appended.
        var exported = await browser.GetAsync("wi/modbus/export?name=" + name);
        Assert.Equal(name + ".config", exported.Content.Headers.ContentDisposition?.FileName);
        var copy = JsonNode.Parse(await exported.Content.ReadAsStringAsync());
        // Renaming the exported copy through its FileName makes the import store a second config,
        // so both the listing and the deletion can be checked twice.
        copy["FileName"] = name + "copy";
        var form = new MultipartFormDataContent { { new StringContent(copy.ToJsonString()), "file", "copy.config" } };
        Assert.Equal("Ok", await (await browser.PostAsync("wi/modbus/import", form)).Content.ReadAsStringAsync());

        // deletedevice takes the bare name as a JSON string body.
        Assert.Equal("true", await Post(browser, "wi/modbus/deletedevice", name));
        Assert.Equal("true", await Post(browser, "wi/modbus/deletedevice", name + "copy"));
        var names = (await GetJson(browser, "wi/modbus/getmodusdevices")).AsArray().Select(n => n.GetValue<string>());
        Assert.DoesNotContain(name, names);
        Assert.DoesNotContain(name + "copy", names);
    }

    [Theory]
    [InlineData("../alleren")]
    [InlineData("..")]
    public async Task Modbus_NamesMustBePlainFileNames(string name)
    {
        // No login is used. For these names, delete and load answer 400, save returns its error
        // text and export reports File not found.
        var browser = Browser();
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("wi/modbus/deletedevice", Json(name))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("wi/modbus/postmodbusconfig", Json(new { Name = name }))).StatusCode);
        Assert.Equal("Error while saving data", await Post(browser, "wi/modbus/postsavemodbusconfig", new { OldName = "", FileName = name }));
        // The name is escaped into the query, so its slash and dots reach the endpoint as given.
        Assert.Equal("File not found", await browser.GetStringAsync("wi/modbus/export?name=" + Uri.EscapeDataString(name)));
    }

    [Fact]
    public async Task ModbusTest_ReadsAndWritesALiveDevice()
    {
        // Port 0 lets the system pick the device's port, which is read back for the requests.
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        var address = "127.0.0.1:" + ((IPEndPoint)device.LocalEndpoint).Port;
        using var stop = new CancellationTokenSource();
        var served = Task.Run(async () =>
        {
            // A Modbus TCP device: input and holding registers all hold 300, a coil write is echoed.
            try
            {
                while (true)
                {
                    using var client = await device.AcceptTcpClientAsync(stop.Token);
                    var stream = client.GetStream();
                    // Every request is read as 12 bytes: the 7-byte Modbus TCP header, the
                    // function code, a two-byte start address and a two-byte quantity or value.
                    var request = new byte[12];
                    try
                    {
                        await stream.ReadExactlyAsync(request, stop.Token);
                    }
                    catch (EndOfStreamException)
                    {
                        // A connection closed before 12 bytes arrive is skipped, and the next one
                        // is accepted.
                        continue;
                    }
                    // The quantity in bytes 10 and 11 sizes the reply; the length field counts
                    // unit id, function code, byte count and 2 bytes per register, so one register
                    // gives 5.
                    var count = request[10] << 8 | request[11];
                    var answer = new List<byte> { request[0], request[1], 0, 0, 0, (byte)(3 + 2 * count), request[6], request[7], (byte)(2 * count) };
                    // 0x01 0x2C is 300, the value every register reports.
                    for (var i = 0; i < count; i++) answer.AddRange(new byte[] { 0x01, 0x2C });
                    // For function 5, write single coil, the reply is the request echoed, as
                    // Modbus defines; bytes 10 and 11 then hold the coil value, and the answer
                    // built from them goes unused.
                    await stream.WriteAsync(request[7] == 5 ? request : answer.ToArray(), stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
        var browser = await LoggedIn();

        Assert.Equal("true", await Post(browser, "wi/modbus/posttestconnection", address));
        Assert.Equal("false", await Post(browser, "wi/modbus/posttestconnection", "127.0.0.1:" + ClosedPort()));
        var measurement = JsonNode.Parse(await Post(browser, "wi/modbus/posttestmeasurement",
            new { MeasurepointTyp = 0, Modbus = new { ModbusCommand = 4, Address = 40, Length = 1, DataType = 4 }, IpAddress = address }));
        // Reading one input register returns the device's 300 as the measured value.
        Assert.Equal(300f, measurement["value"]?.GetValue<float>());
        var write = JsonNode.Parse(await Post(browser, "wi/modbus/postmodbusdata", new { ModbusCommand = 5, Address = 1, DataType = 1, Data = "1", IpAddress = address }));
        Assert.Equal("Write command successful!", write["result"]?.GetValue<string>());

        // Cancelling ends the pending accept with OperationCanceledException, which finishes the
        // loop before the listener stops.
        stop.Cancel();
        await served;
        device.Stop();
    }

    [Fact]
    public async Task ModbusTest_ReadingACoilThatIsOnShowsItsValue()
    {
        var device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        var served = Task.Run(async () =>
        {
            // A Modbus TCP device whose coils are all on.
            using var client = await device.AcceptTcpClientAsync();
            var request = new byte[12];
            await client.GetStream().ReadExactlyAsync(request);
            // A reply with length 4, function 1, byte count 1 and data byte 1 has its first coil
            // set, which the converter shows as 1.
            await client.GetStream().WriteAsync(new byte[] { request[0], request[1], 0, 0, 0, 4, request[6], 1, 1, 1 });
        });
        var read = JsonNode.Parse(await Post(await LoggedIn(), "wi/modbus/postmodbusdata",
            new { ModbusCommand = 1, Address = 1, DataType = 1, IpAddress = "127.0.0.1:" + ((IPEndPoint)device.LocalEndpoint).Port }));
        await served;
        device.Stop();
        Assert.Equal("1", read["result"]?.GetValue<string>());
    }

    [Fact]
    public async Task Gateway_TakesDeviceServiceCallsAndRefusesWhileNotPaired()
    {
        var browser = Browser();
        // Both device-service prefixes are passed on to the cloud, which sits on a port where
        // nothing listens, so they answer 502; an unknown prefix gets 404.
        Assert.Equal(HttpStatusCode.BadGateway, (await browser.GetAsync("wService/wService3.DeviceService.svc/GetTime")).StatusCode);
        Assert.Equal(HttpStatusCode.BadGateway, (await browser.PostAsync("rmsService/DeviceService.svc/Ping", Json(1))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("Service/DeviceService.svc/GetTime")).StatusCode);
    }
}
