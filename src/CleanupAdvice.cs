/*
 * Turns a scan finding into user-facing cleanup advice made of a headline, a three-part problem
 * text, numbered steps, an optional button label and a severity. For asks BuildSteps for the
 * kind-specific steps and the label, then appends the restart and log-in steps and numbers them
 * all. The problem text joins WhatItIs (by tool family), WhyBlocked (by verdict) and WhyStillSeen
 * (by finding kind). A finding with no App uses its own Name, is described as a capture driver and
 * gets the strongest blocking text.
 */
using System.Collections.Generic;

/// <summary>
/// Result of CleanupAdvice.For; Steps already carry their "1. " style prefixes, and Action is null
/// when no button should be offered.
/// </summary>
internal sealed class Advice {
    internal string Headline;
    internal string Problem;
    internal string[] Steps;
    internal string Action;
    internal AdviceSeverity Severity;
    internal bool RestartNeeded;
}

internal static class CleanupAdvice {
    /// <summary>
    /// Returns null for a null finding, so callers must handle a missing advice.
    /// </summary>
    internal static Advice For(Finding finding) {
        if (finding == null) {
            return null;
        }
        AppSpec app = finding.App;
        // The app spec's name wins over the finding's own name whenever a spec is attached.
        string name = app == null ? finding.Name : app.Name;
        List<string> steps = new List<string>();
        // BuildSteps runs first so the restart and log-in steps always come last in the list.
        string actionLabel = BuildSteps(finding, name, steps);

        if (finding.RestartNeeded) {
            steps.Add("Restart Windows: the driver stays loaded until then, and the Shield keeps seeing it.");
        }
        steps.Add("Start SyphonPC again and log in.");
        // Numbering happens after every step is in place, so the restart step is counted too: an
        // installed, inactive finding needing a restart gets "1. Uninstall…", "2. Run Check…", "3.
        // Restart…", "4. Start…".
        for (int i = 0; i < steps.Count; i++) {
            steps[i] = (i + 1) + ". " + steps[i];
        }
        return new Advice {
            Headline = "DETECTED: " + name,
            Problem = WhatItIs(app, name) + " " + WhyBlocked(app) + " "
                + WhyStillSeen(finding, name),
            Steps = steps.ToArray(),
            Action = actionLabel,
            RestartNeeded = finding.RestartNeeded,
            Severity = Severity(finding)
        };
    }

    // Adds the steps for the finding and returns the button label (null when
    // there is nothing to do from here).
    private static string BuildSteps(Finding finding, string name, List<string> steps) {
        // The default branch covers every kind not listed above and treats it as a driver finding.
        switch (finding.Kind) {
            case FindingKind.Installed:
                // Only an active installed finding gets the extra "close first" step; the label is
                // "Uninstall" either way.
                if (finding.Activity == FindingActivity.Active) {
                    steps.Add("Close " + name + " first.");
                }
                steps.Add("Uninstall " + name + ": the button below starts its own uninstaller.");
                steps.Add("Run Check this PC again: an uninstall can leave drivers or files behind, and they are listed here.");
                return "Uninstall";
            case FindingKind.Remnant:
                steps.Add("Press the button to review each leftover; nothing is removed without your confirmation.");
                steps.Add("Confirm the removal: every item is moved to a backup with restore notes first.");
                return "Remove leftovers";
            case FindingKind.ProgramFile:
                // A running program takes priority over CanMove, so the label is "Close" even when
                // the file could also be moved.
                if (finding.Running) {
                    steps.Add("Close " + name + ": the button asks the program to close itself.");
                    steps.Add("Then uninstall it or move its folder away, and check this PC again.");
                    return "Close";
                }
                if (finding.CanMove) {
                    steps.Add("Move the program file to a restorable backup with the button below.");
                    return "Move away";
                }
                // With nothing running and nothing movable, only manual steps are given and no
                // button is shown.
                steps.Add("Uninstall " + name + " from Windows Settings > Apps, or move its folder off this PC yourself.");
                return null;
            case FindingKind.DebuggerDriver:
                // A debugger driver never gets a button; when it is not active the advice is to
                // rerun the check with administrator rights.
                if (finding.Activity == FindingActivity.Active) {
                    steps.Add("Uninstall or remove " + name + " if any of it is still on this PC (the list above shows what was found).");
                } else {
                    steps.Add("Run Check this PC as administrator so the driver service can be verified and cleaned up.");
                }
                return null;
            default:
                // The "Remove driver" button is offered only when the finding says the driver can
                // be removed from here.
                if (finding.CanRemoveDriver) {
                    steps.Add("Remove the driver with the button below.");
                    return "Remove driver";
                }
                steps.Add("Remove the driver with its own uninstaller, or reinstall the program once and uninstall it cleanly.");
                return null;
        }
    }

