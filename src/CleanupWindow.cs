/*
 * Scans the PC for software the Shield blocks, lists each finding, and offers one confirmed action
 * for the selected item: uninstall, close, move to backup, review leftovers or vendor driver
 * removal. Scans run on a BackgroundWorker through the injected scan function. ScanFinished passes
 * the findings to ApplyResults, which reuses existing rows by key so the selection survives a
 * refresh, and then UpdateActions rebuilds the buttons and advice from the selection.
 * RunExternalOperation sets externalUninstall, which blocks scans and actions until the launched
 * process exits, then queues a refresh whose result is announced. Main also serves two elevated
 * command-line modes that the window starts with the runas verb.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The cleanup window for software blocked by the SyphonPC Shield. Nothing is
/// removed until the player confirms an item they recognise.
/// </summary>
internal sealed class CleanupWindow : Form
{
    /// <summary>
    /// Each row keeps its Finding in Tag; Selected, FindingKey and ApplyResults all cast Tag back
    /// to Finding.
    /// </summary>
    readonly CleanupResults results = new CleanupResults();
    readonly Label status = new CleanupLabel(), location = new CleanupLabel();
    readonly ToolTip hints = new ToolTip();
    readonly CleanupButton check, browse, action, folder, copy;
    readonly CleanupHeading heading;
    readonly CleanupAdvicePanel advicePanel;
    /// <summary>
    /// refresh drives delayed rescans, and QueueRefresh rewrites its interval on each request.
    /// fadeIn raises Opacity by 0.12 per 25 ms tick, so a fade from 0 takes nine ticks, about 225
    /// ms.
    /// </summary>
    readonly Timer refresh = new Timer { Interval = 500 }, fadeIn = new Timer { Interval = 25 };
    /// <summary>
    /// HdCursor.Load can yield null, so every use below checks it first.
    /// </summary>
    readonly HdCursor hdCursor = HdCursor.Load();
    /// <summary>
    /// Created on the first Shown unless the window is shown quietly; it sleeps while the window is
    /// minimized.
    /// </summary>
    TrailOverlay trail;
    /// <summary>
    /// Set by Scan another folder and passed to every later scan. Nothing here resets it.
    /// </summary>
    string extraFolder;
    bool started;
    /// <summary>
    /// True while an external uninstaller or setup runs. It blocks new scans, queued refreshes,
    /// actions, advice changes and the handling of scan results.
    /// </summary>
    bool externalUninstall;
    /// <summary>
    /// True when the running scan was started without progress; while it is set, the selected item
    /// stays actionable during the scan.
    /// </summary>
    bool quietScan;
    /// <summary>
    /// Records that a visible scan was asked for while another scan was busy, so the refresh tick
    /// runs the retry visibly.
    /// </summary>
    bool visibleRetry;
    /// <summary>
    /// Set after an external operation so the next completed scan announces its result even if it
    /// was quiet.
    /// </summary>
    bool reportOperation;
    /// <summary>
    /// Suppresses the selection handler while ApplyResults moves rows, since removing and inserting
    /// rows fires selection events.
    /// </summary>
    bool updatingResults;
    /// <summary>
    /// Set only from msiexec exit codes; nothing in this class clears it, so every announced result
    /// afterwards shows the restart message.
    /// </summary>
    bool restartRecommended;
    bool scannedOnce;
    bool lastScanFailed;
    bool showQuietly;
    /// <summary>
    /// One-shot message from the last external operation; ScanFinished shows it in place of the
    /// count, then clears it.
    /// </summary>
    string operationNotice;
    /// <summary>
    /// Latest support report, built for failed scans too. It stays null until the first scan
    /// completes, which keeps Copy details disabled when nothing is selected.
    /// </summary>
    string scanReport;
    readonly BackgroundWorker scanner = new BackgroundWorker();

    /// <summary>
    /// AutoScaleMode is None, so every size in this window passes through this scaling helper
    /// instead.
    /// </summary>
    static int Px(int logical) { return CleanupLook.Px(logical); }

    /// <summary>
    /// Builds a single non-wrapping row of buttons in the given order, used by the main window and
    /// by both dialogs.
    /// </summary>
    static FlowLayoutPanel Toolbar(params Control[] buttons)
    {
        var toolbar = new CleanupToolbar { Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty,
            BackColor = Color.Transparent, WrapContents = false };
        toolbar.Controls.AddRange(buttons);
        return toolbar;
    }

    /// <summary>
    /// Uses the real system scan; the other constructor accepts any scan function, so a caller can
    /// feed findings without touching the system.
    /// </summary>
    internal CleanupWindow() : this(Cleanup.Scan) { }

    internal CleanupWindow(Func<string, List<Finding>> scan)
    {
        SuspendLayout();
        Text = "Syphon Shield Cleanup";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Px(1010), Px(740));
        MinimumSize = SizeFromClientSize(new Size(Px(860), Px(620)));
        BackColor = CleanupLook.Parchment;
        ForeColor = CleanupLook.Ink;
        Font = CleanupLook.TextFont("Segoe UI", 10F, FontStyle.Regular);

        heading = new CleanupHeading { Text = "Shield Cleanup" };
        check = new CleanupButton("Check this PC", true);
        browse = new CleanupButton("Scan another folder", false);
        CleanupButton installed = new CleanupButton("Windows Installed apps", false);
        action = new CleanupButton("Choose an item", true) { AutoSize = false };
        action.Size = new Size(Px(150), Px(36));
        folder = new CleanupButton("Open location", false);
        copy = new CleanupButton("Copy details", false);
        CleanupButton backups = new CleanupButton("Open backups", false);
        advicePanel = new CleanupAdvicePanel { Name = "advice-panel" };
        // Runs on a worker thread with extraFolder as the argument. The returned list becomes
        // args.Result, and any exception arrives as args.Error in ScanFinished.
        scanner.DoWork += (sender, args) => args.Result = scan((string)args.Argument);
        scanner.RunWorkerCompleted += ScanFinished;
        // While a scan is busy the tick returns without stopping the timer, so it keeps polling
        // until the worker is free, then starts exactly one scan.
        refresh.Tick += (sender, args) =>
        {
            if (scanner.IsBusy)
                return;
            refresh.Stop();
            BeginScan(visibleRetry);
        };
        fadeIn.Tick += (sender, args) =>
        {
            // Motion disabled or a minimized window skips the fade and jumps to full opacity.
            if (!CleanupMotion.Enabled || WindowState == FormWindowState.Minimized) { Opacity = 1; fadeIn.Stop(); return; }
            Opacity = Math.Min(1.0, Opacity + 0.12);
            if (Opacity >= 1.0) fadeIn.Stop();
        };
        Resize += (sender, args) =>
        {
            // Effects sleep while minimized and wake on any other resize, including restore.
            if (WindowState == FormWindowState.Minimized)
            {
                if (trail != null) trail.Sleep();
                return;
            }
            heading.WakeEffects();
            advicePanel.WakeEffects();
            if (trail != null) trail.Wake();
        };
        if (hdCursor != null) Cursor = hdCursor.Cursor;

        // The scene has two rows: an 80 px logo and the framed content. Content rows hold the
        // heading, prompt, scan toolbar, list/advice split and action toolbar.
        var scene = new CleanupScene { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(Px(24), Px(4), Px(24), Px(16)) };
        scene.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        scene.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(80)));
        scene.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        scene.Controls.Add(new CleanupLogo { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);

        var frame = new CleanupFrame { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var content = new CleanupContent {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = Color.Transparent, Padding = new Padding(Px(24), Px(16), Px(24), Px(26))
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(48)));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        heading.Dock = DockStyle.Fill;
        heading.Margin = Padding.Empty;
        content.Controls.Add(heading, 0, 0);
        var prompt = new Label {
            Text = "Select the software named in your Syphon Shield warning.", AutoSize = true,
            Dock = DockStyle.Fill, ForeColor = CleanupLook.Muted, BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0, Px(2), 0, Px(12))
        };
        content.Controls.Add(prompt, 0, 1);
        var toolbar = Toolbar(check, browse, installed);
        toolbar.Margin = new Padding(0, 0, 0, Px(8));
        content.Controls.Add(toolbar, 0, 2);
        results.Dock = DockStyle.Fill;
        results.Margin = Padding.Empty;
        results.AccessibleName = "Detected software";
        // Moving from one row to another reports an empty selection before the new row is
        // selected. Deferring the empty case and checking again avoids flashing the "Choose an
        // item" state in between.
        results.SelectedIndexChanged += (sender, args) =>
        {
            if (updatingResults)
                return;
            // BeginInvoke needs a window handle; before the handle exists the update runs
            // directly.
            if (IsHandleCreated && Selected == null)
            {
                BeginInvoke(new Action(() => { if (!IsDisposed && Selected == null) UpdateActions(); }));
                return;
            }
            UpdateActions();
        };
        var listFrame = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(1),
            BackColor = CleanupLook.GoldLine };
        listFrame.Controls.Add(results);

        status.Dock = DockStyle.Fill; status.AutoEllipsis = true; status.BackColor = Color.Transparent;
        status.ForeColor = CleanupLook.Ink; status.Margin = new Padding(0, Px(8), 0, 0);
        status.Text = "Opening the cleanup tool...";
        status.Name = "scan-status";
        status.AccessibleName = "Scan status";
        location.AutoSize = false; location.Dock = DockStyle.Fill; location.AutoEllipsis = true;
        location.BackColor = Color.Transparent; location.ForeColor = CleanupLook.Muted;
        location.Margin = new Padding(0, Px(2), 0, 0);

        var left = new CleanupContent {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, Px(16), 0)
        };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(28)));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(24)));
        left.Controls.Add(listFrame, 0, 0);
        left.Controls.Add(status, 0, 1);
        left.Controls.Add(location, 0, 2);

        var split = new CleanupContent {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
            BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Px(8)), Name = "content-split"
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The advice panel keeps a fixed 340 px column while the list takes the remaining width.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(340)));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        split.Controls.Add(left, 0, 0);
        advicePanel.Dock = DockStyle.Fill;
        advicePanel.Margin = Padding.Empty;
        split.Controls.Add(advicePanel, 1, 0);
        content.Controls.Add(split, 0, 3);
        content.Controls.Add(Toolbar(action, folder, copy, backups), 0, 4);

        frame.Controls.Add(content);
        scene.Controls.Add(frame, 0, 1);
        Controls.Add(scene);

        // With nothing selected yet, this sets the initial disabled button states and label.
        UpdateActions();
        check.Click += (sender, args) => BeginScan(true);
        installed.Click += (sender, args) => RunAction(() => OpenInstalledApps());
        // The chosen folder is kept and included in this and every later scan.
        browse.Click += (sender, args) =>
        {
            using (var dialog = new FolderBrowserDialog { Description = "Choose a folder to check for a known program", ShowNewFolderButton = false })
                if (dialog.ShowDialog(this) == DialogResult.OK) { extraFolder = dialog.SelectedPath; BeginScan(true); }
        };
        // Each handler runs through RunAction, so a failure shows in the status line instead of
        // escaping the event.
        action.Click += (sender, args) => RunAction(ActOnSelection);
        // Open location is enabled only with a selected local path that exists, so Selected is not
        // null here.
        folder.Click += (sender, args) => RunAction(() => ShowLocation(Selected.Path));
        copy.Click += (sender, args) => RunAction(CopyDetails);
        backups.Click += (sender, args) => RunAction(() =>
        {
            if (Directory.Exists(Cleanup.BackupRoot)) ShowLocation(Cleanup.BackupRoot);
            else status.Text = "No cleanup backups have been created.";
        });
        // Each activation schedules a quiet rescan 500 ms later; QueueRefresh ignores it until the
        // first scan has started.
        Activated += (sender, args) =>
        {
            QueueRefresh(500);
            if (trail != null) trail.Wake();
        };
        Shown += (sender, args) =>
        {
            // Shrinks the window to the monitor's working area when the preferred size does not
            // fit, then re-centres it.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (Width > work.Width || Height > work.Height)
            {
                Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
                CenterToScreen();
            }
            if (!showQuietly && trail == null)
            {
                trail = new TrailOverlay(this);
                trail.Wake();
            }
            // Runs once: starts the fade and the first visible scan. Setting started also allows
            // QueueRefresh to schedule rescans.
            if (!started)
            {
                started = true;
                if (CleanupMotion.Enabled) { Opacity = 0; fadeIn.Start(); }
                BeginScan(true);
            }
        };
        ResumeLayout(true);
    }

    /// <summary>
    /// Lets ShowOffScreen display the form without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return showQuietly; } }

    /// <summary>Builds and displays the same window off screen without activating it.</summary>
    internal void ShowOffScreen()
    {
        // Shown still fires at this position, so the first scan runs, but no trail overlay is
        // created.
        showQuietly = true;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        ShowInTaskbar = false;
        Show();
    }

    /// <summary>Fills the list and advice from supplied findings; it removes nothing and never scans.</summary>
    internal void PreviewFindings(List<Finding> findings)
    {
        // Marks the list as scanned so the advice panel shows results rather than the scanning
        // state. For example, three findings give "3 items found."
        scannedOnce = true;
        lastScanFailed = false;
        ApplyResults(findings);
        status.Text = findings.Count == 0
            ? "No matching software found. Copy details for support if login still fails."
            : findings.Count == 1 ? "1 item found." : findings.Count + " items found.";
        UpdateActions();
    }

    /// <summary>Shows the scanning state without starting a scan or changing the list.</summary>
    internal void PreviewScanning()
    {
        status.Text = "Checking installed apps, running programs and common folders...";
        advicePanel.ShowScanning();
    }

    /// <summary>
    /// Null unless exactly one row is selected, so a multi-row selection counts as no selection.
    /// </summary>
    Finding Selected { get { return results.SelectedItems.Count != 1 ? null : (Finding)results.SelectedItems[0].Tag; } }

    /// <summary>
    /// Computes everything from the current selection and flags, so it is safe to call after any
    /// state change. ready needs a selection, no visible scan (quiet scans are allowed) and no
    /// external operation. The label priority is: debugger driver warnings, then a running program
    /// file, then the advice action, then the kind fallback. For example, a remnant without an
    /// advice action reads "Review leftovers".
    /// </summary>
    void UpdateActions()
    {
        Finding item = Selected;
        bool ready = item != null && (!scanner.IsBusy || quietScan) && !externalUninstall;
        Advice advice = item == null ? null : CleanupAdvice.For(item);
        string fallback = item == null ? "Choose an item" : item.Kind == FindingKind.Installed ? "Uninstall app"
            : item.Kind == FindingKind.Remnant ? "Review leftovers"
            : item.Kind == FindingKind.CaptureDriver || item.Kind == FindingKind.LegacyDriver ? "Remove driver"
            : item.Running ? "Close program" : "Move to backup";
        bool driverWarning = item != null && item.Kind == FindingKind.DebuggerDriver;
        action.Text = driverWarning ? (item.Activity == FindingActivity.Active ? "Restart Windows" : "Check as administrator")
            : item != null && item.Kind == FindingKind.ProgramFile && item.Running ? "Close program"
            : advice != null && !string.IsNullOrEmpty(advice.Action) ? advice.Action : fallback;
        // A false ready short-circuits before item.Kind is read, so a null selection is never
        // dereferenced. Debugger drivers are never actionable, and a program file needs to be
        // running or movable.
        action.Enabled = ready && !driverWarning && (item.Kind != FindingKind.ProgramFile || item.Running || item.CanMove);
        hints.SetToolTip(action, driverWarning ? "Follow the steps on the right; this tool does not stop or remove drivers." : null);
        folder.Enabled = ready && Cleanup.IsLocalPath(item.Path) && (File.Exists(item.Path) || Directory.Exists(item.Path));
        // With no selection, Copy details copies the scan report, under the same busy rules as the
        // item actions.
        copy.Enabled = (item != null && ready) || (scanReport != null && (!scanner.IsBusy || quietScan) && !externalUninstall);
        hints.SetToolTip(copy, item != null ? "Copy details for the selected item." : "Copy the software scan report.");
        string selectedPath = item != null ? item.Path ?? string.Empty : string.Empty;
        // The label and tooltip are rewritten only when the path differs, which avoids redundant
        // updates on every selection event.
        if (location.Text != selectedPath)
        {
            location.Text = selectedPath;
            hints.SetToolTip(location, selectedPath);
        }
        UpdateAdvice(advice, item);
    }

    /// <summary>Keeps the next step visible on every item while details remain one click away.</summary>
    void UpdateAdvice(Advice advice, Finding selected)
    {
        if (externalUninstall)
            return;
        if (scanner.IsBusy && !quietScan) { advicePanel.ShowScanning(); return; }
        if (selected != null && advice != null) { advicePanel.ShowAdvice(advice, selected); return; }
        if (!scannedOnce) { advicePanel.ShowScanning(); return; }
        if (lastScanFailed) { advicePanel.ShowIdle("The check stopped", "Click Check this PC to run it again. Copy details gives a report for support."); return; }
        if (results.Items.Count == 0) { advicePanel.ShowAllClear(); return; }
        advicePanel.ShowIdle("Select an item", "Select an item in the list to see what it is, why the Syphon Shield stops the game for it, and how to remove it.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refresh.Dispose();
            fadeIn.Dispose();
            hints.Dispose();
            if (trail != null) trail.Dispose();
            if (hdCursor != null)
            {
                // The form's cursor is reset before the HD cursor is disposed, so the form never
                // holds a disposed cursor.
                Cursor = Cursors.Default;
                hdCursor.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Restarting the timer merges repeated requests into one scan, run delay ms after the last
    /// call. Requests are ignored before the first scan, during an external operation, or after
    /// disposal.
    /// </summary>
    void QueueRefresh(int delay)
    {
        if (!started || externalUninstall || IsDisposed) return;
        refresh.Stop();
        refresh.Interval = delay;
        refresh.Start();
    }

    void BeginScan(bool showProgress = true)
    {
        // No scans start while an external uninstaller runs. A visible request made during a busy
        // scan is retried visibly 500 ms later; quiet requests are dropped.
        if (externalUninstall)
            return;
        if (scanner.IsBusy)
        {
            if (showProgress) { visibleRetry = true; QueueRefresh(500); }
            return;
        }
        // Cancels any pending refresh, since this scan replaces it.
        refresh.Stop();
        visibleRetry = false;
        quietScan = !showProgress;
        if (showProgress)
        {
            status.Text = "Checking installed apps, running programs and common folders...";
            // Only visible scans disable the scan buttons; ScanFinished enables them again.
            check.Enabled = browse.Enabled = false;
            advicePanel.ShowScanning();
        }
        scanner.RunWorkerAsync(extraFolder);
        // Called after RunWorkerAsync so that IsBusy is already true and the actions are disabled
        // for the visible scan.
        if (showProgress) UpdateActions();
    }

    /// <summary>
    /// announceScan is read before quietScan is cleared. If an external operation is running, the
    /// result is dropped but reportOperation is kept, so the scan that follows the operation still
    /// announces.
    /// </summary>
    void ScanFinished(object sender, RunWorkerCompletedEventArgs args)
    {
        bool announceScan = !quietScan || reportOperation;
        quietScan = false;
        if (externalUninstall || IsDisposed)
            return;
        reportOperation = false;
        if (!check.Enabled) check.Enabled = browse.Enabled = true;
        scannedOnce = true;
        // A failed scan still gets a report, built with null findings, so Copy details can explain
        // that the check stopped.
        if (args.Error != null)
        {
            lastScanFailed = true;
            scanReport = FormatScanReport(DateTimeOffset.UtcNow, null);
            if (announceScan) status.Text = "The check stopped. " + args.Error.Message;
            UpdateActions();
            return;
        }
        lastScanFailed = false;
        List<Finding> findings = (List<Finding>)args.Result;
        scanReport = FormatScanReport(DateTimeOffset.UtcNow, findings);
        bool changed = ApplyResults(findings);
        // The status changes only when the scan was visible, followed an operation, or changed the
        // list. The restart message overrides the count, and an operation notice overrides both.
        if (announceScan || changed)
        {
            int count = results.Items.Count;
            status.Text = count == 1 ? "1 item found." : count == 0
                ? "No matching software found. Copy details for support if login still fails." : count + " items found.";
            if (restartRecommended) status.Text = "Windows requested a restart to finish the installation change.";
            if (operationNotice != null) { status.Text = operationNotice; operationNotice = null; }
        }
        if (announceScan || changed) UpdateActions();
    }

    /// <summary>
    /// An anonymous type compares by value over these fields, so an equal finding from a new scan
    /// matches the row of the previous one. Details count only for capture drivers, and remnant
    /// rows are split by machine versus user scope. Remnant findings must carry at least one
    /// remnant.
    /// </summary>
    static object FindingKey(Finding finding)
    {
        return new { finding.App, finding.Kind, finding.Name, finding.Path, finding.Hive, finding.View, finding.Key,
            Details = finding.Kind == FindingKind.CaptureDriver ? finding.Details : null,
            RemnantMachine = finding.Kind == FindingKind.Remnant && finding.Remnants[0].Machine };
    }

    /// <summary>
    /// Merges new findings into the existing rows so that unchanged rows, and the selection,
    /// survive. Returns true when any cell text, row set or order changed. Example: old [A,B,C],
    /// new [B,D]. B is reused and D created; C and then A are removed; B already sits at 0; D is
    /// inserted at 1.
    /// </summary>
    bool ApplyResults(List<Finding> findings)
    {
        ListViewItem selectedItem = results.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
        ListViewItem[] oldItems = results.Items.Cast<ListViewItem>().ToArray();
        // A queue per key lets findings that share a key each take one old row, in the original
        // order.
        Dictionary<object, Queue<ListViewItem>> oldByKey = oldItems.GroupBy(row => FindingKey((Finding)row.Tag))
            .ToDictionary(group => group.Key, group => new Queue<ListViewItem>(group));
        var newItems = new List<ListViewItem>(findings.Count);
        bool changed = false;
        foreach (Finding finding in findings)
        {
            string[] cells = FindingCells(finding);
            ListViewItem row;
            Queue<ListViewItem> duplicates;
            if (oldByKey.TryGetValue(FindingKey(finding), out duplicates) && duplicates.Count > 0)
            {
                row = duplicates.Dequeue();
                row.Tag = finding;
                for (int column = 0; column < cells.Length; column++)
                    if (row.SubItems[column].Text != cells[column])
                    {
                        row.SubItems[column].Text = cells[column];
                        changed = true;
                    }
            }
            else
            {
                row = new ListViewItem(cells) { Tag = finding };
            }
            // The tooltip combines the activity cell with the location cell.
            string tip = "Activity at last check: " + cells[1] + "\r\n" + cells[3];
            if (row.ToolTipText != tip) row.ToolTipText = tip;
            newItems.Add(row);
        }
        // Same rows in the same order need no list changes; only changed cell text is reported.
        if (oldItems.SequenceEqual(newItems))
            return changed;

        var wanted = new HashSet<ListViewItem>(newItems);
        updatingResults = true;
        results.BeginUpdate();
        try
        {
            // Removal goes from the last index down, so earlier removals do not shift indices
            // still to be visited.
            for (int index = oldItems.Length - 1; index >= 0; index--)
                if (!wanted.Contains(oldItems[index]))
                    results.Items.RemoveAt(index);
            for (int index = 0; index < newItems.Count; index++)
            {
                ListViewItem item = newItems[index];
                // A row that is new or out of place is taken out if present and inserted at its
                // target index.
                if (item.ListView == null || item.Index != index)
                {
                    if (item.ListView != null)
                        results.Items.Remove(item);
                    results.Items.Insert(index, item);
                }
            }
            // Keeps the old selection if its row survived; otherwise selects the remnant row of
            // the same app, matched by reference. For example, after an uninstall the selection
            // moves to that app's leftovers.
            if (selectedItem != null)
            {
                AppSpec app = ((Finding)selectedItem.Tag).App;
                ListViewItem selected = wanted.Contains(selectedItem) ? selectedItem
                    : newItems.FirstOrDefault(row => (object)((Finding)row.Tag).App == (object)app && ((Finding)row.Tag).Kind == FindingKind.Remnant);
                if (selected != null) selected.Selected = true;
            }
        }
        finally
        {
            results.EndUpdate();
            results.FitColumns();
            updatingResults = false;
        }
        return true;
    }

    static string[] FindingCells(Finding finding)
    {
        // The fourth column is the location. Three machine-scope remnants show "3 leftovers
        // (administrator)", and an installed app with no path shows "Windows Installed apps".
        string location = finding.Kind == FindingKind.Remnant
            ? finding.Remnants.Length + (finding.Remnants.Length == 1 ? " leftover" : " leftovers")
                + (finding.Remnants[0].Machine ? " (administrator)" : "")
            : string.IsNullOrEmpty(finding.Path) ? (finding.Kind == FindingKind.Installed ? "Windows Installed apps" : "Location unavailable")
            : finding.Path;
        return new[] { finding.Name, finding.Activity.ToString(), finding.Status, location };
    }

    /// <summary>
    /// Dispatches on the finding kind, and every path that changes the system is confirmed first.
    /// Debugger drivers have no action here.
    /// </summary>
    void ActOnSelection()
    {
        Finding item = Selected;
        if (item == null || item.Kind == FindingKind.DebuggerDriver) return;
        if (item.Kind == FindingKind.Remnant)
        {
            // Machine-scope leftovers need elevation, so a second elevated instance is started.
            // Main resolves the quoted app name there and shows the review.
            if (item.Remnants[0].Machine && !IsAdministrator())
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--review-machine-remnants \"" + item.App.Name + "\"") { UseShellExecute = true, Verb = "runas" });
                status.Text = "Review the leftovers in the administrator window, then click Check this PC.";
                return;
            }
            // A rescan follows only if at least one leftover was removed.
            if (ReviewRemnants(this, item.App, item.Remnants, extraFolder)) BeginScan(true);
            return;
        }
        if (item.Kind == FindingKind.Installed)
        {
            // Capture products take the vendor removal route, not the generic uninstaller.
            if (item.App.Name == "Npcap" || item.App.Name == "Win10Pcap")
            {
                RemoveCaptureProduct(item);
                return;
            }
            if (!Confirm("Open the uninstaller for " + item.Name + "?")) return;
            // A vendor uninstaller for debugger software is preferred; the app's own uninstaller
            // is the fallback.
            ProcessStartInfo uninstaller = VendorRemoval.DebuggerUninstaller(item) ?? Cleanup.AppUninstaller(item);
            if (uninstaller != null)
            {
                RunExternalOperation(uninstaller, "Removing " + item.App.Name + "...");
                return;
            }
            // Without any uninstaller, WinPcap goes to its recovery steps and other apps to the
            // Windows list.
            if (item.App.Name == "WinPcap") { ShowDriverRecovery(item.App.Name); return; }
            OpenInstalledApps();
            status.Text = "In the Windows list, find " + item.Name + " and choose Uninstall.";
            MessageBox.Show(this, status.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (item.Kind == FindingKind.LegacyDriver || item.Kind == FindingKind.CaptureDriver)
        {
            // Drivers that cannot be removed directly go to vendor removal for capture drivers, or
            // to the WinPcap recovery steps.
            if (!item.CanRemoveDriver)
            {
                if (item.Kind == FindingKind.CaptureDriver) RemoveCaptureProduct(item);
                else ShowDriverRecovery("WinPcap");
                return;
            }
            if (!IsAdministrator())
            {
                // Run as an external operation, so the window stays blocked until the elevated
                // removal exits and then rescans.
                RunExternalOperation(new ProcessStartInfo(Application.ExecutablePath, "--confirm-legacy-driver") { UseShellExecute = true, Verb = "runas" }, "Waiting for WinPcap removal...");
                return;
            }
            RemoveLegacy(this);
            QueueRefresh(500);
            return;
        }
        if (item.Running)
        {
            if (!Confirm("Ask " + item.Name + " to close? Save any work in the program first.")) return;
            // RequestClose's result chooses between the two follow-up instructions; no rescan
            // starts until the user asks for one.
            status.Text = Cleanup.RequestClose(item)
                ? "Close any remaining windows, then click Check this PC."
                : "Close " + item.Name + " from its tray icon or Task Manager, then check again.";
            return;
        }
        // The move returns the restore note location shown to the user, and a visible rescan
        // follows.
        if (item.CanMove && Confirm("Move this executable to a restorable backup?\r\n\r\n" + item.Path))
        {
            string note = Cleanup.MovePortable(item, Cleanup.UserFolders(), Cleanup.BackupRoot);
            MessageBox.Show(this, "Moved to a backup. A restore note is in\r\n" + note, Text);
            BeginScan(true);
        }
    }

    void RemoveCaptureProduct(Finding item)
    {
        // A missing vendor uninstaller leads to the recovery dialog, which can stage an installer
        // to restore it.
        ProcessStartInfo uninstaller = VendorRemoval.CaptureUninstaller(item);
        if (uninstaller == null)
        {
            ShowDriverRecovery(item.App.Name);
            return;
        }
        if (!Confirm("Run the official " + item.App.Name + " removal? Close any apps using packet capture first.")) return;
        RunExternalOperation(uninstaller, "Removing " + item.App.Name + "...");
    }

    /// <summary>
    /// Starts one uninstaller while keeping the list readable, visibly busy,
    /// and free of automatic checks until it exits.
    /// </summary>
    internal async void RunExternalOperation(ProcessStartInfo start, string pendingMessage)
    {
        refresh.Stop();
        externalUninstall = true;
        check.Enabled = browse.Enabled = false;
        UpdateActions();
        status.Text = pendingMessage;
        string message = null;
        try
        {
            using (Process process = Process.Start(start))
            {
                // A null process is treated as exit code 0. The wait runs on a worker thread so
                // the window stays responsive.
                int exitCode = process == null ? 0 : await Task.Run(() => { process.WaitForExit(); return process.ExitCode; });
                bool msi = string.Equals(Path.GetFileName(start.FileName), "msiexec.exe", StringComparison.OrdinalIgnoreCase);
                // Two msiexec exit codes are treated as a restart request. Any other non-zero code
                // is shown in hex, e.g. 5 becomes "0x00000005".
                if (msi && (exitCode == 1641 || exitCode == 3010)) restartRecommended = true;
                else if (exitCode != 0) message = "The installer returned 0x" + exitCode.ToString("X8") + ". The list shows the updated state.";
            }
        }
        catch (Exception error)
        {
            message = error.Message;
        }
        finally
        {
            // Cleared even if the process failed to start, so scans are never left blocked.
            externalUninstall = false;
        }
        if (IsDisposed) return;
        check.Enabled = browse.Enabled = true;
        UpdateActions();
        // The notice and reportOperation are consumed by the scan that this refresh starts 750 ms
        // later.
        operationNotice = message;
        reportOperation = true;
        QueueRefresh(750);
    }

    /// <summary>
    /// Shows the vendor recovery steps for a capture driver. For Npcap and Win10Pcap
    /// a chosen local setup package is staged and run, then the state is re-checked.
    /// </summary>
    void ShowDriverRecovery(string product)
    {
        string instructions;
        string heading = product + " removal";
        if (product == "Npcap")
        {
            instructions = "Choose the official Npcap installer to restore the uninstall files. When setup finishes, "
                + "select Npcap in Shield Cleanup and run removal. Restart Windows if requested.";
        }
        else if (product == "Win10Pcap")
        {
            instructions = "Choose the official Win10Pcap 10.2.5002 MSI. Use Remove if the wizard offers it. If it repairs the installation first, return to Shield Cleanup and select Win10Pcap to remove it.";
        }
        else
        {
            instructions = "Check Windows Installed apps for WinPcap, or copy the reported legacy driver details for support.";
            if (MessageBox.Show(this, instructions + "\r\n\r\nOpen the official WinPcap instructions?", heading,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(VendorRemoval.RecoveryPage(product)) { UseShellExecute = true });
            }
            return;
        }

        status.Text = heading + " needs the vendor recovery steps.";
        using (var recovery = new Form { Text = heading, Icon = Icon, StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(Px(575), Px(150)), BackColor = CleanupLook.Parchment, Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
        {
            // Set only after successful staging, which is also the only place the dialog closes
            // with OK, so the installer is not null when it runs.
            ProcessStartInfo installer = null;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(Px(14)),
                RowCount = 2, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = instructions, ForeColor = CleanupLook.Ink }, 0, 0);
            var choose = new CleanupButton("Choose installer", true);
            var page = new CleanupButton("Official download", false);
            var cancel = new CleanupButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            page.Click += (sender, args) => RunAction(() =>
                Process.Start(new ProcessStartInfo(VendorRemoval.RecoveryPage(product)) { UseShellExecute = true }));
            choose.Click += (sender, args) =>
            {
                using (var picker = new OpenFileDialog {
                    Title = "Select the official " + product + " installer",
                    Filter = product == "Npcap" ? "Npcap installer (*.exe)|*.exe" : "Win10Pcap installer (*.msi)|*.msi" })
                {
                    if (picker.ShowDialog(recovery) != DialogResult.OK) return;
                    try
                    {
                        installer = VendorRemoval.StageRecoveryPackage(product, picker.FileName);
                        recovery.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error)
                    {
                        MessageBox.Show(recovery, error.Message, heading, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            };
            recovery.CancelButton = cancel;
            layout.Controls.Add(Toolbar(choose, page, cancel), 0, 1);
            recovery.Controls.Add(layout);
            if (recovery.ShowDialog(this) == DialogResult.OK) RunExternalOperation(installer, "Running official " + product + " setup...");
        }
    }

    bool Confirm(string text)
    {
        // No is the default button, so pressing Enter declines.
        return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Filename patterns do not decide whether a leftover belongs to the app being
    /// removed. Show each item, back it up, then remove it.
    /// </summary>
    internal static bool ReviewRemnants(IWin32Window owner, AppSpec app, Remnant[] targets, string extraFolder = null)
    {
        using (var review = new Form { Text = "Review leftovers — " + app.Name, Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(Px(650), Px(290)), MinimumSize = new Size(Px(490), Px(260)),
            BackColor = CleanupLook.Parchment, Font = CleanupLook.TextFont("Segoe UI", 10F, FontStyle.Regular) })
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(Px(14)), RowCount = 3, ColumnCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var instructions = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = CleanupLook.Ink,
                Text = "Select the leftovers to remove. Each selected item is backed up first, including any saved settings." };
            var list = new CheckedListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, CheckOnClick = true, IntegralHeight = false,
                BackColor = CleanupLook.Paper, AccessibleName = "Leftovers to remove" };
            foreach (Remnant item in targets)
                list.Items.Add(item.Label, true);
            var remove = new CleanupButton("Back up and remove", true);
            var cancel = new CleanupButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            // ItemCheck fires before CheckedItems updates, so the pending change is added. With
            // two checked, unchecking one gives 2 - 1 = 1, and the button stays enabled.
            list.ItemCheck += (sender, args) => remove.Enabled = list.CheckedItems.Count
                + (args.NewValue == CheckState.Checked ? 1 : -1) > 0;
            review.CancelButton = cancel;
            layout.Controls.Add(instructions, 0, 0);
            layout.Controls.Add(list, 0, 1);
            layout.Controls.Add(Toolbar(remove, cancel), 0, 2);
            review.Controls.Add(layout);

            int removed = 0;
            var failures = new List<string>();
            bool removing = false;
            // Blocks closing the dialog, including Cancel and the close box, while removal runs.
            review.FormClosing += (sender, args) => args.Cancel = removing;
            remove.Click += async (sender, args) =>
            {
                Remnant[] selected = list.CheckedIndices.Cast<int>().Select(index => targets[index]).ToArray();
                removing = true;
                list.Enabled = remove.Enabled = cancel.Enabled = false;
                instructions.Text = "Backing up and removing selected leftovers…";
                // removed and failures are written on the worker thread but read only after the
                // await and the dialog have returned.
                await Task.Run(() =>
                {
                    foreach (Remnant old in selected)
                    {
                        try
                        {
                            RemnantCleanup.BackUpAndRemove(Cleanup.FindRemnantAgain(app, old, extraFolder), Cleanup.BackupRoot);
                            removed++;
                        }
                        catch (Exception error)
                        {
                            failures.Add(old.Label + "\r\n" + Cleanup.LeftInPlaceText(error));
                        }
                    }
                });
                removing = false;
                review.DialogResult = DialogResult.OK;
            };
            if (review.ShowDialog(owner) != DialogResult.OK) return false;
            string message = removed + (removed == 1 ? " leftover removed." : " leftovers removed.");
            if (removed > 0) message += "\r\n\r\nRestore instructions are saved in:\r\n" + Cleanup.BackupRoot;
            if (failures.Count > 0) message += "\r\n\r\nLeft in place:\r\n" + string.Join("\r\n\r\n", failures);
            MessageBox.Show(owner, message, review.Text, MessageBoxButtons.OK,
                failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return removed > 0;
        }
    }

    static void ShowLocation(string path)
    {
        // Folders open directly. Files open Explorer with the file selected. A path that exists as
        // neither does nothing.
        if (Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return;
        }
        if (File.Exists(path))
            Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select,\"" + path + "\"");
    }

    static void OpenInstalledApps()
    {
        try
        {
            // Opens the Settings apps page. If that launch raises a Win32Exception, the Control
            // Panel programs applet opens instead.
            Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            Process.Start(Path.Combine(Environment.SystemDirectory, "control.exe"), "appwiz.cpl");
        }
    }

    void CopyDetails()
    {
        Finding item = Selected;
        // With nothing selected, the latest scan report is copied if one exists.
        if (item == null)
        {
            if (scanReport == null) return;
            Clipboard.SetText(scanReport);
            status.Text = "Software scan report copied.";
            return;
        }
        var details = new StringBuilder();
        details.AppendLine("Syphon Shield Cleanup").AppendLine(item.Name).AppendLine(item.Status).AppendLine("Activity at last check: " + item.Activity);
        if (!string.IsNullOrEmpty(item.Path)) details.AppendLine(item.Path);
        if (!string.IsNullOrEmpty(item.Details)) details.AppendLine(item.Details);
        // Legacy driver details get a fresh WinPcap inspection report appended.
        if (item.Kind == FindingKind.LegacyDriver) details.AppendLine().Append(WinPcap.Inspect().Report());
        Clipboard.SetText(details.ToString());
        status.Text = "Details copied.";
    }

    /// <summary>Builds a support report of the latest checked list without starting another scan.</summary>
    internal static string FormatScanReport(DateTimeOffset scanTime, IList<Finding> findings)
    {
        var report = new StringBuilder();
        report.AppendLine("Syphon Shield Cleanup " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
        report.AppendLine("Software scan time: " + scanTime.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        report.AppendLine("Scope: software and supported leftovers.");
        if (findings == null)
            report.AppendLine("The software scan stopped before completion.");
        else
        {
            report.AppendLine("Matching results: " + findings.Count.ToString(CultureInfo.InvariantCulture));
            foreach (string item in findings.Select(item => (item.App == null ? "Capture driver" : item.App.Name) + " | "
                + item.Status + " | " + item.Activity).Distinct(StringComparer.Ordinal))
                report.AppendLine(item);
        }
        report.AppendLine("For a device warning or failed login, send support the latest SyphonPC message, game server and time of the attempt.");
        return report.ToString();
    }

    /// <summary>
    /// A Win32Exception with code 1223 leaves the status unchanged; any other error message is
    /// shown.
    /// </summary>
    void RunAction(Action operation)
    {
        try { operation(); }
        catch (Win32Exception error) { if (error.NativeErrorCode != 1223) status.Text = error.Message; }
        catch (Exception error) { status.Text = error.Message; }
    }

    static bool IsAdministrator()
    {
        // Checks the current token, so an administrator account that is not elevated counts as not
        // administrator.
        using (var identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static void RemoveLegacy(IWin32Window owner)
    {
        // Runs only elevated; the driver must pass inspection before the removal prompt, and the
        // Remove result text is shown to the user.
        if (!IsAdministrator()) return;
        try
        {
            var state = WinPcap.Inspect();
            if (!state.Removable)
            {
                MessageBox.Show(owner, "This driver needs review. Copy its details in Shield Cleanup.", "Syphon Shield Cleanup");
                return;
            }
            if (MessageBox.Show(owner, "Remove the verified WinPcap driver? Programs that use it may lose packet capture.", "Syphon Shield Cleanup", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                MessageBox.Show(owner, WinPcap.Remove(), "Syphon Shield Cleanup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(owner, error.Message, "Syphon Shield Cleanup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Runs before any other setup so later library loads use the stricter search.
        Cleanup.HardenDllSearch();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Elevated modes exit after their dialogs. A review request without elevation falls
        // through and opens the normal window.
        if (args.Length == 1 && args[0] == "--confirm-legacy-driver") RemoveLegacy(null);
        else if (args.Length == 2 && args[0] == "--review-machine-remnants" && IsAdministrator())
        {
            AppSpec app = CleanupCatalog.ForTitle(args[1]);
            // The name must match the catalog title exactly, or nothing is shown.
            if (app == null || app.Name != args[1]) return;
            try
            {
                // Searches without an extra folder and keeps only machine-scope leftovers of this
                // app, matched by reference.
                Remnant[] machine = Cleanup.FindRemnants((string)null).Where(item => (object)item.App == (object)app && item.Machine).ToArray();
                if (machine.Length > 0) ReviewRemnants(null, app, machine);
                else MessageBox.Show("No verified system leftovers found.", "Syphon Shield Cleanup");
            }
            catch (Exception error) { MessageBox.Show(error.Message, "Syphon Shield Cleanup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        else Application.Run(new CleanupWindow());
    }
}
