using ClosedXML.Excel;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MisoLargeLoadStream.Tests
{
    /// <summary>
    /// The jobs, each run as a user runs the built tool against the host stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Gives the device, phasor and measurement row counts as one Sql result, e.g. 3|13|34.
        /// </summary>
        private const string Counts = "SELECT (SELECT COUNT(*) FROM OutputStreamDevice), (SELECT COUNT(*) FROM OutputStreamDevicePhasor), (SELECT COUNT(*) FROM OutputStreamMeasurement)";

        [Fact]
        public void UsageIsPrintedForQuestionMarkAndHelp()
        {
            using ToolRun tool = new();

            foreach (string option in new[] { "-?", "-help" })
            {
                (int exitCode, string output) = tool.Run(string.Empty, option);
                Assert.Equal(0, exitCode);
                Assert.Contains("Usage:", output);
            }
        }

        /// <summary>
        /// Each case is either a bad argument or a bad setting combined with -dryrun. Each must
        /// exit 1 with exactly one ERROR: line naming the problem, and the host details must not be
        /// printed, so checking happens before host lookup output.
        /// </summary>
        [Theory]
        [InlineData("-host=open historian", null, null, "Host application \"open historian\" is invalid")]
        [InlineData("-output=BAD/NAME", null, null, "Output stream name \"BAD/NAME\" is invalid")]
        [InlineData("-config=x.csv", null, null, "must be an Excel .xlsx workbook")]
        [InlineData("-dryrun", "MisoControlArea", "MIS", "MisoControlArea configuration setting \"MIS\" is 3 characters")]
        [InlineData("-dryrun", "DraftFramesPerSecond", "0", "\"DraftFramesPerSecond\" setting \"0\" is not a whole number")]
        [InlineData("-dryrun", "DraftCommandChannel", "interface=0.0.0.0", "must define a TCP port")]
        public void BadCommandLineOrSettingEndsInOneError(string argument, string setting, string value, string error)
        {
            using ToolRun tool = new();

            // A null setting leaves the installed settings alone, so only the argument is at
            // fault.
            if (setting is not null)
                tool.SetSetting(setting, value);

            (int exitCode, string output) = tool.Run(string.Empty, argument);

            Assert.Equal(1, exitCode);
            Assert.Contains(error, Assert.Single(output.Split('\n'), line => line.StartsWith("ERROR:")));
            Assert.DoesNotContain("Host application:", output);
        }

        /// <summary>
        /// script -qec runs the tool under a pseudo-terminal, with x as the key pressed, so the
        /// pause prompt appears. The plain Run below has redirected input and shows no prompt even
        /// with -pause.
        /// </summary>
        [Fact]
        public void PauseWaitsForKeyOnlyOnTerminal()
        {
            using ToolRun tool = new();

            (int exitCode, string output) = tool.Start("script", new[] { "-qec", $"mono '{tool.Executable}' -? -pause", "/dev/null" }, "x");

            Assert.Equal(0, exitCode);
            Assert.Contains("Press any key to exit...", output);
            Assert.DoesNotContain("Press any key", tool.Run(string.Empty, "-?", "-pause").Output);
        }

        [Fact]
        public void HostIsFoundThroughRegistryAndConfigFile()
        {
            using ToolRun tool = new();

            (int exitCode, string output) = tool.Run(string.Empty, "-dryrun");
            // A dry run already locates the host and prints its name and its config path under the
            // install folder.
            Assert.Equal(0, exitCode);
            Assert.Contains("Host application:     openhistorian", output);
            Assert.Contains($"Host config:          {tool.InstallFolder}/openhistorian.exe.config", output);

            (exitCode, output) = tool.Run(string.Empty, "-host=openPDC");
            Assert.Equal(1, exitCode);
            Assert.Contains("openPDC is not properly installed: registry value", output);
        }

        [Fact]
        public void EachMissingHostPieceHasItsOwnError()
        {
            using ToolRun tool = new();
            tool.Run(string.Empty, "-?");
            string configFile = Path.Combine(tool.InstallFolder, "openhistorian.exe.config");
            string config = File.ReadAllText(configFile);

            // Each rewrite starts from the original text, so only one piece is broken at a time
            // until the file is deleted.
            File.WriteAllText(configFile, config.Replace("\"NodeID\"", "\"OtherID\""));
            Assert.Contains("Failed to read valid \"NodeID\"", tool.Run(string.Empty).Output);

            File.WriteAllText(configFile, config.Replace("\"DataProviderString\"", "\"OtherString\""));
            Assert.Contains("Failed to read database settings", tool.Run(string.Empty).Output);

            File.Delete(configFile);
            Assert.Contains("is not properly installed: configuration file", tool.Run(string.Empty).Output);

            // With both the config file and the executable gone, the executable error is the one
            // shown, so that check comes first.
            File.Delete(Path.Combine(tool.InstallFolder, "openhistorian.exe"));
            Assert.Contains("is not properly installed: host executable", tool.Run(string.Empty).Output);
        }

        [Fact]
        public void DeviceGroupIsCreatedOnFirstRun()
        {
            using ToolRun tool = new();

            (int exitCode, string output) = tool.Run(string.Empty, "-dryrun");
            // The dry run reports the group it would create but adds no Device row.
            Assert.Equal(0, exitCode);
            Assert.Contains("Device group \"MISO_LARGE_LOADS\" does not exist - it would be created.", output);
            Assert.Equal("0", tool.Sql("SELECT COUNT(*) FROM Device WHERE Acronym = 'MISO_LARGE_LOADS'"));

            (exitCode, output) = tool.Run(string.Empty);
            Assert.Equal(0, exitCode);
            Assert.Contains("Created device group \"MISO_LARGE_LOADS\".", output);
            Assert.Contains("Device Groups page, e.g., http://localhost:8180/DeviceGroups.cshtml,", output);
            // The new group has AccessID -99999, the VirtualInput protocol and an empty deviceIDs
            // list.
            Assert.Equal("-99999|VirtualInput|deviceIDs=", tool.Sql("SELECT AccessID, Protocol.Acronym, ConnectionString FROM Device INNER JOIN Protocol ON ProtocolID = Protocol.ID WHERE Device.Acronym = 'MISO_LARGE_LOADS'"));

            // While the list is still empty, a run stops and asks for devices to be selected.
            Assert.Contains("No devices selected - select the large load devices", tool.Run(string.Empty).Output);
        }

        [Fact]
        public void SelectedDevicesGiveWorkbookAndDisabledDraft()
        {
            using ToolRun tool = WithSelectedDevices();

            (int exitCode, string output) = tool.Run(string.Empty, "-dryrun");
            // The dry run prints the planned draft but writes neither the workbook nor an
            // OutputStream row.
            Assert.Equal(0, exitCode);
            Assert.Contains("Draft output stream \"MISO_LLOUT_DRAFT\" would be created with:", output);
            Assert.Contains("MISODATACENTER01 (ID 1) <- DATACENTER1_PMU: B345DATACENTE1VA,", output);
            Assert.False(File.Exists(tool.Workbook));
            Assert.Equal("0", tool.Sql("SELECT COUNT(*) FROM OutputStream"));

            (exitCode, output) = tool.Run(string.Empty);
            // The real run writes 19 workbook rows and a disabled draft at 60 fps. The missing
            // dF/dt measurement of CRYPTOMINE_PMU is only a warning.
            Assert.Equal(0, exitCode);
            Assert.Contains("Created MISO workbook with 19 row(s).", output);
            Assert.Contains("WARNING: Failed to find dF/dt measurement for device \"CRYPTOMINE_PMU\"", output);
            Assert.Contains("EMS station names: 3, ID codes: 3, EMS device names: 13", output);
            Assert.Equal("MISO_LLOUT_DRAFT|0|60", tool.Sql("SELECT Acronym, Enabled, FramesPerSecond FROM OutputStream"));
            Assert.Equal("3|13|34", tool.Sql(Counts));
        }

        [Fact]
        public void NextRunKeepsTypedValuesAndRebuildsDraftInPlace()
        {
            using ToolRun tool = WithSelectedDevices();
            // The first run creates the workbook and draft. A typed EMS device name and a 30 fps
            // setting then feed the second run.
            tool.Run(string.Empty);
            EditWorkbook(tool, "BUS1 VA", nameof(MisoConfigRow.SigEmsDevice), "BUS1_____");
            tool.SetSetting("DraftFramesPerSecond", "30");

            (int exitCode, string output) = tool.Run(string.Empty);
            Assert.Equal(0, exitCode);
            Assert.Contains("MISO workbook is current with device group selection.", output);
            Assert.Contains("WARNING: \"DraftFramesPerSecond\" is 30 fps", output);
            // The draft keeps ID 1, so it was rebuilt in place. The typed name appears in the
            // phasor label B345BUS1_____1VA.
            Assert.Equal("1|30", tool.Sql("SELECT ID, FramesPerSecond FROM OutputStream"));
            Assert.Equal("1", tool.Sql("SELECT COUNT(*) FROM OutputStreamDevicePhasor WHERE Label = 'B345BUS1_____1VA'"));
            Assert.Equal("3|13|34", tool.Sql(Counts));

            // An older column layout is rewritten, keeping the values
            using (XLWorkbook workbook = new(tool.Workbook))
            {
                // Deleting the StationName column gives an older layout. ClosedXML counts columns
                // from 1, hence the +1.
                workbook.Worksheet(1).Column(Array.IndexOf(MisoWorkbook.Columns, nameof(MisoConfigRow.StationName)) + 1).Delete();
                workbook.Save();
            }

            Assert.Contains("MISO workbook layout is out of date - updating layout, values are kept.", tool.Run(string.Empty).Output);
            // After the rewrite, the typed value still reads back and the layout is reported as
            // current.
            Assert.Contains(MisoWorkbook.Read(tool.Workbook, out bool hasCurrentColumnLayout), row => row.SigEmsDevice == "BUS1_____");
            Assert.True(hasCurrentColumnLayout);

            // A device-level value out of range stops before the database
            string updatedOn = tool.Sql("SELECT UpdatedOn FROM OutputStream");
            // UpdatedOn is captured before the edit, and the null source phasor puts 100 into
            // every row. An unchanged UpdatedOn after the failing run shows the stream was not
            // touched.
            EditWorkbook(tool, null, nameof(MisoConfigRow.StnDeviceID), "100");
            (exitCode, output) = tool.Run(string.Empty);
            Assert.Equal(1, exitCode);
            Assert.Contains("StnDeviceID \"100\" is out of range", output);
            Assert.Equal(updatedOn, tool.Sql("SELECT UpdatedOn FROM OutputStream"));
        }

        [Fact]
        public void PublishArchivesLiveStreamAndEnablesDraft()
        {
            using ToolRun tool = WithSelectedDevices();
            tool.Run(string.Empty);

            (int exitCode, string output) = tool.Run(string.Empty, "-publish", "-dryrun");
            // A publish dry run lists the steps without asking for confirmation.
            Assert.Contains("Publish steps:", output);
            Assert.Contains("DRY RUN: nothing was published.", output);
            Assert.DoesNotContain("[y/N]", output);

            (exitCode, output) = tool.Run("n\n", "-publish");
            // Answering n cancels with exit 1 and leaves the draft disabled under its own name.
            Assert.Equal(1, exitCode);
            Assert.Contains("Publish canceled - no changes were made.", output);
            Assert.Equal("MISO_LLOUT_DRAFT|0", tool.Sql("SELECT Acronym, Enabled FROM OutputStream"));

            (exitCode, output) = tool.Run("y\n", "-publish");
            // Answering y renames the draft to the live name, enables it and reports its
            // initialization in the host.
            Assert.Equal(0, exitCode);
            Assert.Contains("[1] Initialize command processed - adapter initialized.", output);
            Assert.Contains("Live output stream \"MISO_LLOUT_LIVE\" was initialized in openhistorian.", output);
            Assert.Equal("MISO_LLOUT_LIVE|1", tool.Sql("SELECT Acronym, Enabled FROM OutputStream"));

            // The live stream is enabled, so the tool refuses to rebuild it as a draft
            (exitCode, output) = tool.Run(string.Empty, "-output=MISO_LLOUT_LIVE");
            // The enabled live stream can no longer be the target of a draft build.
            Assert.Equal(1, exitCode);
            Assert.Contains("is enabled - the tool only updates a disabled draft output stream", output);

            tool.Run(string.Empty);
            // The run just above builds a new draft. Deleting the host console keeps
            // initialization from being confirmed, which publishing only warns about.
            File.Delete(Path.Combine(tool.InstallFolder, "openhistorianConsole.exe"));
            (exitCode, output) = tool.Run("yes\n", "-publish");
            Assert.Equal(0, exitCode);
            Assert.Contains("WARNING: Initialization of \"MISO_LLOUT_LIVE\" was not confirmed.", output);
            // Ordered by ID, the older live stream now carries the archive name with an 8-digit
            // and a 6-digit suffix and is disabled. The newer draft is now the enabled live
            // stream.
            Assert.Matches(@"^MISO_LLOUT_ARCHIVE_\d{8}_\d{6}\|0\nMISO_LLOUT_LIVE\|1$", tool.Sql("SELECT Acronym, Enabled FROM OutputStream ORDER BY ID"));
        }

        /// <summary>
        /// Runs once so the device group exists, then puts devices 1, 2 and 3 in it. The caller
        /// owns and disposes the returned tool.
        /// </summary>
        private static ToolRun WithSelectedDevices()
        {
            ToolRun tool = new();
            tool.Run(string.Empty);
            tool.Sql("UPDATE Device SET ConnectionString = 'deviceIDs=1,2,3' WHERE Acronym = 'MISO_LARGE_LOADS'");
            return tool;
        }

        // Types a value into the workbook's column, on the row of the source phasor or on every row
        private static void EditWorkbook(ToolRun tool, string sourcePhasor, string column, string value)
        {
            using XLWorkbook workbook = new(tool.Workbook);

            // Skip(1) passes over the header row. The second cell holds the source phasor that
            // picks the row, and a null source phasor edits every row.
            foreach (IXLRow row in workbook.Worksheet(1).RowsUsed().Skip(1).Where(row => sourcePhasor is null || row.Cell(2).GetString() == sourcePhasor))
                row.Cell(Array.IndexOf(MisoWorkbook.Columns, column) + 1).Value = value;

            workbook.Save();
        }
    }
}
