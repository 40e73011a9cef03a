/*
 * Tests what the scan finds. The cases are program files and leftovers in an extra folder, when an
 * app's leftovers start to count, how an Npcap service is classed, and when debugger libraries and
 * hooks are leftovers. The Leftovers helper calls RemnantCleanup.Find directly with the installed
 * apps and a list of running apps. Other tests read the results of Cleanup.Scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class ScanTests : Sandbox {
    private static readonly AppSpec Engine = CleanupCatalog.ForTitle("Cheat Engine");
    private static readonly AppSpec[] None = new AppSpec[0];

    private static List<Remnant> Leftovers(ICollection<AppSpec> running = null) {
        // running defaults to no apps, so leftovers are held back only when a test names a running
        // app.
        return RemnantCleanup.Find(Cleanup.InstalledApps().ToList(), running ?? None, None, null);
    }

    [Fact]
    public void AnotherFolderJoinsTheCheckWithItsProgramFilesAndLeftovers() {
        string extra = Folder(Work, "extra");
        string program = FileAt(Path.Combine(extra, "tools", "hxd.exe"));
        string leftover = Folder(extra, "Cheat Engine");
        // The extra folder is outside the places checked by default, so nothing is found until it
        // is passed to Scan.
        Assert.Empty(Cleanup.Scan(null));

        List<Finding> found = Cleanup.Scan(extra);
        Finding file = found.Single(item => item.Kind == FindingKind.ProgramFile);
        Assert.Equal(program, file.Path);
        Assert.Equal("Program file", file.Status);
        Finding remnant = found.Single(item => item.Kind == FindingKind.Remnant);
        Assert.Equal(Engine, remnant.App);
        Assert.Equal(leftover, remnant.Remnants.Single().Path);
        // A leftover found in the extra folder is not a machine leftover.
        Assert.False(remnant.Remnants[0].Machine);

        // A damaged shortcut whose LinkInfo size runs past the file is skipped; the check goes on.
        byte[] link = new byte[108];
        link[0] = 0x4C;
        new byte[] { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 }.CopyTo(link, 4);
        link[20] = 0x02;
        BitConverter.GetBytes(0x7FFFFFF0).CopyTo(link, 76);
        link[80] = 0x1C;
        link[84] = 0x01;
        BitConverter.GetBytes(0x1000).CopyTo(link, 92);
        File.WriteAllBytes(Path.Combine(extra, "damaged.lnk"), link);
        // FindShortcutLeftovers must return nothing for this file rather than throw.
        Assert.Empty(DebuggerCleanup.FindShortcutLeftovers(extra, false, None));
    }

    [Fact]
    public void LeftoversAreLookedForOnlyOnceTheAppIsGone() {
        Key(Registry.CurrentUser, @"Software\Cheat Engine", "Saved", "1");
        Folder(Local, "Cheat Engine");
        string folder = Folder(Work, "Cheat Engine 7.5");
        Uninstall(Registry.LocalMachine, "CheatEngine_is1", "Cheat Engine 7.5", folder);
        // While the install folder exists, the app counts as installed, so none of its leftovers
        // are reported.
        Assert.Empty(Leftovers());

        // With its install folder gone, the entry itself is a leftover of the machine.
        Directory.Delete(folder);
        List<Remnant> found = Leftovers();
        Remnant entry = found.Single(item => item.Registration != null);
        Assert.Equal(Cleanup.UninstallKey + @"\CheatEngine_is1", entry.Path, StringComparer.OrdinalIgnoreCase);
        Assert.True(entry.Machine);
        // The expected order is the uninstall entry, then the local folder, then the key under
        // HKEY_CURRENT_USER.
        Assert.Equal(new[] { RemnantKind.Registry, RemnantKind.Folder, RemnantKind.Registry }, found.Select(item => item.Kind).ToArray());
        Assert.Equal(RegistryHive.CurrentUser, found[2].Hive);

        // A running app keeps its leftovers until it is closed.
        Assert.Empty(Leftovers(new[] { Engine }));
        Assert.DoesNotContain(Cleanup.Scan(null), item => item.Kind == FindingKind.Installed);
    }

    [Fact]
    public void AnNpcapServiceWithoutADriverIsALeftoverAndWithOneADriver() {
        // An empty ImagePath makes a service without a driver, which is a leftover rather than a
        // registered driver.
        Service("npcap", 3, "");
        Remnant stub = Leftovers().Single();
        Assert.Equal("npcap", stub.ServiceName);
        Assert.True(stub.Machine);
        Assert.False(RemnantCleanup.HasRegisteredCaptureDriver("Npcap"));
        Assert.Equal("Uninstall leftovers", Cleanup.Scan(null).Single().Status);

        // With the default image path, the service counts as the Npcap driver and is no longer a
        // leftover.
        Service("npcap", 3);
        Assert.Empty(Leftovers());
        Assert.True(RemnantCleanup.HasRegisteredCaptureDriver("Npcap"));
        Assert.Equal("Npcap driver", Cleanup.Scan(null).Single().Name);
    }

    [Fact]
    public void DebuggerLibrariesAndHooksAreLeftoversOnlyWithoutTheirProgram() {
        string folder = Folder(Home, "Downloads", "snapshot", "x64");
        FileAt(Path.Combine(folder, "x64dbg.dll"));
        FileAt(Path.Combine(folder, "x64bridge.dll"));
        FileAt(Path.Combine(Folder(Home, "Downloads", "lone"), "x64dbg.dll"));
        // There are three library files, but the expected leftovers are only the two names
        // x64bridge.dll and x64dbg.dll.
        Assert.Equal(new[] { "x64bridge.dll", "x64dbg.dll" }, Leftovers().Select(item => Path.GetFileName(item.Path)).OrderBy(name => name).ToArray());

        FileAt(Path.Combine(folder, "x64dbg.exe"));
        // Once x64dbg.exe is beside them, none of the libraries count as leftovers.
        Assert.Empty(Leftovers());
        Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AeDebug", "Debugger", @"""x64dbg.exe"" -a %ld");
        // With the program present, the AeDebug hook is not a leftover either, so the scan shows
        // only the program file.
        Assert.Equal(FindingKind.ProgramFile, Cleanup.Scan(null).Single().Kind);
    }
}
