/*
 * Locates an installed host application through the local machine registry, checks that its
 * executable and matching .config file exist, and reads the "systemSettings" category of that file
 * into an immutable object. Load is the only way to build one. It calls GetInstallPath and then
 * uses the registry subkey name it returns as Name, so the executable, config and console file
 * names follow that subkey's casing. Each failed step throws InvalidOperationException naming the
 * registry value or file involved.
 */
using GSF.Configuration;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace MisoLargeLoadStream
{
    public sealed class HostConfiguration
    {
        private const string RegistryKeyBasePath = "SOFTWARE\\Grid Protection Alliance";
        private const string RegistryValueName = "InstallPath";

        private HostConfiguration(string name, string installPath, string configFileName, Guid nodeID, string connectionString, string dataProviderString, string companyAcronym, string webHostURL)
        {
            Name = name;
            InstallPath = installPath;
            ConfigFileName = configFileName;
            NodeID = nodeID;
            ConnectionString = connectionString;
            DataProviderString = dataProviderString;
            CompanyAcronym = companyAcronym;
            WebHostURL = webHostURL;
        }

        public string Name { get; }
        public string InstallPath { get; }
        public string ConfigFileName { get; }
        public Guid NodeID { get; }
        public string ConnectionString { get; }
        public string DataProviderString { get; }
        public string CompanyAcronym { get; }
        public string WebHostURL { get; }
        /// <summary>
        /// Appends "Console.exe" to Name. For example, Name "Host" gives "HostConsole.exe", which
        /// ConsoleExecutablePath places inside InstallPath.
        /// </summary>
        public string ConsoleExecutableName => Name + "Console.exe";
        public string ConsoleExecutablePath => Path.Combine(InstallPath, ConsoleExecutableName);

        public string DeviceGroupsPageURL
        {
            get
            {
                // Returns null when no WebHostURL was configured, so callers must handle a missing
                // page address.
                if (string.IsNullOrWhiteSpace(WebHostURL))
                    return null;

                // The configured WebHostURL is commonly a bind address (e.g., http://+:8088/); rewrite it to
                // reachable localhost address before adding DeviceGroups page to the end for opening in browser.
                string browserURL = Regex.Replace(WebHostURL.Trim(), @"^(\w+://)[+*](?=[:/]|$)", "$1localhost").TrimEnd('/');
                return browserURL + "/DeviceGroups.cshtml";
            }
        }

        public static HostConfiguration Load(string hostApplication)
        {
            (string installName, string installPath) = GetInstallPath(hostApplication);

            // GetInstallPath returns a null path when neither registry view has the key or value,
            // so this message uses the requested name rather than a matched one.
            if (string.IsNullOrWhiteSpace(installPath))
                throw new InvalidOperationException($"{hostApplication} is not properly installed: registry value \"HKEY_LOCAL_MACHINE\\{RegistryKeyBasePath}\\{hostApplication}\\{RegistryValueName}\" was not found.");

            // A subkey "Host" with path "C:\App" gives "C:\App\Host.exe", and the config file is
            // "C:\App\Host.exe.config".
            string executable = Path.Combine(installPath, installName + ".exe");
            string configFile = executable + ".config";

            if (!File.Exists(executable))
                throw new InvalidOperationException($"{installName} is not properly installed: host executable \"{executable}\" was not found.");

            if (!File.Exists(configFile))
                throw new InvalidOperationException($"{installName} is not properly installed: configuration file \"{configFile}\" was not found.");

            // Each value is read with ?., so an absent entry gives null here instead of throwing.
            // The checks below decide which nulls are fatal.
            CategorizedSettingsElementCollection settings = ConfigurationFile.Open(configFile).Settings["systemSettings"];
            string nodeIDValue = settings["NodeID"]?.Value;
            string connectionString = settings["ConnectionString"]?.Value;
            string dataProviderString = settings["DataProviderString"]?.Value;
            string companyAcronym = settings["CompanyAcronym"]?.Value;
            string webHostURL = settings["WebHostURL"]?.Value;

            // NodeID, ConnectionString and DataProviderString are required, while CompanyAcronym
            // and WebHostURL may stay null or blank. TryParse also fails on a null NodeID.
            if (!Guid.TryParse(nodeIDValue, out Guid nodeID))
                throw new InvalidOperationException($"Failed to read valid \"NodeID\" from {installName} configuration file \"{configFile}\".");

            if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(dataProviderString))
                throw new InvalidOperationException($"Failed to read database settings from {installName} configuration file \"{configFile}\".");

            return new HostConfiguration(installName, installPath, configFile, nodeID, connectionString, dataProviderString, companyAcronym, webHostURL);
        }

        /// <summary>
        /// Returns the subkey name as stored in the registry, whose casing may differ from the
        /// input, together with the trimmed install path. If nothing is found it returns the input
        /// name with a null path.
        /// </summary>
        private static (string Name, string Value) GetInstallPath(string hostApplication)
        {
            // Service registry key can be HKEY_LOCAL_MACHINE\SOFTWARE\Grid Protection Alliance\<service-name|instance-name>\InstallPath
            // If registry now exists under Wow6432Node, it will be HKEY_LOCAL_MACHINE\Software\Wow6432Node\Grid Protection Alliance\<service-name|instance-name>\InstallPath

            foreach (RegistryView registryView in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Both views are opened explicitly so that 64-bit and 32-bit registrations are
                // found whatever the process bitness. The 64-bit view is searched first and wins
                // when both exist.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (RegistryKey gpaKey = baseKey.OpenSubKey(RegistryKeyBasePath))
                {
                    // A missing base key gives a null gpaKey, which leaves installKey null, so the
                    // loop moves on to the next view.
                    string installKey = gpaKey?.GetSubKeyNames().FirstOrDefault(subKeyName => string.Equals(subKeyName, hostApplication, StringComparison.OrdinalIgnoreCase));

                    if (installKey is null)
                        continue;

                    using (RegistryKey installRegistryKey = gpaKey.OpenSubKey(installKey))
                    {
                        // A value that is missing, not a string, or blank does not end the search;
                        // the next view is tried.
                        if (installRegistryKey?.GetValue(RegistryValueName) is string installPath && !string.IsNullOrWhiteSpace(installPath))
                            return (installKey, installPath.Trim());
                    }
                }
            }

            return (hostApplication, null);
        }
    }
}
