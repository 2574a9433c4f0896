/*
 * Page model that, unlike the base default, is shown on a software converter without a login check
 * when the ModbusEditor configuration value is true; a missing value reads as false.
 */
using Microsoft.Extensions.Configuration;
using AlleRen.Pages.Shared;

namespace AlleRen.Pages
{
    public class Modbus : ConverterBasePageModel
    {
        private readonly IConfiguration _configuration;
        public Modbus(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override bool ShowOnSoftwareConverter()
        {
            return _configuration.GetValue<bool>("ModbusEditor");
        }
    }
}
