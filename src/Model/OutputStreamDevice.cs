/*
 * Plain mutable record for one OutputStreamDevice row, one per device sent in an output stream. In
 * the tests, a draft built from three devices has three of these rows, each property mapped to its
 * column by name.
 */
using System;

namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's OutputStreamDevice table.
    /// </summary>
    public class OutputStreamDevice
    {
        public int ID { get; set; }
        public Guid NodeID { get; set; }
        public int AdapterID { get; set; }
        public int IDCode { get; set; }
        public string Acronym { get; set; }
        public string Name { get; set; }
        public int LoadOrder { get; set; }
        public bool Enabled { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }
}
