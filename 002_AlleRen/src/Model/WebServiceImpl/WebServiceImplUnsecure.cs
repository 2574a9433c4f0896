/*
 * Sends the same device commands as plain binary HTTP bodies with no encryption. Each method
 * writes its body into a MemoryStream, CreateRequestMessage targets the configured path unchanged,
 * and the request is sent synchronously. Every call takes its timeout from ResponseCommand's
 * TimeoutMiliseconds, whatever command is sent. Only CmdRequestMonitoringConfig catches
 * HttpRequestException, logging it and returning an empty list; every other method lets errors
 * propagate. The two update methods use the chunked endpoints and log the server time carried in
 * their 6-byte answers.
 */
using AlleRen.Model.WebService;
using AlleRen.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using wDevicePortable.PlattformImplementations.OSImpl;

namespace AlleRen.Model.WebServiceImpl
{
    public class WebServiceImplUnsecure : BaseWebServiceImpl
    {
        private readonly Func<HttpClient> _httpClientFactory;

        private static string LOG_CAT => "WebServiceUnsec";

        public WebServiceImplUnsecure(Func<HttpClient> httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public override DateTime CmdGetTime()
        {
            // GetTime sends an empty body; Stream.Null accepts the position reset in
            // CreateRequestMessage.
            HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.GetTime, Stream.Null);
            using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
            {
                HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                response.EnsureSuccessStatusCode();
                using (Stream rstm = response.Content.ReadAsStream())
                {
                    // Here the answer must be exactly 4 bytes, which ReadDateTime turns into the
                    // time; there is no millisecond part as in the encrypted form.
                    if (rstm.Length != 4)
                        throw new HttpRequestException("Invalid GetTime answer");

                    return rstm.ReadDateTime();
                }
            }
        }

        public override RequestCommand CmdRequestCommand(byte devType, uint lastCmdId, bool initFlag)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Settings.Instance.DeviceSerial);
                ms.Write(devType);
                // Bit 0x80 of the flag byte marks the initial request; the other bytes match the
                // encrypted variant's body.
                ms.Write((byte)((initFlag) ? 0x80 : 0x00));
                ms.Write((ushort)0);
                ms.Write(lastCmdId);
                ms.Write((byte)60); //Timeout
                ms.Write((byte)3); //Timeout RetryDelay

                HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.RequestCommands, ms);
                using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
                {
                    HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();
                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        using (MemoryStream rms = new())
                        {
                            // The whole answer is buffered into memory before
                            // ParseRequestCommandAnswer sees it.
                            rstm.CopyTo(rms);
                            return ParseRequestCommandAnswer(devType, rms.ToArray());
                        }
                    }
                }
            }
        }

        public override List<MonitoringConfig> CmdRequestMonitoringConfig()
        {
            // Starting with an empty list means a caught HTTP failure returns an empty list rather
            // than null.
            List<MonitoringConfig> configs = new();

            using MemoryStream ms = new();
            ms.Write(Settings.Instance.DeviceSerial);
            HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.RequestMonitoringConfig, ms);
            try
            {
                using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
                {
                    HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();
                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        using (MemoryStream rms = new())
                        {
                            rstm.CopyTo(rms);
                            configs = XMLSerialization.XMLDeSerialize<List<MonitoringConfig>>(true, rms.ToArray());
                        }
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is caught here. A timeout cancellation or an XML
                // deserialization error still propagates to the caller.
                CLog.Instance.Write($"Communication problem with web server: {ex.StatusCode} ({ex.Message})", LOG_CAT);
            }
            return configs;
        }

        public override void CmdUpdateCollector(List<DeviceUpdateCollectorData> queue)
        {
            // This stream is not in a using block because it serves as the request body below and
            // its Length is logged after the answer arrives.
            MemoryStream ms = new();
            {
                // Unlike the encrypted variant, the serial is written into the body, since no
                // envelope carries it.
                ms.Write(Settings.Instance.DeviceSerial);
                foreach (DeviceUpdateCollectorData item in queue)
                {
                    byte[] itemData = ConvertUpdateDataToByteArray(item);
                    ms.Write((ushort)itemData.Length);
                    ms.Write(itemData);
                }
                //ms je odtud nahore jako data pro hlavni request
            }

            HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.UpdateCollectorChunked, ms);
            using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
            {
                HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                response.EnsureSuccessStatusCode();
                using (Stream rstm = response.Content.ReadAsStream())
                {
                    using (MemoryStream rms = new())
                    {
                        rstm.CopyTo(rms);
                        byte[] answerPayload = rms.ToArray();
                        // The answer is a uint of seconds plus a ushort of milliseconds; any other
                        // length is treated as a failed exchange.
                        if (answerPayload.Length != 6)
                            throw new HttpRequestException("Invalid UpdateCollectorChunked answer");

                        uint seconds = BitConverter.ToUInt32(answerPayload, 0);
                        ushort miliseconds = BitConverter.ToUInt16(answerPayload, 4);

                        DateTime server_time = DateTimeExtensions.FromUInt(seconds).AddMilliseconds(miliseconds);
                        // ms.Length is the size of the body that was sent, serial included.
                        CLog.Instance.Write($"{queue.Count} devices updated [{ms.Length} bytes] [Server: {server_time:HH:mm:ss}]", LOG_CAT);
                    }
                }
            }
        }

        public override void CmdUpdateGateway(List<DeviceUpdateRFData> queue)
        {
            using (MemoryStream ms = new())
            {
                ms.Write(Settings.Instance.DeviceSerial);
                // A constant byte 1 follows the serial, and each item gets a one-byte length
                // prefix, as in the encrypted form.
                ms.Write((byte)1);
                foreach (DeviceUpdateRFData item in queue)
                {
                    byte[] itemData = ConvertRFUpdateDataToByteArray(item);
                    ms.Write((byte)itemData.Length);
                    ms.Write(itemData);
                }
                //ms je odtud nahore jako data pro hlavni request

                HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.UpdateGatewayChunked2, ms);
                using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
                {
                    HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();
                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        using (MemoryStream rms = new())
                        {
                            rstm.CopyTo(rms);
                            byte[] answerPayload = rms.ToArray();
                            if (answerPayload.Length != 6)
                                throw new HttpRequestException("Invalid UpdateGatewayChunked2 answer");

                            uint seconds = BitConverter.ToUInt32(answerPayload, 0);
                            short miliseconds = BitConverter.ToInt16(answerPayload, 4);

                            DateTime server_time = DateTimeExtensions.FromUInt(seconds).AddMilliseconds(miliseconds);
                            CLog.Instance.Write($"{queue.Count} RF devices updated [{ms.Length} bytes] [Server: {server_time:HH:mm:ss}]", LOG_CAT);
                        }
                    }
                }
            }
        }

        public override void CmdResponseCommand(uint cmdId, WebServiceCommand.ResponseStatus status, byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(cmdId);
                ms.Write((byte)status);
                ms.Write(data);

                HttpRequestMessage request = CreateRequestMessage(WebServiceCommand.ResponseCommand, ms);
                using (CancellationTokenSource cts = new(WebServiceCommand.ResponseCommand.TimeoutMiliseconds))
                {
                    HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();
                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        // The answer is drained into the request stream and never read.
                        rstm.CopyTo(ms);
                    }
                }
            }
        }


        private static HttpRequestMessage CreateRequestMessage(WebServiceCommand cmd, Stream data)
        {
            string url = string.Format("{3}://{0}/{1}/{2}", Settings.Instance.WebServiceAddress.Trim('/'), Settings.Instance.WebServicePath.Trim('/'), cmd.Command, Settings.Instance.WebServiceScheme);
            if (cmd.Method == HttpMethod.Get)
            {
                // The tick-count query makes each GET URL distinct.
                url += $"?rnd={Environment.TickCount}";
            }

            // Rewinding is needed because the body was just written and its position sits at the
            // end; without it, nothing would be sent.
            data.Position = 0;
            var msg = new HttpRequestMessage(cmd.Method, new Uri(url))
            {
                Content = new StreamContent(data),
            };
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return msg;
        }
    }
}
