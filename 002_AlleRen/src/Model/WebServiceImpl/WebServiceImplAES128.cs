/*
 * Sends the device web-service commands inside an AES-encrypted binary envelope. Each command
 * writes its fields into a payload. CreateFormat1Request adds the encrypted header (serial, RPC),
 * appends a CRC16 and encrypts the result. TranceiveEncoded or SendEncoded then sends the clear
 * header plus ciphertext to the "DeviceServiceEnc" variant of the configured path. For commands
 * with an answer, the returned envelope is parsed into a ReqResp, and Decrypt must run before
 * ENC_Payload is read. Device id, serial, RPC and AES key all come from Settings.Instance.
 */
using AlleRen.Model.WebService;
using AlleRen.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using wDevicePortable.PortDriver;

namespace AlleRen.Model.WebServiceImpl
{
    public class WebServiceImplAES128 : BaseWebServiceImpl
    {
        /// <summary>
        /// The factory is invoked for every request, and the client it returns is not disposed
        /// here, so the factory owns the client's lifetime.
        /// </summary>
        private readonly Func<HttpClient> _httpClientFactory;

        private static string LOG_CAT => "WebServiceAES";

        public WebServiceImplAES128(Func<HttpClient> httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public override DateTime CmdGetTime()
        {
            // GetTime carries an empty payload, but the envelope still carries the serial, RPC and
            // CRC.
            ReqResp req = CreateFormat1Request([]);
            ReqResp resp = TranceiveEncoded(WebServiceCommand.GetTimePost, req);
            resp.Decrypt();
            byte[] answerPayload = resp.ENC_Payload;

            // The answer is 4 bytes of seconds followed by 2 bytes of milliseconds, both read with
            // BitConverter in machine byte order; e.g. seconds S and 250 ms give FromUInt(S) plus
            // 0.25 s.
            if (answerPayload.Length != 6)
                throw new HttpRequestException("Invalid GetTime answer");

            uint seconds = BitConverter.ToUInt32(answerPayload, 0);
            ushort miliseconds = BitConverter.ToUInt16(answerPayload, 4);

            return DateTimeExtensions.FromUInt(seconds).AddMilliseconds(miliseconds);
        }

        public override RequestCommand CmdRequestCommand(byte devType, uint lastCmdId, bool initFlag)
        {
            byte[] data = null;
            using (MemoryStream ms = new())
            {
                // Body layout: serial, device type, flag byte (0x80 when initFlag is set, else 0),
                // a zero ushort, the last command id, then the single bytes 60 and 3.
                ms.Write(Settings.Instance.DeviceSerial);
                ms.Write(devType);
                ms.Write((byte)((initFlag) ? 0x80 : 0x00));
                ms.Write((ushort)0);
                ms.Write(lastCmdId);
                ms.Write((byte)60); //Timeout
                ms.Write((byte)3); //Timeout RetryDelay
                data = ms.ToArray();
            }

            ReqResp req = CreateFormat1Request(data);
            ReqResp resp = TranceiveEncoded(WebServiceCommand.RequestCommands, req);
            resp.Decrypt();
            byte[] answerPayload = resp.ENC_Payload;
            return ParseRequestCommandAnswer(devType, answerPayload);
        }

        public override List<MonitoringConfig> CmdRequestMonitoringConfig()
        {
            byte[] data = null;
            using (MemoryStream ms = new())
            {
                ms.Write(Settings.Instance.DeviceSerial);
                data = ms.ToArray();
            }
            ReqResp req = CreateFormat1Request(data);
            ReqResp resp = TranceiveEncoded(WebServiceCommand.RequestMonitoringConfig, req);
            resp.Decrypt();
            byte[] answerPayload = resp.ENC_Payload;
            // The decrypted payload is XML and is deserialized directly into the monitoring
            // configuration list.
            return wDevicePortable.PlattformImplementations.OSImpl.XMLSerialization.XMLDeSerialize<List<MonitoringConfig>>(true, answerPayload);
        }

        public override void CmdUpdateCollector(List<DeviceUpdateCollectorData> queue)
        {
            byte[] data = null;
            using (MemoryStream ms = new())
            {
                // Each item is prefixed with its length as a ushort. No serial precedes the items
                // here, because the serial already travels in the encrypted header.
                foreach (DeviceUpdateCollectorData item in queue)
                {
                    byte[] itemData = ConvertUpdateDataToByteArray(item);
                    ms.Write((ushort)itemData.Length);
                    ms.Write(itemData);
                }
                data = ms.ToArray();
            }

            ReqResp req = CreateFormat1Request(data);
            // SendEncoded discards the answer, so the logged time is the local UTC clock, not the
            // server's.
            SendEncoded(WebServiceCommand.UpdateConverter, req);

            CLog.Instance.Write($"{queue.Count} devices updated [{data.Length} bytes] [Server: {DateTime.UtcNow:HH:mm:ss}]", LOG_CAT);
        }

        public override void CmdUpdateGateway(List<DeviceUpdateRFData> queue)
        {
            byte[] data = null;
            using (MemoryStream ms = new())
            {
                ms.Write(Settings.Instance.DeviceSerial);
                // A constant byte 1 follows the serial. Each item gets only a one-byte length
                // prefix, so the cast keeps just the low 8 bits of the length.
                ms.Write((byte)1);
                foreach (DeviceUpdateRFData item in queue)
                {
                    byte[] itemData = ConvertRFUpdateDataToByteArray(item);
                    ms.Write((byte)itemData.Length);
                    ms.Write(itemData);
                }
                data = ms.ToArray();
            }

            ReqResp req = CreateFormat1Request(data);
            SendEncoded(WebServiceCommand.UpdateGateway, req);

            CLog.Instance.Write($"{queue.Count} RF devices updated [{data.Length} bytes] [Server: {DateTime.UtcNow:HH:mm:ss}]", LOG_CAT);
        }

        public override void CmdResponseCommand(uint cmdId, WebServiceCommand.ResponseStatus status, byte[] cmddata)
        {
            byte[] data = null;
            using (MemoryStream ms = new())
            {
                ms.Write(cmdId);
                ms.Write((byte)status);
                // cmddata is appended without a length prefix, so its size is implied by the total
                // payload length.
                ms.Write(cmddata);
                data = ms.ToArray();
            }

            ReqResp req = CreateFormat1Request(data);

            SendEncoded(WebServiceCommand.ResponseCommand, req);
        }

        private static HttpRequestMessage CreateRequestMessage(WebServiceCommand cmd, Stream data)
        {
            // Replace rewrites every occurrence of "DeviceService" in the configured path, so a
            // path ending in DeviceService becomes DeviceServiceEnc.
            string webServicePath = Settings.Instance.WebServicePath.Replace("DeviceService", "DeviceServiceEnc");
            string url = string.Format("{3}://{0}/{1}/{2}", Settings.Instance.WebServiceAddress.Trim('/'), webServicePath.Trim('/'), cmd.Command, Settings.Instance.WebServiceScheme);

            if (cmd.Method == HttpMethod.Get)
            {
                // GET requests get the current tick count as a query value, so repeated calls use
                // different URLs.
                url += $"?rnd={Environment.TickCount}";
            }

            // The writers leave the stream at its end; without rewinding, StreamContent would send
            // an empty body.
            data.Position = 0;
            var msg = new HttpRequestMessage(cmd.Method, new Uri(url))
            {
                Content = new StreamContent(data),
            };
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return msg;
        }

        private static ReqResp CreateFormat1Request(byte[] data)
        {
            // Both the clear and encrypted headers use format 1 with header length 8. Encrypt runs
            // immediately, so the returned object already holds CT_IV and ENC_Data.
            ReqResp request = new()
            {
                CT_Format = 1,
                CT_HeaderLength = 8,
                CT_DeviceId = Settings.Instance.DeviceId,

                ENC_Format = 1,
                ENC_HeaderLength = 8,
                ENC_Serial = Settings.Instance.DeviceSerial,
                ENC_RPC = Settings.Instance.RPC,

                ENC_Payload = data,
            };
            request.Encrypt();
            return request;
        }

        private ReqResp TranceiveEncoded(WebServiceCommand cmd, ReqResp req)
        {
            using (MemoryStream ms = new())
            {
                // Wire layout: format byte, header length byte, device id, the 4-byte IV in clear
                // text, then the ciphertext.
                ms.Write(req.CT_Format);
                ms.Write(req.CT_HeaderLength);
                ms.Write(req.CT_DeviceId);
                ms.Write(req.CT_IV);
                ms.Write(req.ENC_Data);

                HttpRequestMessage request = CreateRequestMessage(cmd, ms);

                // The token source cancels after the command's own timeout, which aborts the
                // synchronous Send.
                using (CancellationTokenSource cts = new(cmd.TimeoutMiliseconds))
                {
                    HttpResponseMessage response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();

                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        // The answer header is read in the same order as the request header, and
                        // ENC_Data takes every byte after it. Decrypt is left to the caller.
                        return new ReqResp
                        {
                            CT_Format = rstm.ReadBYTE(),
                            CT_HeaderLength = rstm.ReadBYTE(),
                            CT_DeviceId = rstm.ReadUInt(),
                            CT_IV = rstm.ReadByteArray(4),
                            ENC_Data = rstm.ReadByteArray(rstm.Length - rstm.Position),
                        };
                    }
                }
            }
        }

