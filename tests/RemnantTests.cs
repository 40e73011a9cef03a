/*
 * Tests leftovers, which are the files, folders, registry keys and values an app leaves behind
 * once it is gone. The tests seed leftovers and take them from a scan. They then back them up and
 * remove them, either through the review dialog or through RemnantCleanup directly, and check the
 * backup folders, the .reg exports and the restore notes. They also check when a leftover stays in
 * place: when it changed or vanished after the scan, when its app is running, when a driver file
 * no longer names the tool, and when a machine review is asked for a name that differs in case
 * from the catalog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class RemnantTests : Sandbox {
    private static readonly AppSpec Engine = CleanupCatalog.ForTitle("Cheat Engine");

    private static Finding LeftoverRow() {
        // Single is used because each test seeds leftovers for just one app, so exactly one
        // leftover row must exist.
        return Cleanup.Scan(null).Single(item => item.Kind == FindingKind.Remnant);
    }

    [Fact]
    public void ReviewBacksUpAndRemovesTheCheckedLeftovers() {
        string folder = Folder(Local, "Cheat Engine");
        FileAt(Path.Combine(folder, "settings.ini"));
        // The Path value holds quotes and backslashes so that the escaping in the export can be
        // checked below.
        Key(Registry.CurrentUser, @"Software\Cheat Engine", "Count", 7, "Path", @"C:\Tools\""x""");
        // The install location does not exist in the sandbox, so the uninstall entry itself counts
        // as the third leftover.
        Uninstall(Registry.CurrentUser, "Cheat Engine_is1", "Cheat Engine 7.5", @"C:\Program Files\Cheat Engine 7.5");
        Finding row = LeftoverRow();
        Assert.Equal(3, row.Remnants.Length);

        bool removed;
        using (var answers = new DialogAnswers(new Form[0], DialogAnswers.Press("Back up and remove"), DialogAnswers.Press("OK"))) {
            // No owner window is given; the first answer confirms the removal and the second
            // closes the summary.
            removed = CleanupWindow.ReviewRemnants(null, row.App, row.Remnants);
            Assert.Contains("3 leftovers removed.", string.Join("\n", answers.Texts));
        }
        Assert.True(removed);
        Assert.False(Directory.Exists(folder));
        Assert.False(KeyExists(Registry.CurrentUser, @"Software\Cheat Engine"));
        Assert.Empty(Cleanup.Scan(null));

        string[] backups = Directory.GetDirectories(Cleanup.BackupRoot);
        // Each leftover gets its own backup folder, and every folder holds a Restore.txt.
        Assert.Equal(3, backups.Length);
        Assert.All(backups, backup => Assert.True(File.Exists(Path.Combine(backup, "Restore.txt"))));
        Assert.Single(backups, backup => Directory.Exists(Path.Combine(backup, "Cheat Engine.backup")));
        string software = backups.Select(backup => Path.Combine(backup, "Backup.reg")).Where(File.Exists)
            .Select(file => File.ReadAllText(file, Encoding.Unicode)).Single(text => text.Contains(@"\Software\"));
        Assert.Contains("\"Count\"=dword:00000007", software);
        // In the export, the DWORD 7 is written as dword:00000007, and each backslash and quote in
        // C:\Tools\"x" is escaped with a backslash.
        Assert.Contains(@"""Path""=""C:\\Tools\\\""x\""""", software);
        Assert.All(backups.Where(backup => File.Exists(Path.Combine(backup, "Backup.reg"))), backup =>
            Assert.Contains("reg import \"" + Path.Combine(backup, "Backup.reg") + "\" /reg:", File.ReadAllText(Path.Combine(backup, "Restore.txt"))));
    }

    [Fact]
    public void ALeftoverIsLeftInPlaceWhenItChangedOrItsAppRuns() {
        string folder = Folder(Local, "Cheat Engine");
        // The empty Cheat Engine folder is the only leftover; a program under a matching name is
        // then started to block its removal.
        Remnant item = LeftoverRow().Remnants.Single();
        string program = Path.Combine(Folder(Work, "bin"), "cheatengine");
        File.Copy("/bin/sleep", program);
        using (Process running = Process.Start(program, "30")) {
            try {
                Assert.Equal("Cheat Engine is running. Close it, then check this PC again. Left in place.",
                    Assert.Throws<IOException>(() => Cleanup.FindRemnantAgain(Engine, item, null)).Message);
            } finally {
                running.Kill();
                running.WaitForExit();
            }
        }
        // With the folder gone, the recheck throws again, and LeftInPlaceText turns that exception
        // into the message that is shown.
        Directory.Delete(folder);
        Assert.Equal("It is already gone. Nothing to remove.",
            Cleanup.LeftInPlaceText(Assert.Throws<IOException>(() => Cleanup.FindRemnantAgain(Engine, item, null))));

        // A loaded driver outranks every other reason.
        ServiceState loaded = new ServiceState { Activity = FindingActivity.Active };
        // WhyLeftInPlace gives the first reason that applies; removing the loaded state, and then
        // clearing the second flag, steps down to the next reason each time.
        Assert.StartsWith("Windows has this driver loaded.", Cleanup.WhyLeftInPlace(item, loaded, true, true, true));
        Assert.StartsWith("Cheat Engine is still on this PC.", Cleanup.WhyLeftInPlace(item, null, false, true, true));
        Assert.StartsWith("It changed since the check.", Cleanup.WhyLeftInPlace(item, null, false, false, true));
    }

    [Fact]
    public void ADriverFileGoesOnlyWhileItStillNamesTheTool() {
        string driver = Path.Combine(Work, "dbk64.sys");
        VersionedFile(driver, "Some other driver", "other.sys");
        // VerifyDriver makes removal check the file's version resource first, so a product name
        // other than the tool's makes BackUpAndRemove throw and keep the file.
        Remnant item = new Remnant { App = Engine, Kind = RemnantKind.File, Path = driver, VerifyDriver = true, Machine = true };
        Assert.Throws<IOException>(() => RemnantCleanup.BackUpAndRemove(item, Cleanup.BackupRoot));
        Assert.True(File.Exists(driver));

        VersionedFile(driver, "Cheat Engine", "dbk64.sys");
        // Once the file names Cheat Engine, it is backed up as dbk64.sys.backup and then removed.
        string backup = RemnantCleanup.BackUpAndRemove(item, Cleanup.BackupRoot);
        Assert.False(File.Exists(driver));
        Assert.True(File.Exists(Path.Combine(backup, "dbk64.sys.backup")));
    }

    [Fact]
    public void AHookValueIsExportedAndRemovedAloneAndItsKeyStays() {
        string hook = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AeDebug";
        // Two values are set so the test can show that only Debugger is exported and deleted.
        Key(Registry.LocalMachine, hook, "Debugger", @"""x64dbg.exe"" -a %ld", "Auto", "1");
        Finding row = LeftoverRow();
        Remnant value = row.Remnants.First();
        // The debugger command names x64dbg, so the leftover row is given to that app.
        Assert.Equal("x64dbg", row.Name);
        Assert.Equal(RemnantKind.RegistryValue, value.Kind);

        string backup = RemnantCleanup.BackUpAndRemove(value, Cleanup.BackupRoot);
        string export = File.ReadAllText(Path.Combine(backup, "Backup.reg"), Encoding.Unicode);
        // The export holds the key header and only the Debugger line, with its inner quotes
        // escaped and CRLF line ends.
        Assert.Contains("[HKEY_LOCAL_MACHINE\\" + hook + "]\r\n\"Debugger\"=\"\\\"x64dbg.exe\\\" -a %ld\"\r\n", export);
        Assert.DoesNotContain("Auto", export);
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hook)) {
            Assert.Null(key.GetValue("Debugger"));
            Assert.Equal("1", key.GetValue("Auto"));
        }
    }

    [Fact]
    public void MachineLeftoversAreReviewedForAnExactCatalogNameOnly() {
        Key(Registry.LocalMachine, @"SOFTWARE\Cheat Engine", "Saved", "1");
        Key(Registry.CurrentUser, @"Software\Cheat Engine", "Saved", "1");
        // No answers are set up for this call, so the name in the wrong case must return without
        // opening a dialog.
        Call(typeof(CleanupWindow), "Main", (object)new[] { "--review-machine-remnants", "cheat engine" });
        using (var answers = new DialogAnswers(new Form[0], form => {
                // The answer checks that the list holds only one entry, so the user key is not
                // offered, and then cancels.
                Assert.Equal(1, All(form).OfType<CheckedListBox>().Single().Items.Count);
                return "Cancel";
            })) {
            Call(typeof(CleanupWindow), "Main", (object)new[] { "--review-machine-remnants", "Cheat Engine" });
            Assert.Contains(@"HKLM\SOFTWARE\Cheat Engine", string.Join("\n", answers.Texts), StringComparison.OrdinalIgnoreCase);
        }
        // Cancelling leaves the machine key in place.
        Assert.True(KeyExists(Registry.LocalMachine, @"SOFTWARE\Cheat Engine"));
    }
}
