/*
 * Unit tests for MisoConfiguration.Merge, which joins saved workbook rows with the group's
 * devices, phasors and measurement signal types, and for Validate, which turns merged rows into
 * errors, warnings and output devices. They also cover the MisoNaming helpers that build and check
 * name parts. Fixed fixtures of four devices feed every test: Merge takes the first N of them, and
 * Saved builds a row as if read from a workbook line, so each test states only what it changes.
 */
using MisoLargeLoadStream.Model;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MisoLargeLoadStream.Tests
{
    /// <summary>
    /// Merge and Validate, the rules of the workbook and draft jobs.
    /// </summary>
    public class MisoConfigurationTests
    {
        /// <summary>
        /// IDs 1 to 4 with acronyms PMU1 to PMU4.
        /// </summary>
        private static readonly Device[] s_devices = Enumerable.Range(1, 4).Select(id => new Device { ID = id, Acronym = $"PMU{id}" }).ToArray();

        /// <summary>
        /// PMU1 has three phasors, one of them on phase N at a different kV. PMU3 and PMU4 have the
        /// same single phasor, which lets a test make their names collide.
        /// </summary>
        private static readonly ILookup<int, Phasor> s_phasors = new[]
        {
            new Phasor { DeviceID = 1, Label = "BUS V1", Type = "V", Phase = "+", BaseKV = 345, SourceIndex = 1 },
            new Phasor { DeviceID = 1, Label = "FEED I1", Type = "I", Phase = "+", BaseKV = 345, SourceIndex = 2 },
            new Phasor { DeviceID = 1, Label = "BUS VN", Type = "V", Phase = "N", BaseKV = 138, SourceIndex = 3 },
            new Phasor { DeviceID = 2, Label = "BUS VA", Type = "V", Phase = "A", BaseKV = 138, SourceIndex = 1 },
            new Phasor { DeviceID = 3, Label = "BUS V1", Type = "V", Phase = "+", BaseKV = 69, SourceIndex = 1 },
            new Phasor { DeviceID = 4, Label = "BUS V1", Type = "V", Phase = "+", BaseKV = 69, SourceIndex = 1 }
        }.ToLookup(phasor => phasor.DeviceID);

        // Device 2 has no DFDT measurement
        private static readonly ILookup<int, string> s_signalTypes = s_devices.SelectMany(device => device.ID == 2 ? new[] { "FREQ" } : new[] { "FREQ", "DFDT" }, (device, type) => (device.ID, type)).ToLookup(item => item.ID, item => item.type);

        [Fact]
        public void MergeAddsRowsWithIncludeDefaultsAndProxies()
        {
            // With nothing saved, each device gets a [FREQ] row, a [DFDT] row and one row per
            // phasor.
            MisoConfiguration configuration = Merge(new List<MisoConfigRow>(), 2);

            // Each entry reads device, phasor, status, include, MisoIDCode, station name and
            // signal name. For example, MISO, PMU1 padded to ten with _, and 01 give
            // MISOPMU1______01, and B, 345, PMU1 padded to nine, 1 and V1 give B345PMU1_____1V1.
            // The phase N row is excluded by default. PMU2's [DFDT] has no source, so it is marked
            // Source missing, comes last and has no names.
            Assert.Equal(new[]
            {
                "PMU1 [FREQ] Active Y 1 MISOPMU1______01 A345FREQ_____1FR",
                "PMU1 [DFDT] Active Y 1 MISOPMU1______01 A345FREQ_____1DF",
                "PMU1 BUS V1 Active Y 1 MISOPMU1______01 B345PMU1_____1V1",
                "PMU1 FEED I1 Active Y 1 MISOPMU1______01 B345PMU1_____1I1",
                "PMU1 BUS VN Active N 1 MISOPMU1______01 B138PMU1_____1VN",
                "PMU2 [FREQ] Active Y 2 MISOPMU2______01 A138FREQ_____1FR",
                "PMU2 BUS VA Active Y 2 MISOPMU2______01 B138PMU2_____1VA",
                "PMU2 [DFDT] Source missing Y   "
            }, configuration.Rows.Select(Text));
            // Among the first five rows, only [FREQ] and the excluded phase N row have
            // SigNominalKVFollows false.
            Assert.Equal(new[] { false, true, true, true, false }, configuration.Rows.Take(5).Select(row => row.SigNominalKVFollows));
            Assert.Contains("Added row for PMU1 / BUS V1 (V1)", configuration.Changes);
        }

        [Fact]
        public void MergeKeepsSavedValuesAndReportsChanges()
        {
            // The saved rows, by line number: a lower-case match for BUS V1 with typed values, a
            // duplicate of it, a [freq] row set to N, a phasor the device no longer has, FEED I1
            // with Include blank, and a device outside the group.
            List<MisoConfigRow> saved = new()
            {
                Saved("PMU1", "bus v1", "Y", 2, row => { row.MisoIDCode = "500"; row.SigEmsDevice = "bus1"; row.Notes = "keep me"; }),
                Saved("PMU1", "BUS V1", "N", 3),
                Saved("PMU1", "[freq]", "N", 4),
                Saved("PMU1", "OLD I1", "Y", 5),
                Saved("PMU1", "FEED I1", "", 6),
                Saved("PMU9", "BUS V1", "Y", 7, row => row.MisoIDCode = "2")
            };

            MisoConfiguration configuration = Merge(saved, 2);
            MisoConfigRow busV1 = configuration.Rows.Single(row => row.SourceDevice == "PMU1" && row.SourcePhasor == "BUS V1");

            // The typed values win and bus1 is upper-cased, so the signal name becomes
            // B345BUS11V1, with the typed name unpadded.
            Assert.Equal(("500", "BUS1", "keep me", "B345BUS11V1"), (busV1.MisoIDCode, busV1.SigEmsDevice, busV1.Notes, MisoNaming.FormatSignalName(busV1)));
            // The code 500 saved on one row applies to every active PMU1 row.
            Assert.All(configuration.Rows.Where(row => row.SourceDevice == "PMU1" && row.IsActive), row => Assert.Equal("500", row.MisoIDCode));
            // The saved code 2 of a removed device is kept from the proxies
            Assert.All(configuration.Rows.Where(row => row.SourceDevice == "PMU2" && row.IsActive), row => Assert.Equal("3", row.MisoIDCode));
            // In row order, OLD I1 is now Source missing and the PMU9 row is Removed from group.
            // PMU2's [DFDT] is left out of this check.
            Assert.Equal(new[] { "Source missing", "Removed from group" }, configuration.Rows.Where(row => !row.IsActive && row.SourcePhasor != "[DFDT]").Select(row => row.Status));
            Assert.Equal(4, new[]
            {
                "Removed duplicate row 3 (PMU1 / BUS V1)",
                "Converted SigEmsDevice to upper case for row 2 (PMU1 / bus v1)",
                "Set Include to Y for row 4 (PMU1 / [FREQ]) - frequency and ROCOF are always sent",
                "Defaulted Include to Y for row 6 (PMU1 / FEED I1)"
            }.Count(configuration.Changes.Contains));
            Assert.Contains(configuration.Changes, change => change.StartsWith("Status changed to \"Removed from group\" for row 7"));
        }

        [Fact]
        public void ValidateErrorsKeepOnlyThatDeviceFromOutput()
        {
            // Each edit below breaks one device. PMU1 gets a second MisoIDCode, an included phase
            // N phasor and a bad SigLocation. PMU2 gets an out-of-range StnDeviceID, and PMU4 gets
            // the station segment and code of PMU3.
            MisoConfiguration configuration = Merge(new List<MisoConfigRow>(), 4);
            MisoConfigRow[] rows = configuration.Rows.ToArray();

            rows.First(row => row.SourceDevice == "PMU1").MisoIDCode = "9";
            rows.Single(row => row.SourcePhasor == "BUS VN").Include = true;
            rows.Single(row => row.SourcePhasor == "FEED I1").SigLocation = "X";
            rows.Where(row => row.SourceDevice == "PMU2").ToList().ForEach(row => row.StnDeviceID = "100");
            rows.Where(row => row.SourceDevice == "PMU4").ToList().ForEach(row => (row.StnEmsStation, row.MisoIDCode) = ("PMU3______", "3"));

            configuration.Validate();

            // Only PMU3 remains: an error drops its whole device while other devices still go out,
            // and the later claimant of a used name or code is the one rejected.
            Assert.Equal(new[] { "PMU3" }, configuration.OutputDevices.Select(device => device.Device.Acronym));
            Assert.Equal(new[] { "MISOPMU3______01" }, configuration.OutputDevices.Select(device => device.StationName));
            Assert.Equal(6, new[]
            {
                "Device \"PMU1\": rows define different MisoIDCode values (\"9\", \"1\")",
                "PMU1 / FEED I1: SigLocation \"X\" is invalid for a phasor",
                "PMU1 / BUS VN: SigType \"VN\" is not a MISO requested phasor type",
                "StnDeviceID \"100\" is out of range",
                "MISO station name \"MISOPMU3______01\" is already used by device \"PMU3\"",
                "MisoIDCode 3 is already used by device \"PMU3\""
            }.Count(error => configuration.Errors.Any(message => message.Contains(error))));
        }

        [Fact]
        public void ValidateWarningsDoNotBlockOutput()
        {
            // A saved PMU9 row gives the removed-from-group warning. PMU3 then loses all its
            // phasors, and PMU1's phase N row is included as a second V1.
            List<MisoConfigRow> saved = new() { Saved("PMU9", "BUS V1", "Y", 2) };
            MisoConfiguration configuration = Merge(saved, 3);
            configuration.Rows.Where(row => row.SourceDevice == "PMU3" && !row.IsFrequencyRow).ToList().ForEach(row => row.Include = false);
            configuration.Rows.Where(row => row.SourcePhasor == "BUS VN").ToList().ForEach(row => (row.SigType, row.Include) = ("V1", true));

            configuration.Validate();

            // Warnings keep PMU1 and PMU2 in the output with no errors. PMU2 has only a phase A
            // voltage, hence the VB warning, and its absent [DFDT] gives the Source missing count.
            Assert.Equal(new[] { "PMU1", "PMU2" }, configuration.OutputDevices.Select(device => device.Device.Acronym));
            Assert.Empty(configuration.Errors);
            Assert.Equal(5, new[]
            {
                "Device \"PMU3\" has no included phasors - device will not be added to output stream.",
                "Device \"PMU1\" includes 2 phasors of type \"V1\" - verify device sequence numbers in signal names.",
                "Device \"PMU2\" does not include MISO required phasor type \"VB\".",
                "1 row(s) reference source measurements that do not exist (Status = \"Source missing\") - these are excluded from output stream.",
                "1 device(s) in configuration are no longer in MISO device group (Status = \"Removed from group\") - these are excluded from output stream."
            }.Count(configuration.Warnings.Contains));
        }

        [Fact]
        public void NamingRulesGiveTypeCodesSegmentsAndActionableMessages()
        {
            // Type and phase match regardless of case: + gives 1 and - gives 2, a null pair falls
            // back to V1, and unknown values give V?.
            Assert.Equal(new[] { "IA", "V1", "V1", "I2", "V?" }, new[] { ("i", "a"), ("V", "+"), (null, null), ("I", "-"), ("X", "Q") }.Select(item => MisoNaming.GetTypeCode(new Phasor { Type = item.Item1, Phase = item.Item2 })));
            // Frequency sorts first, I1 at 9, and an unknown code after every known one.
            Assert.Equal(new[] { 0, 9, 10 }, new[] { "fr", "I1", "ZZ" }.Select(MisoNaming.GetTypeSortOrder));
            // ToSegment upper-cases, turns - and space into _ and pads to the length, so ab-c 1
            // becomes AB_C_1___. FormatNumber pads 7 to 07 and returns non-numeric text unchanged.
            Assert.Equal(("AB_C_1___", "07", "x"), (MisoNaming.ToSegment("ab-c 1", 9), MisoNaming.FormatNumber("7", "00"), MisoNaming.FormatNumber("x", "00")));

            // Each message names the fault and how to correct it. A valid value gives null.
            Assert.Equal(new[]
            {
                "Col is blank - enter exactly 4 characters using A-Z, 0-9 and _ (pad unused characters with _).",
                "Col \"A B\" contains spaces - use underscores (_) instead, e.g., \"A_B\".",
                "Col \"Ab-\" contains invalid character(s) \"b-\" - use only A-Z, 0-9 and _.",
                "Col \"AB\" is 2 characters - must be exactly 4, pad unused characters with _, e.g., \"AB__\".",
                "Col \"ABCDE\" is 5 characters - must be exactly 4.",
                null
            }, new[] { "", "A B", "Ab-", "AB", "ABCDE", "AB_1" }.Select(value => MisoNaming.CheckTextPart(value, 4, "Col")));

            // Exponent form is refused. The last argument supplies the verb of the not-whole hint,
            // shown with 2.5 rounded to 3, and 69, being in range, gives null.
            Assert.Equal(new[]
            {
                "Col is blank - enter a whole number from 1 to 999.",
                "Col \"1e3\" is not a number - enter a whole number from 1 to 999.",
                "Col \"2.5\" is not a whole number - round, e.g., 3.",
                "Col \"1000\" is out of range - enter a whole number from 1 to 999.",
                null
            }, new[] { " ", "1e3", "2.5", "1000", "69" }.Select(value => MisoNaming.CheckNumberPart(value, 1, 999, "Col", out _, "round")));
        }

        /// <summary>
        /// Takes the first deviceCount fixture devices and the shared lookups, with MISO as the
        /// name prefix.
        /// </summary>
        private static MisoConfiguration Merge(List<MisoConfigRow> saved, int deviceCount) =>
            MisoConfiguration.Merge(saved, s_devices.Take(deviceCount).ToArray(), s_phasors, s_signalTypes, "MISO");

        /// <summary>
        /// Include Y is true, blank marks Include as not defined, and anything else is a defined N.
        /// LineNumber is the row number that change messages quote.
        /// </summary>
        private static MisoConfigRow Saved(string device, string phasor, string include, int lineNumber, System.Action<MisoConfigRow> edit = null)
        {
            MisoConfigRow row = new() { SourceDevice = device, SourcePhasor = phasor, Include = include == "Y", IncludeDefined = include.Length > 0, Status = "Active", LineNumber = lineNumber };
            edit?.Invoke(row);
            return row;
        }

        /// <summary>
        /// Flattens a row into the space-separated text compared in the merge test.
        /// </summary>
        private static string Text(MisoConfigRow row) => $"{row.SourceDevice} {row.SourcePhasor} {row.Status} {(row.Include ? "Y" : "N")} {row.MisoIDCode} {MisoNaming.FormatStationName(row)} {MisoNaming.FormatSignalName(row)}";
    }
}
