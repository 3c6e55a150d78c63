// STAND-IN: driver installers and the program's own installer. Records its arguments and working folder, one line
// to the file named by DSA_INSTALLER_RECORD (default: installer-record.log in the temp folder), and exits 0, or the
// code given with "-exitcode N".
using System;
using System.IO;

namespace Installer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var record = Environment.GetEnvironmentVariable("DSA_INSTALLER_RECORD") ?? Path.Combine(Path.GetTempPath(), "installer-record.log");
            File.AppendAllText(record, $"{DateTime.Now:O}\t{Environment.CurrentDirectory}\t{string.Join(" ", args)}{Environment.NewLine}");
            var index = Array.IndexOf(args, "-exitcode");
            return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : 0;
        }
    }
}
