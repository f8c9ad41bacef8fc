using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MisoLargeLoadStream
{
    /// <summary>
    /// Sends commands to the host application's console program, which relays them to the running
    /// host service and prints its answers.
    /// </summary>
    public static class ServiceConsole
    {
        // Time allowed for the console program to answer and exit, in milliseconds
        private const int ExitTimeout = 30000;

        /// <summary>
        /// Runs "Initialize {runtimeID}" then "Exit" through the console program, passing each line it
        /// prints to <paramref name="log"/>. Returns true only when an answer says the adapter was
        /// initialized.
        /// </summary>
        public static bool InitializeAdapter(string consoleExecutablePath, string hostName, int runtimeID, string adapterName, Action<string, ConsoleColor?> log)
        {
            if (!File.Exists(consoleExecutablePath))
            {
                log($"WARNING: {hostName} console program \"{consoleExecutablePath}\" was not found.", ConsoleColor.Yellow);
                return false;
            }

            bool initialized = false;

            void Answer(object sender, DataReceivedEventArgs e)
            {
                if (e.Data is null)
                    return;

                log($"    {e.Data}", null);

                // An answer such as "... initialized." confirms, while "not initialized" or "failed" does not
                if (Regex.IsMatch(e.Data, @"^(?!.*\b(not|fail\w*)\b).*\binitialized\b", RegexOptions.IgnoreCase))
                    initialized = true;
            }

            log($"Initializing \"{adapterName}\" (runtime ID {runtimeID}) through {Path.GetFileName(consoleExecutablePath)}:", null);

            try
            {
                using Process console = new() { StartInfo = new ProcessStartInfo(consoleExecutablePath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(consoleExecutablePath) } };

                console.OutputDataReceived += Answer;
                console.ErrorDataReceived += Answer;
                console.Start();
                console.BeginOutputReadLine();
                console.BeginErrorReadLine();
                console.StandardInput.WriteLine($"Initialize {runtimeID}");
                console.StandardInput.WriteLine("Exit");
                console.StandardInput.Close();

                if (!console.WaitForExit(ExitTimeout))
                {
                    console.Kill();
                    log($"WARNING: {hostName} console program did not exit within {ExitTimeout / 1000} seconds.", ConsoleColor.Yellow);
                    return false;
                }

                // Waits for the last redirected output lines
                console.WaitForExit();
            }
            catch (Exception ex)
            {
                log($"WARNING: Failed to run {hostName} console program: {ex.Message}", ConsoleColor.Yellow);
                return false;
            }

            if (!initialized)
                log($"WARNING: {hostName} console program gave no answer that \"{adapterName}\" was initialized.", ConsoleColor.Yellow);

            return initialized;
        }
    }
}
