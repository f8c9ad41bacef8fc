using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GSF;
using GSF.Data;
using GSF.Data.Model;
using MisoLargeLoadStream.Model;

namespace MisoLargeLoadStream
{
    /// <summary>
    /// Builds a draft (disabled) IEEE C37.118 output stream having one stand-alone output device per MISO device group,
    /// manages the MISO device groups themselves and publishes a draft output stream as the live output stream.
    /// </summary>
    public sealed class DraftStreamBuilder
    {
        /// <summary>
        /// "AccessID" value used to mark device group records as not being available for Synchrophasor Device
        /// Configuration / Manager. With this value, device groups are not shown in the user interface, even to administrators.
        /// </summary>
        public const int DeviceGroupAccessID = -99999;

        /// <summary>
        /// Default output stream frame rate, in frames per second.
        /// </summary>
        public const int DefaultFramesPerSecond = 60;

        /// <summary>
        /// Default output stream TCP command channel - a host IP address specification is not included so the output
        /// stream listens on all network interfaces (IPv4 and IPv6).
        /// </summary>
        public const string DefaultCommandChannel = "port=4712; interface=0.0.0.0";

        // Output stream type code for IEEE C37.118
        private const int IeeeC37_118Type = 0;

        /// <summary>
        /// These apply only to newly created streams without a template. CopyStreamSettings
        /// overwrites them otherwise.
        /// </summary>
        private const double DefaultLagTime = 0.5D;
        private const double DefaultLeadTime = 5.0D;
        private const int DefaultTimeResolution = 10000;

        private readonly AdoDataConnection m_connection;
        private readonly Guid m_nodeID;
        private readonly string m_userID;
        private readonly Action<string> m_log;
        private int? m_virtualProtocolID;

        #region [ Constructors ]

        /// <summary>
        /// Creates a new <see cref="DraftStreamBuilder"/> instance.
        /// </summary>
        /// <param name="connection">Open database connection to configuration database.</param>
        /// <param name="nodeID">Configured node ID for configuration entities.</param>
        /// <param name="userID">User ID to use for setting CreatedBy/UpdatedBy fields.</param>
        /// <param name="log">Delegate used to log status messages.</param>
        public DraftStreamBuilder(AdoDataConnection connection, Guid nodeID, string userID, Action<string> log)
        {
            m_connection = connection;
            m_nodeID = nodeID;
            m_userID = userID;
            m_log = log;
        }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets or sets the output stream frame rate, in frames per second.
        /// </summary>
        public int FramesPerSecond { get; set; } = DefaultFramesPerSecond;

        /// <summary>
        /// Gets or sets the TCP command channel configuration string for the draft output stream, e.g., "port=4712; interface=0.0.0.0".
        /// </summary>
        public string CommandChannel { get; set; } = DefaultCommandChannel;

