using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Finds what the uninstall of a catalog app left behind, and removes it only after a restorable
/// backup with restore notes is in place.
/// </summary>
internal static class RemnantCleanup {
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    internal static readonly string[] NpcapServiceNames = { "npcap", "npcap_wifi" };

    // A Services key that Windows does not know as a service, or that names no driver image, is
    // what an uninstall left behind, not a driver.
    internal static bool IsNpcapServiceStub(RegistryKey key, bool missing) {
        return missing || Cleanup.ReadText(key, "ImagePath").Length == 0;
    }

    internal static bool HasRegisteredCaptureDriver(string product) {
        AppSpec app = CleanupCatalog.ForTitle(product);
        using (RegistryKey services = Cleanup.TryOpenSubKey(Registry.LocalMachine, ServicesKey)) {
            if (app == null || services == null) return false;
            return services.GetSubKeyNames().Where(app.MatchesService).Any(name => IsServiceStub(name) == false);
        }
    }

    // Null where no Services key of that name is there; else whether the key is only a stub.
    private static bool? IsServiceStub(string service) {
        using (RegistryKey key = Cleanup.TryOpenSubKey(Registry.LocalMachine, ServicesKey + "\\" + service)) {
            if (key == null) return null;
            bool missing;
            Cleanup.ReadServiceActivity(service, out missing);
            return IsNpcapServiceStub(key, missing);
        }
    }

