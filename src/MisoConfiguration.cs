/*
 * Merges saved MISO configuration rows with the device group's current devices, phasors and
 * frequency signal types into one row list. It writes a readable note to Changes for each edit,
 * fills blank identification parts with generated proxy values and then sorts the rows. Merge is
 * the only way to build an instance. It reconciles existing rows, adds rows that are missing,
 * calls AssignProxyValues and then calls SortRows, in that order. Validate runs afterwards and
 * rebuilds Errors, Warnings and OutputDevices from Rows, writing StationName and SignalName back
 * onto the rows. GetProxyCounts reports how many generated values are still in use.
 */
using MisoLargeLoadStream.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MisoLargeLoadStream;

public sealed class MisoConfiguration
{
    /// <summary>
    /// Every device, phasor and key comparison uses this comparer, so acronyms or labels that
    /// differ only by case are treated as the same entry.
    /// </summary>
    private static readonly StringComparer s_comparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The constructor is private, so instances come only from Merge, which passes an empty list
    /// and then fills it through Rows.
    /// </summary>
    private MisoConfiguration(List<MisoConfigRow> rows)
    {
        Rows = rows;
    }

    public List<MisoConfigRow> Rows { get; }

    /// <summary>
    /// IsModified becomes true as soon as any note is recorded, including duplicate removal,
    /// upper-casing, defaults and proxy assignment.
    /// </summary>
    public bool IsModified => Changes.Count > 0;

    public List<string> Changes { get; } = new();

