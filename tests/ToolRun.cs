using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MisoLargeLoadStream.Tests
{
    /// <summary>
    /// A copy of the built tool in a temporary folder, started as a user starts it: through the host
    /// stand-in's script, which lays out a new host next to it on first use.
    /// </summary>
    internal sealed class ToolRun : IDisposable
    {
        private static readonly string s_script = Path.Combine(FindRepository(), "stubs", "host", "run.sh");

        public ToolRun()
        {
            Folder = Path.Combine(Path.GetTempPath(), "MisoLargeLoadStream." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ToolFolder);

            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(ToolFolder, Path.GetFileName(file)));
        }

        public string Folder { get; }

        public string ToolFolder => Path.Combine(Folder, "tool");

        public string Executable => Path.Combine(ToolFolder, "MisoLargeLoadStream.exe");

        public string Workbook => Path.Combine(ToolFolder, "MisoLargeLoads.xlsx");

        public string InstallFolder => Path.Combine(Folder, "host", "install");

        public string Database => Path.Combine(InstallFolder, "ConfigurationCache", "openhistorian.db");

        /// <summary>
        /// Runs the tool with the given standard input; returns its exit code and output.
        /// </summary>
        public (int ExitCode, string Output) Run(string input, params string[] arguments) =>
            Start("bash", new[] { s_script }.Concat(arguments), input);

        /// <summary>
        /// Runs SQL on the host's configuration database with the sqlite3 shell, as the README does.
        /// </summary>
        public string Sql(string sql)
        {
            (int exitCode, string output) = Start("sqlite3", new[] { Database, sql }, string.Empty);
            Xunit.Assert.True(exitCode == 0, output);
            return output.Trim();
        }

        /// <summary>
        /// Changes a setting in the tool's MisoLargeLoadStream.exe.config.
        /// </summary>
        public void SetSetting(string name, string value)
        {
            string fileName = Executable + ".config";
            XDocument config = XDocument.Load(fileName);
            config.Descendants("add").Single(setting => (string)setting.Attribute("name") == name).SetAttributeValue("value", value);
            config.Save(fileName);
        }

        public (int ExitCode, string Output) Start(string fileName, IEnumerable<string> arguments, string input)
        {
            ProcessStartInfo startInfo = new(fileName, string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.EnvironmentVariables["MISO_HOST_DIR"] = Path.Combine(Folder, "host");
            startInfo.EnvironmentVariables["MISO_TOOL"] = Executable;
            startInfo.EnvironmentVariables["TERM"] = "xterm";

            using Process process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Xunit.Assert.True(process.WaitForExit(120000), "timed out");

            return (process.ExitCode, output + error.Result);
        }

        public void Dispose() => Directory.Delete(Folder, true);

        private static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;

            while (!Directory.Exists(Path.Combine(folder, "stubs", "host")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("stubs/host");

            return folder;
        }
    }
}
