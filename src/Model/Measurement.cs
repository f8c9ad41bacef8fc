namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's Measurement table.
    /// </summary>
    public class Measurement
    {
        public long PointID { get; set; }
        public int? HistorianID { get; set; }
        public int SignalTypeID { get; set; }
        public int? PhasorSourceIndex { get; set; }
    }
}
