/*
 * Tests the handling of packet capture drivers: the legacy npf driver, Win10Pcap and Npcap.
 * Services are faked as registry keys with a Start value, and driver files as generated PE files
 * whose version resource names a product. The tests check when the legacy driver counts as
 * verified and removable, and that removing it keeps a file and registry backup. They also check
 * the wording of the details report, and that vendor uninstallers and recovery packages are only
 * used for the matching product.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class DriverTests : Sandbox {
    /// <summary>
    /// Looked up once from the catalog by title, and used to build an Npcap finding that has no
    /// uninstaller of its own.
    /// </summary>
    private static readonly AppSpec Npcap = CleanupCatalog.ForTitle("Npcap");
    private const string Npf = @"SYSTEM\CurrentControlSet\Services\npf";

    [Fact]
    public void ConfirmingTheLegacyDriverRemovesItWithABackup() {
        // The ServiceController stub reads Start 1 as Running; with a driver file naming WinPcap
        // and npf.sys, the row becomes a verified driver.
        Service("npf", 1);
        VersionedFile(WinPcap.DriverPath, "WinPcap", "npf.sys");
        Finding row = Cleanup.Scan(null).Single();
        Assert.Equal("WinPcap legacy driver", row.Name);
        Assert.Equal("Verified driver", row.Status);

        using (var answers = new DialogAnswers(new Form[0], DialogAnswers.Press("Yes"), DialogAnswers.Press("OK"))) {
            // Main is not public, so it is called by reflection with the command-line switch; no
            // forms are open, so the answers go to its confirmation and then its closing message.
            Call(typeof(CleanupWindow), "Main", (object)new[] { "--confirm-legacy-driver" });
            Assert.Contains("Restart Windows to unload the driver.", answers.Texts.Last());
        }
        Assert.False(File.Exists(WinPcap.DriverPath));
        // Both the driver file and the service key must be gone, and a new scan must then find
        // nothing.
        Assert.False(KeyExists(Registry.LocalMachine, Npf));
        Assert.Empty(Cleanup.Scan(null));
        string[] backups = Directory.GetDirectories(Cleanup.BackupRoot);
        // The file copy and the registry export may sit in separate backup folders, so each must
        // appear in exactly one folder.
        Assert.Single(backups, backup => File.Exists(Path.Combine(backup, "npf.sys.backup")));
        Assert.Single(backups, backup => File.Exists(Path.Combine(backup, "Backup.reg")));
    }

    [Fact]
    public void CopyDetailsOfTheLegacyDriverAddsAFreshReport() {
        // The stub reads Start 4 as Stopped, and no driver file is written, so the report must say
        // the file is missing and the driver is not removable.
        Service("npf", 4);
        using (CleanupWindow window = WindowTests.Started()) {
            WindowTests.List(window).Items[0].Selected = true;
            PumpUntil(() => ButtonIn(window, "Copy details").Enabled);
            ButtonIn(window, "Copy details").PerformClick();
            // Line endings are normalised to \n so the assertions hold whichever ending the copied
            // report uses.
            string details = Clipboard.GetText().Replace("\r\n", "\n");
            Assert.Contains("\nLegacy NPF capture driver\nDriver needs review\n", details);
            Assert.Contains("npf service registered: yes, state: Stopped\n", details);
            Assert.Contains("Driver file: " + WinPcap.DriverPath + " (not present)\n", details);
            Assert.Contains("Removable by this tool: no\n", details);
        }
    }

    [Fact]
    public void OnlyTheOfficialDriverThatNothingElseUsesIsRemovable() {
        Service("npf", 1);
        // Same path, but the version resource names another product, so the row only needs review,
        // and Remove throws without touching the file.
        VersionedFile(WinPcap.DriverPath, "Another capture driver", "othercap.sys");
        Finding row = Cleanup.Scan(null).Single();
        Assert.Equal("Legacy NPF capture driver", row.Name);
        Assert.Equal("Driver needs review", row.Status);
        Assert.Throws<InvalidOperationException>(() => WinPcap.Remove());
        Assert.True(File.Exists(WinPcap.DriverPath));

        VersionedFile(WinPcap.DriverPath, "WinPcap", "npf.sys");
        Assert.True(WinPcap.Inspect().Removable);
        // Each of these makes the otherwise verified driver non-removable: an rpcapd service, an
        // npcap service, or a WinPcap entry in the installed apps. Each one is deleted before the
        // next, so only one reason applies at a time.
        Service("rpcapd", 2);
        Assert.False(WinPcap.Inspect().Removable);
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\rpcapd");
        Service("npcap", 1);
        Assert.False(WinPcap.Inspect().Removable);
        Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\npcap");
        Uninstall(Registry.LocalMachine, "WinPcapInst", "WinPcap 4.1.3", Work);
        WinPcap.Scan listed = WinPcap.Inspect();
        Assert.True(listed.AppListed);
        Assert.False(listed.Removable);
    }

    [Fact]
    public void Win10PcapIsRemovedThroughItsWindowsInstallerRegistration() {
        // Only the Products key is seeded, and RegisteredWin10Product must turn its packed name
        // back into the braced product code.
        Key(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\87654321DCBA10FE32547698BADCFE10", "ProductName", "Win10Pcap");
        Assert.Equal("{12345678-ABCD-EF01-2345-6789ABCDEF01}", VendorRemoval.RegisteredWin10Product());
        using (CleanupWindow window = WindowTests.Started()) {
            WindowTests.List(window).Items[0].Selected = true;
            Finding row = (Finding)WindowTests.List(window).Items[0].Tag;
            ProcessStartInfo start = VendorRemoval.CaptureUninstaller(row);
            Assert.Equal("msiexec.exe", Path.GetFileName(start.FileName));
            Assert.Equal("/x {12345678-ABCD-EF01-2345-6789ABCDEF01}", start.Arguments);

            // Confirming starts msiexec, and the status shows the removal while the installer
            // runs.
            using (var answers = new DialogAnswers(Application.OpenForms.Cast<Form>().ToArray(), DialogAnswers.Press("Yes"))) {
                Field<CleanupButton>(window, "action").PerformClick();
                Assert.Equal("Removing Win10Pcap...", WindowTests.Status(window));
            }
            // The window stays busy until the installer ends, then checks again.
            PumpUntil(() => WindowTests.Status(window) == "1 item found.");
        }
        // Npcap without its own uninstaller goes to the recovery steps instead.
        Assert.Null(VendorRemoval.CaptureUninstaller(new Finding { App = Npcap, Kind = FindingKind.CaptureDriver }));
    }

    [Fact]
    public void ARecoveryPackageIsStagedOnlyWhenItIsTheProductsInstaller() {
        // This file has not been created yet, so the first staging attempt fails with
        // FileNotFoundException.
        string installer = Path.Combine(Work, "npcap-1.79.exe");
        Assert.Throws<FileNotFoundException>(() => VendorRemoval.StageRecoveryPackage("Npcap", installer));
        // Both a wrong file name and a wrong extension are refused for Npcap.
        Assert.Contains("not the official Npcap installer", Assert.Throws<InvalidOperationException>(() =>
            VendorRemoval.StageRecoveryPackage("Npcap", FileAt(Path.Combine(Work, "setup.exe")))).Message);
        Assert.Throws<InvalidOperationException>(() => VendorRemoval.StageRecoveryPackage("Npcap", FileAt(Path.Combine(Work, "npcap-1.79.msi"))));

        ProcessStartInfo start = VendorRemoval.StageRecoveryPackage("Npcap", FileAt(installer));
        // Changing the original after staging shows that the staged copy is separate: it keeps the
        // content x and the file name, but lives at another path.
        File.WriteAllText(installer, "changed");
        Assert.NotEqual(installer, start.FileName);
        Assert.Equal("x", File.ReadAllText(start.FileName));
        Assert.Equal("npcap-1.79.exe", Path.GetFileName(start.FileName));

        // An .msi package is started through msiexec, with the staged path quoted as the last
        // argument and placed in a different staging folder from the first package.
        ProcessStartInfo msi = VendorRemoval.StageRecoveryPackage("Win10Pcap", FileAt(Path.Combine(Work, "Win10Pcap-v10.2-5002.msi")));
        Assert.Equal("msiexec.exe", Path.GetFileName(msi.FileName));
        Assert.EndsWith("Win10Pcap-v10.2-5002.msi\"", msi.Arguments);
        Assert.NotEqual(Path.GetDirectoryName(start.FileName), Path.GetDirectoryName(msi.Arguments.Trim('"')));
    }
}
