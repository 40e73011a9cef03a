/*
 * Scans for traces of debugger tools and adds them to a shared findings list: driver services in a
 * Services registry tree, Debugger values under AeDebug and Image File Execution Options, and
 * shortcuts whose target executable is gone. AddFindings first builds the set of apps counted as
 * present (running, or already found as installed or as a program file), and the hook and shortcut
 * scans, plus the inactive-service path, skip those apps. Each scanner produces Remnant entries
 * grouped per app into one Remnant finding, which MergeRemnantFinding folds into an earlier
 * finding for the same app and machine flag. ServicesOverride is static state read by both the
 * service scan and the service probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// What Windows says of a driver service: its activity, and whether it is unknown as a service.
internal struct ServiceState
{
    internal FindingActivity Activity;
    /// <summary>
    /// Only consulted when Activity is Unknown: true sends the service down the leftover path,
    /// false makes it count as a driver that may still be loaded.
    /// </summary>
    internal bool Missing;
}

internal static class DebuggerCleanup
{
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// Both paths are relative to a SOFTWARE key, not to a hive root, because FindDebuggerHooks
    /// opens them under the software root it is given.
    /// </summary>
    const string AeDebugKey = @"Microsoft\Windows NT\CurrentVersion\AeDebug";
    const string OptionsKey = @"Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    // Test hooks: point the driver-service scan at another registry tree and replace the service probe.
    internal sealed class DriverServiceSource { internal RegistryHive Hive; internal string Path; internal Func<string, ServiceState> Probe; }
    /// <summary>
    /// When null, the service scan reads the local machine's Services tree and probes with
    /// Cleanup.ReadServiceActivity; when set, Hive and Path redirect the scan and a non-null Probe
    /// replaces the probe.
    /// </summary>
    internal static DriverServiceSource ServicesOverride;

    /// <summary>
    /// found is both input and output: its Installed and ProgramFile rows decide which apps count
    /// as present, and new rows are appended or merged into it. extraFolder becomes an extra
    /// shortcut root only if Cleanup.IsLocalPath accepts it.
    /// </summary>
    internal static void AddFindings(List<Finding> found, ICollection<AppSpec> running, string extraFolder)
    {
        HashSet<AppSpec> present = new HashSet<AppSpec>(running);
        foreach (Finding item in found)
        {
            if (item.App != null && (item.Kind == FindingKind.Installed || item.Kind == FindingKind.ProgramFile))
            {
                present.Add(item.App);
            }
        }

        // Each scanner has its own try so a security, access or IO failure in one still lets the
        // others run; whatever a scanner added before failing stays in found.
        try { AddDriverServiceFindings(found, running, present); }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        try { AddHookFindings(found, present); }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        // The shortcut scan catches only IO and access errors, unlike the two registry scans.
        try { AddShortcutFindings(found, present, extraFolder); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void AddDriverServiceFindings(List<Finding> found, ICollection<AppSpec> running, ICollection<AppSpec> present)
    {
        DriverServiceSource source = ServicesOverride;
        RegistryHive hive = source == null ? RegistryHive.LocalMachine : source.Hive;
        string servicesPath = source == null ? ServicesKey : source.Path;
        // The view follows the OS bitness, so on a 64-bit OS even a 32-bit process reads the
        // native Services tree rather than a redirected one.
        RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        using (RegistryKey basekey = RegistryKey.OpenBaseKey(hive, view))
        using (RegistryKey servicesRoot = Cleanup.TryOpenSubKey(basekey, servicesPath))
        {
            if (servicesRoot == null) { return; }
            // The trailing backslash makes servicesPath a prefix, so each remnant's key path is
            // the services path plus the service name.
            foreach (Finding finding in FindDriverServices(servicesRoot, servicesPath + "\\", hive, running, present, ProbeService))
            {
                // Driver findings are appended as they are; only Remnant findings are merged, so a
                // service's leftovers join any leftovers of that app already in found.
                if (finding.Kind == FindingKind.Remnant) { MergeRemnantFinding(found, finding); }
                else { found.Add(finding); }
            }
        }
    }

    internal static ServiceState ProbeService(string service)
    {
        DriverServiceSource source = ServicesOverride;
        // A test probe, when set, replaces the real service query entirely.
        if (source != null && source.Probe != null) { return source.Probe(service); }
        bool missing;
        FindingActivity state = Cleanup.ReadServiceActivity(service, out missing);
        return new ServiceState { Activity = state, Missing = missing };
    }

    /// <summary>
    /// Mirrors the confirmedByName test in FindDriverServices: text for Active, or for Unknown with
    /// Missing false; null for Inactive and for Unknown with Missing true.
    /// </summary>
    internal static string ServiceLeftInPlaceReason(ServiceState state)
    {
        if (state.Activity == FindingActivity.Active)
        {
            return "Windows has this driver loaded. Restart Windows, then check this PC again. Left in place.";
        }
        if (state.Activity == FindingActivity.Unknown && !state.Missing)
        {
            return "Windows would not say whether this driver is loaded. Restart Windows, then check this PC again. Left in place.";
        }
        return null;
    }

    /// <summary>
    /// Only subkeys whose name the catalog maps to an app are examined. A service that may still be
    /// loaded yields a DebuggerDriver finding even when its app is present; otherwise, if the app
    /// is not present, it yields a Remnant finding holding the service key and, when verified, the
    /// driver file.
    /// </summary>
    internal static List<Finding> FindDriverServices(RegistryKey servicesRoot, string servicesPath,
        RegistryHive hive, ICollection<AppSpec> running, ICollection<AppSpec> present, Func<string, ServiceState> probe)
    {
        List<Finding> results = new List<Finding>();
        string[] names;
        try { names = servicesRoot.GetSubKeyNames(); }
        catch (System.Security.SecurityException) { return results; }
        catch (UnauthorizedAccessException) { return results; }
        catch (IOException) { return results; }
        RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        bool machine = hive == RegistryHive.LocalMachine;
        foreach (string serviceName in names)
        {
            AppSpec app = CleanupCatalog.ForService(serviceName);
            // Capture drivers and services of running apps are never reported here, whatever their
            // state.
            if (app == null || app.Family == ToolFamily.CaptureDriver || running.Contains(app)) { continue; }
            ServiceState state = probe(serviceName);
            string image = null;
            using (RegistryKey service = Cleanup.TryOpenSubKey(servicesRoot, serviceName))
            {
                if (service != null) { image = ResolveDriverImage(Cleanup.ReadText(service, "ImagePath")); }
            }
            // Example: a probe of Unknown with Missing false gives a DebuggerDriver finding with
            // RestartNeeded false; Unknown with Missing true is handled like Inactive and falls
            // through to the leftover path.
            bool confirmedByName = state.Activity == FindingActivity.Active ||
                (state.Activity == FindingActivity.Unknown && !state.Missing);
            if (confirmedByName)
            {
                results.Add(new Finding
                {
                    App = app,
                    Name = app.Name + " driver",
                    Kind = FindingKind.DebuggerDriver,
                    Path = image,
                    Activity = state.Activity,
                    RestartNeeded = state.Activity == FindingActivity.Active,
                    Details = "Windows service: " + serviceName
                });
                continue;
            }
            // An inactive service of an app that is still installed is not a leftover.
            if (present.Contains(app)) { continue; }
            List<Remnant> items = new List<Remnant>
            {
                new Remnant
                {
                    App = app,
                    Kind = RemnantKind.Registry,
                    Path = servicesPath + serviceName,
                    ServiceName = serviceName,
                    Hive = hive,
                    View = view,
                    Machine = machine
                }
            };
            // The image file joins the remnant only if it resolves to a local path, exists, and
            // its version resource names the tool; VerifyDriver is set on that file remnant.
            if (image != null && File.Exists(image) && DriverFileMatches(app, image))
            {
                items.Add(new Remnant { App = app, Kind = RemnantKind.File, Path = image, VerifyDriver = true, Machine = machine });
            }
            // One finding per service; AddDriverServiceFindings merges findings of the same app.
            results.Add(RemnantFinding(app, items));
        }
        return results;
    }

    // Reduce an ImagePath to a full local path. \SystemRoot\, System32\ and SysWOW64\ prefixes are
    // resolved against the Windows directory; anything that is not a local path afterwards is rejected.
    internal static string ResolveDriverImage(string image)
    {
        if (string.IsNullOrWhiteSpace(image)) { return null; }
        // Surrounding whitespace is trimmed before quotes, so whitespace inside the quotes is
        // kept.
        image = image.Trim().Trim('"');
        // Example: \??\C:\Drivers\a.sys becomes C:\Drivers\a.sys before any other prefix check.
        if (image.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) { image = image.Substring(4); }
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (image.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // Example: \SystemRoot\System32\drivers\a.sys becomes the Windows folder joined with
            // System32\drivers\a.sys.
            image = Path.Combine(windows, image.Substring(@"\SystemRoot\".Length));
        }
        else if (image.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) ||
                 image.StartsWith(@"SysWOW64\", StringComparison.OrdinalIgnoreCase))
        {
            image = Path.Combine(windows, image);
        }
        // GetFullPath resolves any remaining relative path against the current directory; a path
        // it cannot parse yields null rather than an exception.
        try { image = Path.GetFullPath(image); }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (PathTooLongException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        if (!Cleanup.IsLocalPath(image)) { return null; }
        return image;
    }

    // A file only matches when its version resource names that tool, never merely because of its filename.
    internal static bool DriverFileMatches(AppSpec app, string path)
    {
        // An app with no DriverWords can never match, so its driver files are never added as
        // remnants.
        if (app == null || app.DriverWords.Length == 0) { return false; }
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            // The five version fields are joined with a separator and searched case-insensitively;
            // missing fields count as empty.
            string text = (info.ProductName ?? "") + "|" + (info.FileDescription ?? "") + "|" +
                          (info.CompanyName ?? "") + "|" + (info.OriginalFilename ?? "") + "|" +
                          (info.InternalName ?? "");
            foreach (string word in app.DriverWords)
            {
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }

    static void AddHookFindings(List<Finding> found, ICollection<AppSpec> present)
    {
        // On a 64-bit OS both views are scanned so hooks in the redirected 32-bit SOFTWARE tree
        // are found too; both views merge into one finding per app, since every hook remnant has
        // Machine true.
        RegistryView[] views = Environment.Is64BitOperatingSystem
            ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new RegistryView[] { RegistryView.Registry32 };
        foreach (RegistryView view in views)
        {
            using (RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey software = Cleanup.TryOpenSubKey(basekey, "SOFTWARE"))
            {
                if (software == null) { continue; }
                // The software path is given as SOFTWARE so remnant paths are relative to the
                // local machine hive root.
                foreach (var group in FindDebuggerHooks(software, @"SOFTWARE", RegistryHive.LocalMachine, view, true).GroupBy(item => item.App))
                {
                    if (present.Contains(group.Key)) { continue; }
                    MergeRemnantFinding(found, RemnantFinding(group.Key, group.ToList()));
                }
            }
        }
    }

    /// <summary>
    /// Returns one Debugger-value remnant for the AeDebug key and for each Image File Execution
    /// Options subkey whose Debugger command names an executable the catalog recognizes; apps are
    /// not filtered by presence here.
    /// </summary>
    internal static List<Remnant> FindDebuggerHooks(RegistryKey softwareRoot, string softwarePath,
        RegistryHive hive, RegistryView view, bool machine)
    {
        List<Remnant> items = new List<Remnant>();
        using (RegistryKey aedebug = Cleanup.TryOpenSubKey(softwareRoot, AeDebugKey))
        {
            if (aedebug != null)
            {
                AppSpec hooked = HookTargetApp(Cleanup.ReadText(aedebug, "Debugger"));
                if (hooked != null)
                {
                    items.Add(new Remnant { App = hooked, Kind = RemnantKind.RegistryValue, ValueName = "Debugger", Path = softwarePath + @"\Microsoft\Windows NT\CurrentVersion\AeDebug", Hive = hive, View = view, Machine = machine });
                }
            }
        }
        using (RegistryKey options = Cleanup.TryOpenSubKey(softwareRoot, OptionsKey))
        {
            if (options == null) { return items; }
            string[] names;
            try { names = options.GetSubKeyNames(); }
            catch (System.Security.SecurityException) { return items; }
            catch (UnauthorizedAccessException) { return items; }
            catch (IOException) { return items; }
            // At most 4096 subkeys are examined.
            foreach (string name in names.Take(4096))
            {
                using (RegistryKey definition = Cleanup.TryOpenSubKey(options, name))
                {
                    // Subkey names containing a double quote are skipped.
                    if (definition == null || name.IndexOf('"') >= 0) { continue; }
                    AppSpec hooked = HookTargetApp(Cleanup.ReadText(definition, "Debugger"));
                    if (hooked != null)
                    {
                        items.Add(new Remnant { App = hooked, Kind = RemnantKind.RegistryValue, ValueName = "Debugger", Path = softwarePath + @"\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + name, Hive = hive, View = view, Machine = machine });
                    }
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Takes the executable from a Debugger command line. Example: "C:\Tools\t.exe" -p %ld gives
    /// C:\Tools\t.exe; an unquoted C:\Program Files\t.exe is cut at the first space to C:\Program
    /// and fails the .exe check.
    /// </summary>
    internal static AppSpec HookTargetApp(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) { return null; }
        command = command.Trim();
        string target;
        if (command[0] == '"')
        {
            int close = command.IndexOf('"', 1);
            // An unclosed opening quote yields no app.
            if (close < 0) { return null; }
            target = command.Substring(1, close - 1);
        }
        else
        {
            int space = command.IndexOf(' ');
            target = space < 0 ? command : command.Substring(0, space);
        }
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { return null; }
        // An ArgumentException from the catalog counts as no match.
        try { return CleanupCatalog.ForExecutable(target); } catch (ArgumentException) { return null; }
    }

    static void AddShortcutFindings(List<Finding> found, ICollection<AppSpec> present, string extraFolder)
    {
        // Each root pairs a folder with its machine flag: per-user desktop and Start menu programs
        // false, the common ones true, and the extra folder false.
        List<KeyValuePair<string, bool>> roots = new List<KeyValuePair<string, bool>>();
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            roots.Add(new KeyValuePair<string, bool>(Environment.GetFolderPath(folder), false));
        }
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms })
        {
            roots.Add(new KeyValuePair<string, bool>(Environment.GetFolderPath(folder), true));
        }
        if (Cleanup.IsLocalPath(extraFolder)) { roots.Add(new KeyValuePair<string, bool>(extraFolder, false)); }
        foreach (KeyValuePair<string, bool> item in roots)
        {
            // Roots are checked again because a special folder path may not pass
            // Cleanup.IsLocalPath.
            if (!Cleanup.IsLocalPath(item.Key)) { continue; }
            foreach (var group in FindShortcutLeftovers(item.Key, item.Value, present).GroupBy(entry => entry.App))
            {
                MergeRemnantFinding(found, RemnantFinding(group.Key, group.ToList()));
            }
        }
    }

    /// <summary>
    /// Looks at the root and at most 400 of its immediate subfolders, no deeper, and at most 400
    /// .lnk files in each. A shortcut is reported only when the catalog recognizes its target, the
    /// app is not present and the target file no longer exists; the remnant is the .lnk file
    /// itself.
    /// </summary>
    internal static List<Remnant> FindShortcutLeftovers(string root, bool machine, ICollection<AppSpec> present)
    {
        List<Remnant> items = new List<Remnant>();
        try
        {
            // A root that is a reparse point yields nothing, and reparse-point subfolders are
            // skipped, so links are not followed.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) { return items; }
            List<string> folders = new List<string> { root };
            folders.AddRange(Directory.EnumerateDirectories(root).Take(400));
            foreach (string folder in folders)
            {
                // A failure in one folder skips only that folder.
                try
                {
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) { continue; }
                    foreach (string shortcut in Directory.EnumerateFiles(folder, "*.lnk").Take(400))
                    {
                        string target = ShortcutTarget(shortcut);
                        if (target == null || !Cleanup.IsLocalPath(target)) { continue; }
                        AppSpec app;
                        try { app = CleanupCatalog.ForExecutable(target); } catch (ArgumentException) { continue; }
                        if (app != null && !present.Contains(app) && !File.Exists(target))
                        {
                            items.Add(new Remnant { App = app, Kind = RemnantKind.File, Path = shortcut, Machine = machine });
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return items;
    }

    // Reads only the fixed shell-link header and its LinkInfo local-volume target. No OLE, no COM.
    internal static string ShortcutTarget(string path)
    {
        byte[] data;
        try
        {
            FileInfo fileInfo = new FileInfo(path);
            // Files over 1 MiB are refused before reading.
            if (!fileInfo.Exists || fileInfo.Length > 1048576) { return null; }
            data = File.ReadAllBytes(path);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        // At least the 76-byte fixed header must be present, and its first four bytes and the 16
        // bytes that follow must equal the fixed values checked here.
        if (data.Length < 76 || BitConverter.ToInt32(data, 0) != 0x4C) { return null; }
        byte[] linkClsid = { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
        for (int index = 0; index < 16; index++) { if (data[4 + index] != linkClsid[index]) { return null; } }
        // The flags word sits at offset 20 of the header.
        uint flags = BitConverter.ToUInt32(data, 20);
        int offset = 76;
        if ((flags & 0x01) != 0)
        {
            if (offset + 2 > data.Length) { return null; }
            // With bit 0x01 set, a block is skipped whose size is a 2-byte count. Example: a count
            // of 20 at offset 76 moves offset to 76 + 2 + 20 = 98.
            offset += 2 + BitConverter.ToUInt16(data, offset);
        }
        // Bit 0x02 must be set and 32 bytes must remain for the LinkInfo header, or there is no
        // target to read.
        if ((flags & 0x02) == 0 || offset + 32 > data.Length) { return null; }
        int size = BitConverter.ToInt32(data, offset);
        int header = BitConverter.ToInt32(data, offset + 4);
        int info = BitConverter.ToInt32(data, offset + 8);
        // The declared block size must be at least 32 and fit in the data, and info bit 0x01 must
        // be set.
        if (size < 32 || size > data.Length - offset || (info & 0x01) == 0) { return null; }
        string basePath, suffix;
        // A header size of at least 0x24 means the Unicode string offsets at +28 and +32 exist;
        // otherwise the ANSI offsets at +16 and +24 are used.
        if (header >= 0x24)
        {
            if (offset + 36 > data.Length) { return null; }
            basePath = ReadUnicodeZ(data, offset, size, BitConverter.ToInt32(data, offset + 28));
            suffix = ReadUnicodeZ(data, offset, size, BitConverter.ToInt32(data, offset + 32));
        }
        else
        {
            basePath = ReadAnsiZ(data, offset, size, BitConverter.ToInt32(data, offset + 16));
            suffix = ReadAnsiZ(data, offset, size, BitConverter.ToInt32(data, offset + 24));
        }
        if (string.IsNullOrEmpty(basePath)) { return null; }
        // A backslash is inserted only when needed. Example: C:\Tools plus t.exe gives
        // C:\Tools\t.exe.
        if (suffix.Length != 0 && !basePath.EndsWith("\\")) { basePath += "\\"; }
        return basePath + suffix;
    }

    static string ReadAnsiZ(byte[] data, int start, int size, int relative)
    {
        // An offset of zero, negative or past the block gives an empty string, not null.
        if (relative <= 0 || relative >= size) { return ""; }
        int begin = start + relative, end = begin;
        // Reading stops at the first NUL, the end of the block or the end of the data, whichever
        // comes first; Encoding.Default is the system ANSI code page.
        while (end < data.Length && end < start + size && data[end] != 0) { end++; }
        return Encoding.Default.GetString(data, begin, end - begin);
    }

    static string ReadUnicodeZ(byte[] data, int start, int size, int relative)
    {
        if (relative <= 0 || relative >= size) { return ""; }
        int begin = start + relative, end = begin;
        // Steps two bytes at a time until a 00 00 pair, and stops before a trailing odd byte at
        // the block or data end.
        while (end + 1 < data.Length && end + 1 < start + size && (data[end] != 0 || data[end + 1] != 0)) { end += 2; }
        return Encoding.Unicode.GetString(data, begin, end - begin);
    }

    // Returns the debugger DLLs in a folder only when a complete x32 or x64 bridge/debugger pair is present.
    internal static string[] DebuggerDllPair(string folder)
    {
        bool x86Bridge = File.Exists(Path.Combine(folder, "x32bridge.dll"));
        bool x86 = File.Exists(Path.Combine(folder, "x32dbg.dll"));
        bool x64Bridge = File.Exists(Path.Combine(folder, "x64bridge.dll"));
        bool x64 = File.Exists(Path.Combine(folder, "x64dbg.dll"));
        if (!((x86Bridge && x86) || (x64Bridge && x64))) { return new string[0]; }
        List<string> names = new List<string>();
        if (x86Bridge) { names.Add("x32bridge.dll"); }
        if (x86) { names.Add("x32dbg.dll"); }
        if (x64Bridge) { names.Add("x64bridge.dll"); }
        if (x64) { names.Add("x64dbg.dll"); }
        return names.Select(name => Path.Combine(folder, name)).ToArray();
    }

    /// <summary>
    /// Leftover findings are always Inactive, and Details lists each remnant's Label on its own
    /// line.
    /// </summary>
    static Finding RemnantFinding(AppSpec app, List<Remnant> remnants)
    {
        return new Finding
        {
            App = app,
            Name = app.Name,
            Kind = FindingKind.Remnant,
            Activity = FindingActivity.Inactive,
            Remnants = remnants.ToArray(),
            Details = string.Join("\r\n", remnants.Select(item => item.Label).ToArray())
        };
    }

    /// <summary>
    /// Merges into an earlier Remnant finding for the same App whose first remnant has the same
    /// Machine flag. Example: existing labels A and B, incoming B and C: only C is appended and
    /// Details is rebuilt. Labels compare case-insensitively, which also drops duplicates within
    /// the incoming finding; a finding with no remnants is dropped.
    /// </summary>
    internal static void MergeRemnantFinding(List<Finding> found, Finding finding)
    {
        if (finding.Remnants == null || finding.Remnants.Length == 0) { return; }
        bool machine = finding.Remnants[0].Machine;
        Finding existing = found.FirstOrDefault(item => item.Kind == FindingKind.Remnant && item.App == finding.App &&
            item.Remnants != null && item.Remnants.Length != 0 && item.Remnants[0].Machine == machine);
        if (existing == null) { found.Add(finding); return; }
        HashSet<string> labels = new HashSet<string>(existing.Remnants.Select(item => item.Label), StringComparer.OrdinalIgnoreCase);
        Remnant[] added = finding.Remnants.Where(item => labels.Add(item.Label)).ToArray();
        Remnant[] merged = existing.Remnants.Concat(added).ToArray();
        existing.Remnants = merged;
        existing.Details = string.Join("\r\n", merged.Select(item => item.Label).ToArray());
    }
}