        /// <summary>
        /// Gets the protocol used by "VirtualInput" devices. Device groups use this protocol so that the data
        /// subscriber connection will not be initiated automatically.
        /// </summary>
        private int VirtualProtocolID
        {
            get
            {
                // The ID is cached after the first lookup, because it is checked for every device
                // in a group.
                if (m_virtualProtocolID is not null)
                    return m_virtualProtocolID.Value;

                int? virtualProtocolID = m_connection.ExecuteScalar<int?>("SELECT ID FROM Protocol WHERE Acronym = {0}", "VirtualInput");

                // Without this protocol, neither group creation nor group detection can work, so
                // this throws instead of guessing.
                if (virtualProtocolID is null)
                    throw new InvalidOperationException("Failed to find \"VirtualInput\" protocol in configuration database - cannot manage device groups.");

                m_virtualProtocolID = virtualProtocolID;

                return virtualProtocolID.Value;
            }
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Gets or creates (unless <paramref name="dryRun"/>) the device group record for the specified MISO device group definition.
        /// </summary>
        /// <param name="acronym">Device group acronym.</param>
        /// <param name="name">Device group name.</param>
        /// <param name="companyAcronym">Optional company acronym.</param>
        /// <param name="dryRun">Flag that determines if device group should only be returned, if found, but not created.</param>
        /// <returns>A tuple with device reference and flag that indicates if it was created (or would be created when <paramref name="dryRun"/> is <c>true</c>).</returns>
        public (Device? @group, bool created) EnsureDeviceGroup(string acronym, string name, string? companyAcronym, bool dryRun)
        {
            TableOperations<Device> deviceTable = new(m_connection);
            Device? @group = deviceTable.QueryRecordWhere("NodeID = {0} AND Acronym = {1}", m_nodeID, acronym);

            if (@group is not null)
            {
                // A device group is recognized only when both the protocol and AccessID match. Any
                // other device with this acronym causes a throw rather than being reused or
                // overwritten.
                bool isDeviceGroup = @group.ProtocolID == VirtualProtocolID && @group.AccessID == DeviceGroupAccessID;

                if (!isDeviceGroup)
                    throw new InvalidOperationException($"A device with acronym \"{acronym}\" already exists in the configuration database but it is not a device group.");

                return (@group, false);
            }

            // A dry run reports that the group would be created but returns no record and writes
            // nothing.
            if (dryRun)
                return (null, true);

            // A blank company acronym leaves CompanyID null without querying the database.
            int? companyID = string.IsNullOrWhiteSpace(companyAcronym) ? null : m_connection.ExecuteScalar<int?>("SELECT ID FROM Company WHERE Acronym = {0}", companyAcronym);

            // The group starts with an empty "deviceIDs" list, for which GetGroupDevices returns
            // no devices.
            @group = new Device
            {
                NodeID = m_nodeID,
                UniqueID = Guid.NewGuid(),
                Acronym = acronym,
                Name = name,
                CompanyID = companyID,
                AccessID = DeviceGroupAccessID, // Do not show as a selectable device in DG/PDC user interfaces
                ProtocolID = VirtualProtocolID, // Device group - no direct subscriber connection
                InterconnectionID = 1,
                ConnectionString = "deviceIDs=",
                FramesPerSecond = 30,
                DataLossInterval = 5.0D,
                AllowedParsingExceptions = 10,
                ParsingExceptionWindow = 5.0D,
                DelayedConnectionInterval = 5.0D,
                AllowUseOfCachedConfiguration = true,
                AutoStartDataParsingSequence = true,
                MeasurementReportingInterval = 100000,
                Enabled = true, // Enabled only affects data subscriber connections - device groups have no data subscriber connection
                CreatedOn = DateTime.UtcNow,
                CreatedBy = m_userID,
                UpdatedOn = DateTime.UtcNow,
                UpdatedBy = m_userID
            };

            deviceTable.AddNewRecord(@group);

            // The record is read back so the returned instance carries the database-assigned ID.
            return (deviceTable.QueryRecordWhere("NodeID = {0} AND Acronym = {1}", m_nodeID, acronym) ?? throw new InvalidOperationException($"Failed to lookup newly created device group \"{acronym}\"."), true);
        }

        /// <summary>
        /// Gets all devices associated with a MISO device group, i.e., all devices contained within associated <see cref="Device.ConnectionString"/> "deviceIDs".
        /// </summary>
        /// <param name="group">MISO device group.</param>
        /// <returns>All devices contained within the MISO device group.</returns>
        public List<Device> GetGroupDevices(Device? group)
        {
            List<Device> devices = [];

            if (group is null)
                return devices;

            Dictionary<string, string> keyValuePairs = (group.ConnectionString ?? string.Empty).ParseKeyValuePairs();

            // A missing or blank "deviceIDs" value yields an empty list rather than an error.
            if (!keyValuePairs.TryGetValue("deviceIDs", out string? deviceIDs) || string.IsNullOrWhiteSpace(deviceIDs))
                return devices;

            TableOperations<Device> deviceTable = new(m_connection);

            // IDs are trimmed and de-duplicated after splitting, and empty entries are dropped.
            // For example, "12, 7,12,,x" yields "12", "7" and "x", and "x" is then logged and
            // skipped.
            foreach (string deviceID in deviceIDs.Split([','], StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).Distinct())
            {
                if (!int.TryParse(deviceID, out int id))
                {
                    m_log($"WARNING: Device group \"{group.Acronym}\" contains invalid device ID \"{deviceID}\" - skipped.");
                    continue;
                }

                // The lookup is restricted to this node, so IDs belonging to other nodes are
                // reported as no longer existing.
                Device? device = deviceTable.QueryRecordWhere("NodeID = {0} AND ID = {1}", m_nodeID, id);

                if (device is null)
                {
                    m_log($"WARNING: Device group \"{group.Acronym}\" references device ID {id} which no longer exists - skipped.");
                    continue;
                }

                // Nested groups use the same two-part test as EnsureDeviceGroup and are skipped
                // rather than expanded.
                if (device.AccessID == DeviceGroupAccessID && device.ProtocolID == VirtualProtocolID)
                {
                    m_log($"WARNING: Device group \"{group.Acronym}\" contains another device group \"{device.Acronym}\" - skipped.");
                    continue;
                }

                if (device.IsConcentrator)
                {
                    m_log($"WARNING: Device group \"{group.Acronym}\" contains concentrator \"{device.Acronym}\" - only stand-alone devices are supported, skipped.");
                    continue;
                }

                devices.Add(device);
            }

            // The result is ordered by acronym, case-insensitive, so the order of IDs in the
            // connection string does not affect output order.
            return devices.OrderBy(device => device.Acronym, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Gets all phasor definitions for the specified devices, ordered by phasor source index.
        /// </summary>
        /// <param name="devices">Devices to get phasor definitions for.</param>
        /// <returns>Phasor definitions for each device, grouped by device ID.</returns>
        public ILookup<int, Phasor> GetPhasors(IEnumerable<Device> devices)
        {
            TableOperations<Phasor> phasorTable = new(m_connection);

            // Sorting happens before grouping, and a lookup keeps element order within each key,
            // so each device's phasors come out in SourceIndex order.
            return devices.SelectMany(device => phasorTable.QueryRecordsWhere("DeviceID = {0}", device.ID))
                .OrderBy(phasor => phasor.SourceIndex)
                .ToLookup(phasor => phasor.DeviceID);
        }

        /// <summary>
        /// Gets the set of distinct signal type acronyms present on the configured measurements of the specified devices,
        /// grouped by device ID.
        /// </summary>
        /// <param name="devices">Devices to get configured measurement signal types for.</param>
        /// <returns>Distinct signal type acronyms for each device, grouped by device ID.</returns>
        public ILookup<int, string> GetMeasurementSignalTypes(IEnumerable<Device> devices)
        {
            // DISTINCT is applied per device, so each device's lookup group holds each signal type
            // acronym once.
            return devices.SelectMany(device => m_connection
                    .RetrieveData("SELECT DISTINCT SignalType.Acronym FROM Measurement INNER JOIN SignalType ON Measurement.SignalTypeID = SignalType.ID WHERE Measurement.DeviceID = {0}", device.ID)
                    .Rows.Cast<DataRow>()
                    .Select(row => (device.ID, Acronym: row["Acronym"].ToString()!.Trim())))
                .ToLookup(item => item.ID, item => item.Acronym);
        }

        /// <summary>
        /// Gets the configured output stream record, if any, for the specified acronym (this node only).
        /// </summary>
        /// <param name="acronym">Output stream acronym.</param>
        /// <returns>Output stream record if it exists, otherwise <c>null</c>.</returns>
        public OutputStream? GetOutputStream(string acronym) =>
            new TableOperations<OutputStream>(m_connection).QueryRecordWhere("NodeID = {0} AND Acronym = {1}", m_nodeID, acronym);

        /// <summary>
        /// Creates a new draft (disabled) IEEE C37.118 output stream - if it does not already exist - and populates it
        /// with one stand-alone output stream device per specified output device, with status flags, frequency, dF/dt
        /// and one phasor (voltage or current) per configured phasor.
        /// If the output stream already exists it must be a disabled "draft" stream, in which case it is updated in place -
        /// its framesPerSecond is reset per tool configuration and any existing contents are replaced.
        /// </summary>
        /// <param name="acronym">Draft output stream acronym.</param>
        /// <param name="outputDevices">Output devices (in MISO device group order) to populate the output stream with.</param>
        /// <param name="template">Optional live IEEE C37.118 output stream whose miscellaneous settings are copied when creating a new draft stream.</param>
        /// <returns>The created output stream record.</returns>
        public OutputStream BuildDraftStream(string acronym, IList<MisoOutputDevice> outputDevices, OutputStream? template = null)
        {
            TableOperations<OutputStream> outputStreamTable = new(m_connection);
            OutputStream? outputStream = GetOutputStream(acronym);

            if (outputStream is null)
            {
                outputStream = new OutputStream
                {
                    NodeID = m_nodeID,
                    Acronym = acronym,
                    Name = acronym,
                    CommandChannel = DefaultCommandChannel,
                    IDCode = 1,
                    AutoPublishConfigFrame = false,
                    AutoStartDataChannel = true,
                    NominalFrequency = DefaultFramesPerSecond,
                    LagTime = DefaultLagTime,
                    LeadTime = DefaultLeadTime,
                    UseLocalClockAsRealTime = false,
                    AllowSortsByArrival = true,
                    IgnoreBadTimeStamps = false,
                    TimeResolution = DefaultTimeResolution,
                    AllowPreemptivePublishing = true,
                    PerformTimeReasonabilityCheck = true,
                    DownsamplingMethod = "LastReceived",
                    DataFormat = "FloatingPoint",
                    CoordinateFormat = "Polar",
                    CurrentScalingValue = 2423,
                    VoltageScalingValue = 2725785,
                    AnalogScalingValue = 1373291,
                    DigitalMaskValue = -65536,
                    Enabled = false,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = m_userID
                };

                // Template settings are copied over the defaults but before ApplyRequiredSettings,
                // so the tool's type, frame rate, data channel, configured command channel and
                // connection string keys always win over the template.
                if (template is not null)
                    CopyStreamSettings(template, outputStream);

                ApplyRequiredSettings(outputStream);

                outputStreamTable.AddNewRecord(outputStream);
                // The stream is read back to obtain the database-assigned ID, which becomes the
                // adapter ID for all content rows.
                outputStream = GetOutputStream(acronym) ?? throw new InvalidOperationException($"Failed to lookup newly created output stream \"{acronym}\".");

                m_log(template is null
                    ? $"Created draft output stream \"{acronym}\" (disabled, {outputStream.FramesPerSecond} fps, TCP command channel: {outputStream.CommandChannel})."
                    : $"Created draft output stream \"{acronym}\" (disabled, {outputStream.FramesPerSecond} fps, TCP command channel: {outputStream.CommandChannel}) with other stream settings copied from live output stream \"{template.Acronym}\".");
            }
            else
            {
                // An enabled stream is treated as live and is never modified, because the steps
                // below delete all of its device and measurement mappings.
                if (outputStream.Enabled)
                    throw new InvalidOperationException($"Output stream \"{acronym}\" is enabled - the tool only updates a disabled draft output stream. Disable it, or rename it if it is now live, then run again.");

                // These values are captured before ApplyRequiredSettings overwrites them, so that
                // changes can be logged afterwards.
                int priorFramesPerSecond = outputStream.FramesPerSecond;
                string priorCommandChannel = outputStream.CommandChannel;

                ApplyRequiredSettings(outputStream);
                // Settings are saved before the contents are cleared and rebuilt.
                outputStreamTable.UpdateRecord(outputStream);

                m_log($"Updating existing draft output stream \"{acronym}\" ({outputStream.FramesPerSecond} fps, TCP command channel: {outputStream.CommandChannel}; other stream level settings preserved).");

                if (priorFramesPerSecond != outputStream.FramesPerSecond)
                    m_log($"    Frame rate changed from {priorFramesPerSecond} to {outputStream.FramesPerSecond} fps per tool configuration.");

                if (!string.Equals(priorCommandChannel, outputStream.CommandChannel, StringComparison.Ordinal))
                    m_log($"    TCP command channel changed from \"{priorCommandChannel}\" to \"{outputStream.CommandChannel}\" per tool configuration.");
            }

            int adapterID = outputStream.ID;

            // Delete any existing contents so that re-runs (e.g., while iterating on mappings) produce a clean result
            m_connection.ExecuteNonQuery("DELETE FROM OutputStreamMeasurement WHERE AdapterID = {0}", adapterID);
            // Child phasor, analog and digital rows are found through a subquery on
            // OutputStreamDevice. They must be deleted before the device rows, or the subquery
            // would match nothing and leave them orphaned.
            m_connection.ExecuteNonQuery("DELETE FROM OutputStreamDevicePhasor WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", adapterID);
            m_connection.ExecuteNonQuery("DELETE FROM OutputStreamDeviceAnalog WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", adapterID);
            m_connection.ExecuteNonQuery("DELETE FROM OutputStreamDeviceDigital WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", adapterID);
            m_connection.ExecuteNonQuery("DELETE FROM OutputStreamDevice WHERE AdapterID = {0}", adapterID);

            // This throws if any required signal type is absent. At that point the stream's
            // previous contents have already been deleted.
            Dictionary<string, int> signalTypes = GetSignalTypeIDs();

            TableOperations<Measurement> measurementTable = new(m_connection);
            TableOperations<OutputStreamDevice> outputDeviceTable = new(m_connection);
            TableOperations<OutputStreamDevicePhasor> outputPhasorTable = new(m_connection);
            TableOperations<OutputStreamMeasurement> outputStreamMeasurementTable = new(m_connection);

            // Device load order is 1-based and follows the order of outputDevices.
            int loadOrder = 0;

            foreach (MisoOutputDevice outputDevice in outputDevices)
            {
                Device device = outputDevice.Device;
                string stationName = outputDevice.StationName;

                // Measurements for the source device - all output device measurements reference their source device's measurements
                Measurement[] deviceMeasurements = measurementTable.QueryRecordsWhere("DeviceID = {0}", device.ID).ToArray();

                outputDeviceTable.AddNewRecord(new OutputStreamDevice
                {
                    NodeID = m_nodeID,
                    AdapterID = adapterID,
                    IDCode = outputDevice.IDCode,
                    Acronym = stationName,
                    Name = string.IsNullOrWhiteSpace(device.Name) ? device.Acronym : device.Name,
                    LoadOrder = ++loadOrder,
                    Enabled = true,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = m_userID,
                    UpdatedOn = DateTime.UtcNow,
                    UpdatedBy = m_userID
                });

                // The new device row is found again by adapter and acronym, so station names must
                // be unique within one stream. With a duplicate, the first matching row could be
                // returned and phasors would attach to the wrong device.
                OutputStreamDevice outputStreamDevice = outputDeviceTable.QueryRecordWhere("AdapterID = {0} AND Acronym = {1}", adapterID, stationName) ?? throw new InvalidOperationException($"Failed to lookup newly created output stream device \"{stationName}\".");

                // Status flags
                AddOutputMeasurement(outputStreamMeasurementTable, adapterID, device, $"{stationName}-SF", FindMeasurement(deviceMeasurements, signalTypes["FLAG"]), "status flags");

                // Frequency
                AddOutputMeasurement(outputStreamMeasurementTable, adapterID, device, $"{stationName}-FQ", FindMeasurement(deviceMeasurements, signalTypes["FREQ"]), "frequency");

                // dF/dt
                AddOutputMeasurement(outputStreamMeasurementTable, adapterID, device, $"{stationName}-DF", FindMeasurement(deviceMeasurements, signalTypes["DFDT"]), "dF/dt");

                // Phasors
                int phasorOrder = 0;

                foreach (MisoConfigRow phasor in outputDevice.Phasors)
                {
                    Phasor sourcePhasor = phasor.Phasor;
                    // Any SigType starting with "V", in any case, is treated as voltage.
                    // Everything else, including an empty value, is treated as current.
                    bool isVoltage = phasor.SigType.StartsWith("V", StringComparison.OrdinalIgnoreCase);

                    outputPhasorTable.AddNewRecord(new OutputStreamDevicePhasor
                    {
                        NodeID = m_nodeID,
                        OutputStreamDeviceID = outputStreamDevice.ID,
                        Label = phasor.SignalName,
                        Type = isVoltage ? "V" : "I",
                        Phase = sourcePhasor.Phase,
                        LoadOrder = ++phasorOrder,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = m_userID,
                        UpdatedOn = DateTime.UtcNow,
                        UpdatedBy = m_userID
                    });

                    // Indexing cannot throw here because GetSignalTypeIDs has already verified all
                    // seven acronyms.
                    int magnitudeSignalTypeID = signalTypes[isVoltage ? "VPHM" : "IPHM"];
                    int angleSignalTypeID = signalTypes[isVoltage ? "VPHA" : "IPHA"];

                    // Source measurements are matched by the source phasor's SourceIndex, not by
                    // output order. The angle is mapped before the magnitude.
                    AddOutputMeasurement(outputStreamMeasurementTable, adapterID, device, $"{stationName}-PA{phasorOrder}", FindMeasurement(deviceMeasurements, angleSignalTypeID, sourcePhasor.SourceIndex), $"{sourcePhasor.Label} angle");
                    AddOutputMeasurement(outputStreamMeasurementTable, adapterID, device, $"{stationName}-PM{phasorOrder}", FindMeasurement(deviceMeasurements, magnitudeSignalTypeID, sourcePhasor.SourceIndex), $"{sourcePhasor.Label} magnitude");
                }

                m_log($"    {stationName} (ID {outputDevice.IDCode}) <- {device.Acronym}: {string.Join(", ", outputDevice.Phasors.Select(row => row.SignalName))}");
            }

            // The stream is stamped again after its contents are rebuilt, so UpdatedOn reflects
            // the latest content change.
            outputStream.UpdatedOn = DateTime.UtcNow;
            outputStream.UpdatedBy = m_userID;
            outputStreamTable.UpdateRecord(outputStream);

            return outputStream;
        }

        /// <summary>
        /// Gets the count of existing device rows and phasor rows for the specified output stream - used to warn before
        /// clearing draft output stream contents.
        /// </summary>
        /// <param name="adapterID">Output stream adapter ID.</param>
        /// <returns>Device row count and phasor row count.</returns>
        public (int deviceRows, int phasorRows) GetOutputStreamContentCounts(int adapterID)
        {
            int deviceRows = m_connection.ExecuteScalar<int>("SELECT COUNT(*) FROM OutputStreamDevice WHERE AdapterID = {0}", adapterID);
            int phasorRows = m_connection.ExecuteScalar<int>("SELECT COUNT(*) FROM OutputStreamDevicePhasor WHERE OutputStreamDeviceID IN (SELECT ID FROM OutputStreamDevice WHERE AdapterID = {0})", adapterID);

            return (deviceRows, phasorRows);
        }

        /// <summary>
        /// Finds an acronym, appended with an underscore and instance number, if needed, to avoid clashing with another output stream.
        /// </summary>
        /// <param name="acronym">Initial acronym to look for.</param>
        /// <returns>Acronym to use - distinct if necessary.</returns>
        public string GetUniqueOutputStreamAcronym(string acronym)
        {
            string candidate = acronym;

            // The suffix is always appended to the original acronym, never accumulated, and
            // numbering starts at 2. If "X" and "X_2" exist, "X_3" is returned. Each candidate
            // costs one query.
            for (int instance = 2; GetOutputStream(candidate) is not null; instance++)
                candidate = $"{acronym}_{instance}";

            return candidate;
        }

        /// <summary>
        /// Gets the runtime ID for the specified output stream adapter.
        /// </summary>
        /// <param name="adapterID">Output stream adapter ID.</param>
        /// <returns>Runtime ID, or <c>null</c> when unavailable.</returns>
        public int? GetOutputStreamRuntimeID(int adapterID) =>
            m_connection.ExecuteScalar<int?>("SELECT ID FROM Runtime WHERE SourceID = {0} AND SourceTable = {1}", adapterID, "OutputStream");

        /// <summary>
        /// Promotes a draft output stream to live and (optionally) renames/archives the prior live output stream in one SQL transaction.
        /// </summary>
        /// <param name="draft">Draft output stream record.</param>
        /// <param name="liveAcronym">Acronym for promoted draft output stream.</param>
        /// <param name="live">Existing live output stream record, if any.</param>
        /// <param name="archiveAcronym">Archived acronym for prior output stream when <paramref name="live"/> is not <c>null</c>.</param>
        public void PublishDraftStream(OutputStream draft, string liveAcronym, OutputStream? live, string archiveAcronym)
        {
            // Both renames run in this one transaction on the underlying connection, so neither is
            // visible unless both succeed.
            IDbTransaction transaction = m_connection.Connection.BeginTransaction();

            try
            {
                // One timestamp is shared by both rows so that the swap is recorded as a single
                // moment.
                DateTime updatedOn = DateTime.UtcNow;

                // The live stream is renamed before the draft takes liveAcronym. Reversing the
                // order would briefly leave two streams on this node with the same acronym, and
                // acronym lookups such as GetOutputStream would become ambiguous. The prior live
                // stream is also disabled here.
                if (live is not null)
                    RenameOutputStream(transaction, live, archiveAcronym, false, updatedOn);

                RenameOutputStream(transaction, draft, liveAcronym, true, updatedOn);

                transaction.Commit();
            }
            catch
            {
                // A rollback failure is only logged, so that the original exception is still
                // rethrown with its stack intact.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    m_log($"WARNING: Failed to rollback publish transaction: {rollbackEx.Message}");
                }

                throw;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        private void RenameOutputStream(IDbTransaction transaction, OutputStream outputStream, string acronym, bool enabled, DateTime updatedOn)
        {
            // The name follows the new acronym only when it was blank or equal, ignoring case, to
            // the old acronym. A custom name is kept. For example, Name "DRAFT1" with Acronym
            // "DRAFT1" renamed to "LIVE" becomes Name "LIVE".
            string name = string.IsNullOrWhiteSpace(outputStream.Name) || outputStream.Name.Equals(outputStream.Acronym, StringComparison.OrdinalIgnoreCase)
                ? acronym
                : outputStream.Name;

            using IDbCommand command = m_connection.Connection.CreateCommand();
            command.Transaction = transaction;
            // ParameterizedQueryString turns the {n} placeholders into provider-specific parameter
            // markers named p0 to p5. The command is created on the raw connection, so it must be
            // enlisted in the transaction explicitly.
            string sql = m_connection.ParameterizedQueryString("UPDATE OutputStream SET Acronym = {0}, Name = {1}, Enabled = {2}, UpdatedOn = {3}, UpdatedBy = {4} WHERE ID = {5}", "p0", "p1", "p2", "p3", "p4", "p5");

            // Exactly one row must change. Any other count throws, which makes PublishDraftStream
            // roll back both renames, so a half-published state is never committed.
            if (command.ExecuteNonQuery(sql, acronym, name, m_connection.Bool(enabled), updatedOn, m_userID, outputStream.ID) != 1)
                throw new InvalidOperationException($"Failed to update output stream \"{outputStream.Acronym}\" (ID {outputStream.ID}) - no changes were published.");
        }

        #endregion

        #region [ Helper Methods ]

        // Copies miscellaneous stream settings from a live output stream for new draft streams - settings required by
        // this tool are applied afterwards
        private static void CopyStreamSettings(OutputStream source, OutputStream target)
        {
            target.ConnectionString = source.ConnectionString;
            target.DataChannel = source.DataChannel;
            target.CommandChannel = source.CommandChannel;
            target.IDCode = source.IDCode;
            target.AutoPublishConfigFrame = source.AutoPublishConfigFrame;
            target.AutoStartDataChannel = source.AutoStartDataChannel;
            target.NominalFrequency = source.NominalFrequency;
            target.LagTime = source.LagTime;
            target.LeadTime = source.LeadTime;
            target.UseLocalClockAsRealTime = source.UseLocalClockAsRealTime;
            target.AllowSortsByArrival = source.AllowSortsByArrival;
            target.IgnoreBadTimeStamps = source.IgnoreBadTimeStamps;
            target.TimeResolution = source.TimeResolution;
            target.AllowPreemptivePublishing = source.AllowPreemptivePublishing;
            target.PerformTimeReasonabilityCheck = source.PerformTimeReasonabilityCheck;
            target.DownsamplingMethod = source.DownsamplingMethod;
            target.DataFormat = source.DataFormat;
            target.CoordinateFormat = source.CoordinateFormat;
            target.CurrentScalingValue = source.CurrentScalingValue;
            target.VoltageScalingValue = source.VoltageScalingValue;
            target.AnalogScalingValue = source.AnalogScalingValue;
            target.DigitalMaskValue = source.DigitalMaskValue;
            // LoadOrder is copied too, so a new draft sorts where the template stream does.
            target.LoadOrder = source.LoadOrder;
        }

        // Applies values that are always required by this tool - applied to both newly created draft output streams and
        // updates of existing draft streams:
        //   * Type - must always be IEEE C37.118.
        //   * FramesPerSecond - sourced from this tool's configuration.
        //   * DataChannel - cleared; CommandChannel is taken from this tool's configuration when defined, otherwise an
        //     existing value is preserved (defaults to the standard TCP command channel when blank).
        //   * ConnectionString - any "addPhaseLabelSuffix", "replaceWithSpaceChar" and "RoundToNearestTimestamp" settings
        //     are removed, then "addPhaseLabelSuffix" is set to false and "RoundToNearestTimestamp" is set to true.
        private void ApplyRequiredSettings(OutputStream outputStream)
        {
            outputStream.Type = IeeeC37_118Type;
            outputStream.FramesPerSecond = FramesPerSecond;
            outputStream.DataChannel = null;

            // A non-blank configured channel is trimmed and always replaces the existing one.
            // Otherwise the existing channel is kept, and it falls back to the default only when
            // blank.
            if (!string.IsNullOrWhiteSpace(CommandChannel))
                outputStream.CommandChannel = CommandChannel.Trim();
            else if (string.IsNullOrWhiteSpace(outputStream.CommandChannel))
                outputStream.CommandChannel = DefaultCommandChannel;

            Dictionary<string, string> keyValuePairs = (outputStream.ConnectionString ?? string.Empty).ParseKeyValuePairs();

            // Matching is case-insensitive so that differently cased copies of these keys are
            // removed before the canonical ones are added. ToArray is needed because removing from
            // the dictionary while enumerating its keys would throw. replaceWithSpaceChar is
            // removed and never re-added.
            foreach (string key in keyValuePairs.Keys.Where(key => key.Equals("addPhaseLabelSuffix", StringComparison.OrdinalIgnoreCase) || key.Equals("replaceWithSpaceChar", StringComparison.OrdinalIgnoreCase) || key.Equals("RoundToNearestTimestamp", StringComparison.OrdinalIgnoreCase)).ToArray())
                keyValuePairs.Remove(key);

            keyValuePairs["addPhaseLabelSuffix"] = "false";
            keyValuePairs["RoundToNearestTimestamp"] = "True";

            outputStream.ConnectionString = keyValuePairs.JoinKeyValuePairs();
            outputStream.UpdatedOn = DateTime.UtcNow;
            // UpdatedBy is filled in only when it is null, so an existing updater is preserved.
            outputStream.UpdatedBy ??= outputStream.CreatedBy;
        }

        private Dictionary<string, int> GetSignalTypeIDs()
        {
            // Lookups ignore case, so "freq" in the table satisfies the "FREQ" requirement.
            Dictionary<string, int> signalTypes = new(StringComparer.OrdinalIgnoreCase);

            foreach (DataRow row in m_connection.RetrieveData("SELECT ID, Acronym FROM SignalType").Rows)
                signalTypes[row["Acronym"].ToString()!.Trim()] = Convert.ToInt32(row["ID"]);

            foreach (string acronym in new[] { "FLAG", "FREQ", "DFDT", "VPHM", "VPHA", "IPHM", "IPHA" })
            {
                if (!signalTypes.ContainsKey(acronym))
                    throw new InvalidOperationException($"Failed to find signal type \"{acronym}\" in configuration database.");
            }

            return signalTypes;
        }

        /// <summary>
        /// The first matching measurement wins. With no phasor index, any measurement of the signal
        /// type matches.
        /// </summary>
        private static Measurement? FindMeasurement(IEnumerable<Measurement> measurements, int signalTypeID, int? phasorSourceIndex = null) =>
            measurements.FirstOrDefault(measurement => measurement.SignalTypeID == signalTypeID && (phasorSourceIndex is null || measurement.PhasorSourceIndex == phasorSourceIndex));

        private void AddOutputMeasurement(TableOperations<OutputStreamMeasurement> outputStreamMeasurementTable, int adapterID, Device device, string signalReference, Measurement? measurement, string description)
        {
            // A missing source measurement leaves that signal unmapped but does not stop the
            // device or stream from being built.
            if (measurement is null)
            {
                m_log($"WARNING: Failed to find {description} measurement for device \"{device.Acronym}\" - \"{signalReference}\" will not be mapped.");
                return;
            }

            outputStreamMeasurementTable.AddNewRecord(new OutputStreamMeasurement
            {
                NodeID = m_nodeID,
                AdapterID = adapterID,
                HistorianID = measurement.HistorianID,
                PointID = measurement.PointID,
                SignalReference = signalReference,
                CreatedOn = DateTime.UtcNow,
                CreatedBy = m_userID,
                UpdatedOn = DateTime.UtcNow,
                UpdatedBy = m_userID
            });
        }

        #endregion
    }
}
