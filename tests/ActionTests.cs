/*
 * Tests the actions a player can take on a found item: uninstalling through a verified or
 * registered uninstaller, asking a running program to close, refusing to move an unverified file,
 * and deciding which paths count as local. Each test first seeds the sandbox registry or files. It
 * then drives Cleanup, VendorRemoval or the window, and checks both the result and what is left on
 * disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ActionTests : Sandbox {
    [Fact]
    public void UninstallWithoutAVerifiedUninstallerSendsThePlayerToInstalledApps() {
        Key(Registry.LocalMachine, Cleanup.UninstallKey + @"\CheatEngine_is1", "DisplayName", "Cheat Engine 7.5",
            "InstallLocation", Folder(Work, "Cheat Engine"), "UninstallString", @"""C:\Program Files\Cheat Engine\unins000.exe""");
        using (CleanupWindow window = WindowTests.Started()) {
            WindowTests.List(window).Items[0].Selected = true;
            Finding row = (Finding)WindowTests.List(window).Items[0].Tag;
            Assert.Null(VendorRemoval.DebuggerUninstaller(row));
            // The window's forms are passed as already seen, so the two answers go to the
            // confirmation and then to the message after it, and exactly two dialogs must appear.
            using (var answers = new DialogAnswers(Application.OpenForms.Cast<Form>().ToArray(), DialogAnswers.Press("Yes"), DialogAnswers.Press("OK"))) {
                Field<CleanupButton>(window, "action").PerformClick();
                Assert.Equal(2, answers.Texts.Count);
            }
            Assert.Equal("In the Windows list, find Cheat Engine 7.5 and choose Uninstall.", WindowTests.Status(window));
        }
    }

    [Fact]
    public void AWindowsInstallerAppIsUninstalledThroughItsRegisteredProductCode() {
        // The key name under Installer\Products is the same product code in Windows Installer's
        // packed form.
        const string code = "{12345678-ABCD-EF01-2345-6789ABCDEF01}", product = @"SOFTWARE\Classes\Installer\Products\87654321DCBA10FE32547698BADCFE10";
        Key(Registry.LocalMachine, Cleanup.UninstallKey + @"\" + code, "DisplayName", "Wireshark 4.2.5",
            "InstallLocation", Folder(Work, "Wireshark"), "WindowsInstaller", 1);
        Finding app = Cleanup.Scan(null).Single();
        Assert.Null(Cleanup.AppUninstaller(app));
        Key(Registry.LocalMachine, product, "ProductName", "HxD Hex Editor");
        // A registration under that key whose ProductName differs from the DisplayName must still
        // give no uninstaller.
        Assert.Null(Cleanup.AppUninstaller(app));
        Key(Registry.LocalMachine, product, "ProductName", "Wireshark 4.2.5");
        // Once the names match, the result is msiexec with /x and the code, compared without
        // regard to case.
        ProcessStartInfo start = VendorRemoval.DebuggerUninstaller(app) ?? Cleanup.AppUninstaller(app);
        Assert.Equal("msiexec.exe", Path.GetFileName(start.FileName));
        Assert.Equal("/x " + code, start.Arguments, ignoreCase: true);
    }

    [Fact]
    public void CloseAsksOnlyTheProgramAtTheFoundPath() {
        // Two copies of sleep with the same file name in different folders show whether closing
        // targets the path or only the name.
        string asked = Path.Combine(Folder(Work, "a"), "cheatengine"), other = Path.Combine(Folder(Work, "b"), "cheatengine");
        File.Copy("/bin/sleep", asked);
        File.Copy("/bin/sleep", other);
        using (Process first = Process.Start(asked, "30"))
        using (Process second = Process.Start(other, "30")) {
            try {
                // Waits until the scan sees both processes as running before asking one of them to
                // close.
                PumpUntil(() => Cleanup.Scan(null).Count(item => item.Running) == 2);
                Assert.True(Cleanup.RequestClose(new Finding { Path = asked }));
                Assert.True(first.WaitForExit(5000));
                Assert.False(second.HasExited);
            } finally {
                // The using blocks only dispose the Process objects, so the second copy is killed
                // here to keep it from outliving the test.
                if (!second.HasExited) second.Kill();
            }
        }
    }

    [Fact]
    public void MovingRefusesAFileThatIsNotAVerifiedPortableProgram() {
        string program = FileAt(Path.Combine(Home, "Downloads", "hxd.exe"));
        Finding file = Cleanup.Scan(null).Single();
        Assert.Equal(program, file.Path);
        // The file is found, yet MovePortable must throw, leave the file where it was and create
        // no backup root.
        Assert.Throws<InvalidOperationException>(() => Cleanup.MovePortable(file, Cleanup.UserFolders(), Cleanup.BackupRoot));
        Assert.True(File.Exists(program));
        Assert.False(Directory.Exists(Cleanup.BackupRoot));
    }

    [Fact]
    public void OnlyAPlainDriveLetterPathCountsAsLocal() {
        Assert.True(Cleanup.IsLocalPath(@"C:\Tools\x.exe"));
        Assert.False(Cleanup.IsLocalPath(@"\\server\share\x.exe"));
        // A trailing :stream names an alternate data stream, which is refused just as UNC and Unix
        // paths are.
        Assert.False(Cleanup.IsLocalPath(@"C:\Tools\x.exe:stream"));
        Assert.False(Cleanup.IsLocalPath("/home/player/x.exe"));
        Assert.True(Cleanup.IsChild(@"C:\Tools\x.exe", @"C:\Tools"));
        // IsChild compares whole folder names, not string prefixes, so a file in Tools2 is not
        // inside Tools.
        Assert.False(Cleanup.IsChild(@"C:\Tools2\x.exe", @"C:\Tools"));
    }
}