    internal static List<Remnant> Find(IEnumerable<Finding> apps, ICollection<AppSpec> running, ICollection<AppSpec> unreadable, string extraFolder) {
        List<Remnant> found = new List<Remnant>();
        // An uninstall entry whose install folder is gone is itself a leftover. An app with any
        // other entry is still installed, and nothing of it is looked at.
        List<Finding> orphans = new List<Finding>();
        HashSet<AppSpec> installed = new HashSet<AppSpec>();
        foreach (Finding entry in apps) {
            if (IsGone(entry.Path)) orphans.Add(entry);
            else installed.Add(entry.App);
        }
        Func<AppSpec, bool> wanted = app => app != null && !installed.Contains(app) && !running.Contains(app) && !unreadable.Contains(app);
        foreach (Finding entry in orphans.Where(entry => wanted(entry.App))) {
            found.Add(new Remnant { App = entry.App, Kind = RemnantKind.Registry, Path = Cleanup.UninstallKey + "\\" + entry.Key,
                Hive = entry.Hive, View = entry.View, Registration = entry, Machine = entry.Hive == RegistryHive.LocalMachine });
        }

        foreach (KeyValuePair<string, bool> root in FolderRoots(extraFolder)) {
            foreach (string folder in ChildFolders(root.Key)) {
                AppSpec app = CleanupCatalog.ForTitle(Path.GetFileName(folder));
                if (wanted(app)) found.Add(new Remnant { App = app, Kind = RemnantKind.Folder, Path = folder, Machine = root.Value });
            }
        }

        RegistryView native = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        // HKCU\Software is shared by both views; HKLM\Software has a 32-bit copy on a 64-bit system.
        RegistryView[] machineViews = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
            foreach (RegistryView view in hive == RegistryHive.LocalMachine ? machineViews : new[] { native }) {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey software = Cleanup.TryOpenSubKey(root, "Software")) {
                    if (software == null) continue;
                    foreach (string name in software.GetSubKeyNames()) {
                        AppSpec app = CleanupCatalog.ForTitle(name);
                        if (wanted(app)) {
                            found.Add(new Remnant { App = app, Kind = RemnantKind.Registry, Path = @"Software\" + name,
                                Hive = hive, View = view, Machine = hive == RegistryHive.LocalMachine });
                        }
                    }
                }
            }
        }

        AppSpec npcap = CleanupCatalog.ForTitle("Npcap");
        if (wanted(npcap)) {
            foreach (string service in NpcapServiceNames.Where(name => IsServiceStub(name) == true)) {
                found.Add(new Remnant { App = npcap, Kind = RemnantKind.Registry, Path = ServicesKey + "\\" + service,
                    Hive = RegistryHive.LocalMachine, View = native, Machine = true, ServiceName = service, CaptureService = service });
            }
        }

        AppSpec debugger = CleanupCatalog.ForTitle("x64dbg");
        if (wanted(debugger)) {
            // The same roots and depth as the program file scan. A pair beside a debugger program
            // file still belongs to that program.
            foreach (string root in new[] { extraFolder }.Concat(Cleanup.UserFolders()).Where(path => !string.IsNullOrEmpty(path)).Distinct(StringComparer.OrdinalIgnoreCase)) {
                List<string> folders = new List<string>();
                CollectFolders(root, 2, folders);
                foreach (string folder in folders) {
                    string[] pair = DebuggerCleanup.DebuggerDllPair(folder);
                    if (pair.Length == 0 || Directory.EnumerateFiles(folder, "*.exe").Any(file => CleanupCatalog.ForExecutable(file) == debugger)) continue;
                    found.AddRange(pair.Select(file => new Remnant { App = debugger, Kind = RemnantKind.File, Path = file }));
                }
            }
        }
        return found;
    }

    // A path that names nothing on disk. Without a path, nothing proves the install is gone.
    private static bool IsGone(string path) {
        if (string.IsNullOrEmpty(path)) return false;
        path = path.Trim('"');
        return !Directory.Exists(path) && !File.Exists(path);
    }

    // Program Files and ProgramData need administrator rights; the AppData folders and the chosen
    // folder do not. Empty and repeated folders are dropped.
    private static IEnumerable<KeyValuePair<string, bool>> FolderRoots(string extraFolder) {
        return new[] {
            new KeyValuePair<string, bool>(extraFolder, false),
            new KeyValuePair<string, bool>(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), true),
            new KeyValuePair<string, bool>(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), true),
            new KeyValuePair<string, bool>(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), true),
            new KeyValuePair<string, bool>(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), false),
            new KeyValuePair<string, bool>(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), false)
        }.Where(root => !string.IsNullOrEmpty(root.Key))
            .GroupBy(root => root.Key, StringComparer.OrdinalIgnoreCase).Select(group => group.First());
    }

    private static List<string> ChildFolders(string root) {
        List<string> folders = new List<string>();
        CollectFolders(root, 1, folders);
        return folders.Skip(1).ToList();
    }

    // The folder and its subfolders down to depth, at most 1400; junctions are not followed.
    private static void CollectFolders(string folder, int depth, List<string> folders) {
        if (folders.Count >= 1400 || !Directory.Exists(folder)) return;
        try {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            folders.Add(folder);
            if (depth == 0) return;
            foreach (string child in Directory.EnumerateDirectories(folder)) CollectFolders(child, depth - 1, folders);
        } catch (IOException) { // the folder may vanish while it is read
        } catch (UnauthorizedAccessException) { // or be closed to this user
        }
    }

    /// <summary>
    /// Backs the item up into a fresh folder under backupRoot, restore notes first, then removes
    /// it. Returns the backup folder; errors reach the caller as they are.
    /// </summary>
    internal static string BackUpAndRemove(Remnant item, string backupRoot) {
        string folder = Path.Combine(backupRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string notes = Path.Combine(folder, "Restore.txt");
        if (item.Kind != RemnantKind.Registry && item.Kind != RemnantKind.RegistryValue) {
            // A driver file goes only while its version resource still names the tool.
            if (item.VerifyDriver && !DebuggerCleanup.DriverFileMatches(item.App, item.Path)) {
                throw new IOException("It changed since the check. Check this PC again. Left in place.");
            }
            string destination = Path.Combine(folder, Path.GetFileName(item.Path.TrimEnd('\\', '/')) + ".backup");
            File.WriteAllText(notes, "Original path:\r\n" + item.Path + "\r\n\r\nTo restore, move the backup to that folder and remove the .backup suffix.");
            if (item.Kind == RemnantKind.Folder) Directory.Move(item.Path, destination);
            else File.Move(item.Path, destination);
            return folder;
        }
        bool value = item.Kind == RemnantKind.RegistryValue;
        string file = Path.Combine(folder, "Backup.reg");
        File.WriteAllText(notes, "Original registry " + (value ? "value" : "key") + ":\r\n" + item.Label
            + "\r\n\r\nTo restore, run this command" + (item.Hive == RegistryHive.LocalMachine ? " as administrator" : "") + ":\r\nreg import \"" + file + "\"" + item.ViewFlag);
        using (RegistryKey hive = RegistryKey.OpenBaseKey(item.Hive, item.View))
        using (RegistryKey key = hive.OpenSubKey(item.Path, value)) {
            if (key == null) throw new IOException("It is already gone. Nothing to remove.");
            string name = (item.Hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER") + "\\" + item.Path;
            StringBuilder export = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            if (value) {
                export.Append("\r\n[").Append(name).Append("]\r\n");
                AppendValue(export, key, item.ValueName);
            } else {
                ExportKey(export, key, name);
            }
            File.WriteAllText(file, export.ToString(), Encoding.Unicode);
            if (value) key.DeleteValue(item.ValueName);
        }
        if (!value) {
            using (RegistryKey hive = RegistryKey.OpenBaseKey(item.Hive, item.View)) hive.DeleteSubKeyTree(item.Path);
        }
        return folder;
    }

    // The key, its values and every subkey, in the .reg form that reg import reads.
    private static void ExportKey(StringBuilder export, RegistryKey key, string name) {
        export.Append("\r\n[").Append(name).Append("]\r\n");
        foreach (string value in key.GetValueNames()) AppendValue(export, key, value);
        foreach (string child in key.GetSubKeyNames()) {
            using (RegistryKey subkey = key.OpenSubKey(child)) {
                if (subkey != null) ExportKey(export, subkey, name + "\\" + child);
            }
        }
    }

    private static void AppendValue(StringBuilder export, RegistryKey key, string name) {
        export.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
        object data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        switch (key.GetValueKind(name)) {
            case RegistryValueKind.String: export.Append(Quote((string)data)); break;
            case RegistryValueKind.DWord: export.Append("dword:").Append(((int)data).ToString("x8")); break;
            case RegistryValueKind.QWord: AppendHex(export, "hex(b):", BitConverter.GetBytes((long)data)); break;
            case RegistryValueKind.ExpandString: AppendHex(export, "hex(2):", Encoding.Unicode.GetBytes((string)data + "\0")); break;
            case RegistryValueKind.MultiString: AppendHex(export, "hex(7):", Encoding.Unicode.GetBytes(string.Join("\0", (string[])data) + "\0\0")); break;
            case RegistryValueKind.Binary: AppendHex(export, "hex:", (byte[])data); break;
            default: AppendHex(export, "hex(0):", data as byte[] ?? new byte[0]); break;
        }
        export.Append("\r\n");
    }

    private static string Quote(string text) {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static void AppendHex(StringBuilder export, string prefix, byte[] bytes) {
        export.Append(prefix).Append(string.Join(",", bytes.Select(part => part.ToString("x2"))));
    }
}
