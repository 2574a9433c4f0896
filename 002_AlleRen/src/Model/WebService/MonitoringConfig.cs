namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'CmdGetMonConfig'
    /// </summary>
    public class MonitoringConfig
    {
        public MonitoringConfig()
        {
        }

        public int Id { get; set; }
        public int Serial { get; set; }

        /// <summary>
        /// ushort, so the largest possible value is 65535.
        /// </summary>
        public ushort Intervall { get; set; }

        public MonitoringAddress Address { get; set; }

        /// <summary>
        /// Null until assigned, because the constructor sets nothing.
        /// </summary>
        public List<int> UsedProbes { get; set; }

        public byte[] Properties { get; set; }
    }
}
