/*
 * Stand-in for the vendor installers that the installer starts and that can't be had here: the card
 * reader driver (DriverInstaller.exe / DriverInstaller64.exe in the LeitorPasses package) and the
 * .NET 8 runtime installers of netframe.zip (VC_redist.x86.exe, dotnet-runtime-*.exe, ...).
 * It installs nothing: it records its own file name and arguments in
 * $BELDAFEN_STUB_STATE/installers.log and exits 0, as those installers do on success.
 */
using System;
using System.IO;

static class StandInInstaller
{
    static int Main(string[] args)
    {
        string state = Environment.GetEnvironmentVariable("BELDAFEN_STUB_STATE");
        if (string.IsNullOrEmpty(state)) state = "/var/lib/beldafen-stubs";
        Directory.CreateDirectory(state);
        string exe = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
        File.AppendAllText(Path.Combine(state, "installers.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + exe + " " + string.Join(" ", args) + "\n");
        return 0;
    }
}
