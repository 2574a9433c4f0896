/*
 * Describes discovered devices, each with an address, serial, name and index/type pairs, together
 * with the measure point limit.
 */
namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'registerDevices'
    /// </summary>
    public class DiscoverData
    {
        public DiscoverData()
        {
        }

        public int MaxMeasurePoints { get; set; }

        /// <summary>
        /// Unlike Mps, the constructor leaves this null, so it must be assigned before use.
        /// </summary>
        public List<DiscoverResult> Devices { get; set; }
    }

    public class DiscoverResult
    {
        public DiscoverResult()
        {
            Mps = new List<IndexTyp>();
        }

        public MonitoringAddress Address { get; set; }

        public int Serial { get; set; }

        public string Name { get; set; }

        public List<IndexTyp> Mps { get; set; }

        public class IndexTyp
        {
            public IndexTyp()
            {
            }

            public int Index { get; set; }

            public uint Typ { get; set; }
        }
    }
}
