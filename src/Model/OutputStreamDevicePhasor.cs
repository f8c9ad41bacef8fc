/*
 * Plain mutable record for one OutputStreamDevicePhasor row, tied to its device row through
 * OutputStreamDeviceID. The tests find the built signal name, such as B345BUS1_____1VA, in Label.
 */
using System;

namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's OutputStreamDevicePhasor table.
    /// </summary>
    public class OutputStreamDevicePhasor
    {
        public Guid NodeID { get; set; }
        public int OutputStreamDeviceID { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public string Phase { get; set; }
        public int LoadOrder { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }
}
