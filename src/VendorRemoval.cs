using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// The vendors' own removal routes: capture products' uninstallers and recovery packages, and the
/// registered uninstallers of tools that bring a driver.
/// </summary>
internal static class VendorRemoval {
    private const string InstallerProducts = @"SOFTWARE\Classes\Installer\Products";

    internal static bool IsCaptureProduct(string name) {
        AppSpec app = CleanupCatalog.ForTitle(name);
        return app != null && app.Family == ToolFamily.CaptureDriver;
    }

    // The product code of a Win10Pcap product registered with Windows Installer, or null.
    internal static string RegisteredWin10Product() {
        using (RegistryKey products = Cleanup.TryOpenSubKey(Registry.LocalMachine, InstallerProducts)) {
            if (products == null) return null;
            foreach (string packed in products.GetSubKeyNames()) {
                using (RegistryKey product = Cleanup.TryOpenSubKey(products, packed)) {
                    AppSpec app = product == null ? null : CleanupCatalog.ForTitle(Cleanup.ReadText(product, "ProductName"));
                    if (app != null && app.Name == "Win10Pcap" && Regex.IsMatch(packed, "^[0-9A-Fa-f]{32}$")) return ProductCode(packed);
                }
            }
        }
        return null;
    }

    // Windows Installer keeps product codes packed: the first three groups reversed, and each
    // later byte with its two digits swapped.
    private static string ProductCode(string packed) {
        Func<int, int, string> reversed = (start, length) => new string(packed.Substring(start, length).Reverse().ToArray());
        StringBuilder code = new StringBuilder("{").Append(reversed(0, 8)).Append('-').Append(reversed(8, 4)).Append('-')
            .Append(reversed(12, 4)).Append('-');
        for (int index = 16; index < 32; index += 2) {
            if (index == 20) code.Append('-');
            code.Append(packed[index + 1]).Append(packed[index]);
        }
        return code.Append('}').ToString().ToUpperInvariant();
    }

    internal static string RecoveryPage(string product) {
        if (product == "Npcap") return "https://npcap.com/#download";
        if (product == "Win10Pcap") return "https://www.win10pcap.org/download/";
        return "https://www.winpcap.org/misc/faq.htm";
    }

    // Npcap's own uninstaller in its Program Files folder, or the Windows Installer removal of the
    // registered Win10Pcap product; null when neither is there.
    internal static ProcessStartInfo CaptureUninstaller(Finding finding) {
        if (finding.App.Name == "Npcap") {
            string uninstaller = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Npcap", "Uninstall.exe");
            if (!Cleanup.HasPlainPath(uninstaller)) return null;
            return new ProcessStartInfo(uninstaller) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(uninstaller) };
        }
        string code = finding.App.Name == "Win10Pcap" ? RegisteredWin10Product() : null;
        if (code == null) return null;
        return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x " + code) { UseShellExecute = true };
    }

    // A tool that brings a driver service is removed through its verified registered uninstaller,
    // started elevated, since removing the driver needs administrator rights.
    internal static ProcessStartInfo DebuggerUninstaller(Finding finding) {
        if (!CleanupCatalog.DriverServiceApps().Contains(finding.App)) return null;
        ProcessStartInfo start = Cleanup.AppUninstaller(finding);
        if (start != null) start.Verb = "runas";
        return start;
    }

    /// <summary>
    /// Copies the chosen official installer into a fresh folder, so it cannot change before it runs,
    /// and returns how to start it. A missing file or one that is not that product's installer is
    /// refused with the reason.
    /// </summary>
    internal static ProcessStartInfo StageRecoveryPackage(string product, string file) {
        string extension = product == "Npcap" ? ".exe" : product == "Win10Pcap" ? ".msi" : null;
        if (extension == null) throw new InvalidOperationException("No recovery package is known for " + product + ".");
        if (!File.Exists(file)) throw new FileNotFoundException("The chosen installer is missing. Choose it again.", file);
        string name = Path.GetFileName(file);
        if (!string.Equals(Path.GetExtension(name), extension, StringComparison.OrdinalIgnoreCase)
            || !name.StartsWith(product, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("This is not the official " + product + " installer. Choose the " + extension
                + " file whose name starts with " + product + ".");
        }
        string folder = Path.Combine(Path.GetDirectoryName(Cleanup.BackupRoot), "Recovery", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string staged = Path.Combine(folder, name);
        File.Copy(file, staged);
        if (extension == ".msi") {
            return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + staged + "\"") { UseShellExecute = true };
        }
        return new ProcessStartInfo(staged) { UseShellExecute = true, WorkingDirectory = folder };
    }
}
