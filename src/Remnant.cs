/*
 * Describes one leftover item found for an app (a folder, file, registry key or value, or
 * driver-store package) and builds its display text from the kind, hive and registry view.
 */
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

internal sealed class Remnant
{
    internal AppSpec App;
    internal RemnantKind Kind;
    internal string Path;
    internal RegistryHive Hive;
    internal RegistryView View;
    internal Finding Registration;
    internal string CaptureService;
    internal bool Machine;
    internal string ValueName;
    internal string ServiceName;
    internal bool VerifyDriver;

    /// <summary>
    /// Any hive other than LocalMachine prints as HKCU, so LocalMachine with Path "Software\X"
    /// gives "HKLM\Software\X".
    /// </summary>
    internal string RegistryPath { get { return (Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "\\" + Path; } }

    // " /reg:64" / " /reg:32" when the registration sits in the 64-bit or 32-bit registry view.
    internal string ViewFlag { get { return View == RegistryView.Registry64 ? " /reg:64" : " /reg:32"; } }

    internal string Label
    {
        get
        {
            // Any view other than Registry64 is labelled 32-bit, matching ViewFlag.
            string bits = View == RegistryView.Registry64 ? " (64-bit)" : " (32-bit)";
            if (Kind == RemnantKind.RegistryValue) return RegistryPath + " value \"" + ValueName + "\"" + bits;
            if (Kind == RemnantKind.Registry) return RegistryPath + bits;
            if (Kind == RemnantKind.DriverPackage) return "Windows Driver Store (" + Path + ")";
            // Folder and File kinds show the bare Path with no view suffix.
            return Path;
        }
    }
}

internal enum RemnantKind { Folder, File, Registry, RegistryValue, DriverPackage }