    public List<string> Errors { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<MisoOutputDevice> OutputDevices { get; } = new();

    /// <summary>
    /// Rows in existingRows are reused and mutated in place, not copied. The phasors and
    /// signalTypes lookups are keyed by device ID, and controlArea is the fallback for a blank
    /// StnControlArea.
    /// </summary>
    public static MisoConfiguration Merge(List<MisoConfigRow> existingRows, IReadOnlyCollection<Device> groupDevices, ILookup<int, Phasor> phasors, ILookup<int, string> signalTypes, string controlArea)
    {
        // Merge persistent configuration with current history measurements
        MisoConfiguration configuration = new(new List<MisoConfigRow>());
        List<MisoConfigRow> mergedRows = configuration.Rows;
        List<string> changes = configuration.Changes;

        // ToDictionary throws if two group devices share an acronym after trimming, ignoring case.
        Dictionary<string, Device> groupDeviceLookup = groupDevices.ToDictionary(device => device.Acronym.Trim(), device => device, s_comparer);
        // Keys are device and source label joined by a NUL character, so a device "AB" with label
        // "C" cannot collide with device "A" with label "BC".
        HashSet<string> mergedKeys = new(s_comparer);

        // Keep existing configuration rows, preserving manual entries and newly configured values
        foreach (MisoConfigRow row in existingRows)
        {
            // The first row for a key wins. Later duplicates are dropped before any normalization
            // and never reach mergedRows.
            if (!mergedKeys.Add($"{row.SourceDevice}\0{row.SourcePhasor}"))
            {
                changes.Add($"Removed duplicate {row.Description}");
                continue;
            }

            NormalizeParts(row, changes);

            // These values are snapshotted so the checks at the end of the loop can report Status
            // or SigType changes.
            string lastStatus = row.Status;
            string lastSigType = row.SigType;

            // A row whose device has left the group keeps all its values and only gets the
            // "Removed from group" status.
            if (groupDeviceLookup.TryGetValue(row.SourceDevice, out Device? device))
            {
                if (row.IsFrequencyRow)
                {
                    // Frequency and ROCOF rows are defined by the source defined frequency measurements which can vary by device
                    row.SourcePhasor = row.SourcePhasor.ToUpperInvariant();
                    row.SigType = MisoNaming.GetFrequencyTypeCode(row.SourcePhasor);
                    // The row is marked Active only if the device has the matching FREQ or DFDT
                    // signal type.
                    row.Status = HasFrequencyMeasurement(signalTypes, device, row.SourcePhasor) ? "Active" : "Source missing";
                    row.Device = device;
                    row.SourceDevice = device.Acronym.Trim();
                }
                else
                {
                    // Update device phasor including label case, device assignment, and SigType
                    Phasor? phasor = phasors[device.ID].FirstOrDefault(record => s_comparer.Equals(record.Label.Trim(), row.SourcePhasor));

                    if (phasor is null)
                    {
                        row.Status = "Source missing";
                    }
                    else
                    {
                        // On a match, the row adopts the phasor's current trimmed label case and
                        // recomputes SigType from the phasor record.
                        row.Status = "Active";
                        row.Device = device;
                        row.Phasor = phasor;
                        row.SourceDevice = device.Acronym.Trim();
                        row.SourcePhasor = phasor.Label.Trim();
                        row.SigType = MisoNaming.GetTypeCode(phasor);
                    }
                }
            }
            else
            {
                row.Status = "Removed from group";
            }

            // Frequency rows are forced to be included. A note is only written when one of the two
            // flags was actually off.
            if (row.IsFrequencyRow)
            {
                // MISO always requires frequency and ROCOF, so reassert it on the workbook row so the configuration cannot exclude it
                if (!row.Include || !row.IncludeDefined)
                    changes.Add($"Set Include to Y for {row.Description} - frequency and ROCOF are always sent");

                row.Include = true;
                row.IncludeDefined = true;
            }
            else if (!row.IncludeDefined)
            {
                // New rows should default to included for required MISO measurements and excluded for optional types
                row.Include = MisoNaming.IsRequiredType(row.SigType);
                row.IncludeDefined = true;
                changes.Add($"Defaulted Include to {(row.Include ? "Y" : "N")} for {row.Description}");
            }

            // These comparisons ignore case, so a change that only alters the case of Status or
            // SigType is not reported.
            if (!s_comparer.Equals(lastStatus, row.Status))
                changes.Add($"Status changed to \"{row.Status}\" for {row.Description}");

            if (!s_comparer.Equals(lastSigType, row.SigType))
                changes.Add($"SigType changed to \"{row.SigType}\" for {row.Description}");

            // Rows are kept in input order here. SortRows reorders them at the end of Merge.
            mergedRows.Add(row);
        }

        // Add rows for devices that are in the group but not yet in the configuration
        foreach (Device device in groupDevices)
        {
            string acronym = device.Acronym.Trim();

            // Frequency and rate of change rows are added for every device
            foreach (string sourceKey in new[] { MisoNaming.FrequencyKey, MisoNaming.RocofKey })
            {
                if (!mergedKeys.Add($"{acronym}\0{sourceKey}"))
                    continue;

                // A new frequency row is always included, but it only becomes Active when the
                // device has the matching signal type.
                bool hasFrequency = HasFrequencyMeasurement(signalTypes, device, sourceKey);

                mergedRows.Add(NewRow(device, sourceKey, MisoNaming.GetFrequencyTypeCode(sourceKey), true, hasFrequency ? "Active" : "Source missing"));
                changes.Add($"Added row for {acronym} / {sourceKey}");
            }

            foreach (Phasor phasor in phasors[device.ID])
            {
                string key = phasor.Label.Trim();

                if (!mergedKeys.Add($"{acronym}\0{key}"))
                    continue;

                string type = MisoNaming.GetTypeCode(phasor);
                // New phasor rows are Active because the phasor exists. Include follows the
                // required-type rule, and Phasor is set afterwards because NewRow takes no phasor.
                MisoConfigRow row = NewRow(device, key, type, MisoNaming.IsRequiredType(type), "Active");

                row.Phasor = phasor;
                mergedRows.Add(row);
                changes.Add($"Added row for {acronym} / {key} ({type})");
            }
        }

        // Proxy assignment has to see the complete row list so that used ID codes and stations
        // from every row are respected. Sorting comes last so the worksheet order does not depend
        // on merge order.
        configuration.AssignProxyValues(phasors, controlArea);
        configuration.SortRows();

        return configuration;
    }

    /// <summary>
    /// The MISO parts start blank so that AssignProxyValues fills them. LineNumber is not set here,
    /// and later change notes are only written for rows whose LineNumber is above zero, so an added
    /// row gets just its "Added row" note.
    /// </summary>
    private static MisoConfigRow NewRow(Device device, string sourceKey, string type, bool include, string status) => new()
    {
        SourceDevice = device.Acronym.Trim(),
        SourcePhasor = sourceKey,
        Include = include,
        MisoIDCode = string.Empty,
        StnControlArea = string.Empty,
        StnEmsStation = string.Empty,
        StnDeviceID = string.Empty,
        SigLocation = string.Empty,
        SigNominalKV = string.Empty,
        SigEmsDevice = string.Empty,
        SigSequence = string.Empty,
        SigType = type,
        Status = status,
        Notes = string.Empty,
        Device = device
    };

    private static bool HasFrequencyMeasurement(ILookup<int, string> signalTypes, Device device, string sourceKey)
    {
        // The ROCOF key maps to the DFDT signal type and any other key maps to FREQ. An unknown
        // device ID gives an empty lookup, so the result is false.
        string signalType = string.Equals(sourceKey, MisoNaming.RocofKey, StringComparison.OrdinalIgnoreCase) ? "DFDT" : "FREQ";

        return signalTypes[device.ID].Contains(signalType, s_comparer);
    }

    /// <summary>
    /// The ID, device-number, kV and sequence parts are trimmed without any note. Notes only has
    /// null replaced and is not trimmed.
    /// </summary>
    private static void NormalizeParts(MisoConfigRow row, List<string> changes)
    {
        // Text and numeric parts are string fields, so trim them before each validation pass
        row.MisoIDCode = (row.MisoIDCode ?? string.Empty).Trim();
        row.StnDeviceID = (row.StnDeviceID ?? string.Empty).Trim();
        row.SigNominalKV = (row.SigNominalKV ?? string.Empty).Trim();
        row.SigSequence = (row.SigSequence ?? string.Empty).Trim();
        row.Notes ??= string.Empty;

        // Column names are collected so that a single note per row lists every column that was
        // upper-cased.
        List<string> upperCased = new();

        // MISO text parts must be upper case while Notes preserves what the user typed
        row.StnControlArea = ToUpper(row.StnControlArea, "StnControlArea", upperCased);
        row.StnEmsStation = ToUpper(row.StnEmsStation, "StnEmsStation", upperCased);
        row.SigLocation = ToUpper(row.SigLocation, "SigLocation", upperCased);
        row.SigEmsDevice = ToUpper(row.SigEmsDevice, "SigEmsDevice", upperCased);

        if (upperCased.Count > 0)
            changes.Add($"Converted {string.Join(", ", upperCased)} to upper case for {row.Description}");
    }

    /// <summary>
    /// The value is trimmed before it is compared with its upper-case form, so a change that only
    /// removes spaces is not reported. For example, " abc " becomes "ABC" and is listed, while "
    /// ABC " becomes "ABC" and is not.
    /// </summary>
    private static string ToUpper(string? value, string column, List<string> upperCased)
    {
        value = (value ?? string.Empty).Trim();

        string upper = value.ToUpperInvariant();

        if (!string.Equals(value, upper, StringComparison.Ordinal))
            upperCased.Add(column);

        return upper;
    }

    private void AssignProxyValues(ILookup<int, Phasor> phasors, string defaultControlArea)
    {
        // Existing configuration values must be preserved and proxy values must only fill blanks and avoid duplicates from manual entries
        HashSet<string> usedStations = new(Rows.Where(row => !string.IsNullOrEmpty(row.StnEmsStation) && !string.IsNullOrEmpty(row.StnDeviceID)).Select(StationKey), s_comparer);
        HashSet<string> usedIDCodes = new(Rows.Select(row => row.MisoIDCode).Where(code => !string.IsNullOrEmpty(code)), s_comparer);
        // Only active rows receive proxy values, grouped by source device. Inactive rows still
        // take part through the used sets and through allRows.
        IGrouping<string, MisoConfigRow>[] deviceGroups = Rows.Where(row => row.IsActive).GroupBy(row => row.SourceDevice, s_comparer).ToArray();

        for (int i = 0; i < deviceGroups.Length; i++)
        {
            IGrouping<string, MisoConfigRow> deviceRows = deviceGroups[i];
            // The Device is taken from the first active row and is assumed to be set on active
            // rows.
            Device device = deviceRows.First().Device!;
            // allRows also includes inactive rows of the same device, so a value typed on any of
            // them still supplies the device-level default.
            MisoConfigRow[] allRows = Rows.Where(row => s_comparer.Equals(row.SourceDevice, deviceRows.Key)).ToArray();

            // Device level identification comes from the first non-blank value of any of the device's rows
            string? idCode = allRows.Select(row => row.MisoIDCode).FirstOrDefault(code => !string.IsNullOrEmpty(code));

            if (idCode is null)
            {
                // The proxy ID code starts at the device ID and steps past codes already used. For
                // example, device ID 12 with "12" and "13" taken gives "14". The search stops at
                // 65535, the top of the range Validate accepts.
                int proxyID = device.ID;

                while (usedIDCodes.Contains(proxyID.ToString()) && proxyID < 65535)
                    proxyID++;

                idCode = proxyID.ToString();
                usedIDCodes.Add(idCode);
            }

            string controlArea = allRows.Select(row => row.StnControlArea).FirstOrDefault(area => !string.IsNullOrEmpty(area)) ?? defaultControlArea;
            // When no row names a station, a proxy station is built from the device acronym.
            // GetProxyCounts later recognises it by comparing against the same value.
            string emsStation = allRows.Select(row => row.StnEmsStation).FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? MisoNaming.ProxyEmsStation(device.Acronym);
            string? deviceID = allRows.Select(row => row.StnDeviceID).FirstOrDefault(id => !string.IsNullOrEmpty(id));

            if (deviceID is null)
            {
                // Scan 01-99 and keep the first station/device combination that is not already defined by the existing configuration
                for (int candidate = 1; candidate < 100; candidate++)
                {
                    deviceID = candidate.ToString("00");

                    if (usedStations.Add($"{controlArea}|{emsStation}|{deviceID}"))
                        break;
                }
            }

            // The default kV is the maximum phasor base kV of the device
            int maxKV = phasors[device.ID].Select(phasor => phasor.BaseKV).DefaultIfEmpty().Max();

            // Signal names already complete on this device are reserved, so generated sequences
            // avoid the names entered by hand.
            HashSet<string> usedSignalNames = new(deviceRows.Where(row => IsSignalComplete(row)).Select(MisoNaming.FormatSignalName), s_comparer);
            string? defaultKV = null;
            bool firstRow = true;

            // Rows are processed in type order and then by source index, with rows that have no
            // phasor using index 0. The row that sorts first is the one that sets the device kV.
            foreach (MisoConfigRow row in deviceRows.OrderBy(row => MisoNaming.GetTypeSortOrder(row.SigType)).ThenBy(row => row.Phasor?.SourceIndex ?? 0))
            {
                List<string> proxies = new();

                if (string.IsNullOrEmpty(row.StnControlArea))
                {
                    row.StnControlArea = controlArea;

                    // Only rows loaded from the workbook, which have a LineNumber above zero, get
                    // change notes. Added rows were already noted in Merge.
                    if (row.LineNumber > 0)
                        Changes.Add($"Defaulted StnControlArea to \"{controlArea}\" for {row.Description}");
                }

                row.MisoIDCode = AssignIfBlank(row.MisoIDCode, idCode, "MisoIDCode", proxies);
                row.StnEmsStation = AssignIfBlank(row.StnEmsStation, emsStation, "StnEmsStation", proxies);
                row.StnDeviceID = AssignIfBlank(row.StnDeviceID, deviceID!, "StnDeviceID", proxies);

                // Frequency and rate of change are global per-device to MISO, not tied to the phasor
                int kv = row.Phasor?.BaseKV > 0 ? row.Phasor.BaseKV : maxKV;
                row.SigLocation = AssignIfBlank(row.SigLocation, row.IsFrequencyRow ? MisoNaming.AnalogLocation : MisoNaming.DefaultLocation, "SigLocation", proxies);
                row.SigEmsDevice = AssignIfBlank(row.SigEmsDevice, row.IsFrequencyRow ? MisoNaming.FrequencyDeviceName : MisoNaming.ProxyEmsDevice(device.Acronym), "SigEmsDevice", proxies);

                // The first row of each device sets the station kV, and the following show their own phasor value or the blank state.
                // The blank state follows along (SigNominalKVFollows), so a later edit of the first row's SigNominalKV reaches those rows too, while
                // a kV typed on a phasor row unpins it regardless of which row was saved first.
                if (firstRow)
                {
                    firstRow = false;
                    row.SigNominalKVFollows = false;

                    // A kV typed on the first row is kept. Either way, defaultKV holds whatever
                    // the first row ends up with, which can be blank if the device has no kV.
                    if (kv > 0)
                        row.SigNominalKV = AssignIfBlank(row.SigNominalKV, kv.ToString(), "SigNominalKV", proxies);

                    defaultKV = row.SigNominalKV;
                }
                else if (string.IsNullOrEmpty(row.SigNominalKV))
                {
                    // For example, if the first row is 345 and a later phasor is at 138, that row
                    // gets "138" and stops following. A later phasor at 345 follows instead and
                    // receives "345".
                    if (row.Phasor?.BaseKV > 0 && row.Phasor.BaseKV.ToString() != defaultKV)
                    {
                        row.SigNominalKVFollows = false;
                        row.SigNominalKV = AssignIfBlank(row.SigNominalKV, row.Phasor.BaseKV.ToString(), "SigNominalKV", proxies);
                    }
                    else
                    {
                        // Rows that already have a kV skip this block entirely and keep their
                        // existing SigNominalKVFollows value.
                        row.SigNominalKVFollows = true;

                        if (!string.IsNullOrEmpty(defaultKV))
                        {
                            row.SigNominalKV = defaultKV!;

                            if (row.LineNumber > 0)
                                Changes.Add($"Filled blank SigNominalKV with {defaultKV} from device's first row for {row.Description}");
                        }
                    }
                }

                // SigSequence must be unique for the signal to which it is applied
                if (string.IsNullOrEmpty(row.SigSequence))
                {
                    // Sequences 1 to 9 are tried until the formatted signal name is unused. If all
                    // nine are taken, the row keeps 9.
                    for (int sequence = 1; sequence <= 9; sequence++)
                    {
                        row.SigSequence = sequence.ToString();

                        if (!usedSignalNames.Contains(MisoNaming.FormatSignalName(row)))
                            break;
                    }

                    proxies.Add(nameof(MisoConfigRow.SigSequence));
                }

                // A completed name is reserved so that later rows on the same device choose a
                // different sequence.
                if (IsSignalComplete(row))
                    usedSignalNames.Add(MisoNaming.FormatSignalName(row));

                // One note per row lists every column that received a proxy value.
                if (proxies.Count > 0 && row.LineNumber > 0)
                    Changes.Add($"Assigned proxy {string.Join(", ", proxies)} for {row.Description}");
            }
        }
    }

    /// <summary>
    /// The device ID goes through FormatNumber with "00", so existing keys can be compared with the
    /// candidates built by ToString("00").
    /// </summary>
    private static string StationKey(MisoConfigRow row) => $"{row.StnControlArea}|{row.StnEmsStation}|{MisoNaming.FormatNumber(row.StnDeviceID, "00")}";

    /// <summary>
    /// All four signal parts must be non-blank before FormatSignalName is used to reserve a name.
    /// </summary>
    private static bool IsSignalComplete(MisoConfigRow row) => !string.IsNullOrEmpty(row.SigLocation) && !string.IsNullOrEmpty(row.SigNominalKV) && !string.IsNullOrEmpty(row.SigEmsDevice) && !string.IsNullOrEmpty(row.SigSequence);

    /// <summary>
    /// The column name is recorded only when the proxy value is actually used. Both null and empty
    /// count as blank.
    /// </summary>
    private static string AssignIfBlank(string value, string proxy, string column, List<string> proxies)
    {
        if (!string.IsNullOrEmpty(value))
            return value;

        proxies.Add(column);

        return proxy;
    }

    private void SortRows()
    {
        // Worksheet order is status, device, type grouping, source index, then source label
        List<MisoConfigRow> sortedRows = Rows.OrderBy(row => row.Status == "Active" ? 0 : row.Status == "Source missing" ? 1 : 2)
            .ThenBy(row => row.SourceDevice, s_comparer)
            .ThenBy(row => MisoNaming.GetTypeSortOrder(row.SigType))
            .ThenBy(row => row.Phasor?.SourceIndex ?? int.MaxValue)
            .ThenBy(row => row.SourcePhasor, s_comparer).ToList();

        // The same list instance is refilled because Rows is get-only.
        Rows.Clear();
        Rows.AddRange(sortedRows);
    }

    /// <summary>
    /// All three result lists are cleared first, so calling Validate again does not add to the
    /// results of an earlier run.
    /// </summary>
    public void Validate()
    {
        Errors.Clear();
        Warnings.Clear();
        OutputDevices.Clear();

        // These maps link each station name and ID code to the first device that used it. Any
        // later device that uses the same value gets an error.
        Dictionary<string, string> stationNames = new(s_comparer);
        Dictionary<int, string> idCodes = new();

        foreach (var deviceGroup in Rows.Where(row => row.IsActive).GroupBy(row => row.SourceDevice, s_comparer))
        {
            string device = deviceGroup.Key;
            MisoConfigRow[] deviceRows = deviceGroup.ToArray();
            // Frequency rows are not counted here, so a device with only frequency rows is skipped
            // with a warning before any checks run.
            MisoConfigRow[] included = deviceRows.Where(row => row.Include && !row.IsFrequencyRow).ToArray();

            if (included.Length == 0)
            {
                Warnings.Add($"Device \"{device}\" has no included phasors - device will not be added to output stream.");
                continue;
            }

            // The error count is recorded here so that, at the end, the code can tell whether this
            // device added any errors.
            int rowErrors = Errors.Count;
            string identity = $"Device \"{device}\" ({deviceRows[0].Description})";

            // Identification values come from each device and must be uniform before building the station
            foreach ((string id, Func<MisoConfigRow, string?> selector) in new[]
            {
                (nameof(MisoConfigRow.MisoIDCode), (Func<MisoConfigRow, string?>)(row => row.MisoIDCode)),
                (nameof(MisoConfigRow.StnControlArea), row => row.StnControlArea),
                (nameof(MisoConfigRow.StnEmsStation), row => row.StnEmsStation),
                (nameof(MisoConfigRow.StnDeviceID), row => MisoNaming.FormatNumber(row.StnDeviceID, "00"))
            })
            {
                string[] distinctValues = MisoNaming.DistinctValues(deviceRows, selector);

                if (distinctValues.Length > 1)
                    Errors.Add($"Device \"{device}\": rows define different {id} values ({string.Join(", ", distinctValues.Select(value => $"\"{value}\""))}) - all rows for a device must use the same value.");
            }

