/*
 * Holds one result row: which app, what kind of trace, where it lives and its state. Status turns
 * Kind, together with Activity, CanRemoveDriver or CanMove, into the row's label.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

internal sealed class Finding
{
    internal AppSpec App;
    internal FindingKind Kind;
    internal string Name;
    internal string Path;
    internal string Key;
    internal string Details;
    internal RegistryHive Hive;
    internal RegistryView View;
    internal bool Running;
    internal bool CanMove;
    internal bool CanRemoveDriver;
    internal bool RestartNeeded;
    internal FindingActivity Activity;
    internal Remnant[] Remnants;

    /// <summary>
    /// Checks Kind first; ProgramFile, and any kind not tested above, falls through to the CanMove
    /// test, so Running plays no part in the label.
    /// </summary>
    internal string Status
    {
        get
        {
            if (Kind == FindingKind.Installed) { return "Installed app"; }
            if (Kind == FindingKind.Remnant) { return "Uninstall leftovers"; }
            if (Kind == FindingKind.DebuggerDriver)
            {
                return Activity == FindingActivity.Active ? "Driver loaded (restart needed)" : "Driver service registered";
            }
            if (Kind == FindingKind.LegacyDriver || Kind == FindingKind.CaptureDriver) { return CanRemoveDriver ? "Verified driver" : "Driver needs review"; }
            return CanMove ? "Portable program" : "Program file";
        }
    }
}

// The order is the sort order of a product's rows: install, program file, drivers, then leftovers.
internal enum FindingKind { Installed, ProgramFile, CaptureDriver, LegacyDriver, DebuggerDriver, Remnant }

internal enum FindingActivity { Active, Inactive, Unknown }
