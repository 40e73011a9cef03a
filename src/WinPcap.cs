using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

/// <summary>
/// The legacy WinPcap capture driver (the npf service and System32\drivers\npf.sys), which stays
/// behind when WinPcap's own uninstaller is gone.
/// </summary>
internal static class WinPcap {
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\npf";
    internal static readonly string DriverPath = Path.Combine(Environment.SystemDirectory, "drivers", "npf.sys");

    internal sealed class Scan {
        // The npf service state as a ServiceControllerStatus name, or "Missing" or "Unknown".
        internal string Status;
        internal bool AppListed;
        internal bool DaemonRunning;
        internal bool DriverPresent;
        internal bool ServiceRegistered;
        internal bool OfficialDriver;
        internal bool OtherProductPresent;

        // Only the official driver of an app no longer listed, with no daemon using it and no other
        // capture product relying on it, may be removed here.
        internal bool Removable { get { return OfficialDriver && !AppListed && !DaemonRunning && !OtherProductPresent; } }

        internal string Report() {
            return "WinPcap legacy driver check\r\n"
                + "Driver file: " + DriverPath + (DriverPresent ? "" : " (not present)") + "\r\n"
                + "Version information names WinPcap: " + YesNo(OfficialDriver) + "\r\n"
                + "npf service registered: " + YesNo(ServiceRegistered) + ", state: " + Status + "\r\n"
                + "Listed in installed apps: " + YesNo(AppListed) + "\r\n"
                + "rpcapd daemon running: " + YesNo(DaemonRunning) + "\r\n"
                + "Other capture product present: " + YesNo(OtherProductPresent) + "\r\n"
                + "Removable by this tool: " + YesNo(Removable) + "\r\n";
        }

        private static string YesNo(bool value) { return value ? "yes" : "no"; }
    }

    internal static Scan Inspect() {
        AppSpec app = CleanupCatalog.ForTitle("WinPcap");
        Scan scan = new Scan();
        using (RegistryKey key = Cleanup.TryOpenSubKey(Registry.LocalMachine, ServiceKey)) scan.ServiceRegistered = key != null;
        scan.Status = ServiceStatus("npf");
        scan.AppListed = Cleanup.InstalledApps().Any(item => item.App == app);
        scan.DaemonRunning = ServiceStatus("rpcapd") == ServiceControllerStatus.Running.ToString();
        scan.DriverPresent = File.Exists(DriverPath);
        scan.OfficialDriver = scan.DriverPresent && DebuggerCleanup.DriverFileMatches(app, DriverPath);
        scan.OtherProductPresent = Cleanup.OtherCaptureProductPresent(app);
        return scan;
    }

    private static string ServiceStatus(string name) {
        using (ServiceController controller = new ServiceController(name)) {
            try { return controller.Status.ToString(); }
            catch (InvalidOperationException error) { return FailureWord(error); }
            catch (Win32Exception error) { return FailureWord(error); }
        }
    }

    private static string FailureWord(Exception error) {
        bool missing;
        Cleanup.ServiceQueryFailure(error, out missing);
        return missing ? "Missing" : "Unknown";
    }

    /// <summary>
    /// Inspects the driver again, refuses one that needs review, then backs up and removes the
    /// driver file and the npf service key. Returns the message to show.
    /// </summary>
    internal static string Remove() {
        Scan state = Inspect();
        if (!state.Removable) throw new InvalidOperationException("This driver needs review. Copy its details in Shield Cleanup.");
        AppSpec app = CleanupCatalog.ForTitle("WinPcap");
        string backup = RemnantCleanup.BackUpAndRemove(new Remnant { App = app, Kind = RemnantKind.File, Path = DriverPath,
            VerifyDriver = true, Machine = true }, Cleanup.BackupRoot);
        if (state.ServiceRegistered) {
            backup += "\r\n" + RemnantCleanup.BackUpAndRemove(new Remnant { App = app, Kind = RemnantKind.Registry, Path = ServiceKey,
                Hive = RegistryHive.LocalMachine, View = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32,
                Machine = true, ServiceName = "npf" }, Cleanup.BackupRoot);
        }
        return "The WinPcap driver was removed. The backup and restore notes are in:\r\n" + backup
            + "\r\n\r\nRestart Windows to unload the driver.";
    }
}
