/*
 * Plain mutable record for one row of the OutputStream table, mapped to columns by property name
 * like the other model records. The tests use it for both the disabled draft stream and the
 * enabled live stream.
 */
using System;

namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's OutputStream table.
    /// </summary>
    public class OutputStream
    {
        public int ID { get; set; }
        public Guid NodeID { get; set; }
        public string Acronym { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string ConnectionString { get; set; }
        public string DataChannel { get; set; }
        public string CommandChannel { get; set; }
        public int IDCode { get; set; }
        public bool AutoPublishConfigFrame { get; set; }
        public bool AutoStartDataChannel { get; set; }
        public int NominalFrequency { get; set; }
        public int FramesPerSecond { get; set; }
        public double LagTime { get; set; }
        public double LeadTime { get; set; }
        public bool UseLocalClockAsRealTime { get; set; }
        public bool AllowSortsByArrival { get; set; }
        public int LoadOrder { get; set; }
        /// <summary>
        /// The builder refuses to rebuild a stream while this is true. Publishing leaves the
        /// renamed draft with this set.
        /// </summary>
        public bool Enabled { get; set; }
        public bool IgnoreBadTimeStamps { get; set; }
        public int TimeResolution { get; set; }
        public bool AllowPreemptivePublishing { get; set; }
        public string DownsamplingMethod { get; set; }
        public string DataFormat { get; set; }
        public string CoordinateFormat { get; set; }
        public int CurrentScalingValue { get; set; }
        public int VoltageScalingValue { get; set; }
        public int AnalogScalingValue { get; set; }
        public int DigitalMaskValue { get; set; }
        public bool PerformTimeReasonabilityCheck { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }
}