        private void SendEncoded(WebServiceCommand cmd, ReqResp req)
        {
            using (MemoryStream ms = new())
            {
                ms.Write(req.CT_Format);
                ms.Write(req.CT_HeaderLength);
                ms.Write(req.CT_DeviceId);
                ms.Write(req.CT_IV);
                ms.Write(req.ENC_Data);

                HttpRequestMessage request = CreateRequestMessage(cmd, ms);

                using (CancellationTokenSource cts = new(cmd.TimeoutMiliseconds))
                {
                    var response = _httpClientFactory.Invoke().Send(request, cts.Token);
                    response.EnsureSuccessStatusCode();
                    using (Stream rstm = response.Content.ReadAsStream())
                    {
                        // The answer body is copied into the already-sent request stream only to
                        // consume it; the copied content is never read.
                        rstm.CopyTo(ms);
                    }
                }
            }
        }

        /// <summary>
        /// Carries one message in both forms: the CT_ fields form the clear-text header sent on the
        /// wire, and the ENC_ fields are the plaintext sealed inside ENC_Data. Encrypt fills CT_IV
        /// and ENC_Data from the ENC_ fields, and Decrypt does the reverse.
        /// </summary>
        private class ReqResp
        {
            public byte CT_Format { get; set; }
            public byte CT_HeaderLength { get; set; }
            public uint CT_DeviceId { get; set; }
            public byte[] CT_IV { get; set; }
            public byte[] ENC_Data { get; set; }

