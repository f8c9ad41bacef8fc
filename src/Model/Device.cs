/*
 * Plain mutable record for one row of the Device table. The TableOperations shown here reads and
 * writes it by reflection, pairing each writable property with the column of the same name. Every
 * property must therefore match a column, and ID is left for the database to assign on insert.
 */
using System;

namespace MisoLargeLoadStream.Model
{
    /// <summary>
    /// Record of the host configuration database's Device table.
    /// </summary>
    public class Device
    {
        public int ID { get; set; }
        public Guid NodeID { get; set; }
        public Guid UniqueID { get; set; }
        public int? CompanyID { get; set; }
        public string Acronym { get; set; }
        public string Name { get; set; }
        public bool IsConcentrator { get; set; }
        public int? ProtocolID { get; set; }
        public int? InterconnectionID { get; set; }
        /// <summary>
        /// For the device group record, the tests store the member list here as deviceIDs=1,2,3.
        /// </summary>
        public string ConnectionString { get; set; }
        public int AccessID { get; set; }
        public int FramesPerSecond { get; set; }
        public double DataLossInterval { get; set; }
        public int AllowedParsingExceptions { get; set; }
        public double ParsingExceptionWindow { get; set; }
        public double DelayedConnectionInterval { get; set; }
        public bool AllowUseOfCachedConfiguration { get; set; }
        public bool AutoStartDataParsingSequence { get; set; }
        public int MeasurementReportingInterval { get; set; }
        public bool Enabled { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UpdatedOn { get; set; }
        public string UpdatedBy { get; set; }
    }
}
