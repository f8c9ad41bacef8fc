namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's Phasor table.
    /// </summary>
    public class Phasor
    {
        public int DeviceID { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public string Phase { get; set; }
        public int BaseKV { get; set; }
        public int SourceIndex { get; set; }
    }
}
