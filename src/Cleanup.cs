/*
 * Finds traces of the programs known to CleanupCatalog on this PC and carries out the removal
 * steps for them. Those traces are uninstall entries, running or stored executables, capture
 * driver services and leftover remnants. Scan builds the finding list. InstalledApps reads
 * uninstall entries, RunningPrograms and ScanProgramFolders collect executables keyed by path,
 * RemnantCleanup and DebuggerCleanup add leftovers, and activity comes from processes and service
 * states. Before a remnant is removed, FindRemnantAgain rescans and matches it by value, and
 * WhyLeftInPlace or LeftInPlaceText turn a refusal into user-facing text. AppUninstaller and
 * MovePortable re-read registry and file state at action time rather than trusting the scanned
 * Finding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Cleanup {
    /// <summary>
    /// Relative path, under HKLM or HKCU, of the branch that holds one subkey per installed
    /// program. InstalledApps enumerates it and AppUninstaller reopens one entry by its key name.
    /// </summary>
    internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    // Windows path and registry matching is case-insensitive.
    private static readonly StringComparison Ignore = StringComparison.OrdinalIgnoreCase;
    /// <summary>
    /// Per-user folder under local application data. MovePortable takes a root like this and
    /// creates one new subfolder in it for each moved file.
    /// </summary>
    internal static readonly string BackupRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorlaVik", "Shield Cleanup", "Backups");

    /// <summary>
    /// Flag passed to SetDefaultDllDirectories by the static constructor.
    /// </summary>
    private const uint LoadLibrarySearchSystem32 = 0x800;

    /// <summary>
    /// Returns zero on success. On input, length is the buffer capacity in characters; on return it
    /// holds the length of the value.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetProductInfo(string product, string attribute, StringBuilder name, ref uint length);

    [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories", ExactSpelling = true, SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint directories);

    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);

    /// <summary>
    /// Returns an HRESULT, zero on success. The returned string is allocated by the shell and must
    /// be freed by the caller with FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    // Native libraries are loaded from System32 only; where that call is missing, the current
    // directory is at least removed from the search.
    static Cleanup() {
        try {
            SetDefaultDllDirectories(LoadLibrarySearchSystem32);
        } catch (EntryPointNotFoundException) {
            SetDllDirectory(string.Empty);
        }
    }

    /// <summary>
    /// Has no body. Calling it makes the runtime run the static constructor first if it has not run
    /// yet, so the DLL search restriction is in place afterwards.
    /// </summary>
    internal static void HardenDllSearch() {
    }

    // Downloads has no SpecialFolder value, so it is read as a known folder.
    internal static string DownloadsFolder() {
        Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        IntPtr pointer = IntPtr.Zero;
        try {
            // Any non-zero result falls through to the guess built from the user profile below.
            if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out pointer) == 0) {
                return Marshal.PtrToStringUni(pointer);
            }
        } finally {
            // Runs after PtrToStringUni has copied the text, on success or failure, whenever the
            // shell handed back a pointer.
            if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer);
        }
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile yields an empty string, which UserFolders then drops.
        return string.IsNullOrEmpty(profile) ? string.Empty : Path.Combine(profile, "Downloads");
    }

    internal static string[] UserFolders() {
        string[] folders = {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            DownloadsFolder()
        };
        // Unresolved folders come back empty and are removed. Duplicates are compared without
        // case, so a Documents folder redirected to the Desktop path appears once.
        return folders.Where(path => !string.IsNullOrEmpty(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    // A key that cannot be opened counts as absent.
    internal static RegistryKey TryOpenSubKey(RegistryKey parent, string name) {
        try {
            // A missing key also returns null, so callers only need a null test. The caller owns
            // and disposes the returned key.
            return parent.OpenSubKey(name);
        } catch (SecurityException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        } catch (IOException) {
            return null;
        }
    }

    /// <summary>
    /// Builds the complete finding list, sorted. Running processes are read first so their Finding
    /// objects, marked Running, hold the path key; the folder scan only adds paths not yet present.
    /// Remnants are found before program files are merged, so files inside a leftover folder can be
    /// folded into it. Capture drivers are added after that, so AddCaptureDriver sees the installed
    /// entries.
    /// </summary>
    internal static List<Finding> Scan(string extraFolder) {
        List<Finding> findings = InstalledApps().ToList();
        Dictionary<string, Finding> programFiles = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
        // Collects apps that have a matching process whose path could not be read. Their activity
        // becomes Unknown rather than Inactive.
        HashSet<AppSpec> unreadable = new HashSet<AppSpec>();
        HashSet<AppSpec> running = new HashSet<AppSpec>();
        foreach (Finding program in RunningPrograms(unreadable)) {
            programFiles[program.Path] = program;
            running.Add(program.App);
        }
        // 1400 is the number of folders each root may visit. The extra folder and each user folder
        // get their own budget.
        ScanProgramFolders(UserFolders(), extraFolder, 1400, programFiles);
        foreach (Finding finding in findings) {
            // Installed entries take Active from any running process of the same app, regardless
            // of path.
            finding.Activity = running.Contains(finding.App) ? FindingActivity.Active : UnseenActivity(finding.App, unreadable);
        }
        foreach (Finding program in programFiles.Values) {
            program.Activity = program.Running ? FindingActivity.Active : UnseenActivity(program.App, unreadable);
        }
        List<Remnant> remnants = RemnantCleanup.Find(findings, running, unreadable, extraFolder);
        // An uninstall entry that a remnant names as its Registration is dropped here. It is shown
        // through the grouped remnant finding instead.
        findings.RemoveAll(item => remnants.Any(remnant => remnant.Registration == item));
        // A program file inside a leftover folder of the same app is reported with that folder.
        findings.AddRange(programFiles.Values.Where(item =>
            !remnants.Any(remnant => remnant.App == item.App && remnant.Kind == RemnantKind.Folder && IsChild(item.Path, remnant.Path))));

        // Npcap may have several service names. Win10Pcap is checked under one.
        AddCaptureDriver(findings, "Npcap", RemnantCleanup.NpcapServiceNames);
        AddCaptureDriver(findings, "Win10Pcap", "win10pcap");
        // A Win10Pcap product registered with Windows Installer counts even without an uninstall entry.
        if (!findings.Any(item => item.App != null && item.App.Name == "Win10Pcap") && VendorRemoval.RegisteredWin10Product() != null) {
            findings.Add(new Finding { App = CleanupCatalog.ForTitle("Win10Pcap"), Name = "Win10Pcap",
                Kind = FindingKind.CaptureDriver, Details = "Windows Installer registration found." });
        }

        try {
            WinPcap.Scan capture = WinPcap.Inspect();
            AppSpec winpcapApp = CleanupCatalog.ForTitle("WinPcap");
            FindingActivity daemon;
            ServiceControllerStatus status;
            // capture.Status is parsed as a ServiceControllerStatus name. Text that is not a
            // status name leaves the daemon Inactive.
            daemon = Enum.TryParse(capture.Status, out status) ? ServiceActivity(status) : FindingActivity.Inactive;
            if (capture.AppListed) {
                foreach (Finding installed in findings.Where(item => item.Kind == FindingKind.Installed && item.App == winpcapApp)) {
                    // A running daemon makes the listed WinPcap entry Active. Otherwise the parsed
                    // service state is used.
                    installed.Activity = capture.DaemonRunning ? FindingActivity.Active : daemon;
                }
            }
            // A driver file or service with no uninstall entry becomes a LegacyDriver finding. Its
            // name says whether the driver is the official WinPcap one.
            if (!capture.AppListed && (capture.DriverPresent || capture.ServiceRegistered)) {
                findings.Add(new Finding {
                    App = winpcapApp,
                    Name = capture.OfficialDriver ? "WinPcap legacy driver" : "Legacy NPF capture driver",
                    Path = WinPcap.DriverPath, Kind = FindingKind.LegacyDriver,
                    CanRemoveDriver = capture.Removable,
                    Activity = daemon });
            }
        } catch (UnauthorizedAccessException) {
            // When the inspection is denied, a bare legacy-driver finding with no app and no
            // activity is still added, so the check shows an entry for the driver.
            findings.Add(new Finding { Name = "Legacy NPF capture driver", Path = WinPcap.DriverPath, Kind = FindingKind.LegacyDriver });
        } catch (SecurityException) {
            findings.Add(new Finding { Name = "Legacy NPF capture driver", Path = WinPcap.DriverPath, Kind = FindingKind.LegacyDriver });
        }

        // Each App and Machine pair becomes one Remnant finding whose Details lists the labels one
        // per line. For example, three leftovers of one app with the same Machine value become one
        // finding with three lines.
        findings.AddRange(remnants.GroupBy(item => new { item.App, item.Machine })
            .Select(group => new Finding {
                App = group.Key.App,
                Name = group.Key.App.Name,
                Kind = FindingKind.Remnant,
                Activity = FindingActivity.Inactive,
                Remnants = group.ToArray(),
                Details = string.Join("\r\n", group.Select(item => item.Label))}));

        // DebuggerCleanup appends its own findings to the list.
        DebuggerCleanup.AddFindings(findings, running, extraFolder);

        // Rows with the same Name are then ordered by their FindingKind value.
        return findings
            .OrderBy(item => item.Name)
            .ThenBy(item => item.Kind)
            .ToList();
    }

    /// <summary>
    /// Same rescan as the overload below, with the running and present sets discarded.
    /// </summary>
    internal static List<Remnant> FindRemnants(string extraFolder = null) {
        HashSet<AppSpec> ignored, ignored2;
        return FindRemnants(extraFolder, out ignored, out ignored2);
    }

    // Collects the remnants again together with the apps that are running and the apps that are present.
    internal static List<Remnant> FindRemnants(string extraFolder, out HashSet<AppSpec> running, out HashSet<AppSpec> present) {
        // Same collection steps as Scan, without the capture-driver and activity passes.
        HashSet<AppSpec> unreadable = new HashSet<AppSpec>();
        List<Finding> processes = RunningPrograms(unreadable);
        running = new HashSet<AppSpec>(processes.Select(item => item.App));
        List<Finding> apps = InstalledApps().ToList();
        List<Remnant> remnants = RemnantCleanup.Find(apps, running, unreadable, extraFolder);
        Dictionary<string, Finding> programFiles = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
        foreach (Finding process in processes) programFiles[process.Path] = process;
        ScanProgramFolders(UserFolders(), extraFolder, 1400, programFiles);
        apps.RemoveAll(item => remnants.Any(remnant => remnant.Registration == item));
        List<Finding> findings = apps.Concat(programFiles.Values.Where(item =>
            !remnants.Any(remnant => remnant.App == item.App && remnant.Kind == RemnantKind.Folder && IsChild(item.Path, remnant.Path)))).ToList();
        // present starts from the running apps and adds every app with an installed entry or
        // program file left after the folding above.
        present = new HashSet<AppSpec>(running);
        foreach (Finding finding in findings) {
            if (finding.App != null) present.Add(finding.App);
        }
        DebuggerCleanup.AddFindings(findings, running, extraFolder);
        // Remnants reported inside DebuggerCleanup findings are appended unless an equal one
        // (SameRemnant) is already listed, so a remnant found both ways appears once.
        foreach (Finding finding in findings) {
            if (finding.Kind != FindingKind.Remnant || finding.Remnants == null) continue;
            foreach (Remnant item in finding.Remnants) {
                if (!remnants.Any(known => SameRemnant(known, item))) remnants.Add(item);
            }
        }
        return remnants;
    }

    // Remnants are compared by value, not by reference.
    internal static bool SameRemnant(Remnant one, Remnant other) {
        // Path is not compared, so a remnant whose label is unchanged still matches after a
        // rescan.
        return one.App == other.App && one.Machine == other.Machine && one.Kind == other.Kind
            && string.Equals(one.Label, other.Label, StringComparison.OrdinalIgnoreCase);
    }

    // A remnant is located again by label before anything is removed. When it cannot be found,
    // the exception carries the reason it is left in place.
    internal static Remnant FindRemnantAgain(AppSpec app, Remnant target, string extraFolder) {
        HashSet<AppSpec> running, present;
        Remnant found = FindRemnants(extraFolder, out running, out present)
            .FirstOrDefault(item => item.App == app && SameRemnant(item, target));
        if (found != null) return found;
        ServiceState? service = null;
        // Only a remnant that names a service has that service probed. Its state can override
        // every other reason in WhyLeftInPlace.
        if (target.ServiceName != null) service = DebuggerCleanup.ProbeService(target.ServiceName);
        throw new IOException(WhyLeftInPlace(target, service, running.Contains(target.App), present.Contains(target.App), StillThere(target)));
    }

    // The service state is reported first, then a running app, then whether the item is still there.
    internal static string WhyLeftInPlace(Remnant target, ServiceState? service, bool running, bool present, bool stillThere) {
        string app = target.App == null ? "The program" : target.App.Name;
        // A null reason from ServiceLeftInPlaceReason means the service state explains nothing,
        // and the checks go on.
        string trouble = service.HasValue ? DebuggerCleanup.ServiceLeftInPlaceReason(service.Value) : null;
        if (trouble != null) return trouble;
        if (running) return app + " is running. Close it, then check this PC again. Left in place.";
        // Gone is tested before present, so an app still installed whose leftover has vanished
        // gets the already-gone text.
        if (!stillThere) return "It is already gone. Nothing to remove.";
        if (present) return app + " is still on this PC. Uninstall it first; that removes this too. Left in place.";
        // Reached when the item still exists and its app is neither running nor present, yet the
        // rescan did not list it.
        return "It changed since the check. Check this PC again. Left in place.";
    }

    private static bool StillThere(Remnant target) {
        try {
            // A Registry remnant only needs its key to open. A RegistryValue remnant also needs
            // the named value.
            if (target.Kind == RemnantKind.Registry || target.Kind == RemnantKind.RegistryValue) {
                // Opened in the remnant's own view, so 32-bit and 64-bit entries are checked where
                // they were found.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(target.Hive, target.View))
                using (RegistryKey key = hive.OpenSubKey(target.Path)) {
                    return key != null && (target.Kind == RemnantKind.Registry || key.GetValue(target.ValueName) != null);
                }
            }
            // A Folder is checked as a directory; every other kind is checked as a file.
            return target.Kind == RemnantKind.Folder ? Directory.Exists(target.Path) : File.Exists(target.Path);
        } catch (SecurityException) {
            // Not provably gone is still there: report it rather than calling it done.
            return true;
        } catch (UnauthorizedAccessException) {
            return true;
        } catch (IOException) {
            return true;
        }
    }

    // A file lock is recognised by its error code, not by the localized message.
    internal static string LeftInPlaceText(Exception error) {
        if (error is UnauthorizedAccessException || error is SecurityException) {
            return "Windows refused access: removing it needs administrator rights. Use Check as administrator, then try again. Left in place.";
        }
        IOException io = error as IOException;
        // File-not-found and folder-not-found errors fall through to their own message.
        if (io != null && !(io is FileNotFoundException) && !(io is DirectoryNotFoundException)) {
            // The low 16 bits of HResult carry the Win32 error code. For example, 0x80070020 masks
            // to 0x20, a sharing violation.
            int code = io.HResult & 0xFFFF;
            if (code == 0x20 || code == 0x21) { // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
                return "Another program is using it. Close that program, then try again. Left in place.";
            }
        }
        // Any other error is shown with its own message unchanged.
        return error.Message;
    }

    // Capture drivers are shared between the capture products, so any other installed, registered
    // or driver-holding product counts.
    internal static bool OtherCaptureProductPresent(AppSpec except) {
        // InstalledApps only yields catalog apps, so item.App is never null here.
        if (InstalledApps().Any(item => item.App != except && VendorRemoval.IsCaptureProduct(item.App.Name))) return true;
        // A Win10Pcap Windows Installer registration counts for every product except Win10Pcap
        // itself.
        if (except.Name != "Win10Pcap" && VendorRemoval.RegisteredWin10Product() != null) return true;
        // The WinPcap driver file counts for every product except WinPcap.
        if (except.Name != "WinPcap" && File.Exists(WinPcap.DriverPath)) return true;
        return new[] { "Npcap", "WinPcap", "Win10Pcap" }.Any(name =>
            name != except.Name && RemnantCleanup.HasRegisteredCaptureDriver(name));
    }

    /// <summary>
    /// Reports a product's capture driver services. If the product has an installed entry, the
    /// services only feed that entry's activity. Otherwise each service that is running, or has a
    /// service key that is not an Npcap stub, becomes its own CaptureDriver finding with an image
    /// path resolved to a full path.
    /// </summary>
    private static void AddCaptureDriver(List<Finding> findings, string productName, params string[] services) {
        AppSpec product = CleanupCatalog.ForTitle(productName);
        Finding[] products = findings.Where(item => item.App == product && item.Kind == FindingKind.Installed).ToArray();
        List<FindingActivity> states = new List<FindingActivity>();
        foreach (string service in services) {
            // key is null when the service key is missing or cannot be opened. A using block
            // accepts null.
            using (RegistryKey key = TryOpenSubKey(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + service)) {
            FindingActivity activity;
            bool missing;
            activity = ReadServiceActivity(service, out missing);
            // With an installed entry, no separate driver row is added. The state only counts
            // toward CombineDriverActivity.
            if (products.Length != 0) {
                states.Add(activity);
                continue;
            }
            // Without a service key only a running driver is reported; an Npcap service stub is skipped.
            if (key == null ? activity != FindingActivity.Active
                : productName == "Npcap" && RemnantCleanup.IsNpcapServiceStub(key, missing)) continue;
            string image = key == null ? string.Empty : ReadText(key, "ImagePath");
            // Strips the NT prefix, so \??\C:\x.sys becomes C:\x.sys.
            if (image.StartsWith(@"\??\", Ignore)) image = image.Substring(4);
            if (image.StartsWith(@"\SystemRoot\", Ignore)) {
                // \SystemRoot\System32\drivers\x.sys becomes x.sys under the Windows folder's
                // System32\drivers.
                image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), image.Substring(@"\SystemRoot\".Length));
            } else if (image.StartsWith("System32\\", Ignore)) {
                // A bare System32\ path is taken as relative to the Windows folder.
                image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), image);
            }
            findings.Add(new Finding {
                App = product, Name = productName + " driver", Path = image,
                Kind = FindingKind.CaptureDriver, Activity = activity,
                Details = "Windows service: " + service + "\r\nRemoval: " + VendorRemoval.RecoveryPage(productName)
            });
            }
        }
        // Runs after the loop so each installed entry gets the combined state of all the product's
        // services.
        foreach (Finding installed in products) installed.Activity = CombineDriverActivity(states);
    }

    // One running driver makes the product active; all stopped is inactive; anything else is unknown.
    internal static FindingActivity CombineDriverActivity(IList<FindingActivity> states) {
        if (states.Contains(FindingActivity.Active)) return FindingActivity.Active;
        // Examples: Inactive and Unknown together give Unknown; an empty list gives Unknown; two
        // Inactive give Inactive.
        return states.Count != 0 && states.All(state => state == FindingActivity.Inactive)
            ? FindingActivity.Inactive : FindingActivity.Unknown;
    }

    /// <summary>
    /// Reading Status throws for a missing or unreadable service. Both exception types go to
    /// ServiceQueryFailure, which sets missing.
    /// </summary>
    internal static FindingActivity ReadServiceActivity(string service, out bool missing) {
        missing = false;
        using (ServiceController controller = new ServiceController(service)) {
            try { return ServiceActivity(controller.Status); }
            catch (InvalidOperationException error) { return ServiceQueryFailure(error, out missing); }
            catch (Win32Exception error) { return ServiceQueryFailure(error, out missing); }
        }
    }

    // Error 1060 (no such service) may arrive directly or wrapped in the exception.
    internal static FindingActivity ServiceQueryFailure(Exception error, out bool missing) {
        Win32Exception win32 = error as Win32Exception ?? error.InnerException as Win32Exception;
        missing = win32 != null && win32.NativeErrorCode == 1060;
        // A missing service counts as stopped. Any other failure is Unknown.
        if (missing) return FindingActivity.Inactive;
        return FindingActivity.Unknown;
    }

    internal static FindingActivity ServiceActivity(ServiceControllerStatus status) {
        // Paused counts as Active along with Running. Start, stop and other pending states fall to
        // Unknown.
        if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.Paused) {
            return FindingActivity.Active;
        }
        if (status == ServiceControllerStatus.Stopped) return FindingActivity.Inactive;
        return FindingActivity.Unknown;
    }

    // An app not seen running is inactive only if it has known files and none of its processes was unreadable.
    private static FindingActivity UnseenActivity(AppSpec app, HashSet<AppSpec> unreadable) {
        // Without known files, not seeing a process proves nothing, so the result is Unknown.
        if (app.Files.Length != 0 && !unreadable.Contains(app)) return FindingActivity.Inactive;
        return FindingActivity.Unknown;
    }

    // Uninstall entries of both hives and every registry view.
    internal static IEnumerable<Finding> InstalledApps() {
        // Dedup key: hive, subkey name and title. An entry with the same name and title in both
        // views of one hive is yielded once, from the first view (the 64-bit view on 64-bit
        // Windows). The same entry in HKLM and HKCU yields two.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        RegistryView[] views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };
        // The method is lazy: the registry is read while the caller enumerates. Scan and
        // FindRemnants turn it into a list at once.
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
          foreach (RegistryView view in views) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey branch = TryOpenSubKey(root, UninstallKey)) {
                if (branch == null) continue;
                foreach (string name in branch.GetSubKeyNames()) {
                    using (RegistryKey entry = TryOpenSubKey(branch, name)) {
                        // Entries with SystemComponent set to 1 are skipped.
                        if (entry == null || Equals(entry.GetValue("SystemComponent"), 1)) continue;
                        string title = ReadText(entry, "DisplayName");
                        // Only titles the catalog recognises produce a finding.
                        AppSpec app = CleanupCatalog.ForTitle(title);
                        if (app == null || !seen.Add(hive + "|" + name + "|" + title)) continue;
                        string folder = ReadText(entry, "InstallLocation");
                        // Without InstallLocation, Path holds the uninstaller executable parsed
                        // from UninstallString, or empty.
                        if (string.IsNullOrEmpty(folder)) folder = InstallerPath(ReadText(entry, "UninstallString"));
                        yield return new Finding {
                            App = app, Name = title, Kind = FindingKind.Installed,
                            Path = folder, Hive = hive, View = view, Key = name
                        };
                    }
                }
            }
          }
        }
    }

    internal static string ReadText(RegistryKey entry, string name) {
        // Missing and non-string values, such as DWORDs, read as empty. The result is trimmed.
        return ((entry.GetValue(name) as string) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Matches each process by its name plus .exe against the catalog, then reads the path of its
    /// main module. MovePortable passes no set, so nothing is recorded for it.
    /// </summary>
    private static List<Finding> RunningPrograms(HashSet<AppSpec> unreadable = null) {
        List<Finding> findings = new List<Finding>();
        foreach (Process process in Process.GetProcesses()) {
            using (process) {
                AppSpec app = null;
                bool read = false;
                try {
                    app = CleanupCatalog.ForExecutable(process.ProcessName + ".exe");
                    // The continue still runs the finally block. With app null, nothing is
                    // recorded.
                    if (app == null) continue;
                    string path = process.MainModule.FileName;
                    Finding finding = ProgramFile(app, path);
                    finding.Running = true;
                    findings.Add(finding);
                    read = true;
                } catch (Win32Exception) { // the operating system denied this one (system, other session)
                } catch (InvalidOperationException) { // the process exited while it was being inspected
                } catch (NotSupportedException) { // 64-bit process from a 32-bit host
                } finally {
                    // A matching process that could not be read is remembered for its app.
                    if (unreadable != null && app != null && !read) unreadable.Add(app);
                }
            }
        }
        return findings;
    }

    private static Finding ProgramFile(AppSpec app, string path) {
        // CanMove is computed against the user folders at scan time. MovePortable checks it again
        // before moving.
        return new Finding { App = app, Name = app.Name, Path = path, Kind = FindingKind.ProgramFile,
            CanMove = IsPortableFile(app, path, UserFolders()) };
    }

    /// <summary>
    /// The extra folder is scanned first with its own budget. Default folders equal to it, ignoring
    /// case, are skipped so it is not scanned twice.
    /// </summary>
    internal static void ScanProgramFolders(IEnumerable<string> defaultFolders, string extraFolder, int limitPerRoot,
        Dictionary<string, Finding> files) {
        int remaining = limitPerRoot;
        // Depth 2 covers the root, its subfolders and their subfolders. Folders at depth 0 are
        // read for files but not descended.
        ScanFolder(extraFolder, 2, ref remaining, files);
        foreach (string folder in defaultFolders) {
            if (!string.Equals(folder, extraFolder, Ignore)) {
                remaining = limitPerRoot;
                ScanFolder(folder, 2, ref remaining, files);
            }
        }
    }

    private static void ScanFolder(string directory, int depth, ref int remaining, Dictionary<string, Finding> files) {
        if (string.IsNullOrEmpty(directory) || remaining <= 0 || !Directory.Exists(directory)) return;
        // Each visited folder costs one unit before the reparse check, so a skipped junction still
        // uses budget. With a limit of 1400, no root visits more than 1400 folders.
        remaining--;
        try {
            // Junctions and other reparse points are not followed.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string path in Directory.EnumerateFiles(directory, "*.exe")) {
                AppSpec app = CleanupCatalog.ForExecutable(path);
                // The first Finding for a path is kept, so a running process found earlier is not
                // replaced.
                if (app != null && !files.ContainsKey(path)) files.Add(path, ProgramFile(app, path));
            }
            if (depth == 0) return;
            foreach (string folder in Directory.EnumerateDirectories(directory)) {
                if (remaining <= 0) break;
                ScanFolder(folder, depth - 1, ref remaining, files);
            }
        } catch (IOException) { // the folder may vanish between enumeration and read
        } catch (UnauthorizedAccessException) { // permissions changed since the folder list was built
        }
    }

    internal static string InstallerPath(string command) {
        if (string.IsNullOrWhiteSpace(command)) return string.Empty;
        command = command.Trim();
        Match quoted = Regex.Match(command, @"^(?:""([^""]+\.exe)""|([^""]+?\.exe))(?:\s*(/S))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!quoted.Success) return string.Empty;
        return quoted.Groups[1].Success ? quoted.Groups[1].Value : quoted.Groups[2].Value;
    }

    internal static bool IsChild(string path, string root) {
        if (!IsLocalPath(path) || !IsLocalPath(root)) return false;
        // The root gets exactly one trailing backslash, so C:\App does not contain C:\AppData\x,
        // and a path equal to the root is not its child.
        return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + @"\", Ignore);
    }

    internal static bool IsLocalPath(string path) {
        // Requires a drive letter, a colon and a backslash, and no further colon. This rules out
        // UNC paths, relative paths and alternate data stream names such as file.exe:stream.
        return !string.IsNullOrEmpty(path) && Regex.IsMatch(path, @"^[A-Za-z]:\\") && path.IndexOf(':', 2) == -1;
    }

    internal static bool HasPlainPath(string path) {
        if (!IsLocalPath(path) || !File.Exists(path)) return false;
        // Walks from the file up to the drive root, where GetDirectoryName returns null. Any
        // reparse point on the way, the file included, rejects the path.
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current)) {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    internal static bool IsPortableFile(AppSpec app, string path, string[] userFolders) {
        // The catalog must mark the app portable, and the file name must still map to the same
        // app.
        if (!app.Portable || CleanupCatalog.ForExecutable(path) != app) return false;
        // The file must lie below a user folder with no reparse point on its path. IO or access
        // errors count as not portable.
        try { return userFolders.Any(root => IsChild(path, root)) && HasPlainPath(path); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // An installed product's own uninstaller, taken only from HKLM under a known Program Files root,
    // where a standard user cannot replace it. Everything else stays a manual step: an HKCU value
    // can point anywhere a standard user can write.
    private static bool IsMachineUninstaller(Finding finding, string path, string installFolder) {
        if (finding.Hive != RegistryHive.LocalMachine || !HasPlainPath(path)) return false;
        // Accepts names such as uninstall.exe, uninstaller.exe or unins000.exe.
        if (!Regex.IsMatch(Path.GetFileName(path),
                @"^(?:uninstall|uninstaller|unins\d{3})\.exe$", RegexOptions.IgnoreCase)) return false;
        string folder = Path.GetDirectoryName(path);
        string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        if (!roots.Any(root => IsChild(folder, root))) return false;
        // Without InstallLocation, the uninstaller's folder name must match the app title. With
        // it, the uninstaller must lie inside that location.
        return string.IsNullOrEmpty(installFolder) ? finding.App.MatchesTitle(Path.GetFileName(folder)) : IsChild(path, installFolder);
    }

    /// <summary>
    /// Re-reads the entry the finding names and builds a shell launch for its uninstaller. Returns
    /// null when neither a Windows Installer product nor an accepted uninstaller path is found.
    /// </summary>
    internal static ProcessStartInfo AppUninstaller(Finding finding) {
        using (RegistryKey root = RegistryKey.OpenBaseKey(finding.Hive, finding.View))
        using (RegistryKey entry = TryOpenSubKey(root, Cleanup.UninstallKey + @"\" + finding.Key)) {
            // Throws when the entry is gone or its DisplayName no longer maps to the same app.
            if (entry == null || CleanupCatalog.ForTitle(ReadText(entry, "DisplayName")) != finding.App) {
                throw new InvalidOperationException("This installation changed. Check again.");
            }
            Guid msiCode;
            // The Windows Installer route needs WindowsInstaller set to 1 and a key name that is a
            // braced GUID.
            if (Equals(entry.GetValue("WindowsInstaller"), 1) && Guid.TryParseExact(finding.Key, "B", out msiCode)) {
                StringBuilder name = new StringBuilder(512);
                // Capacity is in characters, matching what MsiGetProductInfoW expects.
                uint length = (uint)name.Capacity;
                // The product must still be registered with Windows Installer under a matching name.
                if (GetProductInfo(msiCode.ToString("B"), "InstalledProductName", name, ref length) != 0 ||
                    CleanupCatalog.ForTitle(name.ToString()) != finding.App) return null;
                // msiexec is taken from the system directory, with /x and the braced product code.
                return new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x " + msiCode.ToString("B")) {
                    UseShellExecute = true
                };
            }
            string command = ReadText(entry, "UninstallString");
            string installFolder = ReadText(entry, "InstallLocation");
            string path = InstallerPath(command);
            if (!IsMachineUninstaller(finding, path, installFolder)) return null;
            // The working directory is the uninstaller's own folder.
            return new ProcessStartInfo(Path.GetFullPath(path)) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            };
        }
    }

    /// <summary>
    /// Finds processes by the file's base name, confirms the exact path, and asks each one to close
    /// its main window. Returns true if any accepted the request. It does not wait for them to
    /// exit.
    /// </summary>
    internal static bool RequestClose(Finding finding) {
        bool requested = false;
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(finding.Path))) {
            using (process) {
                try {
                    if (string.Equals(process.MainModule.FileName, finding.Path, Ignore)) {
                        // The call is placed before requested so that every matching process is
                        // asked, even after one has already accepted.
                        requested = process.CloseMainWindow() || requested;
                    }
                } catch (Win32Exception) { // the operating system denied this one (system, other session)
                } catch (InvalidOperationException) { // the process exited while it was being inspected
                }
            }
        }
        return requested;
    }

    internal static string MovePortable(Finding finding, string[] userFolders, string backupRoot) {
        // Both checks are repeated at move time. RunningPrograms compares the running path to the
        // finding's path, ignoring case.
        if (!IsPortableFile(finding.App, finding.Path, userFolders) ||
            RunningPrograms().Any(row => string.Equals(row.Path, finding.Path, Ignore))) {
            throw new InvalidOperationException("The program is running or its file changed. Close it and check again.");
        }
        // The N format gives 32 hex digits, so each move gets its own new folder.
        string folder = Path.Combine(backupRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string destination = Path.Combine(folder, Path.GetFileName(finding.Path) + ".backup");
        // The note is written before the move, so a failed move leaves a folder that holds only
        // the note.
        File.WriteAllText(Path.Combine(folder, "Restore.txt"), "Original path:\r\n" + finding.Path + "\r\n\r\nTo restore, move the backup to that folder and remove the .backup suffix.");
        // The destination lies in the freshly created folder, so no existing file stands in the
        // way.
        File.Move(finding.Path, destination);
        return folder;
    }
}
