// Stand-in for the maker's cloud web service: the device service calls a converter makes, under any base path
// ending in wService3.DeviceService.svc (plain) or wService3.DeviceServiceEnc.svc (AES-128 frames).
using System.Security.Cryptography;
using wDevicePortable.Driver.Enums;

namespace CloudService
{
    public static class DeviceService
    {
        private const string Plain = "wService3.DeviceService.svc";
        private const string Enc = "wService3.DeviceServiceEnc.svc";

        public static void Map(WebApplication app)
        {
            app.MapMethods("/{**path}", ["GET", "POST"], (HttpContext ctx, string path, CloudState state) => Handle(ctx, path, state));
        }

        private static async Task<IResult> Handle(HttpContext ctx, string path, CloudState state)
        {
            var parts = (path ?? "").Trim('/').Split('/');
            if (parts.Length < 2)
                return Results.NotFound();
            string svc = parts[^2], call = parts[^1];

            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            byte[] body = ms.ToArray();

            try
            {
                if (svc.EndsWith(Enc, StringComparison.OrdinalIgnoreCase))
                    return HandleEncrypted(call, body, state);
                if (svc.EndsWith(Plain, StringComparison.OrdinalIgnoreCase))
                    return HandlePlain(call, body, state);
                return Results.NotFound();
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        }

        private static IResult Bytes(byte[] data) => Results.Bytes(data, "application/octet-stream");

        private static IResult HandlePlain(string call, byte[] body, CloudState state)
        {
            switch (call)
            {
                case "GetTime":
                    return Bytes(new WireWriter().U32(Wire.UnixSeconds(DateTime.UtcNow)).ToArray());
                case "GetTimeString":
                    return Results.Json(new { CurrentTime = DateTime.UtcNow.ToString("O") }, new System.Text.Json.JsonSerializerOptions());
                case "RequestCommand":
                    {
                        var r = new WireReader(body);
                        var conv = state.Touch(r.U32(), false);
                        return Bytes(RequestCommand(conv, r, state));
                    }
                case "RequestMonitoringConfig":
                    {
                        var conv = state.Touch(new WireReader(body).U32(), false);
                        return Bytes(MonitoringConfig(conv, state));
                    }
                case "UpdateCollectorChunked":
                    {
                        var r = new WireReader(body);
                        var conv = state.Touch(r.U32(), false);
                        state.AddMeasurements(CollectorItems(conv.Serial, r));
                        return Bytes(Wire.TimeWithMillis());
                    }
                case "UpdateGatewayChunked2":
                    {
                        var r = new WireReader(body);
                        var conv = state.Touch(r.U32(), false);
                        state.AddMeasurements(GatewayItems(conv.Serial, r));
                        return Bytes(Wire.TimeWithMillis());
                    }
                case "ResponseCommand":
                    {
                        var r = new WireReader(body);
                        state.AddResponse(null, false, r.U32(), r.U8(), r.Bytes(r.Remaining));
                        return Results.Ok();
                    }
                default:
                    return Results.NotFound();
            }
        }

        private static IResult HandleEncrypted(string call, byte[] body, CloudState state)
        {
            bool answered = call is "GetTime" or "RequestCommand" or "RequestMonitoringConfig";
            uint? deviceId = EncFrame.PeekDeviceId(body);
            var conv = deviceId == null ? null : state.FindByDeviceId(deviceId.Value);
            EncFrame req;
            try
            {
                if (conv == null)
                    throw new CryptographicException("unknown device id");
                req = EncFrame.Decode(body, conv.AesKey);
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
            {
                // Answered calls get a frame the converter rejects (it then returns to the plain service);
                // calls whose answer it ignores get an error status, so it reconnects.
                return answered ? Bytes(EncFrame.Reject()) : Results.BadRequest(ex.Message);
            }

            byte[] key = conv.AesKey;
            conv = state.Touch(req.Serial, true);
            var p = new WireReader(req.Payload);
            byte[] answer;
            switch (call)
            {
                case "GetTime":
                    answer = Wire.TimeWithMillis();
                    break;
                case "RequestCommand":
                    p.U32();
                    answer = RequestCommand(conv, p, state);
                    break;
                case "RequestMonitoringConfig":
                    answer = MonitoringConfig(conv, state);
                    break;
                case "UpdateConverter":
                    state.AddMeasurements(CollectorItems(conv.Serial, p));
                    answer = [];
                    break;
                case "UpdateGateway":
                    p.U32();
                    state.AddMeasurements(GatewayItems(conv.Serial, p));
                    answer = [];
                    break;
                case "ResponseCommand":
                    state.AddResponse(conv.Serial, true, p.U32(), p.U8(), p.Bytes(p.Remaining));
                    answer = [];
                    break;
                default:
                    return Results.NotFound();
            }
            var frame = new EncFrame { DeviceId = conv.DeviceId, Serial = conv.Serial, Rpc = conv.Rpc, Payload = answer };
            return Bytes(frame.Encode(key));
        }

        /// <summary>
        /// Request (after the serial): <c>u8 devType, u8 flags, u16 0, u32 lastCmdId, u8 timeout, u8 retryDelay</c>.
        /// Answer in format 2: <c>u8 2, u8 devType, u32 interval, u32 time, u16 ms, bool disabled, u16 cmdInterval,
        /// u16 keepAlive</c> [+ RF config when the converter has a radio] + the queued command entries.
        /// </summary>
        private static byte[] RequestCommand(ConverterInfo conv, WireReader r, CloudState state)
        {
            conv.DevType = r.U8();
            conv.RequestFlags = r.U8();
            r.U16();
            uint lastCmdId = r.U32();

            var now = DateTime.UtcNow;
            var w = new WireWriter()
                .U8(2).U8(conv.DevType).U32(conv.Interval)
                .U32(Wire.UnixSeconds(now)).U16((ushort)now.Millisecond)
                .Bool(!conv.Enabled).U16(conv.CmdInterval).U16(0);
            if (conv.DevType == (byte)BasicDeviceType.ConverterWithRF)
            {
                // NetId/Channel 0 (the default) leave the converter's radio off; the address is fixed by the converter.
                w.U8(conv.RfNetId).U8(conv.RfChannel).U8(254).U8(conv.RfIndex).U8(conv.RfCount);
            }
            foreach (var c in state.PendingFor(conv, lastCmdId))
            {
                w.U32(c.CommandId).U8(c.GatewayMode).U32(c.DeviceId).U8(c.Command).U16(c.Timeout)
                 .U16((ushort)c.Data.Length).Bytes(c.Data);
            }
            return w.ToArray();
        }

        private static byte[] MonitoringConfig(ConverterInfo conv, CloudState state)
        {
            return Wire.CompressXml(state.ConfigFor(conv.Serial) ?? EmptyConfig);
        }

        public const string EmptyConfig = "<ArrayOfMonitoringConfig xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

        /// <summary>
        /// N x (<c>u16 len</c> + item); item: <c>u8 format, i16 rssi, i32 id, u8 type, u32 serial, u32 time, u8 flags,
        /// u8 battery, u8 probes, { u32 probeSerial, u8 values, { u8 valueType, u8 valueFlags, f32 value } }</c>.
        /// </summary>
        private static List<Measurement> CollectorItems(uint converter, WireReader r)
        {
            var list = new List<Measurement>();
            while (r.Remaining > 0)
            {
                var item = new WireReader(r.Bytes(r.U16()));
                item.U8();
                short rssi = item.I16();
                int id = item.I32();
                item.U8();
                uint serial = item.U32();
                DateTime time = item.Time();
                byte flags = item.U8();
                byte battery = item.U8();
                int probes = item.U8();
                for (int probe = 0; probe < probes; probe++)
                {
                    uint probeSerial = item.U32();
                    int values = item.U8();
                    for (int v = 0; v < values; v++)
                    {
                        list.Add(new Measurement
                        {
                            Converter = converter, Source = "converter", DeviceId = id, DeviceSerial = serial,
                            ProbeSerial = probeSerial, Probe = probe, ValueType = item.U8(), ValueFlags = item.U8(),
                            Value = item.F32(), Time = time, DeviceFlags = flags, Battery = battery, Rssi = rssi,
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// <c>u8 1</c> + N x (<c>u8 len</c> + item); item: <c>u8 paired, u8 address, u8 rssi, u8 type, u32 serial,
        /// u32 time, u8 flags, u8 battery, u32 probeSerial, u8 values, { u8 valueType, u8 valueFlags, f32 value }</c>.
        /// </summary>
        private static List<Measurement> GatewayItems(uint converter, WireReader r)
        {
            var list = new List<Measurement>();
            r.U8();
            while (r.Remaining > 0)
            {
                var item = new WireReader(r.Bytes(r.U8()));
                bool paired = item.Bool();
                byte address = item.U8();
                byte rssi = item.U8();
                item.U8();
                uint serial = item.U32();
                DateTime time = item.Time();
                byte flags = item.U8();
                byte battery = item.U8();
                uint probeSerial = item.U32();
                int values = item.U8();
                for (int v = 0; v < values; v++)
                {
                    list.Add(new Measurement
                    {
                        Converter = converter, Source = "rf", DeviceSerial = serial, ProbeSerial = probeSerial,
                        ValueType = item.U8(), ValueFlags = item.U8(), Value = item.F32(), Time = time,
                        DeviceFlags = flags, Battery = battery, Rssi = (sbyte)rssi, Paired = paired, Address = address,
                    });
                }
            }
            return list;
        }
    }
}
