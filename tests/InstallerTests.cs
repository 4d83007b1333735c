using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests
{
    // Starts the built installer as a user does, under mono on the display, with TMPDIR at tmp.
    static string RunInstaller(string tmp)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecondaryRestoreServer.exe");
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        info.EnvironmentVariables["TMPDIR"] = tmp;
        using (Process installer = Process.Start(info))
        {
            Assert.True(installer.WaitForExit(60000));
        }
        return Path.Combine(tmp, "SecondaryRestoreServer");
    }

    static string NewTemp()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    [Fact]
    public void InstallLogsEachStepInOrderAndLeavesOnlyConfigAndLog()
    {
        string folder = RunInstaller(NewTemp());
        string log = File.ReadAllText(Path.Combine(folder, "RestoreServerInstall.log"));
        int at = 0;
        foreach (string step in new[] { "-------", "Extracting files", "Installing Visual C++ Redistributable", "Launching SecondaryRestoreSrv.exe",
            "SecondaryRestoreSrv.exe has closed", "Waiting for all instances of VVServer.exe to exit", "Cleaning up temporary files" })
        {
            at = log.IndexOf(step, at);
            Assert.True(at >= 0, step);
        }
        Assert.Equal(new[] { "RestoreServerInstall.log", "VaultDB.cfg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Empty(Process.GetProcessesByName("VVServer"));
    }

    [Fact]
    public void RerunKeepsEditedConfigAndAppendsToLog()
    {
        string tmp = NewTemp();
        string folder = Directory.CreateDirectory(Path.Combine(tmp, "SecondaryRestoreServer")).FullName;
        File.WriteAllText(Path.Combine(folder, "VaultDB.cfg"), "edited");
        File.WriteAllText(Path.Combine(folder, "RestoreServerInstall.log"), "earlier run\n");
        RunInstaller(tmp);
        Assert.Equal("edited", File.ReadAllText(Path.Combine(folder, "VaultDB.cfg")));
        Assert.Matches("^earlier run\n.*-------\n", File.ReadAllText(Path.Combine(folder, "RestoreServerInstall.log")));
    }
}
