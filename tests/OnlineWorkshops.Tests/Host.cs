/*
 * Starts the host under mono with OnlineWorkshops.dll, feeds it a command script on standard
 * input, and collects what it printed along with the mod's log file from a per-run folder; tests
 * then read these fields or the status lines cut out of the output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace OnlineWorkshops.Tests
{
    // one run of the stand-in game (a fresh process: the mod keeps its state in statics) with typed commands
    public sealed class Run
    {
        public readonly string Output;
        public readonly string Log;
        public readonly string Dir;

        public Run(string commands, bool enhanced = false, string dir = null, bool waitReady = true)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(bin, enhanced ? "GTA5_Enhanced.exe" : "GTA5.exe");
            // The Enhanced run uses the same host binary copied under the Enhanced executable
            // name, overwriting any earlier copy.
            if (enhanced)
                File.Copy(Path.Combine(bin, "GTA5.exe"), exe, true);

            // A new temp folder is made per run unless a caller passes one in, which lets a later
            // run see the files of an earlier one.
            Dir = dir ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "workshops-" + Guid.NewGuid().ToString("N"))).FullName;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" OnlineWorkshops.dll")
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["WORKSHOPS_LOG_DIR"] = Dir;
            using (Process p = Process.Start(start))
            {
                // A trailing quit ends the host loop, and closing input also ends it once every
                // line is read, so the process exits even if quit is never reached.
                p.StandardInput.Write((waitReady ? "waitfor Online Workshops ready\n" : "") + commands + "\nquit\n");
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // host.
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }

            string log = Path.Combine(Dir, "workshops.log");
            Log = File.Exists(log) ? File.ReadAllText(log) : "";
        }

        // the last status line the host printed while the scripts ran, and the one after they were aborted
        public string Status => LastStatus(Output.Substring(0, Output.IndexOf("[host] scripts aborted", StringComparison.Ordinal)));
        public string Aborted => LastStatus(Output);

        /// <summary>
        /// Both properties throw when the abort marker or any status line is missing from the text,
        /// because IndexOf then gives -1.
        /// </summary>
        static string LastStatus(string text) => text.Substring(text.LastIndexOf("status: ", StringComparison.Ordinal)).Split('\n')[0];
    }
}
