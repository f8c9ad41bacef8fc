/*
 * Console tool that runs in one of two modes against a host application's configuration database.
 * In build mode, it merges the devices in a device group with an Excel workbook of MISO naming
 * rows, rewrites the workbook when needed, validates the result, and builds a disabled draft
 * C37.118 output stream. In publish mode, it archives and disables any live stream, renames the
 * draft to the live name, enables it, and asks the host's service console to initialize it. Main
 * wraps Execute, which reads switches and app.config settings, then passes database work to
 * DraftStreamBuilder over a single AdoDataConnection. Exit code is 0 on success and 1 on an error,
 * cancel or exception; all output goes through the colored WriteLine helper.
 */
#pragma warning disable 1591

using GSF;
using GSF.Configuration;
using GSF.Console;
using GSF.Data;
using GSF.Identity;
using GSF.IO;
using MisoLargeLoadStream.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MisoLargeLoadStream
{
    internal static class Program
    {
        /// <summary>
        /// Used when -host is absent or blank; HostConfiguration.Load resolves this name to the
        /// host's config file, connection string and node.
        /// </summary>
        private const string DefaultHostApplication = "openHistorian";
        /// <summary>
        /// With DraftSuffix stripped, this default gives the base name MISO_LLOUT, the live name
        /// MISO_LLOUT_LIVE and archive names starting MISO_LLOUT_ARCHIVE.
        /// </summary>
        private const string DefaultOutputName = "MISO_LLOUT_DRAFT";
        /// <summary>
        /// Stripped only when the output name ends with it and is longer than it, so an output name
        /// of just "_DRAFT" is kept whole as the base.
        /// </summary>
        private const string DraftSuffix = "_DRAFT";
        private const string LiveSuffix = "_LIVE";
        /// <summary>
        /// Publish appends an underscore and a local timestamp to base name plus this suffix to
        /// name the archived live stream.
        /// </summary>
        private const string ArchiveSuffix = "_ARCHIVE";
        private const string DefaultGroupName = "MISO_LARGE_LOADS";
        private const string DefaultGroupDescription = "MISO Large Loads";
        private const string DefaultConfigFileName = "MisoLargeLoads.xlsx";
        /// <summary>
        /// Category and keys of the three settings that LoadSettings reads from the tool's own
        /// config file.
        /// </summary>
        private const string SettingsCategory = "applicationSettings";
        private const string ControlAreaSetting = "MisoControlArea";
        private const string FramesPerSecondSetting = "DraftFramesPerSecond";
        private const string CommandChannelSetting = "DraftCommandChannel";
        /// <summary>
        /// Passed to the builder as the user ID when UserInfo.CurrentUserID is null.
        /// </summary>
        private const string DefaultUserID = "AUTOGEN";

        /// <summary>
        /// Any exception escaping Execute is caught here and reported as a red ERROR line with exit
        /// code 1, so failures never end in an unhandled crash dialog.
        /// </summary>
        private static int Main()
        {
            // Parse command line parameters
            Arguments arguments = new Arguments(Environment.CommandLine, true);

            // Hold output window open when application run without arguments (i.e., e.g., typical app launch) or when -pause used
            bool pause = Environment.GetCommandLineArgs().Length <= 1 || arguments.Exists("pause");

            // Set on every path: from Execute's result or 1 from the catch block.
            int returnCode;

            try
            {
                returnCode = Execute(arguments);
            }
            catch (Exception ex)
            {
                // Blank line separates the error from whatever Execute had already printed.
                WriteLine();
                WriteLine($"ERROR: {ex.Message}", ConsoleColor.Red);
                returnCode = 1;
            }

            // Skipped when input is redirected, because Console.ReadKey cannot read a key from
            // redirected input; scripted runs therefore never block here.
            if (pause && !Console.IsInputRedirected)
            {
                WriteLine();
                Console.Write("Press any key to exit...");
                Console.ReadKey(true);
                Console.WriteLine();
            }

            // Process exit code: 0 for success or nothing to do, 1 for errors, validation failures
            // or a canceled publish.
            return returnCode;
        }

        /// <summary>
        /// Resolves and validates the switches, loads settings and prints the run header, then
        /// opens the database. With -publish it hands off to Publish. Otherwise it ensures the
        /// device group exists, merges group members with the workbook, writes the workbook,
        /// validates, and builds the draft stream, stopping early with 0 when there is nothing to
        /// do.
        /// </summary>
        private static int Execute(Arguments args)
        {
            // Help is handled before any name validation, settings load or database access, so it
            // works even with a broken configuration.
            if (args.Exists("?") || args.Exists("help"))
            {
                ShowUsage();
                return 0;
            }

            // Reused as the out target for each optional switch; a blank value falls back to the
            // default just like a missing switch.
            string settingValue;

            // Host application is optional - defaults to openHistorian, e.g., openPDC or SIEGate installations
            string hostApplication = (args.TryGetValue("host", out settingValue) && !string.IsNullOrWhiteSpace(settingValue) ? settingValue : DefaultHostApplication).Trim();

            // Output name is optional
            string outputName = (args.TryGetValue("output", out settingValue) && !string.IsNullOrWhiteSpace(settingValue) ? settingValue : DefaultOutputName).Trim().ToUpperInvariant();

            // Device group name is optional
            string groupName = (args.TryGetValue("group", out settingValue) && !string.IsNullOrWhiteSpace(settingValue) ? settingValue : DefaultGroupName).Trim().ToUpperInvariant();

            // MISO configuration workbook is optional - defaults to MisoLargeLoads.xlsx in the tool folder
            string configFile = FilePath.GetAbsolutePath(args.TryGetValue("config", out settingValue) && !string.IsNullOrWhiteSpace(settingValue) ? settingValue : DefaultConfigFileName);

            // Either flag can be combined with the other; -dryrun with -publish only prints the
            // publish plan.
            bool dryRun = args.Exists("dryrun");
            bool publish = args.Exists("publish");

            // Validate names
            if (!Regex.IsMatch(hostApplication, "^[A-Za-z][A-Za-z0-9_.-]*$"))
                throw new ArgumentException($"Host application \"{hostApplication}\" is invalid - use the host application name, e.g., openHistorian, openPDC or SIEGate.");

            // Checked after ToUpperInvariant, so lowercase input is accepted; besides A-Z, 0-9,
            // dash and underscore the pattern also lets through ! . @ # and $.
            if (!Regex.IsMatch(outputName, @"^[A-Z0-9\-!_\.@#\$]+$"))
                throw new ArgumentException($"Output stream name \"{outputName}\" is invalid - use only A-Z, 0-9, underscores or dashes.");

            if (!Regex.IsMatch(groupName, @"^[A-Z0-9\-!_\.@#\$]+$"))
                throw new ArgumentException($"Device group name \"{groupName}\" is invalid - use only A-Z, 0-9, underscores or dashes.");

            // Only the extension is checked; the file need not exist yet, since build mode creates
            // it when missing.
            if (!string.Equals(Path.GetExtension(configFile), ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"MISO configuration file \"{configFile}\" must be an Excel .xlsx workbook.");

            // Load settings
            (string defaultControlArea, int framesPerSecond, string commandChannel) = LoadSettings();

            // Live output name is derived from the draft output name
            string baseName = outputName.EndsWith(DraftSuffix, StringComparison.Ordinal) && outputName.Length > DraftSuffix.Length ? outputName.Substring(0, outputName.Length - DraftSuffix.Length) : outputName;
            // For example, "MISO_LLOUT_DRAFT" gives base "MISO_LLOUT" and live "MISO_LLOUT_LIVE";
            // an output name "STREAM_A" with no draft suffix gives "STREAM_A_LIVE".
            string liveName = baseName + LiveSuffix;
            string archiveBaseName = baseName + ArchiveSuffix;

            WriteLine("MISO Large Load Output Stream Tool", ConsoleColor.White);
            WriteLine();

            // Publish mode never touches the workbook, so its dry-run notice names only the
            // database.
            if (dryRun)
                WriteLine($"DRY RUN: no changes will be written to {(publish ? "the database" : "the MISO workbook or the database")}.", ConsoleColor.Cyan);

            // Lookup host application and open database connection
            HostConfiguration host = HostConfiguration.Load(hostApplication);

            WriteLine($"Host application:     {host.Name}");
            WriteLine($"Host config:          {host.ConfigFileName}");

            // Workbook, control area and group apply only to build mode, so publish output omits
            // them.
            if (!publish)
            {
                WriteLine($"MISO workbook:        {configFile}");
                WriteLine($"Default control area: {defaultControlArea}");
                WriteLine($"Device group:         {groupName}");
            }

            WriteLine($"Draft output stream:  {outputName}");

            if (!publish)
            {
                WriteLine($"Draft frame rate:     {framesPerSecond} fps");
                // An empty setting means the builder keeps the channel of an existing draft, or
                // copies it from the live stream.
                WriteLine($"Draft TCP channel:    {(commandChannel.Length > 0 ? commandChannel : "(kept from existing draft or live stream)")}");
            }

            WriteLine($"Live output stream:   {liveName}");
            WriteLine();

            // Only a warning; LoadSettings accepts any rate from 1 to 240, and the build proceeds
            // with it.
            if (!publish && framesPerSecond != 60)
            {
                WriteLine($"WARNING: \"{FramesPerSecondSetting}\" is {framesPerSecond} fps - MISO BPM-033 requires 60 fps.", ConsoleColor.Yellow);
                WriteLine();
            }

            // The connection stays open for the whole run and is disposed on every return inside
            // this block, including Publish's.
            using (AdoDataConnection connection = new AdoDataConnection(host.ConnectionString, host.DataProviderString))
            {
                // Log messages from the builder that begin with "WARNING" are shown in yellow, all
                // others in the default color. Frame rate and command channel from settings are
                // applied on every build.
                DraftStreamBuilder builder = new DraftStreamBuilder(connection, host.NodeID, UserInfo.CurrentUserID ?? DefaultUserID, message => WriteLine(message, message.StartsWith("WARNING") ? ConsoleColor.Yellow : null)) { FramesPerSecond = framesPerSecond, CommandChannel = commandChannel };

                // Publish works only from the existing draft in the database; group, workbook and
                // validation steps are skipped.
                if (publish)
                    return Publish(builder, host, outputName, liveName, archiveBaseName, dryRun);

                // Create selection device group, if it does not exist
                (Model.Device groupDevice, bool created) = builder.EnsureDeviceGroup(groupName, DefaultGroupDescription, host.CompanyAcronym, dryRun);

                // A group that was just created (or would be, in a dry run) has no members yet, so
                // the run stops with 0 and asks the user to fill it.
                if (created)
                {
                    WriteLine(dryRun ? $"Device group \"{groupName}\" does not exist - it would be created." : $"Created device group \"{groupName}\".", ConsoleColor.Green);
                    WriteLine();
                    WriteSelectDevicesHint(host, "Select");
                    return 0;
                }

                // Phasors of the selected devices come back as a lookup keyed by an int and are
                // passed with the devices into the merge.
                List<Model.Device> selectedDevices = builder.GetGroupDevices(groupDevice);
                ILookup<int, Phasor> selectedPhasors = builder.GetPhasors(selectedDevices);

                WriteLine($"Device group \"{groupName}\" has {selectedDevices.Count:N0} selected device(s){(selectedDevices.Count > 0 ? ": " + string.Join(", ", selectedDevices.Select(device => device.Acronym)) : ".")}");

                // Read existing MISO configuration workbook
                bool previouslyExists = File.Exists(configFile);
                // Existence is captured before Read so the messages below can tell a new workbook
                // from an updated one; Read also reports whether the column layout is current.
                List<MisoConfigRow> workbookRows = MisoWorkbook.Read(configFile, out bool hasCurrentColumnLayout);

                // The run continues when either side has content, so workbook rows are still
                // merged and validated after every device has been removed from the group.
                if (selectedDevices.Count == 0 && workbookRows.Count == 0)
                {
                    WriteLine();
                    WriteSelectDevicesHint(host, "No devices selected - select");
                    return 0;
                }

                // Merge device selection with MISO configuration
                MisoConfiguration configuration = MisoConfiguration.Merge(workbookRows, selectedDevices, selectedPhasors, builder.GetMeasurementSignalTypes(selectedDevices), defaultControlArea);

                WriteLine();

                // A new workbook lists its changes even when Merge reports no modification.
                if (configuration.IsModified || !previouslyExists)
                {
                    WriteLine($"MISO workbook changes ({configuration.Changes.Count:N0}):");

                    foreach (string change in configuration.Changes)
                        WriteLine($"    {change}");
                }

                if (previouslyExists && !hasCurrentColumnLayout)
                    WriteLine("MISO workbook layout is out of date - updating layout, values are kept.");

                // The workbook is rewritten when content changed, the file is new, or the layout
                // is stale. In a dry run the changes are only listed, and the workbook write and
                // its message are skipped.
                if (configuration.IsModified || !previouslyExists || !hasCurrentColumnLayout)
                {
                    if (!dryRun)
                    {
                        MisoWorkbook.Write(configFile, configuration.Rows, host.Name);
                        WriteLine($"{(previouslyExists ? "Updated" : "Created")} MISO workbook with {configuration.Rows.Count:N0} row(s).", ConsoleColor.Green);
                    }
                }
                else
                {
                    WriteLine("MISO workbook is current with device group selection.");
                }

                // Validate merged configuration
                configuration.Validate();

                // Report validation warnings
                if (configuration.Warnings.Count > 0)
                {
                    // Warnings are printed but do not stop the run.
                    WriteLine();

                    foreach (string warning in configuration.Warnings)
                        WriteLine($"WARNING: {warning}", ConsoleColor.Yellow);
                }

                // Errors block the draft update with exit code 1. The workbook has already been
                // written above, so the user can correct the flagged rows in it and run again.
                if (configuration.Errors.Count > 0)
                {
                    WriteLine();

                    foreach (string error in configuration.Errors)
                        WriteLine($"ERROR: {error}", ConsoleColor.Red);

                    WriteLine();
                    WriteLine($"Draft output stream \"{outputName}\" was NOT updated - correct the {configuration.Errors.Count:N0} error(s) in the MISO workbook and run again.", ConsoleColor.Red);
                    return 1;
                }

                WriteLine();

                // Build draft output stream in the database from the MISO configuration
                OutputStream existingDraft = builder.GetOutputStream(outputName);

                // An existing draft is still rebuilt when no devices remain; only a missing draft
                // with nothing to output is left uncreated.
                if (configuration.OutputDevices.Count == 0 && existingDraft == null)
                {
                    WriteLine($"No devices to output - draft output stream \"{outputName}\" was not created.", ConsoleColor.Yellow);
                    return 0;
                }

                // A dry run lists the devices and phasor signal names without building. An enabled
                // draft is reported as an error and gives exit code 1, matching what a real run
                // would refuse.
                if (dryRun)
                {
                    if (existingDraft?.Enabled == true)
                        WriteLine($"ERROR: Output stream \"{outputName}\" is enabled - the tool would not update it.", ConsoleColor.Red);
                    else
                        WriteLine($"Draft output stream \"{outputName}\" would be {(existingDraft == null ? "created" : "rebuilt")} with:");

                    foreach (MisoOutputDevice device in configuration.OutputDevices)
                        WriteLine($"    {device.StationName} (ID {device.IDCode}) <- {device.Device.Acronym}: {string.Join(", ", device.Phasors.Select(row => row.SignalName))}");

                    return existingDraft?.Enabled == true ? 1 : 0;
                }

                // Output stream settings fall back to an existing live output stream before any default
                OutputStream liveSettingsSource = builder.GetOutputStream(liveName);
                // The live stream, if any, is passed as the source for settings not set here; it
                // may be null when there is no live stream yet.
                OutputStream draft = builder.BuildDraftStream(outputName, configuration.OutputDevices, liveSettingsSource);

                WriteLine();
                WriteLine($"Draft output stream \"{outputName}\" updated with {configuration.OutputDevices.Count:N0} device(s) and {configuration.OutputDevices.Sum(device => device.Phasors.Count):N0} phasor(s).", ConsoleColor.Green);

                (int stationNameProxies, int idCodeProxies, int eemsNameProxies) = configuration.GetProxyCounts();

                // Proxy counts come from the merged configuration and are reported only when at
                // least one value still looks tool generated.
                if (stationNameProxies + idCodeProxies + eemsNameProxies > 0)
                {
                    WriteLine();
                    WriteLine("Values that still appear to be tool generated proxies - replace with MISO assigned values in the MISO workbook as they become known:", ConsoleColor.Yellow);
                    WriteLine($"    EMS station names: {stationNameProxies:N0}, ID codes: {idCodeProxies:N0}, EMS device names: {eemsNameProxies:N0}", ConsoleColor.Yellow);
                }

                WriteLine();
                // The command channel is read from the stream returned by the build, so it shows
                // the value kept or copied when the setting was empty.
                WriteLine($"Draft output stream \"{outputName}\" is disabled (TCP command channel: {draft.CommandChannel}).");
                WriteLine($"When ready, run this tool with -publish to make it the live output stream \"{liveName}\";");
                WriteLine("any existing live output stream will be archived and disabled.");

                return 0;
            }
        }

        /// <summary>
        /// Requires an existing, disabled draft with at least one device; otherwise it prints an
        /// error and returns 1 without changes. It prints a numbered plan, stops there on dry run,
        /// then asks for confirmation before any database change. After the builder archives,
        /// renames and enables, it initializes the adapter in the host. A failed initialization
        /// still returns 0, because the database changes are already committed.
        /// </summary>
        private static int Publish(DraftStreamBuilder builder, HostConfiguration host, string draftName, string liveName, string archiveBaseName, bool dryRun)
        {
            // Verify draft exists and is disabled
            OutputStream draft = builder.GetOutputStream(draftName);

            // Publish never creates a draft; it must come from an earlier build-mode run.
            if (draft == null)
            {
                WriteLine($"ERROR: Draft output stream \"{draftName}\" does not exist - run this tool without -publish to create it.", ConsoleColor.Red);
                return 1;
            }

            // An enabled draft is refused, so the tool never renames a stream that may already be
            // running.
            if (draft.Enabled)
            {
                WriteLine($"ERROR: Draft output stream \"{draftName}\" is enabled - disable it, then run again.", ConsoleColor.Red);
                return 1;
            }

            (int draftDevices, int draftPhasors) = builder.GetOutputStreamContentCounts(draft.ID);

            // Only the device count blocks publishing; a draft with devices but zero phasors still
            // passes.
            if (draftDevices == 0)
            {
                WriteLine($"ERROR: Draft output stream \"{draftName}\" has no devices - nothing to publish.", ConsoleColor.Red);
                return 1;
            }

            OutputStream live = builder.GetOutputStream(liveName);
            string archiveName = null;

            WriteLine("Publish steps:", ConsoleColor.White);

            if (live == null)
            {
                WriteLine($"    1) No existing live output stream \"{liveName}\" - nothing to archive.");
            }
            else
            {
                (int liveDevices, int livePhasors) = builder.GetOutputStreamContentCounts(live.ID);
                // Candidate name is base + "_ARCHIVE_" + local time in yyyyMMdd_HHmmss form; the
                // builder returns a unique acronym derived from it. archiveName stays null when
                // there is no live stream.
                archiveName = builder.GetUniqueOutputStreamAcronym($"{archiveBaseName}_{DateTime.Now:yyyyMMdd_HHmmss}");

                WriteLine($"    1) Archive live output stream \"{liveName}\" ({(live.Enabled ? "enabled" : "disabled")}, {liveDevices:N0} device(s), {livePhasors:N0} phasor(s)):");
                WriteLine($"       rename to \"{archiveName}\" and disable");
            }

            WriteLine($"    2) Publish draft output stream \"{draftName}\" ({draftDevices:N0} device(s), {draftPhasors:N0} phasor(s), TCP command channel: {draft.CommandChannel}):");
            WriteLine($"       rename to \"{liveName}\" and enable");
            WriteLine($"    3) Initialize \"{liveName}\" in {host.Name}");

            // Both channels are parsed into key/value pairs and re-joined before a
            // case-insensitive compare, so the warning reflects the parsed settings rather than
            // raw text.
            if (live != null && !string.Equals(NormalizeSettings(live.CommandChannel), NormalizeSettings(draft.CommandChannel), StringComparison.OrdinalIgnoreCase))
            {
                WriteLine();
                WriteLine($"WARNING: TCP command channel changes from \"{live.CommandChannel}\" to \"{draft.CommandChannel}\" - make sure MISO can connect to the new endpoint.", ConsoleColor.Yellow);
            }

            WriteLine();

            // Dry run ends after the plan and before the prompt, so it never waits for input.
            if (dryRun)
            {
                WriteLine("DRY RUN: nothing was published.", ConsoleColor.Cyan);
                return 0;
            }

            // Any answer other than y or yes, including an empty line, cancels with exit code 1
            // and no changes.
            if (!Confirm($"Are you sure you want to publish \"{draftName}\" as the live MISO output stream \"{liveName}\"? [y/N] "))
            {
                WriteLine("Publish canceled - no changes were made.", ConsoleColor.Yellow);
                return 1;
            }

            WriteLine();
            // live and archiveName are both null when there is no live stream, so nothing is
            // archived in that case.
            builder.PublishDraftStream(draft, liveName, live, archiveName);

            if (archiveName != null)
                WriteLine($"Archived previous live output stream as \"{archiveName}\" (disabled).", ConsoleColor.Green);

            WriteLine($"Published draft output stream \"{draftName}\" as \"{liveName}\" (enabled).", ConsoleColor.Green);
            WriteLine();

            // Initialize the live output stream in the host application
            int? runtimeID = builder.GetOutputStreamRuntimeID(draft.ID);
            // Stays false when no runtime ID is found, which leads to the manual-initialize
            // warning below.
            bool initialized = false;

            // Looked up by the draft's ID, which is the same record now renamed to the live name.
            if (!runtimeID.HasValue)
                WriteLine($"WARNING: Failed to find runtime ID for \"{liveName}\" - skipped adapter initialization.", ConsoleColor.Yellow);
            else
                initialized = ServiceConsole.InitializeAdapter(host.ConsoleExecutablePath, host.Name, runtimeID.Value, liveName, WriteLine);

            WriteLine();

            // Any outcome other than confirmed initialization prints manual steps but still
            // returns 0, because the database changes are committed.
            if (initialized)
            {
                WriteLine($"Live output stream \"{liveName}\" was initialized in {host.Name}.", ConsoleColor.Green);
            }
            else
            {
                WriteLine($"WARNING: Initialization of \"{liveName}\" was not confirmed. The database changes are published; to apply them", ConsoleColor.Yellow);
                // Falls back to the live name when no runtime ID was found.
                WriteLine($"         now, run \"Initialize {runtimeID?.ToString() ?? liveName}\" in {host.ConsoleExecutableName}, or restart the {host.Name} service.", ConsoleColor.Yellow);
            }

            WriteLine();
            WriteLine($"Run this tool again without -publish to create a new draft for future changes - it will copy stream settings from \"{liveName}\".");

            return 0;
        }

        // Canonicalize key=value;... output stream settings for comparison
        private static string NormalizeSettings(string settings) => (settings ?? string.Empty).ParseKeyValuePairs().JoinKeyValuePairs();

        /// <summary>
        /// Returns true only for y or yes, ignoring case and surrounding spaces. End of input makes
        /// ReadLine return null, which counts as no.
        /// </summary>
        private static bool Confirm(string prompt)
        {
            Console.Write(prompt);
            string answer = Console.ReadLine()?.Trim();

            return string.Equals(answer, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(answer, "YES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// prefix lets the same text say "Select" after creating the group or "No devices selected
        /// - select" when nothing is selected. The example link is left out when the host has no
        /// Device Groups page URL.
        /// </summary>
        private static void WriteSelectDevicesHint(HostConfiguration host, string prefix)
        {
            string url = host.DeviceGroupsPageURL;

            WriteLine($"{prefix} the large load devices to send to MISO using the {host.Name} web interface Device Groups page{(url == null ? "," : $", e.g., {url},")}");
            WriteLine($"then run this tool again.");
        }

        private static void ShowUsage()
        {
            WriteLine("Creates / updates a disabled draft IEEE C37.118 output stream for MISO large load PMU requirements.");
            WriteLine();
            WriteLine("Usage:");
            WriteLine("    MisoLargeLoadStream [-host=NAME] [-output=NAME] [-config=FILE] [-group=NAME] [-dryrun] [-pause]");
            WriteLine("    MisoLargeLoadStream -publish [-host=NAME] [-output=NAME] [-dryrun] [-pause]");
            WriteLine();
            WriteLine("    -host      Host application, e.g., openHistorian, openPDC or SIEGate, defaults to openHistorian");
            WriteLine($"    -output    Draft output stream name, defaults to {DefaultOutputName}");
            WriteLine($"    -config    MISO configuration workbook (.xlsx), defaults to {DefaultConfigFileName} in tool folder");
            WriteLine($"    -group     Device group used to select devices, defaults to {DefaultGroupName}");
            WriteLine($"    -publish   After confirmation, publishes existing draft as-is: renames any live output stream (draft name with");
            WriteLine($"               \"{LiveSuffix}\" in place of \"{DraftSuffix}\") to a dated \"{ArchiveSuffix}\" name and disables it, then renames the");
            WriteLine($"               draft to the live name, enables it and initializes it in the host application");
            WriteLine($"    -dryrun    Report changes without writing workbook or database");
            WriteLine($"    -pause     Wait for a key press before exiting (automatic when run without arguments)");
            WriteLine();
            WriteLine($"Station name characters 1-4 (StnControlArea) default to the \"{ControlAreaSetting}\" setting in MisoLargeLoadStream.exe.config,");
            WriteLine("itself defaulting to MISO; change StnControlArea in the workbook for a device in a different control area.");
            WriteLine();
            WriteLine($"Draft frame rate and TCP command channel come from the \"{FramesPerSecondSetting}\" (default 60) and");
            WriteLine("\"DraftCommandChannel\" (default \"port=4712; interface=0.0.0.0\") settings, applied to the draft on every run.");
        }

        /// <summary>
        /// Registers the three settings with their defaults and descriptions, then reads and
        /// validates them. A bad value throws ConfigurationErrorsException naming the config file
        /// path, which Main reports as an error.
        /// </summary>
        private static (string, int, string) LoadSettings()
        {
            ConfigurationFile configFile = ConfigurationFile.Current;
            CategorizedSettingsElementCollection settings = configFile.Settings[SettingsCategory];

            string configFilePath = configFile.Configuration.FilePath;

            settings.Add(ControlAreaSetting, MisoNaming.DefaultControlArea, "Default MISO PMU station name characters 1-4 for new devices, i.e., MISO EMS model control area: exactly 4 characters using A-Z, 0-9 and underscores, e.g., MISO or EES_ (BPM-033 8.9.1). Can be changed per device in the MISO workbook.", false, SettingScope.Application);
            settings.Add(FramesPerSecondSetting, DraftStreamBuilder.DefaultFramesPerSecond, "Draft output stream frame rate, applied on every run. MISO BPM-033 requires 60 frames per second.", false, SettingScope.Application);
            settings.Add(CommandChannelSetting, DraftStreamBuilder.DefaultCommandChannel, "Draft output stream TCP command channel, applied on every run, e.g., to change the TCP port MISO connects to; data is published over this channel. Must include port; interface=0.0.0.0 listens on all IPv4 interfaces. Leave empty to keep the command channel of an existing draft, or copy it from the live stream.", false, SettingScope.Application);

            // Control area is normalized to trimmed upper case before MisoNaming.CheckControlArea,
            // which returns an error message or null.
            string controlArea = settings[ControlAreaSetting].Value.Trim().ToUpperInvariant();
            string controlAreaError = MisoNaming.CheckControlArea(controlArea);

            if (controlAreaError != null)
                throw new ConfigurationErrorsException($"{controlAreaError} Correct the \"{ControlAreaSetting}\" setting in \"{configFilePath}\".");

            string framesPerSecondText = settings[FramesPerSecondSetting].Value.Trim();

            // Parsed with invariant culture and limited to 1..240; for example "60" passes, while
            // "0", "300" or "60.5" throw.
            if (!int.TryParse(framesPerSecondText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int framesPerSecond) || framesPerSecond < 1 || framesPerSecond > 240)
                throw new ConfigurationErrorsException($"\"{FramesPerSecondSetting}\" setting \"{framesPerSecondText}\" is not a whole number from 1 to 240. Correct it in \"{configFilePath}\".");

            string commandChannel = settings[CommandChannelSetting].Value.Trim();

            // An empty channel is allowed and skips validation; the builder then keeps the
            // existing channel.
            if (commandChannel.Length > 0)
            {
                Dictionary<string, string> channelSettings = commandChannel.ParseKeyValuePairs();

                // Only the port is checked: it must parse as ushort and be at least 1, so "port=0"
                // and "port=70000" both throw. Other keys, such as interface, pass through
                // unchecked.
                if (!channelSettings.TryGetValue("port", out string portText) || !ushort.TryParse(portText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort port) || port < 1)
                    throw new ConfigurationErrorsException($"\"{CommandChannelSetting}\" setting \"{commandChannel}\" must define a TCP port from 1 to 65535, e.g., \"port=4712; interface=0.0.0.0\". Correct it in \"{configFilePath}\".");
            }

            return (controlArea, framesPerSecond, commandChannel);
        }

        /// <summary>
        /// With a color given, the previous foreground color is saved and restored after the line;
        /// with none, the current color is used.
        /// </summary>
        private static void WriteLine(string message = "", ConsoleColor? color = null)
        {
            if (color.HasValue)
            {
                ConsoleColor currentColor = Console.ForegroundColor;
                Console.ForegroundColor = color.Value;
                Console.WriteLine(message);
                Console.ForegroundColor = currentColor;
            }
            else
            {
                Console.WriteLine(message);
            }
        }
    }
}