    private static string WhatItIs(AppSpec app, string name) {
        if (app == null) {
            return name + " is a capture driver the Syphon Shield detects.";
        }
        // Any family not listed below falls to the device-software text.
        switch (app.Family) {
            case ToolFamily.Debugger:
                return name + " is a debugger: a program for taking other programs apart while they run.";
            case ToolFamily.MemoryEditor:
                return name + " is a memory editor: it can read and change what a running game holds in memory.";
            case ToolFamily.DumpDriver:
                return name + " installs a kernel driver that copies a running program's memory out.";
            case ToolFamily.HideDriver:
                return name + " is a kernel driver made to hide tampering tools from anti-cheat checks.";
            case ToolFamily.ProcessTool:
                return name + " is a system tool whose kernel driver can watch and control other programs.";
            case ToolFamily.PacketTool:
                return name + " is a network capture tool: it can record or change the game's traffic.";
            case ToolFamily.CaptureDriver:
                return name + " is a packet capture driver: it lets other programs record network traffic.";
            case ToolFamily.TrafficProxy:
                return name + " reroutes or rewrites other programs' network traffic.";
            case ToolFamily.Overlay:
                return name + " hooks itself into running games to draw over them.";
            case ToolFamily.Bot:
                return name + " is a game bot: it plays the game for you.";
            case ToolFamily.CheatSuite:
                return name + " is a cheat program.";
            case ToolFamily.MacroTool:
                return name + " is a macro tool: it can press keys and click for you.";
            default:
                return name + " is device software with macro features.";
        }
    }

    private static string WhyBlocked(AppSpec app) {
        // A missing spec is handled like a kicked verdict; any verdict other than Kicked or Warned
        // gets the report-only text.
        if (app == null || app.Verdict == ShieldVerdict.Kicked) {
            return "The Syphon Shield does not let the game run beside it and disconnects you while it is found.";
        }
        if (app.Verdict == ShieldVerdict.Warned) {
            return "The Syphon Shield warns about it and may stop the game while it is found.";
        }
        return "The Syphon Shield only notes it in its report; no action is forced.";
    }

    private static string WhyStillSeen(Finding finding, string name) {
        switch (finding.Kind) {
            case FindingKind.Installed:
                return "It is installed on this PC.";
            case FindingKind.Remnant:
                return "An uninstall often leaves services, files or registry entries behind, and the Shield still finds those - that is why it keeps reporting " + name + " after you removed it.";
            case FindingKind.ProgramFile:
                return finding.Running
                    ? "It is running right now."
                    : "Its program file is still in a folder the Shield scans, so it is found even without an installation.";
            case FindingKind.DebuggerDriver:
                // The inactive text blames a still-registered service; the active text explains
                // that a loaded driver stays until restart.
                if (finding.Activity != FindingActivity.Active) {
                    return "Its driver service is still registered with Windows, so the Shield can still find " + name + " after an uninstall.";
                }
                return "Its driver is loaded right now. Windows keeps a loaded driver in memory until the PC restarts, so the Shield still sees "
                    + name + " even after an uninstall.";
            default:
                return "The capture driver stays installed on Windows even when the program that brought it is gone, and a loaded driver only clears with a restart.";
        }
    }

    /// <summary>
    /// Active or running always means Blocked, whatever the verdict; a Noted verdict lowers an
    /// inactive finding to Info, and everything else, including a finding with no spec, is Warning.
    /// An active installed tool with a Noted verdict is therefore still Blocked.
    /// </summary>
    private static AdviceSeverity Severity(Finding finding) {
        if (finding.Activity == FindingActivity.Active || finding.Running) {
            return AdviceSeverity.Blocked;
        }
        if (finding.App != null && finding.App.Verdict == ShieldVerdict.Noted) {
            return AdviceSeverity.Info;
        }
        return AdviceSeverity.Warning;
    }
}

/// <summary>
/// CalloutStyle.For maps each of these values to a colour set.
/// </summary>
internal enum AdviceSeverity { Blocked, Warning, Info }