            // Once the device-level values are known to agree, the first row stands for the whole
            // device.
            MisoConfigRow first = deviceRows[0];
            string? stationError = MisoNaming.CheckTextPart(first.StnControlArea, MisoNaming.ControlAreaLength, nameof(MisoConfigRow.StnControlArea));
            string? emsStationError = MisoNaming.CheckTextPart(first.StnEmsStation, MisoNaming.EmsStationLength, nameof(MisoConfigRow.StnEmsStation));
            string? deviceIDError = MisoNaming.CheckNumberPart(first.StnDeviceID, 1, 99, nameof(MisoConfigRow.StnDeviceID), out int stationDeviceID);
            string? stationName = null;

            if (stationError is not null)
                Errors.Add($"{identity}: {stationError}");

            if (emsStationError is not null)
                Errors.Add($"{identity}: {emsStationError}");

            if (deviceIDError is not null)
                Errors.Add($"{identity}: {deviceIDError}");

            if (stationError is null && emsStationError is null && deviceIDError is null)
            {
                // Format sets the MISO station name
                stationName = $"{first.StnControlArea}{first.StnEmsStation}{stationDeviceID:00}";

                if (stationNames.TryGetValue(stationName, out string? existingDevice))
                    Errors.Add($"{identity}: MISO station name \"{stationName}\" is already used by device \"{existingDevice}\" - use a different StnDeviceID, StnEmsStation or StnControlArea.");
                else
                    stationNames[stationName] = device;
            }

