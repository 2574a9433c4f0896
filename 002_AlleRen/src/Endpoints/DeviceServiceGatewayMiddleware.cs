/*
 * Forwards HTTP requests whose path contains /wService/ or /rmsService/ to a configured HTTPS web
 * service, and relays the status code and body back to the caller.
 * MapDeviceServiceGatewayMiddleware registers the gateway branch once. Each matching request is
 * checked against two enable conditions, rebuilt as an HttpRequestMessage, sent through the client
 * from WebServiceHttpClient, and then counted. Static dictionaries shared by the whole process
 * count processed requests per endpoint and per source address, and rejected requests per reason,
 * all guarded by one semaphore. After each forwarded request, LogStatsProcessed writes these
 * counts to the log and resets them once at least five minutes have passed.
 */
namespace AlleRen.Endpoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;

    using AlleRen.Controller;
    using AlleRen.Model;
    using AlleRen.Tools;

    public static class DeviceServiceGatewayMiddleware
    {
        /// <summary>
        /// Port set on every target URI, which replaces any port given in the configured address;
        /// only code in this assembly can set it, and it defaults to 443.
        /// </summary>
        public static int TargetEndpointHttpsPort { get; internal set; } = 443;

        /// <summary>
        /// Minimum time between two stats log entries, compared against _CounterWatch.
        /// </summary>
        private const Double LogIntervalMinutes = 5;

        /// <summary>
        /// One lock guards all three counter dictionaries, because Dictionary is not safe with
        /// concurrent writers; an initial and maximum count of 1 makes it a mutex that can be
        /// awaited.
        /// </summary>
        private static readonly SemaphoreSlim _StatsSemaphore = new SemaphoreSlim(1, 1);
        private static readonly Dictionary<string, int> _ProcessedCounterByEndpoint = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _ProcessedCounterBySourceIpAddr = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _IgnoredCounterByReason = new Dictionary<string, int>();
        /// <summary>
        /// Measures the time since the last stats log entry; it starts when the type is initialized
        /// and is restarted on each flush.
        /// </summary>
        private static readonly Stopwatch _CounterWatch = Stopwatch.StartNew();

        public static void MapDeviceServiceGatewayMiddleware(this IApplicationBuilder app)
        {
            // The predicate is case-insensitive and matches the marker anywhere in the path; a
            // null path value counts as no match, so such requests continue down the normal
            // pipeline.
            app.MapWhen(ctx =>
                (ctx.Request.Path.Value?.Contains("/wService/", StringComparison.OrdinalIgnoreCase) ?? false)
                || (ctx.Request.Path.Value?.Contains("/rmsService/", StringComparison.OrdinalIgnoreCase) ?? false),
                gatewayApp =>
                {
                    // Run makes this branch terminal, so matching requests never reach later
                    // middleware.
                    gatewayApp.Run(async sourceCtx =>
                    {
                        if (!Settings.Instance.DeviceServiceGateway)
                        {
                            // Each rejection answers 502 with no body and is counted by its reason
                            // text.
                            sourceCtx.Response.StatusCode = StatusCodes.Status502BadGateway;
                            sourceCtx.Response.Body.Close();
                            await UpdateStatsIgnored($"Gateway feature disabled");
                            return;
                        }

                        var controller = sourceCtx.RequestServices.GetRequiredService<MainController>();

                        if (!controller.WebServiceIsEnabled())
                        {
                            sourceCtx.Response.StatusCode = StatusCodes.Status502BadGateway;
                            sourceCtx.Response.Body.Close();
                            await UpdateStatsIgnored($"Converter not connected / paired to RMS");
                            return;
                        }

                        var httpClientProvider = sourceCtx.RequestServices.GetRequiredService<WebServiceHttpClient>();
                        var httpClient = httpClientProvider.GetClient();

                        // Extract the target endpoint from the URL
                        var targetEndpoint = sourceCtx.Request.Path.Value?
                            .Contains("/wService/", StringComparison.OrdinalIgnoreCase) ?? false
                                ? sourceCtx.Request.Path.Value![("/wService/".Length)..]
                                : sourceCtx.Request.Path.Value![("/rmsService/".Length)..];

                        // Handle the wService3.DeviceService.svc webservice endpoint URL
                        // in the converter configuration
                        var webServicePath = Settings.Instance.WebServicePath
                            .Replace("wService3.DeviceService.svc", string.Empty);

                        // Create the target URL
                        // (don't use UriBuilder here because we don't want to decode user info)
                        var baseUrl = $"https://" + string.Join("/", new[]
                        {
                            Settings.Instance.WebServiceAddress,
                            webServicePath,
                            targetEndpoint
                        }.Select(part => part.Trim().Trim('/')).Where(part => !string.IsNullOrWhiteSpace(part)));

                        // Create the HTTP request message based on the source request
                        var targetRequest = new HttpRequestMessage
                        {
                            Method = HttpMethod.Parse(sourceCtx.Request.Method),
                            RequestUri = new UriBuilder(baseUrl)
                            {
                                Port = TargetEndpointHttpsPort,
                                Query = sourceCtx.Request.QueryString.Value ?? string.Empty
                            }.Uri
                        };

                        // Forward a request body only for POST requests
                        if (targetRequest.Method == HttpMethod.Post)
                        {
                            // The source body stream is passed on without buffering, so it is read
                            // only when SendAsync transmits the request; other methods send no
                            // body.
                            targetRequest.Content = new StreamContent(sourceCtx.Request.Body);
                        }

                        // Copy the source request headers (host and encoding are set per target connection)
                        foreach (var header in sourceCtx.Request.Headers)
                        {
                            if (string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(header.Key, "Accept-Encoding", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Headers that the request collection rejects, such as content
                            // headers, are tried on the content instead; when there is no content
                            // (any method other than POST), the null-conditional drops them.
                            if (!targetRequest.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                            {
                                targetRequest.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                            }
                        }

                        // Send the request to the WebService endpoint
                        var response = await httpClient.SendAsync(targetRequest);

                        // Set the status code from the response
                        sourceCtx.Response.StatusCode = (int)response.StatusCode;

                        // Copy the response content to the origin response
                        await response.Content.CopyToAsync(sourceCtx.Response.Body);
                        // Counting happens only after the body copy completes; if SendAsync or the
                        // copy throws, the exception leaves the handler and nothing is counted. A
                        // missing remote address is counted under "?".
                        await UpdateStatsProcessed(
                            targetEndpoint,
                            sourceCtx.Connection.RemoteIpAddress?.ToString() ?? "?");
                        // Stats are flushed only from here, so counts of ignored requests reach
                        // the log only when a later request is forwarded.
                        await LogStatsProcessed();
                    });
                });
        }

        /// <summary>
        /// Takes the shared lock, waiting if it is held, and increments both processed counters
        /// together, so a flush never sees one without the other.
        /// </summary>
        private static async Task UpdateStatsProcessed(string endpoint, string origAddr)
        {
            await _StatsSemaphore.WaitAsync();

            try
            {
                IncrementCounterDict(_ProcessedCounterByEndpoint, endpoint);
                IncrementCounterDict(_ProcessedCounterBySourceIpAddr, origAddr);
            }
            finally
            {
                _StatsSemaphore.Release();
            }
        }

        /// <summary>
        /// Uses the same locking as UpdateStatsProcessed; callers pass fixed reason strings, so
        /// this dictionary ends up with at most two keys.
        /// </summary>
        private static async Task UpdateStatsIgnored(string reason)
        {
            await _StatsSemaphore.WaitAsync();

            try
            {
                IncrementCounterDict(_IgnoredCounterByReason, reason);
            }
            finally
            {
                _StatsSemaphore.Release();
            }
        }

        /// <summary>
        /// The caller must hold _StatsSemaphore. A new key starts at 1; an existing key, including
        /// one a flush reset to 0, is incremented.
        /// </summary>
        private static void IncrementCounterDict<TKey>(Dictionary<TKey, int> dict, TKey key)
        {
            if (!dict.ContainsKey(key))
            {
                dict[key] = 1;
            }
            else
            {
                dict[key]++;
            }
        }

        /// <summary>
        /// Writes one log entry with every non-zero counter and resets those counters, at most once
        /// per interval across all threads.
        /// </summary>
        private static async Task LogStatsProcessed()
        {
            // Using a check outside the lock to reduce lock contention overall since
            // most of the time we won't need a second check. The actual check check
            // within the lock ensures that only one thread can put stats data
            // to the device log:
            if (_CounterWatch.Elapsed.TotalMinutes < LogIntervalMinutes)
            {
                return;
            }

            // WaitAsync(0) returns false at once if the lock is held, so a busy lock skips this
            // flush instead of delaying the response; the next forwarded request tries again.
            if (!await _StatsSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                // Checked again under the lock, because another thread may have flushed and
                // restarted the watch between the first check and taking the lock.
                if (_CounterWatch.Elapsed.TotalMinutes < LogIntervalMinutes)
                {
                    return;
                }

                var elapsed = _CounterWatch.Elapsed;
                // Restarted before the counters are read, while elapsed keeps the length of the
                // period being reported.
                _CounterWatch.Restart();
                var ignLines = new List<string>();
                var procLines = new List<string>();
                // ToList copies the entries, so values can be written back as 0 during the loop.
                // Keys stay in the dictionary at zero and are skipped by later flushes until they
                // are counted again.
                foreach (var itm in _IgnoredCounterByReason.ToList())
                {
                    if (itm.Value != 0)
                    {
                        ignLines.Add($"{itm.Key}: {itm.Value}");
                        _IgnoredCounterByReason[itm.Key] = 0;
                    }
                }

                foreach (var itm in _ProcessedCounterByEndpoint.ToList())
                {
                    if (itm.Value != 0)
                    {
                        procLines.Add($"To endpoint '{itm.Key}': {itm.Value}");
                        _ProcessedCounterByEndpoint[itm.Key] = 0;
                    }
                }

                foreach (var itm in _ProcessedCounterBySourceIpAddr.ToList())
                {
                    if (itm.Value != 0)
                    {
                        procLines.Add($"For source IP '{itm.Key}': {itm.Value}");
                        _ProcessedCounterBySourceIpAddr[itm.Key] = 0;
                    }
                }

                // If nothing was counted since the last flush, no entry is written, though the
                // watch was already restarted above.
                if (ignLines.Count + procLines.Count == 0)
                {
                    return;
                }

                // Section headers get six tabs and entries seven, which indents the block under
                // the first log line.
                var sb = new StringBuilder();

                if (ignLines.Count > 0)
                {
                    sb.Append("\t\t\t\t\t\t").AppendLine("Ingored:");
                    foreach (var line in ignLines)
                    {
                        sb.Append("\t\t\t\t\t\t").Append("\t").AppendLine(line);
                    }
                }

                if (procLines.Count > 0)
                {
                    sb.Append("\t\t\t\t\t\t").AppendLine("Processed:");
                    foreach (var line in procLines)
                    {
                        sb.Append("\t\t\t\t\t\t").Append("\t").AppendLine(line);
                    }
                }

                // Minutes are rounded to whole numbers, so an elapsed time of 7.6 minutes is
                // reported as 8.
                CLog.Instance.Write(
                    $"Stats for the last {Math.Round(elapsed.TotalMinutes,0)} minutes:{Environment.NewLine}{sb.ToString()}",
                    nameof(DeviceServiceGatewayMiddleware));
            }
            finally
            {
                // Runs on every path after the lock was taken, including the early returns inside
                // the try.
                _StatsSemaphore.Release();
            }
        }
    }
}
