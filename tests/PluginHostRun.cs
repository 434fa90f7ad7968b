using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Runs the plugin host example (bin/PluginHost.exe) under Mono, as the README runs it.
    /// </summary>
    public static class PluginHostRun
    {
        public static (int ExitCode, string Output, string Error) Run(string plugin, params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Each argument is quoted, with backslashes and quotes escaped, so a JSON argument
            // reaches the host as one argument.
            string quoted = string.Join(" ", new[] { Path.Combine(bin, "PluginHost.exe"), Path.Combine(bin, plugin) }
                .Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            ProcessStartInfo start = new ProcessStartInfo("mono", quoted)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd();
                string error = host.StandardError.ReadToEnd();
                // The exit code is read only after the process has exited.
                host.WaitForExit();
                return (host.ExitCode, output.Trim(), error.Trim());
            }
        }
    }
}