            // MISO expects a unique ID code for each device
            string? idCodeError = MisoNaming.CheckNumberPart(first.MisoIDCode, 1, 65535, nameof(MisoConfigRow.MisoIDCode), out int idCode);

            if (idCodeError is not null)
                Errors.Add($"{identity}: {idCodeError}");
            else if (idCodes.TryGetValue(idCode, out string? existing))
                Errors.Add($"{identity}: MisoIDCode {idCode} is already used by device \"{existing}\" - ID codes must be unique.");
            else
                idCodes[idCode] = device;

            // MISO signal names are concatenated and must be unique for the device
            HashSet<string> signalNames = new(s_comparer);

            // Included frequency rows are also checked here. A row with any error gets a null
            // SignalName.
            foreach (MisoConfigRow row in deviceRows.Where(row => row.Include))
            {
                string? signalName = ValidateSignalName(row);

                if (signalName is not null && !signalNames.Add(signalName))
                    Errors.Add($"{RowPrefix(row)}: MISO signal name \"{signalName}\" is duplicated for device \"{device}\" - use a different SigSequence or SigEmsDevice.");

                row.SignalName = signalName;
            }

            // Each MISO required phasor type should be included exactly once
            foreach (string requiredType in MisoNaming.RequiredTypes)
            {
                // Only included non-frequency rows are counted, so frequency rows never affect
                // these warnings.
                int count = included.Count(row => s_comparer.Equals(row.SigType, requiredType));

                if (count == 0)
                    Warnings.Add($"Device \"{device}\" does not include MISO required phasor type \"{requiredType}\".");
                else if (count > 1)
                    Warnings.Add($"Device \"{device}\" includes {count} phasors of type \"{requiredType}\" - verify device sequence numbers in signal names.");
            }

