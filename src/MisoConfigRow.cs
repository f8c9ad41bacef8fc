/*
 * Holds one configuration mapping row: a source device and phasor, station and signal naming
 * fields, include flags and status. It also keeps the line it came from and the Device and Phasor
 * models resolved for it.
 */
using MisoLargeLoadStream.Model;

namespace MisoLargeLoadStream
{
    public sealed class MisoConfigRow
    {
        public string SourceDevice { get; set; }
        public string SourcePhasor { get; set; }
        public bool Include { get; set; }
        /// <summary>
        /// Defaults to true, so a row counts as having an Include setting unless this is cleared.
        /// </summary>
        public bool IncludeDefined { get; set; } = true;
        public string MisoIDCode { get; set; }
        public string StnControlArea { get; set; }
        public string StnEmsStation { get; set; }
        public string StnDeviceID { get; set; }
        public string SigLocation { get; set; }
        public string SigNominalKV { get; set; }
        public string SigEmsDevice { get; set; }
        public string SigSequence { get; set; }
        public string SigType { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }

        public string StationName { get; set; }
        public string SignalName { get; set; }
        public bool SigNominalKVFollows { get; set; }

        public int LineNumber { get; set; }

        public Device Device { get; set; }
        public Phasor Phasor { get; set; }

        /// <summary>
        /// This is an exact, case-sensitive match, so "active", null or any other status gives
        /// false.
        /// </summary>
        public bool IsActive => Status == "Active";
        public bool IsFrequencyRow => MisoNaming.IsFrequencyKey(SourcePhasor);
        /// <summary>
        /// LineNumber 12 gives "row 12 (Dev / Ph)", while zero or a negative value drops the row
        /// prefix.
        /// </summary>
        public string Description => LineNumber > 0 ? $"row {LineNumber} ({SourceDevice} / {SourcePhasor})" : $"{SourceDevice} / {SourcePhasor}";
    }
}
