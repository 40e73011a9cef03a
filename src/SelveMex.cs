/*
 * Holds a fixed catalog of Windows tools and looks entries up by title, executable, service or
 * signature name. Each entry has display titles, exact executable names, wildcard patterns for
 * files, drivers and services, signature names and driver keywords, plus a tool family and a
 * verdict level. CleanupCatalog walks the entries in declaration order and returns the first
 * match, or null when nothing matches. Executable lookups first try an exact-name dictionary,
 * built once from every entry's file list, and only then fall back to the wildcard patterns. Every
 * comparison ignores case.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;

/// <summary>
/// DriverServiceApps leaves out CaptureDriver entries, so the family decides whether a tool is
/// treated there.
/// </summary>
enum ToolFamily { CaptureDriver, MemoryEditor, Debugger, DumpDriver, HideDriver, ProcessTool, PacketTool, TrafficProxy, Overlay, Bot, CheatSuite, MacroTool, PeripheralTool }
/// <summary>
/// Each entry carries one verdict, and the catalog uses all three values. Entries that omit the
/// argument get Warned from the constructor default.
/// </summary>
enum ShieldVerdict { Kicked, Warned, Noted }

/// <summary>
/// Describes one tool and never changes after construction. Every list arrives as one
/// pipe-separated string and is split with empty pieces dropped, so "" gives an empty array and
/// "a||b" gives two items.
/// </summary>
sealed class AppSpec {
    /// <summary>
    /// The titles array always starts with Name, so the primary name matches as a title even when
    /// no alternates are given.
    /// </summary>
    internal readonly string Name; private readonly string[] titles; internal readonly string[] Files; internal readonly bool Portable; internal readonly ToolFamily Family; internal readonly ShieldVerdict Verdict;
    /// <summary>
    /// Signature names also start with Name. DriverWords is only split and exposed here; nothing in
    /// this class reads it.
    /// </summary>
    private readonly Regex[] filePatterns; private readonly Regex[] driverPatterns; private readonly Regex[] servicePatterns; private readonly string[] signatures; internal readonly string[] DriverWords;
    /// <summary>
    /// A call that passes only a name, alternates and files gives a non-portable MacroTool entry
    /// with the Warned verdict and no wildcard patterns.
    /// </summary>
    internal AppSpec(string name, string alternates, string files, bool portable = false, ToolFamily family = ToolFamily.MacroTool, ShieldVerdict verdict = ShieldVerdict.Warned, string patterns = "", string drivers = "", string services = "", string signatureNames = "", string driverWords = "") {
        // With name "Tool" and alternates "Tool Pro", titles becomes {"Tool", "Tool Pro"}. With
        // alternates "", it becomes just {"Tool"}.
        Name = name; titles = (name + "|" + alternates).Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries); Files = files.Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries); Portable = portable; Family = family; Verdict = verdict;
        filePatterns = CompilePatterns(patterns); driverPatterns = CompilePatterns(drivers); servicePatterns = CompilePatterns(services);
        signatures = (name + "|" + signatureNames).Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries); DriverWords = driverWords.Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries);
    }
    /// <summary>
    /// This is true whenever at least one service pattern exists, even when the driver file list is
    /// empty.
    /// </summary>
    internal bool HasDriverService { get { return servicePatterns.Length != 0; } }
    /// <summary>
    /// Turns the simple wildcard syntax into anchored regular expressions. '*' becomes any run of
    /// characters, including none. '#' becomes exactly one digit. Every other character is escaped,
    /// so '.' stays literal. For example, "ab##.exe" matches "AB12.exe" but not "ab1.exe" or
    /// "ab123.exe", and "drv*" matches "drv" itself.
    /// </summary>
    private static Regex[] CompilePatterns(string list) {
        string[] parts = list.Split(new[]{'|'}, StringSplitOptions.RemoveEmptyEntries); Regex[] patterns = new Regex[parts.Length];
        for (int i = 0; i < parts.Length; i++) { StringBuilder regex = new StringBuilder("^"); foreach (char c in parts[i]) { if (c == '*') regex.Append(".*"); else if (c == '#') regex.Append("[0-9]"); else regex.Append(Regex.Escape(c.ToString())); } patterns[i] = new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
        return patterns;
    }
    /// <summary>
    /// A null or empty value never matches, and an empty pattern array always gives false.
    /// </summary>
    private static bool AnyMatch(Regex[] patterns, string value) { if (string.IsNullOrEmpty(value)) return false; foreach (Regex pattern in patterns) if (pattern.IsMatch(value)) return true; return false; }
    /// <summary>
    /// A title matches either exactly, or as a known title followed by a space and a version and
    /// architecture suffix.
    /// </summary>
    internal bool MatchesTitle(string value) {
        // Surrounding whitespace is ignored. A blank value is rejected before any title is
        // checked.
        if (string.IsNullOrWhiteSpace(value)) return false; string normalized = value.Trim();
        // After the title and space, the rest may hold an optional version (with or without a "v"
        // or "version" prefix, starting with a digit) and then an optional tag in parentheses. So
        // "Tool 2.1 (x64)", "Tool v3" and "Tool (Beta)" match title "Tool", but "Tool Helper" does
        // not. The unescaped dot in "32.bit" accepts any character there, so "32-bit" and "32 bit"
        // both pass.
        foreach (string title in titles) { if (normalized.Equals(title, StringComparison.OrdinalIgnoreCase)) return true; if (normalized.StartsWith(title + " ", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(normalized.Substring(title.Length).Trim(), @"^(?:(?:v(?:ersion)?\s*)?\d[0-9a-z.\-+]*\s*)?(?:\((?:32.bit|64.bit|x86|x64|OEM|Beta)\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true; }
        return false;
    }
    /// <summary>
    /// Expects a bare file name without a directory. The exact names are checked before the
    /// wildcard patterns.
    /// </summary>
    internal bool MatchesExecutable(string fileName) { foreach (string file in Files) if (string.Equals(file, fileName, StringComparison.OrdinalIgnoreCase)) return true; return AnyMatch(filePatterns, fileName); }
    /// <summary>
    /// Services match only by pattern, since there is no exact service list.
    /// </summary>
    internal bool MatchesService(string serviceName) { return AnyMatch(servicePatterns, serviceName); }
    /// <summary>
    /// Driver files also match only by pattern. An entry with no driver patterns therefore never
    /// matches here.
    /// </summary>
    internal bool MatchesDriverFile(string fileName) { return AnyMatch(driverPatterns, fileName); }
    /// <summary>
    /// Signature names match only exactly and ignore case. Wildcards are not expanded.
    /// </summary>
    internal bool MatchesSignature(string signatureName) { foreach (string name in signatures) if (string.Equals(name, signatureName, StringComparison.OrdinalIgnoreCase)) return true; return false; }
}

/// <summary>
/// Static lookup layer over the tool list. Every finder except the exact-executable path scans the
/// array in order and returns the first hit.
/// </summary>
static class CleanupCatalog {
    private const ToolFamily DBG = ToolFamily.Debugger, MEM = ToolFamily.MemoryEditor, DMP = ToolFamily.DumpDriver, HID = ToolFamily.HideDriver, PRC = ToolFamily.ProcessTool, NET = ToolFamily.PacketTool, CAP = ToolFamily.CaptureDriver, PRX = ToolFamily.TrafficProxy, OVR = ToolFamily.Overlay, BOT = ToolFamily.Bot, CHT = ToolFamily.CheatSuite, MAC = ToolFamily.MacroTool, PER = ToolFamily.PeripheralTool;
    private const ShieldVerdict KICK = ShieldVerdict.Kicked, WARN = ShieldVerdict.Warned, NOTE = ShieldVerdict.Noted;
    /// <summary>
    /// Order matters: when two entries' titles, patterns or signature names overlap, the earlier
    /// entry wins in every lookup that scans this array.
    /// </summary>
    private static readonly AppSpec[] Apps = new AppSpec[] {
        new AppSpec("WinPcap", "", "rpcapd.exe", false, ToolFamily.CaptureDriver, ShieldVerdict.Kicked, "", "npf.sys", "npf", "", "winpcap|npf"),
        new AppSpec("Npcap", "Npcap OEM", "", false, ToolFamily.CaptureDriver, ShieldVerdict.Kicked, "", "npcap.sys", "npcap|npcap_wifi", "", "npcap"),
        new AppSpec("Win10Pcap", "", "", false, ToolFamily.CaptureDriver, ShieldVerdict.Kicked, "", "win10pcap.sys", "win10pcap", "", "win10pcap"),
        new AppSpec("Cheat Engine", "", "cheatengine.exe|cheatengine-x86_64.exe|cheatengine-i386.exe", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked, "cheatengine*.exe", "dbk32.sys|dbk64.sys", "cedriver*", "Cheat Engine driver", "cheat engine|dbk32|dbk64"),
        new AppSpec("ArtMoney", "ArtMoney SE|ArtMoney PRO", "artmoney.exe|am739.exe", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked, "artmoney*.exe|am7##.exe|am8##.exe|am9##.exe"),
        new AppSpec("Squalr", "", "squalr.exe", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked),
        new AppSpec("TSearch", "", "", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked),
        new AppSpec("Memory Hacking Software", "L. Spiro's Memory Hacking Software", "", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked),
        new AppSpec("ReClass.NET", "ReClassEx", "reclass.net.exe", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked, "reclassex*.exe"),
        new AppSpec("Hex Workshop", "", "hworks32.exe|hworks64.exe", false, ToolFamily.MemoryEditor, ShieldVerdict.Kicked),
        new AppSpec("HxD", "HxD Hex Editor", "hxd.exe|hxd32.exe|hxd64.exe", true, ToolFamily.MemoryEditor, ShieldVerdict.Kicked),
        new AppSpec("Speed Gear", "", "speedgear.exe|speed gear.exe", true, ToolFamily.CheatSuite, ShieldVerdict.Kicked),
        new AppSpec("BlackBone", "BlackBone driver", "", false, ToolFamily.HideDriver, ShieldVerdict.Kicked, "", "blackbone*", "blackbone*", "BlackBone driver", "blackbone"),
        new AppSpec("TitanHide", "", "", true, ToolFamily.HideDriver, ShieldVerdict.Kicked, "titanhide*.exe", "titanhide.sys", "titanhide", "", "titanhide"),
        new AppSpec("KsDumper", "", "", true, ToolFamily.DumpDriver, ShieldVerdict.Kicked, "ksdumper*.exe", "ksdumper.sys", "ksdumper", "", "ksdumper"),
        new AppSpec("x64dbg", "x32dbg", "x64dbg.exe|x32dbg.exe|x96dbg.exe|x64dbg-unsigned.exe|x32dbg-unsigned.exe", true, ToolFamily.Debugger, ShieldVerdict.Kicked, "", "", "", "", "x64dbg|x32dbg"),
        new AppSpec("OllyDbg", "", "ollydbg.exe", true, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("Immunity Debugger", "", "immunitydebugger.exe", true, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("WinDbg", "WinDbg Preview", "windbg.exe|windbgx.exe|dbgx.shell.exe", false, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("IDA", "IDA Pro|IDA Free", "ida64.exe|idaq.exe|idaq64.exe|idat.exe|idat64.exe", false, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("Scylla", "", "scylla_x86.exe|scylla_x64.exe", true, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("API Monitor", "", "apimonitor-x86.exe|apimonitor-x64.exe", true, ToolFamily.Debugger, ShieldVerdict.Kicked),
        new AppSpec("Process Monitor", "Sysinternals Process Monitor", "procmon.exe|procmon64.exe|procmon64a.exe", true, ToolFamily.ProcessTool, ShieldVerdict.Kicked, "", "procmon2*", "procmon2*", "", "process monitor|sysinternals"),
        new AppSpec("Process Hacker", "Process Hacker 2", "processhacker.exe", true, ToolFamily.ProcessTool, ShieldVerdict.Kicked, "", "kprocesshacker*", "kprocesshacker*", "", "process hacker|kprocesshacker"),
        new AppSpec("System Informer", "", "systeminformer.exe", true, ToolFamily.ProcessTool, ShieldVerdict.Kicked, "", "ksysteminformer*|systeminformer.sys", "ksysteminformer*", "", "system informer"),
        new AppSpec("Process Explorer", "Sysinternals Process Explorer", "procexp.exe|procexp64.exe|procexp64a.exe", true, ToolFamily.ProcessTool, ShieldVerdict.Noted, "", "procexp*", "procexp*", "", "process explorer|sysinternals"),
        new AppSpec("Wireshark", "", "wireshark.exe|wireshark-gtk.exe|tshark.exe|dumpcap.exe|rawshark.exe", false, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("Ethereal", "", "ethereal.exe|tethereal.exe", false, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("SmartSniff", "", "smsniff.exe", true, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("RawCap", "", "rawcap.exe", true, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("CommView", "CommView for WiFi", "", false, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("WPE Pro", "Winsock Packet Editor", "wpe pro.exe|wpepro.exe", true, ToolFamily.PacketTool, ShieldVerdict.Kicked, "wpepro*.exe"),
        new AppSpec("rPE", "rEdoX Packet Editor", "", true, ToolFamily.PacketTool, ShieldVerdict.Kicked),
        new AppSpec("Fiddler", "Fiddler Classic|Fiddler Everywhere|Progress Telerik Fiddler", "fiddler.exe|fiddler everywhere.exe", false, ToolFamily.TrafficProxy, ShieldVerdict.Kicked),
        new AppSpec("Charles", "", "charles.exe", false, ToolFamily.TrafficProxy, ShieldVerdict.Kicked),
        new AppSpec("Burp Suite", "Burp Suite Community Edition|Burp Suite Professional", "burpsuitecommunity.exe|burpsuitepro.exe", false, ToolFamily.TrafficProxy, ShieldVerdict.Kicked, "burpsuite*.exe"),
        new AppSpec("mitmproxy", "", "mitmproxy.exe|mitmweb.exe|mitmdump.exe", false, ToolFamily.TrafficProxy, ShieldVerdict.Kicked),
        new AppSpec("Proxifier", "", "proxifier.exe", false, ToolFamily.TrafficProxy, ShieldVerdict.Warned, "", "proxifierdrv*", "proxifierdrv*", "", "proxifier|initex"),
        new AppSpec("RivaTuner", "RivaTuner Statistics Server", "rtss.exe", false, ToolFamily.Overlay, ShieldVerdict.Warned, "rtsshooksloader*.exe"),
        new AppSpec("AutoHotkey", "", "autohotkey.exe|autohotkey64.exe|autohotkey32.exe|autohotkeyu64.exe|autohotkeyu32.exe", true),
        new AppSpec("Macro Recorder", "Jitbit Macro Recorder", "macrorecorder.exe", true),
        new AppSpec("TinyTask", "", "tinytask.exe", true),
        new AppSpec("OP Auto Clicker", "GS Auto Clicker|Auto Clicker", "op autoclicker.exe|gs autoclicker.exe|autoclicker.exe|gs auto clicker.exe", true, ToolFamily.MacroTool, ShieldVerdict.Warned, "op auto clicker*.exe"),
        new AppSpec("UoPilot", "", "", true, ToolFamily.MacroTool, ShieldVerdict.Warned, "uopilot*.exe"),
        new AppSpec("Pulover's Macro Creator", "", "macrocreator.exe", true),
        new AppSpec("reWASD", "", "rewasd.exe", false, ToolFamily.PeripheralTool, ShieldVerdict.Warned, "rewasd*.exe", "rewasd*", "rewasd*", "", "rewasd"),
        new AppSpec("Logitech G HUB", "LGHUB", "lghub.exe|lghub_agent.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Logitech Gaming Software", "", "lcore.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Razer Synapse", "Razer Synapse 3|Razer Synapse 4", "razersynapse.exe|rzsynapse.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Corsair iCUE", "CORSAIR iCUE Software", "icue.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("SteelSeries GG", "SteelSeries Engine|SteelSeries Engine 3", "steelseriesgg.exe|steelseriesengine3.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("ROCCAT Swarm", "", "roccat_swarm.exe|roccat_swarm_monitor.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Bloody", "Bloody7|Bloody 7|A4Tech Bloody", "bloody7.exe|bloody.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Glorious CORE", "", "glorious core.exe|gloriouscore.exe", false, ToolFamily.PeripheralTool),
        new AppSpec("Fantech Software", "Fantech Gaming Mouse", "", false, ToolFamily.PeripheralTool),
        new AppSpec("Inphic Gaming Mouse", "Inphic Macro", "", false, ToolFamily.PeripheralTool),
        new AppSpec("4RTools", "TalesTools|NiflheimTools|4ViviTools", "4rtools.exe|talestools.exe|niflheimtools.exe|4vivi.exe", true, ToolFamily.Bot, ShieldVerdict.Kicked),
        new AppSpec("OpenKore", "", "openkore.exe|wxstart.exe|vxstart.exe", true, ToolFamily.Bot, ShieldVerdict.Kicked),
        new AppSpec("Skywalker Bot", "", "skywalker.exe|skywalkerbot.exe", true, ToolFamily.Bot, ShieldVerdict.Kicked),
        new AppSpec("Ragnabot", "", "ragnabot.exe", true, ToolFamily.Bot, ShieldVerdict.Kicked),
        new AppSpec("xMafia", "", "premium loader.exe", true, ToolFamily.CheatSuite, ShieldVerdict.Kicked, "xmafia*.exe"),
        new AppSpec("xEigen", "", "xeigen.exe", true, ToolFamily.CheatSuite, ShieldVerdict.Kicked),
        new AppSpec("CovidHacks", "", "", true, ToolFamily.CheatSuite, ShieldVerdict.Kicked, "covidhacks*.exe")
    };
    /// <summary>
    /// The index is keyed by file name and ignores case. Dictionary.Add throws on a repeated key,
    /// so a file name listed under two entries (even with different case) fails static
    /// initialization. The first use of the class then raises TypeInitializationException.
    /// </summary>
    private static Dictionary<string, AppSpec> MakeExeIndex() { var index = new Dictionary<string, AppSpec>(StringComparer.OrdinalIgnoreCase); foreach (var app in Apps) foreach (var file in app.Files) index.Add(file, app); return index; }
    /// <summary>
    /// Static initializers run in textual order, so Apps is already filled when this runs. If this
    /// field were placed above Apps, MakeExeIndex would see a null array.
    /// </summary>
    private static readonly Dictionary<string, AppSpec> Exes = MakeExeIndex();
    /// <summary>
    /// Returns the first entry whose titles accept the value under the rules in MatchesTitle, or
    /// null.
    /// </summary>
    internal static AppSpec ForTitle(string title) { foreach (AppSpec app in Apps) if (app.MatchesTitle(title)) return app; return null; }
    /// <summary>
    /// Path.GetFileName strips the directory before lookup. An exact listed name is found directly
    /// in the index. Otherwise every entry's patterns are tried in order; for example,
    /// "C:\tools\AB12.EXE" misses the index but matches the pattern "ab##.exe". A null path yields
    /// a null name, which the dictionary lookup rejects with ArgumentNullException.
    /// </summary>
    internal static AppSpec ForExecutable(string path) { string fileName = Path.GetFileName(path); AppSpec app; if (Exes.TryGetValue(fileName, out app)) return app; foreach (AppSpec candidate in Apps) if (candidate.MatchesExecutable(fileName)) return candidate; return null; }
    /// <summary>
    /// Only service patterns are consulted, so entries without any never match here.
    /// </summary>
    internal static AppSpec ForService(string serviceName) { foreach (AppSpec app in Apps) if (app.MatchesService(serviceName)) return app; return null; }
    /// <summary>
    /// Matches the entry's own name or one of its extra signature names exactly.
    /// </summary>
    internal static AppSpec ForSignatureName(string signatureName) { foreach (AppSpec app in Apps) if (app.MatchesSignature(signatureName)) return app; return null; }
    /// <summary>
    /// This is a lazy iterator, so the filter runs again each time the result is enumerated. It
    /// yields entries with service patterns in catalog order and skips CaptureDriver entries even
    /// when they have services.
    /// </summary>
    internal static IEnumerable<AppSpec> DriverServiceApps() { foreach (AppSpec app in Apps) if (app.HasDriverService && app.Family != ToolFamily.CaptureDriver) yield return app; }
    /// <summary>
    /// Returns the whole catalog in declaration order, with no filtering.
    /// </summary>
    internal static IEnumerable<AppSpec> AllApps() { return Apps; }
}