            // A device with any error of its own produces no output device and is given no
            // StationName.
            if (Errors.Count > rowErrors)
                continue;

            // Record the station name on each row of the device
            foreach (MisoConfigRow row in deviceRows)
                row.StationName = stationName;

            // Build the output device from the included phasors
            OutputDevices.Add(new MisoOutputDevice
            {
                Device = first.Device!,
                IDCode = (ushort)idCode,
                StationName = stationName!,
                Phasors = included.OrderBy(row => MisoNaming.GetTypeSortOrder(row.SigType)).ThenBy(row => row.SigSequence).ThenBy(row => row.Phasor!.SourceIndex).ToList()
            });
        }

        // Missing sources are counted per row, while removed entries are counted per distinct
        // device.
        int missing = Rows.Count(row => row.Status == "Source missing");
        int removed = Rows.Where(row => row.Status == "Removed from group").Select(row => row.SourceDevice).Distinct(s_comparer).Count();

        if (missing > 0)
            Warnings.Add($"{missing:N0} row(s) reference source measurements that do not exist (Status = \"Source missing\") - these are excluded from output stream.");

        if (removed > 0)
            Warnings.Add($"{removed:N0} device(s) in configuration are no longer in MISO device group (Status = \"Removed from group\") - these are excluded from output stream.");
    }

    /// <summary>
    /// All problems found on a row are collected and added to Errors with the row prefix. A name is
    /// returned only when there are none. For example, location B, kV 69, EMS device LN and
    /// sequence 2 give "B069LN2" followed by SigType.
    /// </summary>
    private string? ValidateSignalName(MisoConfigRow row)
    {
        List<string> errors = new();
        string location = row.SigLocation ?? string.Empty;

        if (row.IsFrequencyRow)
        {
            // Frequency and ROCOF are analog measurements, and MISO requires the fixed non-phasor location and bus/system device
            if (location != MisoNaming.AnalogLocation)
                errors.Add($"SigLocation \"{location}\" is invalid for frequency and ROCOF - must be A (non-phasor analog).");
        }
        else if (location.Length != 1 || MisoNaming.PhasorLocations.IndexOf(location[0]) < 0)
        {
            errors.Add(location.Length == 0
                ? $"SigLocation is blank - enter one of {string.Join(", ", MisoNaming.PhasorLocations.ToCharArray())} (B = bus side including loads)."
                : $"SigLocation \"{location}\" is invalid for a phasor - use one of {string.Join(", ", MisoNaming.PhasorLocations.ToCharArray())}.");
        }

        // Limiting kV to 999 keeps the value within the three-digit, zero-padded field of the
        // name.
        string? error = MisoNaming.CheckNumberPart(row.SigNominalKV, 1, 999, nameof(MisoConfigRow.SigNominalKV), out int nominalKV, "round to the nearest whole kV");

        if (error is not null)
            errors.Add(error);

        error = MisoNaming.CheckTextPart(row.SigEmsDevice, MisoNaming.EmsDeviceLength, nameof(MisoConfigRow.SigEmsDevice));

        if (error is not null)
            errors.Add(error);
        else if (row.IsFrequencyRow && row.SigEmsDevice != MisoNaming.FrequencyDeviceName)
            errors.Add($"SigEmsDevice \"{row.SigEmsDevice}\" is invalid for frequency and ROCOF - must be \"{MisoNaming.FrequencyDeviceName}\".");

        // The sequence must fit in the single-digit position of the name.
        error = MisoNaming.CheckNumberPart(row.SigSequence, 1, 9, nameof(MisoConfigRow.SigSequence), out int sequence);

        if (error is not null)
            errors.Add(error);

        // An included phasor row with a non-required type is an error, not just a warning.
        if (!row.IsFrequencyRow && !MisoNaming.IsRequiredType(row.SigType))
            errors.Add($"SigType \"{row.SigType}\" is not a MISO requested phasor type ({string.Join(", ", MisoNaming.RequiredTypes)}) - set Include to N.");

        foreach (string message in errors)
            Errors.Add($"{RowPrefix(row)}: {message}");

        return errors.Count == 0 ? $"{location}{nominalKV:000}{row.SigEmsDevice}{sequence}{row.SigType}" : null;
    }

    /// <summary>
    /// Rows from the workbook show their line number, while added rows show only device and source.
    /// </summary>
    private static string RowPrefix(MisoConfigRow row) => row.LineNumber > 0 ? $"Row {row.LineNumber} ({row.SourceDevice} / {row.SourcePhasor})" : $"{row.SourceDevice} / {row.SourcePhasor}";

    /// <summary>
    /// Stations and ID codes are counted once per active device from its first row, and EMS devices
    /// once per included phasor row. A proxy ID code that was stepped past a collision no longer
    /// equals the device ID, so it is not counted.
    /// </summary>
    public (int, int, int) GetProxyCounts()
    {
        int proxyStations = 0;
        int proxyIDCodes = 0;

        // Count devices still using proxy station names and ID codes
        foreach (IGrouping<string, MisoConfigRow> deviceGroup in Rows.Where(row => row.IsActive).GroupBy(row => row.SourceDevice, s_comparer))
        {
            MisoConfigRow first = deviceGroup.First();

            if (s_comparer.Equals(first.StnEmsStation, MisoNaming.ProxyEmsStation(first.Device!.Acronym)))
                proxyStations++;

            if (first.MisoIDCode == first.Device.ID.ToString())
                proxyIDCodes++;
        }

        int proxyEmsDevices = Rows.Count(row => row.IsActive && row.Include && !row.IsFrequencyRow && s_comparer.Equals(row.SigEmsDevice, MisoNaming.ProxyEmsDevice(row.Device!.Acronym)));

        return (proxyStations, proxyIDCodes, proxyEmsDevices);
    }
}
