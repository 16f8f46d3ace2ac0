/*
 * Both helpers launch a program from the test output folder under mono with standard output
 * redirected; Run also waits for it to end and returns its exit code and everything it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts the programs built beside the tests under mono, as their callers do.
    /// </summary>
    static class Programs
    {
        public static Process Start(string program, params string[] args)
        {
            // Only the program path is quoted; arguments are joined with single spaces, so each
            // must hold none.
            ProcessStartInfo info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        public static int Run(string program, out string output, params string[] args)
        {
            using (Process process = Start(program, args))
            {
                // Reading all output before waiting keeps a full pipe buffer from stalling the
                // child.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
