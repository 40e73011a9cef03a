/*
 * Tests drive a cleanup window through its scan and check what the user sees: the status text, the
 * advice panel and the results list. Each test gets its window from Started, which shows it off
 * screen and pumps until the status reports a result, so assertions run only after the first check
 * ends. Seeded registry entries and services, or findings handed to PreviewFindings, decide which
 * rows and advice appear. Helpers look up controls by name, so renaming "scan-status" or
 * "advice-panel" breaks every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WindowTests : Sandbox {
    /// <summary>
    /// Find searches child controls recursively, and [0] throws if no control carries that name.
    /// </summary>
    internal static string Status(CleanupWindow window) { return window.Controls.Find("scan-status", true)[0].Text; }
    internal static CleanupAdvicePanel Advice(CleanupWindow window) { return (CleanupAdvicePanel)window.Controls.Find("advice-panel", true)[0]; }
    /// <summary>
    /// Single throws unless the window holds exactly one results list.
    /// </summary>
    internal static CleanupResults List(CleanupWindow window) { return All(window).OfType<CleanupResults>().Single(); }

    /// <summary>
    /// Returns every column's text; in WinForms SubItems[0] is the item's own text, so the first
    /// entry is the row's name.
    /// </summary>
    internal static string[] Row(ListViewItem item) {
        return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text).ToArray();
    }

    internal static CleanupWindow Started() {
        CleanupWindow window = new CleanupWindow();
        window.ShowOffScreen();
        // The two checks cover both finished states, "2 items found." and "No matching software
        // found..."; without this wait, assertions would see the "Checking" text.
        PumpUntil(() => Status(window).EndsWith("found.") || Status(window).StartsWith("No matching"));
        return window;
    }

    [Fact]
    public void StartingShowsTheWindowAndItsFirstCheckEndsAllClear() {
        // This window is never shown, so its advice panel still holds the starting text.
        using (CleanupWindow fresh = new CleanupWindow())
            Assert.Equal("Checking this PC. Installed apps, running programs and common folders are being read.", Advice(fresh).AccessibleName);
        using (CleanupWindow window = Started()) {
            Assert.Equal("No matching software found. Copy details for support if login still fails.", Status(window));
            Assert.Equal("AllClear", Advice(window).StateName);
            Assert.Empty(List(window).Items);
        }
    }

    [Fact]
    public void CheckListsEachFindingAsARowWithItsCount() {
        Uninstall(Registry.LocalMachine, "CheatEngine_is1", "Cheat Engine 7.5", Folder(Work, "Cheat Engine"));
        Service("npcap", 1);
        using (CleanupWindow window = Started()) {
            Assert.Equal("2 items found.", Status(window));
            string[][] rows = List(window).Items.Cast<ListViewItem>().Select(Row).ToArray();
            // Take(3) compares only the first three columns, so later columns can change without
            // failing this test.
            Assert.Equal(new[] { "Cheat Engine 7.5", "Inactive", "Installed app" }, rows[0].Take(3));
            Assert.Equal(new[] { "Npcap driver", "Active", "Driver needs review" }, rows[1].Take(3));
        }
    }

    [Fact]
    public void SelectingARowShowsItsAdviceAndTheActionForIt() {
        AppSpec engine = CleanupCatalog.ForTitle("Cheat Engine");
        Finding leftovers = new Finding { App = engine, Name = "Cheat Engine", Kind = FindingKind.Remnant, Activity = FindingActivity.Inactive,
            Remnants = new[] { new Remnant { App = engine, Kind = RemnantKind.Folder, Path = Work } } };
        Finding driver = new Finding { App = engine, Name = "Cheat Engine driver", Kind = FindingKind.DebuggerDriver,
            Activity = FindingActivity.Active, RestartNeeded = true };
        using (CleanupWindow window = Started()) {
            window.PreviewFindings(new List<Finding> { leftovers, driver });
            CleanupButton action = Field<CleanupButton>(window, "action");
            // With no row selected, the action button starts disabled.
            Assert.False(action.Enabled);

            List(window).Items[0].Selected = true;
            PumpUntil(() => Advice(window).StateName == "Advice");
            Assert.Equal("DETECTED: Cheat Engine", Advice(window).Headline);
            Assert.Equal("Remove leftovers", action.Text);
            Assert.True(action.Enabled);

            // A loaded driver is only explained: the button names the step and stays off.
            List(window).Items[1].Selected = true;
            // The badge is awaited because this finding sets RestartNeeded.
            PumpUntil(() => Advice(window).RestartBadgeShown);
            Assert.Equal("Restart Windows", action.Text);
            Assert.False(action.Enabled);
        }
    }

    [Fact]
    public void OpenBackupsSaysWhenThereAreNone() {
        using (CleanupWindow window = Started()) {
            // Nothing in this test creates a backup, so the click reports none.
            ButtonIn(window, "Open backups").PerformClick();
            Assert.Equal("No cleanup backups have been created.", Status(window));
        }
    }
}
