/*
 * Tests DraftStreamBuilder directly against a database installed by ToolRun. The constructor runs
 * the tool once, reads the connection, provider and node settings from the installed config, and
 * gives the builder a log callback that collects messages. SelectGroup writes a device list into
 * the group's ConnectionString and reads the group back. OutputDevices turns such a list into
 * output devices through Merge and Validate, as the program does, so each test can build, rebuild
 * and publish streams and then check rows in the database.
 */
using GSF;
using GSF.Configuration;
using GSF.Data;
using MisoLargeLoadStream.Model;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MisoLargeLoadStream.Tests
{
    /// <summary>
    /// The DraftStreamBuilder rules that the device group, draft and publish jobs rest on, against
    /// the host stand-in's configuration database.
    /// </summary>
    public sealed class DraftStreamBuilderTests : IDisposable
    {
        private readonly ToolRun m_tool = new();
        private readonly AdoDataConnection m_connection;
        private readonly DraftStreamBuilder m_builder;
        private readonly List<string> m_log = new();

        public DraftStreamBuilderTests()
        {
            // The install folder and config file read next exist only after this run.
            m_tool.Run(string.Empty, "-?");
            CategorizedSettingsElementCollection settings = ConfigurationFile.Open(Path.Combine(m_tool.InstallFolder, "openhistorian.exe.config")).Settings["systemSettings"];
            m_connection = new AdoDataConnection(settings["ConnectionString"].Value, settings["DataProviderString"].Value);
            // m_log.Add is the builder's log sink, so the tests can assert on message text.
            m_builder = new DraftStreamBuilder(m_connection, Guid.Parse(settings["NodeID"].Value), "tester", m_log.Add);
        }

        [Fact]
        public void GroupKeepsOnlyStandAloneDevices()
        {
            Assert.Contains("is not a device group", Assert.Throws<InvalidOperationException>(() => m_builder.EnsureDeviceGroup("SMELTER_PMU", "Smelter", null, false)).Message);

            // A second group lets its ID be placed in the member list. SMELTER_PMU becomes a
            // concentrator only after serving as the non-group acronym above.
            Device nested = m_builder.EnsureDeviceGroup("OTHER_GROUP", "Other", null, false).group;
            m_connection.ExecuteNonQuery("UPDATE Device SET IsConcentrator = {0} WHERE Acronym = {1}", true, "SMELTER_PMU");

            // The list mixes spaces, a repeated ID 1, the nested group, a non-numeric entry and an
            // ID with no device. Only the two plain devices survive, and each rejected entry
            // leaves its own log message.
            List<Device> devices = m_builder.GetGroupDevices(SelectGroup($"3, 1,2,{nested.ID},x,99,1"));

            Assert.Equal(new[] { "CRYPTOMINE_PMU", "DATACENTER1_PMU" }, devices.ConvertAll(device => device.Acronym));
            Assert.Contains(m_log, message => message.Contains("contains another device group \"OTHER_GROUP\""));
            Assert.Contains(m_log, message => message.Contains("contains concentrator \"SMELTER_PMU\""));
            Assert.Contains(m_log, message => message.Contains("invalid device ID \"x\""));
            Assert.Contains(m_log, message => message.Contains("device ID 99 which no longer exists"));
        }

        [Fact]
        public void RebuildReplacesContentsAndEnabledStreamIsRefused()
        {
            OutputStream draft = m_builder.BuildDraftStream("MISO_LLOUT_DRAFT", OutputDevices("1,2"));
            Assert.Equal((2, 11), m_builder.GetOutputStreamContentCounts(draft.ID));

            // Rebuilding with another list keeps the same stream ID and replaces its contents. Two
            // devices and 11 phasors become one device and 2 phasors, with 6 measurements left for
            // the stream.
            Assert.Equal(draft.ID, m_builder.BuildDraftStream("MISO_LLOUT_DRAFT", OutputDevices("3")).ID);
            Assert.Equal((1, 2), m_builder.GetOutputStreamContentCounts(draft.ID));
            Assert.Equal(6L, m_connection.ExecuteScalar<long>("SELECT COUNT(*) FROM OutputStreamMeasurement WHERE AdapterID = {0}", draft.ID));

            m_connection.ExecuteNonQuery("UPDATE OutputStream SET Enabled = {0} WHERE ID = {1}", true, draft.ID);
            // Once the stream is enabled, the rebuild throws. The unchanged counts show that it
            // stops before deleting anything.
            Assert.Throws<InvalidOperationException>(() => m_builder.BuildDraftStream("MISO_LLOUT_DRAFT", OutputDevices("1")));
            Assert.Equal((1, 2), m_builder.GetOutputStreamContentCounts(draft.ID));
        }

        [Fact]
        public void NewDraftCopiesLiveStreamSettings()
        {
            OutputStream live = m_builder.BuildDraftStream("MISO_LLOUT_LIVE", OutputDevices("1"));
            // The live stream is edited in the database, and the builder's own FramesPerSecond and
            // CommandChannel are set, so each draft value can be traced to its source.
            m_connection.ExecuteNonQuery("UPDATE OutputStream SET LagTime = {0}, IDCode = {1}, CommandChannel = {2}, ConnectionString = {3} WHERE ID = {4}", 2.5, 7, "port=5000", "addPhaseLabelSuffix=true; dataChannel={port=5001; interface=0.0.0.0}", live.ID);
            m_builder.FramesPerSecond = 30;
            m_builder.CommandChannel = string.Empty;

            OutputStream draft = m_builder.BuildDraftStream("MISO_LLOUT_DRAFT", OutputDevices("1"), m_builder.GetOutputStream("MISO_LLOUT_LIVE"));

            draft = m_builder.GetOutputStream(draft.Acronym);
            Assert.False(draft.Enabled);
            // LagTime and IDCode come from the live stream and FramesPerSecond from the builder's
            // 30. CommandChannel also comes from the live stream, because the builder's own is
            // empty.
            Assert.Equal((2.5, 7, 30, "port=5000"), (draft.LagTime, draft.IDCode, draft.FramesPerSecond, draft.CommandChannel));
            // dataChannel is kept, addPhaseLabelSuffix becomes false although the live stream had
            // true, and RoundToNearestTimestamp is added.
            Assert.Equal(new Dictionary<string, string> { ["dataChannel"] = "port=5001; interface=0.0.0.0", ["addPhaseLabelSuffix"] = "false", ["RoundToNearestTimestamp"] = "True" }, draft.ConnectionString.ParseKeyValuePairs());
        }

        [Fact]
        public void PublishRollsBackWhenRenameFails()
        {
            OutputStream live = m_builder.BuildDraftStream("MISO_LLOUT_LIVE", OutputDevices("1"));

            // No stream has ID 999, so publishing throws. The live stream is still found under its
            // name and no archive stream exists, so no rename is left behind.
            Assert.Throws<InvalidOperationException>(() => m_builder.PublishDraftStream(new OutputStream { ID = 999, Acronym = "MISO_LLOUT_DRAFT" }, "MISO_LLOUT_LIVE", live, "MISO_LLOUT_ARCHIVE"));

            Assert.NotNull(m_builder.GetOutputStream("MISO_LLOUT_LIVE"));
            Assert.Null(m_builder.GetOutputStream("MISO_LLOUT_ARCHIVE"));
        }

        public void Dispose()
        {
            m_connection.Dispose();
            m_tool.Dispose();
        }

        private Device SelectGroup(string deviceIDs)
        {
            // Called once to create or fetch the group, then again after the direct update so the
            // returned record carries the new ConnectionString.
            Device group = m_builder.EnsureDeviceGroup("MISO_LARGE_LOADS", "MISO Large Loads", "UTILCO", false).group;
            m_connection.ExecuteNonQuery("UPDATE Device SET ConnectionString = {0} WHERE ID = {1}", $"deviceIDs={deviceIDs}", group.ID);
            return m_builder.EnsureDeviceGroup("MISO_LARGE_LOADS", "MISO Large Loads", "UTILCO", false).group;
        }

        // The output devices that the program builds from the group's devices and a new workbook
        private List<MisoOutputDevice> OutputDevices(string deviceIDs)
        {
            List<Device> devices = m_builder.GetGroupDevices(SelectGroup(deviceIDs));
            // An empty saved workbook makes every row new, so each takes its defaults.
            // OutputDevices is read only after Validate, which decides which devices it holds.
            MisoConfiguration configuration = MisoConfiguration.Merge(new List<MisoConfigRow>(), devices, m_builder.GetPhasors(devices), m_builder.GetMeasurementSignalTypes(devices), "MISO");
            configuration.Validate();
            return configuration.OutputDevices;
        }
    }
}
