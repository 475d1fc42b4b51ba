/*
 * Runs "ipconfig /all" as a hidden child process with its output redirected, then reads that
 * output line by line and returns the address from the first line that matches.
 */
using System;
using System.Diagnostics;

namespace RenneVex
{
    public class HardwareInfo
    {
        // The first physical address that the DOS command "ipconfig /all" prints, e.g. 02-FC-00-00-00-01.
        public String GetMacAddressByDos()
        {
            ProcessStartInfo info = new ProcessStartInfo("ipconfig", "/all");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                String line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // Reading stops at the first matching line, so any later adapters are never
                    // looked at.
                    if (line.Contains("Physical Address"))
                    {
                        // Everything after the first colon is kept and trimmed, so a line like
                        // "Physical Address. . . : 02-FC-00-00-00-01" gives "02-FC-00-00-00-01".
                        return line.Substring(line.IndexOf(':') + 1).Trim();
                    }
                }
            }
            // An empty string is returned when no output line holds the label.
            return "";
        }
    }
}
