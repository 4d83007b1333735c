// Stand-in for the Secondary Restore Server, a host program not rebuilt here: like the real one it
// starts VVServer.exe from its working folder, then it exits.
using System.Diagnostics;
using System.IO;

static class Program
{
    static void Main()
    {
        // Mono names a process after the runtime's file, so VVServer.exe runs under a copy of the
        // runtime named VVServer: the name that the installer waits for.
        string runtime = Path.Combine(Path.GetTempPath(), "VVServer");
        if (!File.Exists(runtime))
        {
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
        }
        Process.Start(runtime, "\"" + Path.GetFullPath("VVServer.exe") + "\"");
    }
}