            public byte ENC_Format { get; set; }
            public byte ENC_HeaderLength { get; set; }
            public uint ENC_Serial { get; set; }
            public uint ENC_RPC { get; set; }

            public byte[] ENC_Payload { get; set; }

            public ushort ENC_CRC16 { get; set; }

            public void Encrypt()
            {
                // Each message gets a fresh random 4-byte IV, which is expanded to the 16 bytes
                // AES needs. The short form travels in clear, so the receiver can rebuild the same
                // 16-byte IV.
                CT_IV = AES128.RandomCreate4ByteIV();
                byte[] iv = AES128.IV4ByteToIV16Byte(CT_IV);
                byte[] data = null;

                using (MemoryStream ms = new())
                {
                    ms.Write(ENC_Format);
                    ms.Write(ENC_HeaderLength);
                    ms.Write(ENC_Serial);
                    ms.Write(ENC_RPC);
                    ms.Write(ENC_Payload);
                    data = ms.ToArray();
                }

                using (MemoryStream ms = new())
                {
                    ms.Write(data);
                    // The CRC16 over the encrypted header plus payload is appended before
                    // encryption, and Decrypt checks it after decryption.
                    ms.Write(CRC16.CalcCRC16(data));
                    data = ms.ToArray();
                }

                ENC_Data = AES128.Encrypt(Settings.Instance.AESKey, iv, data);
            }

            public void Decrypt()
            {
                // A zero clear-text header length marks the answer as unusable, so it is rejected
                // before any decryption is attempted.
                if (CT_HeaderLength == 0)
                    throw new CryptographicException("Clear text header length == 0");

                byte[] iv = AES128.IV4ByteToIV16Byte(CT_IV);
                byte[] data = AES128.Decrypt(Settings.Instance.AESKey, iv, ENC_Data);
                using (MemoryStream ms = new(data))
                {
                    ENC_Format = ms.ReadBYTE();
                    ENC_HeaderLength = ms.ReadBYTE();
                    ENC_Serial = ms.ReadUInt();
                    ENC_RPC = ms.ReadUInt();
                    // The payload is everything between the encrypted header (two bytes plus two
                    // uints) and the trailing 2-byte CRC; e.g. 18 decrypted bytes leave 18 − 10 −
                    // 2 = 6 payload bytes, as GetTime expects.
                    ENC_Payload = ms.ReadByteArray(ms.Length - ms.Position - 2);
                    ENC_CRC16 = ms.ReadUShort();
                }

                if (ENC_HeaderLength == 0)
                    throw new CryptographicException("Encrypted header length == 0");

                // The CRC is recomputed over every byte except the last two and must match the
                // stored value, otherwise a CryptographicException is thrown.
                ushort crc16 = CRC16.CalcCRC16(data, 0, data.Length - 2);
                if (ENC_CRC16 != crc16)
                    throw new CryptographicException("CRC16 error");
            }
        }

    }//WebServiceImplAES128
}//AlleRen
