/*
 * Registers minimal API routes under wi/modbus that let a web interface list, read, save, delete,
 * export, import and test Modbus device configurations, with each route handing its work to the
 * injected MainController. Where a client-supplied name picks a stored configuration,
 * IsPlainFileName checks it before the controller is called. The connection and measurement test
 * routes pass their input on without that check. Private view models bind the request bodies, and
 * two of them add an IP address to the base measurepoint and data-item types.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using AlleRen.Controller;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Tools;
using System.Text.Json;
using wExtDriverPortable.InputModule;

namespace AlleRen.Endpoints
{
    public static class WebInterfaceModbusEndpoints
    {
        private const string PROTECTED = "Error: Write protected";

        public static void MapWebInterfaceModbusEndpoints(this IEndpointRouteBuilder app)
        {
            // Every route below is relative to this prefix, so the export route answers at
            // wi/modbus/export.
            var group = app.MapGroup("wi/modbus");

            group.MapGet("getmodusdevices", ([FromServices] MainController main) =>
            {
                return Results.Ok(main.GetModbusDevices());
            });

            group.MapGet("getmeasurepointtypes", ([FromServices] MainController main) =>
            {
                return Results.Ok(main.GetMeasurepointTypes());
            });

            group.MapPost("deletedevice", ([FromServices] MainController main, [FromBody] string deviceName) =>
            {
                // A name containing a directory part is rejected with 400 before anything is
                // deleted.
                if (!IsPlainFileName(deviceName))
                {
                    return Results.BadRequest();
                }
                main.DeleteModbusDeviceConfig(deviceName);
                return Results.Ok(true);
            });

            group.MapPost("postmodbusconfig", ([FromServices] MainController main, RequestConfigViewModel requestConfigViewModel) =>
            {
                if (!IsPlainFileName(requestConfigViewModel.Name))
                {
                    return Results.BadRequest();
                }
                var config = main.GetModbusDeviceConfig(requestConfigViewModel.Name);
                return Results.Ok(config);
            });

            group.MapPost("posttestconnection", ([FromServices] MainController main, [FromBody] string ip) =>
            {
                var r = main.TestModbusConnection(ip);
                return Results.Ok(r);
            });

            group.MapPost("posttestmeasurement", ([FromServices] MainController main, ModbusMeasurepointViewModel modbusMeasurepointViewModel) =>
            {
                // The body binds to a ModbusMeasurepoint subclass, so one JSON object carries both
                // the measurepoint fields and the address to test against.
                var r = main.TestModbusDevice(modbusMeasurepointViewModel, modbusMeasurepointViewModel.IpAddress);
                return Results.Ok(new { value = r });
            });

            group.MapPost("postmodbusdata", ([FromServices] MainController main, ModbusDataItemViewModel modbusDataItemViewModel) =>
            {
                var r = main.TestModbusDevice(modbusDataItemViewModel, modbusDataItemViewModel.IpAddress);
                // The invalid-character replacement runs first, so the success message below is
                // only chosen when r is still the raw device reply.
                if (Helper.ContainsInvalidCharacters(r))
                {
                    r = "Invalid characters detected! Please check command.";
                }
                // Function code 5 is the Modbus write-single-coil function, and a reply of "1" for
                // it is shown as a success message instead of the bare value.
                if(r == "1" && modbusDataItemViewModel.ModbusCommand == 5)
                {
                    r = "Write command successful!";
                }
                return Results.Ok(new { result = r, succeed = "OK" });
            });

            group.MapPost("postsavemodbusconfig", ([FromServices] MainController main, ModbusDeviceConfigViewModel modbusDeviceConfigViewModel) =>
            {
                // Both the previous and the new name must be plain. A failure here returns the
                // same 200 text as a failed save, not a 400.
                if (!IsPlainFileName(modbusDeviceConfigViewModel.OldName) || !IsPlainFileName(modbusDeviceConfigViewModel.FileName))
                {
                    return Results.Text("Error while saving data");
                }

                var a = modbusDeviceConfigViewModel.GetModel();

                // The controller gets the previous name alongside the model, whose FileName may
                // differ from it.
                var r = main.SaveModbusDeviceConfig(modbusDeviceConfigViewModel.OldName, a);

                return Results.Text(r ? "Ok" : "Error while saving data");
            });

            group.MapGet("export", ([FromServices] MainController main, [FromQuery(Name = "name")] string fileName) =>
            {
                if (!IsPlainFileName(fileName))
                {
                    return Results.Text("File not found");
                }

                // An empty array is treated as a missing file.
                byte[] data = main.GetModbusDeviceConfigBytes(fileName);

                if (data.Length > 0)
                {
                    // The download name gets the .config extension, so name=pump downloads as
                    // pump.config.
                    return Results.File(data, fileDownloadName: fileName + ".config");
                }
                return Results.Text("File not found");
            });

            group.MapPost("import", ([FromServices] MainController main, IFormFileCollection files) =>
            {
                // Only import one file at a time
                if (files.Count == 1)
                {
                    // The stored name comes from the FileName inside the uploaded JSON, not from
                    // the upload's own file name. With zero or several files nothing is imported,
                    // yet the route still returns Ok.
                    var config = JsonSerializer.Deserialize<ModbusDeviceConfig>(files[0].OpenReadStream());
                    if (!IsPlainFileName(config.FileName))
                    {
                        return Results.BadRequest();
                    }
                    main.ImportModbusDeviceConfig(config.FileName, config);
                }

                return Results.Text("Ok");
                
            }).DisableAntiforgery();
        }

        /// <summary>
        /// Path.GetFileName strips any directory part, so the name only matches itself when it has
        /// none. For example, "../x" becomes "x" and fails, while "pump" passes. "." and ".." come
        /// back unchanged from GetFileName, so they are excluded explicitly.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return Path.GetFileName(name) == name && name != "." && name != "..";
        }

        private class ModbusDeviceConfigViewModel
        {
            public string OldName { get; set; }
            public string FileName { get; set; }

            public ModbusDataItem Serial { get; set; }
            public ModbusDataItem DeviceName { get; set; }
            public ModbusDataItem CoilData { get; set; }
            public ModbusDeviceConfig.ModbusMeasurepointExtended[] Measurepoints { get; set; }

            /// <summary>
            /// OldName is not copied into the model; it is passed to the controller separately by
            /// the save route.
            /// </summary>
            public ModbusDeviceConfig GetModel()
            {
                return new ModbusDeviceConfig()
                {
                    FileName = FileName,
                    Serial = this.Serial,
                    DeviceName = this.DeviceName,
                    CoilData = this.CoilData,
                    Measurepoints = this.Measurepoints
                };
            }
        }

        private class RequestConfigViewModel
        {
            public string Name { get; set; }
        }

        private class ModbusMeasurepointViewModel : ModbusMeasurepoint
        {
            public string IpAddress { get; set; }
        }

        /// <summary>
        /// Adds the target address so a single body carries both the data item and the device to
        /// send it to.
        /// </summary>
        private class ModbusDataItemViewModel : ModbusDataItem
        {
            public string IpAddress { get; set; }
        }
    }
}
