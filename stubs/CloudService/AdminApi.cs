// Stand-in for the maker's cloud web service: the small JSON API through which the one running it plays the
// cloud's operator (configuration, commands, pairing) and reads back what the converters sent.
using System.Text.Json;
using System.Xml;
using wDevicePortable.Driver.Enums;

namespace CloudService
{
    public sealed class ConverterUpdate
    {
        public bool? Enabled { get; set; }
        public ushort? CmdInterval { get; set; }
        public byte? RfNetId { get; set; }
        public byte? RfChannel { get; set; }
        public byte? RfIndex { get; set; }
        public byte? RfCount { get; set; }
    }

    public sealed class CommandRequest
    {
        public byte GatewayMode { get; set; }
        public uint DeviceId { get; set; }
        /// <summary>Command name (RfCommand) or number.</summary>
        public JsonElement Command { get; set; }
        public ushort Timeout { get; set; } = 60;
        public string DataHex { get; set; }
        /// <summary>XML text, sent compressed.</summary>
        public string DataXml { get; set; }
    }

    public static class AdminApi
    {
        public static void Map(WebApplication app)
        {
            var api = app.MapGroup("/api");

            api.MapGet("/converters", (CloudState s) => s.Converters());

            api.MapPut("/converters/{serial}", (uint serial, ConverterUpdate u, CloudState s) =>
            {
                var c = s.Find(serial) ?? s.Touch(serial, false);
                if (u.Enabled != null) c.Enabled = u.Enabled.Value;
                if (u.CmdInterval != null) c.CmdInterval = u.CmdInterval.Value;
                if (u.RfNetId != null) c.RfNetId = u.RfNetId.Value;
                if (u.RfChannel != null) c.RfChannel = u.RfChannel.Value;
                if (u.RfIndex != null) c.RfIndex = u.RfIndex.Value;
                if (u.RfCount != null) c.RfCount = u.RfCount.Value;
                return c;
            });

            api.MapGet("/config", (CloudState s) => Results.Text(s.DefaultConfigXml ?? DeviceService.EmptyConfig, "application/xml"));
            api.MapPut("/config", async (HttpRequest req, CloudState s) =>
                await ReadXml(req) is string xml ? Set(() => s.DefaultConfigXml = xml) : Results.BadRequest("not XML"));
            api.MapGet("/converters/{serial}/config", (uint serial, CloudState s) =>
                Results.Text(s.ConfigFor(serial) ?? DeviceService.EmptyConfig, "application/xml"));
            api.MapPut("/converters/{serial}/config", async (uint serial, HttpRequest req, CloudState s) =>
                await ReadXml(req) is string xml ? Set(() => (s.Find(serial) ?? s.Touch(serial, false)).ConfigXml = xml) : Results.BadRequest("not XML"));

            api.MapPost("/converters/{serial}/commands", (uint serial, CommandRequest r, CloudState s) =>
            {
                byte? command = ParseCommand(r.Command);
                if (command == null)
                    return Results.BadRequest("unknown command");
                byte[] data;
                try
                {
                    data = r.DataXml != null ? Wire.CompressXml(r.DataXml) : Wire.FromHex(r.DataHex);
                }
                catch (Exception ex) when (ex is FormatException or XmlException)
                {
                    return Results.BadRequest(ex.Message);
                }
                return Results.Ok(s.Queue(serial, r.GatewayMode, r.DeviceId, command.Value, r.Timeout, data));
            });

            api.MapGet("/commands", (uint? serial, CloudState s) => s.Commands(serial));
            api.MapGet("/measurements", (uint? serial, CloudState s) => s.Measurements(serial));
            api.MapGet("/responses", (uint? serial, uint? commandId, CloudState s) =>
                s.Responses(serial).Where(r => commandId == null || r.CommandId == commandId));
        }

        private static IResult Set(Action set)
        {
            set();
            return Results.NoContent();
        }

        private static async Task<string> ReadXml(HttpRequest req)
        {
            using var reader = new StreamReader(req.Body);
            string xml = await reader.ReadToEndAsync();
            try
            {
                Wire.CompressXml(xml);
                return xml;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static byte? ParseCommand(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Number && e.TryGetByte(out byte b))
                return b;
            if (e.ValueKind == JsonValueKind.String)
            {
                string text = e.GetString();
                if (byte.TryParse(text, out b))
                    return b;
                if (Enum.TryParse(typeof(RfCommand), text, true, out object cmd))
                    return Convert.ToByte(cmd);
            }
            return null;
        }
    }
}
