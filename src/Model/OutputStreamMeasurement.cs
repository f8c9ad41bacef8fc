/*
 * Plain mutable record for one OutputStreamMeasurement row. AdapterID holds the ID of the owning
 * OutputStream, which is how the tests count a draft's measurements.
 */
using System;

namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's OutputStreamMeasurement table.
    /// </summary>
    public class OutputStreamMeasurement
    {
        public Guid NodeID { get; set; }
        public int AdapterID { get; set; }
        public int? HistorianID { get; set; }
        public long PointID { get; set; }
        public string SignalReference { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }
}
