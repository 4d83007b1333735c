/*
 * Runs the built installer end to end under mono and checks what it leaves behind. RunInstaller
 * points TMPDIR at a fresh folder, so the install goes into that folder's SecondaryRestoreServer
 * subfolder, and RunInstaller returns that path. It can also close the installer window through
 * X11 while the installer is running. The tests then check four things: the steps appear in order
 * in the install log, which files are left, that no VVServer process remains, and that a rerun
 * keeps an edited config and appends to the existing log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public class InstallerTests
{
    // Starts the built installer as a user does, under mono on the display, with TMPDIR at tmp.
    // With userCloses, the window's close box is clicked as soon as the window shows.
    static string RunInstaller(string tmp, bool userCloses = false)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecondaryRestoreServer.exe");
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        // The install folder is resolved from TMPDIR, so each run stays inside its own fresh
        // folder and does not touch other runs.
        info.EnvironmentVariables["TMPDIR"] = tmp;
        using (Process installer = Process.Start(info))
        {
            if (userCloses)
            {
                ClickCloseBox();
            }
            // The 60-second limit makes a hung installer fail the test instead of blocking it.
            Assert.True(installer.WaitForExit(60000));
        }
        return Path.Combine(tmp, "SecondaryRestoreServer");
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, IntPtr[] xEvent);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // Sends the window the WM_DELETE_WINDOW client message that a window manager sends for its close box.
    static void ClickCloseBox()
    {
        // With --sync, xdotool waits until a visible window has exactly this title. The ReadLine
        // below therefore blocks until the window shows, then reads its id in decimal.
        Process search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name \"^Secondary Restore Server Installer$\"") { UseShellExecute = false, RedirectStandardOutput = true });
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        // An X event is a union of 24 longs; that union sets the array's length.
        IntPtr[] message = new IntPtr[24];
        message[0] = (IntPtr)33; // ClientMessage, then serial, send_event, display, window, type, format, data
        message[4] = (IntPtr)long.Parse(search.StandardOutput.ReadLine());
        message[5] = XInternAtom(display, "WM_PROTOCOLS", false);
        // Format 32 makes the data words be read as longs, so the atom in the next slot is read
        // whole.
        message[6] = (IntPtr)32;
        message[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
        // With an empty event mask, X delivers the event to the client that created the window,
        // which is the installer.
        XSendEvent(display, message[4], false, IntPtr.Zero, message);
        XCloseDisplay(display);
    }

    static string NewTemp()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    [Theory, InlineData(false), InlineData(true)]
    public void InstallLogsEachStepInOrderAndLeavesOnlyConfigAndLog(bool userCloses)
    {
        string folder = RunInstaller(NewTemp(), userCloses);
        string log = File.ReadAllText(Path.Combine(folder, "RestoreServerInstall.log"));
        // Each search starts where the previous step was found, so the steps must appear in the
        // log in this order.
        int at = 0;
        foreach (string step in new[] { "-------", "Extracting files", "Installing Visual C++ Redistributable", "Launching SecondaryRestoreSrv.exe",
            "SecondaryRestoreSrv.exe has closed", "Waiting for all instances of VVServer.exe to exit", "Cleaning up temporary files" })
        {
            at = log.IndexOf(step, at);
            Assert.True(at >= 0, step);
        }
        // Only files directly in the folder are listed, sorted by name so the comparison does not
        // depend on directory order.
        Assert.Equal(new[] { "RestoreServerInstall.log", "VaultDB.cfg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        // The installer must have waited for VVServer to exit before it returned.
        Assert.Empty(Process.GetProcessesByName("VVServer"));
    }

    [Fact]
    public void RerunKeepsEditedConfigAndAppendsToLog()
    {
        string tmp = NewTemp();
        // The folder already exists with an edited config and an earlier log before the installer
        // runs.
        string folder = Directory.CreateDirectory(Path.Combine(tmp, "SecondaryRestoreServer")).FullName;
        File.WriteAllText(Path.Combine(folder, "VaultDB.cfg"), "edited");
        File.WriteAllText(Path.Combine(folder, "RestoreServerInstall.log"), "earlier run\n");
        RunInstaller(tmp);
        Assert.Equal("edited", File.ReadAllText(Path.Combine(folder, "VaultDB.cfg")));
        // The dot does not cross a newline, so the new run's dashed separator line must come right
        // after the earlier text.
        Assert.Matches("^earlier run\n.*-------\n", File.ReadAllText(Path.Combine(folder, "RestoreServerInstall.log")));
    }
}
