namespace Evritra.VantageService.Utilities
{
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class ProcessInfo
    {
        public static Architecture ProcessArchitecture => RuntimeInformation.ProcessArchitecture;

        // /proc/<pid>/stat reads "<pid> (<name>) <state> <parent pid> ..."; the name may hold spaces and parentheses.
        public static int ParentProcessId(this Process process)
        {
            // Reads /proc, so this works only where /proc exists, as on Linux.
            var stat = File.ReadAllText($"/proc/{process.Id}/stat");
            // After the last ')' come " <state> <parent pid>": "42 (a b) S 7 ..." gives 7.
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }
    }
}
