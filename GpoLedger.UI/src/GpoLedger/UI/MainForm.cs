/*
 * Main window of a Group Policy version-history tool. It lists a domain's policies, captures
 * versions into a ledger, shows history and setting differences, records approvals, plans
 * rollbacks, and keeps a change log, license panel and update notices. Every long action runs
 * under one busy flag held in _gate, with one CancellationTokenSource per action that Stop
 * cancels; BeginBusy and EndBusy bracket that work. The live list _live belongs to the domain in
 * the box and is merged by FillPolicies with the latest ledger version of each policy. A
 * one-minute timer starts scheduled captures over the plan's domains, and while those are on,
 * closing the window hides it to the tray.
 */
using GpoLedger.Core.Config;
using GpoLedger.Core.Engine;
using GpoLedger.Core.Licensing;
using GpoLedger.Core.Model;
using GpoLedger.Core.Reporting;
using GpoLedger.Core.Source;
using GpoLedger.Core.Updates;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace GpoLedger.UI;

/// <summary>
/// Holds the ledger facade, the settings, and the state shared by the tabs: the busy flag and
/// token, the live list, and the comparison currently shown on the History tab.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Facade created once in the constructor; its Store, Source, Engine and Rollback members serve
    /// every tab.
    /// </summary>
    private readonly LedgerApp _app;
    /// <summary>
    /// Loaded once at startup; EditDomains replaces its Domains list and saves it back.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Guards only _busy, so checking and setting the flag happen as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// True while one action runs; a second action is refused rather than queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Created for each busy action and disposed and nulled by EndBusy, so Stop does nothing when
    /// no action is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Policies read from the domain currently in the box; empty when not yet read, after a domain
    /// switch, or after a capture clears it.
    /// </summary>
    private List<GpoInfo> _live = [];

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _domainPick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ListView _policies = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
    };
    private readonly Label _status = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        Padding = new Padding(8, 6, 8, 6),
    };
    /// <summary>
    /// Marquee bar shown only between BeginBusy and EndBusy.
    /// </summary>
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee, Visible = false, Height = 6 };
    /// <summary>
    /// Stays hidden until ShowNotices puts at least one notice row into it.
    /// </summary>
    private readonly FlowLayoutPanel _updates = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Visible = false,
        Padding = new Padding(8, 4, 8, 4),
    };
    private readonly UpdateNoticeModel _updateModel;

    private readonly ListView _versions = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
    };
    private readonly ListView _changes = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    private readonly Label _historyTitle = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8, 6, 8, 2) };
    private readonly ListView _log = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly ComboBox _period = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly NotifyIcon _tray = new() { Text = "GpoLedger", Visible = true };
    /// <summary>
    /// Fires every minute, but ScheduledTickAsync decides whether a capture is due.
    /// </summary>
    private readonly System.Windows.Forms.Timer _schedule = new() { Interval = 60_000 };
    /// <summary>
    /// Number of damaged ledger files found by the last full check; incremental captures leave it
    /// as it was.
    /// </summary>
    private int _damaged;
    /// <summary>
    /// Starts a year in the past, so the first tick after startup already counts as due.
    /// </summary>
    private DateTime _lastScheduledUtc = DateTime.UtcNow.AddYears(-1);
    /// <summary>
    /// Set only by the tray Exit item, so OnFormClosing closes the window instead of hiding it.
    /// </summary>
    private bool _reallyExit;
    private LicensingUI.LicensePanel? _licensePanel;

    /// <summary>
    /// Versions of the policy opened on the History tab, treated as oldest first;
    /// ShowChangesOfSelected uses the entry before the selected one as its base.
    /// </summary>
    private List<VersionMeta> _shownVersions = [];
    private List<SettingChange> _shownChanges = [];
    /// <summary>
    /// From side of the comparison on screen; null when a first capture is shown against nothing.
    /// </summary>
    private VersionMeta? _shownFrom;
    private VersionMeta? _shownTo;

    public MainForm()
    {
        _app = LedgerApp.Create();
        _settings = SettingsStore.Load();
        // Assigned before the tabs are built, because BuildAboutTab reads MessagesOff from it.
        _updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

        Text = "GpoLedger (beta) - Group Policy version history";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath)!;
        AutoScaleMode = AutoScaleMode.Dpi;
        ScreenFit.Init(this, new Size(1040, 700), new Size(800, 540), ScreenFit.CursorTarget);

        BuildPoliciesTab();
        BuildHistoryTab();
        BuildLogTab();
        BuildLicenseTab();
        BuildAboutTab();

        // The Fill tab control is added before the top and bottom panels, so those claim their
        // edges first and the tabs take the space left over.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottom.Controls.Add(_status);
        bottom.Controls.Add(_progress);
        Controls.Add(_tabs);
        Controls.Add(_updates);
        Controls.Add(bottom);

        BuildTray();
        // The async lambda lets each tick await the capture without blocking the UI thread.
        _schedule.Tick += async (_, _) => await ScheduledTickAsync();
        _schedule.Start();
        // BeginInvoke moves RefreshAll onto the UI thread, whichever thread raises the license
        // event.
        AppLicense.LicenseChanged += () => BeginInvoke(RefreshAll);

        // RefreshAll runs first so the domain box has a selection before the live list is read;
        // the update check and license revalidation then run after the policies are shown.
        Load += async (_, _) =>
        {
            RefreshAll();
            if (_settings.Domains.Count == 0)
            {
                SetStatus("Add your domain first (Domains...).");
            }
            else
            {
                await RefreshLiveQuietAsync();
                FillPolicies();
            }
            await CheckForUpdateAsync();
            await RevalidateAsync();
        };

        // Theme manager last, nothing but synchronous UI work after it.
        ThemeManager.Attach(this);
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Read fresh on each use, so a license change takes effect at the next check.
    /// </summary>
    private static bool Paid => AppLicense.IsPaidEdition;

    /// <summary>
    /// Null only when the box has no selection.
    /// </summary>
    private DomainConfig? CurrentDomain => (_domainPick.SelectedItem as DomainItem)?.Domain;

    /// <summary>
    /// Wraps a domain so the combo box shows its DisplayName.
    /// </summary>
    private sealed record DomainItem(DomainConfig Domain)
    {
        public override string ToString() => Domain.DisplayName;
    }

    // ------------------------------------------------------------------ tabs

    private static Button Add(FlowLayoutPanel bar, string text, Action act)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => act();
        bar.Controls.Add(button);
        return button;
    }

    private void BuildPoliciesTab()
    {
        var tab = new TabPage("Policies");
        _policies.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "Policy", Width = 300 },
            new ColumnHeader { Text = "State", Width = 130 },
            new ColumnHeader { Text = "Last change (local)", Width = 150 },
            new ColumnHeader { Text = "Changed by", Width = 160 },
            new ColumnHeader { Text = "Versions", Width = 70 },
            new ColumnHeader { Text = "Settings", Width = 70 },
        });
        _policies.DoubleClick += (_, _) => OpenHistory();
        // The old live list belongs to the previous domain, so it is dropped and the list shows
        // ledger rows only until the next refresh.
        _domainPick.SelectedIndexChanged += (_, _) => { _live = []; FillPolicies(); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.Add(new Label { Text = "Domain:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
        bar.Controls.Add(_domainPick);
        Add(bar, "Domains...", EditDomains);
        // The returned task is discarded; the async handlers catch their expected errors
        // themselves and report them in the status line.
        Add(bar, "Refresh list", () => _ = RefreshLiveAsync());
        Add(bar, "Capture now", () => _ = CaptureAsync(full: false));
        Add(bar, "Full check", () => _ = CaptureAsync(full: true));
        Add(bar, "History of selected", OpenHistory);
        Add(bar, "Save settings page...", () => _ = ExportSelectedAsync());
        // Cancels whatever action holds the current token.
        Add(bar, "Stop", () => _cts?.Cancel());

        var desc = new Label
        {
            Text = "GpoLedger saves a version of every Group Policy Object when its settings change, shows what changed and who changed it, and rolls a policy back after a preview. " +
                   "Free edition: list and save settings pages. Trial or license: history, differences, approvals, rollback, and a check about every hour. " +
                   "BETA: GpoLedger has been tested against a simulated domain, not yet against production domains. Use Preview and Test copy before every rollback, and keep your own Group Policy backups.",
            AutoSize = true,
            MaximumSize = new Size(980, 0),
            Padding = new Padding(8, 4, 8, 4),
            Dock = DockStyle.Bottom,
        };
        ThemeApplier.SetRole(desc, TextRole.Muted);
        // Fill control first, then the bottom description and the top bar, following the same
        // docking order as the form.
        tab.Controls.Add(_policies);
        tab.Controls.Add(desc);
        tab.Controls.Add(bar);
        _tabs.TabPages.Add(tab);
    }

    private void BuildHistoryTab()
    {
        var tab = new TabPage("History");
        _versions.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "Captured (local)", Width = 150 },
            new ColumnHeader { Text = "What", Width = 170 },
            new ColumnHeader { Text = "Changed by", Width = 170 },
            new ColumnHeader { Text = "Status", Width = 190 },
            new ColumnHeader { Text = "Note", Width = 260 },
        });
        // Selecting a version shows its differences from the version before it.
        _versions.SelectedIndexChanged += (_, _) => ShowChangesOfSelected();
        _changes.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "What", Width = 70 },
            new ColumnHeader { Text = "Setting", Width = 480 },
            new ColumnHeader { Text = "Before", Width = 180 },
            new ColumnHeader { Text = "After", Width = 180 },
        });

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        Add(bar, "Compare with the policy now", () => _ = CompareWithLiveAsync());
        Add(bar, "Approve...", ApproveSelected);
        Add(bar, "Save change page...", SaveChangePage);
        Add(bar, "Roll back to this version...", () => _ = RollbackSelectedAsync());

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 170,
        };
        split.Panel1.Controls.Add(_versions);
        split.Panel2.Controls.Add(_changes);
        tab.Controls.Add(split);
        tab.Controls.Add(_historyTitle);
        tab.Controls.Add(bar);
        _tabs.TabPages.Add(tab);
    }

    private void BuildLogTab()
    {
        var tab = new TabPage("Change log");
        _period.Items.AddRange(new object[] { "Last 7 days", "Last 30 days", "Last 90 days", "Last 365 days" });
        // Index 1 is "Last 30 days" and maps to thirty days in PeriodStartUtc.
        _period.SelectedIndex = 1;
        _period.SelectedIndexChanged += (_, _) => FillLog();
        _log.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "When (local)", Width = 140 },
            new ColumnHeader { Text = "Policy", Width = 260 },
            new ColumnHeader { Text = "What", Width = 170 },
            new ColumnHeader { Text = "Changed by", Width = 170 },
            new ColumnHeader { Text = "Status", Width = 180 },
        });
        // Rows carry their VersionMeta, so a double-click opens that policy's history with that
        // version selected.
        _log.DoubleClick += (_, _) =>
        {
            if (_log.SelectedItems.Count == 1 && _log.SelectedItems[0].Tag is VersionMeta v)
            {
                OpenHistory(v.GpoId, v.VersionId);
            }
        };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.Add(new Label { Text = "Period:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
        bar.Controls.Add(_period);
        Add(bar, "Save change log page...", SaveLogPage);
        tab.Controls.Add(_log);
        tab.Controls.Add(bar);
        _tabs.TabPages.Add(tab);
        // The log is filled only when its tab is opened; RefreshAll refills it when index 2, this
        // tab, is the one showing.
        _tabs.SelectedIndexChanged += (_, _) => { if (_tabs.SelectedTab == tab) { FillLog(); } };
    }

    private void BuildLicenseTab()
    {
        var tab = new TabPage("License");
        _licensePanel = new LicensingUI.LicensePanel(new LicensingUI.AppLicenseCoreAdapter(AppLicense.Core, new LicensingUI.LicenseScreenOptions
        {
            MachineNote = "A license covers the Active Directory domains of your plan (one, or up to five) on the computer that runs GpoLedger. " +
                          "It is bound to the first computer that activates it.",
            Disclosure = "What GpoLedger sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, " +
                         "or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), " +
                         "a hashed machine id, the product name and version. When GpoLedger itself fails, the error (its message and where in the " +
                         "program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can " +
                         "still name a domain or policy GpoLedger was working on) is sent to SOLMEVIO's AutoTicket service (errors.vendor.example) so the " +
                         "bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer " +
                         "version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves " +
                         "this computer: GpoLedger talks only to the domain controllers of the domains you add, and your policy settings, backups, " +
                         "history and reports stay on this computer.",
        })) { Dock = DockStyle.Fill };
        // An activation or trial started from the panel repaints rows and status for the new
        // edition.
        _licensePanel.LicenseChanged += (_, _) => RefreshAll();
        tab.Controls.Add(_licensePanel);
        _tabs.TabPages.Add(tab);
    }

    private void BuildAboutTab()
    {
        var tab = new TabPage("About");
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Text =
                $"GpoLedger {AppInfo.Version}\r\n\r\n" +
                "GpoLedger keeps a version history of your Group Policy Objects and rolls " +
                "one back after a preview. It reads policies with the Group Policy PowerShell " +
                "cmdlets (Get-GPO, Get-GPOReport, Backup-GPO) and writes to the domain only " +
                "when you press a restore button (Restore-GPO, Import-GPO).\r\n\r\n" +
                Reports.Disclaimer + "\r\n\r\n" +
                "What GpoLedger sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, " +
                "or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), " +
                "a hashed machine id, the product name and version. When GpoLedger itself fails, the error (its message and where in the " +
                "program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can " +
                "still name a domain or policy GpoLedger was working on) is sent to SOLMEVIO's AutoTicket service (errors.vendor.example) so the " +
                "bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer " +
                "version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves " +
                "this computer: GpoLedger talks only to the domain controllers of the domains you add, and your policy settings, backups, " +
                "history and reports stay on this computer.\r\n\r\n" +
                "Privacy: " + AppLicense.PrivacyUrl + "\r\n" +
                "Support: https://helpdesk.vendor.example/support\r\n\r\n" +
                "(c) Vendor Software, LLC",
        };
        // Deferred with BeginInvoke so the caret reset runs after the text box's own focus
        // handling and the text does not show as selected.
        tab.Enter += (_, _) => BeginInvoke(new Action(() =>
        {
            text.SelectionStart = 0;
            text.SelectionLength = 0;
        }));

        // Starts checked unless update messages were switched off.
        var messages = new CheckBox
        {
            Text = "Show update messages",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Checked = !_updateModel.MessagesOff,
            Padding = new Padding(8),
        };
        // Only meaningful while messages are off, so it starts enabled only in that case.
        var all = new CheckBox
        {
            Text = "for all SOLMEVIO applications",
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(32, 0, 8, 8),
            Enabled = _updateModel.MessagesOff,
        };
        // Turning messages back on disables the second box; both values are passed to the model
        // each time.
        messages.CheckedChanged += (_, _) =>
        {
            all.Enabled = !messages.Checked;
            _updateModel.SetMessages(messages.Checked, all.Checked);
        };
        // The scope choice is forwarded only while messages are off.
        all.CheckedChanged += (_, _) =>
        {
            if (!messages.Checked)
            {
                _updateModel.SetMessages(false, all.Checked);
            }
        };

        tab.Controls.Add(text);
        tab.Controls.Add(messages);
        tab.Controls.Add(all);
        _tabs.TabPages.Add(tab);
    }

    // --------------------------------------------------------------- domains

    private void EditDomains()
    {
        // The dialog starts from the saved domains; Cancel leaves settings untouched.
        using var dialog = new DomainsDialog(_settings.Domains);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var chosen = dialog.Domains.ToList();
        // The plan check uses only the number of domains chosen; a null problem means the count
        // fits the current plan.
        var problem = DomainPlan.Problem(DomainPlan.Current(), chosen.Count);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Saved before RefreshAll so the domain box is rebuilt from the new list.
        _settings.Domains = chosen;
        SettingsStore.Save(_settings);
        RefreshAll();
    }

    private void FillDomainPick()
    {
        // The selected id and live list are kept before Items.Clear, which drops the selection and
        // raises SelectedIndexChanged.
        var current = CurrentDomain?.Id;
        var (live, liveDomain) = (_live, CurrentDomain?.Domain);
        _domainPick.Items.Clear();
        foreach (var domain in _settings.Domains)
        {
            _domainPick.Items.Add(new DomainItem(domain));
        }
        if (_domainPick.Items.Count == 0)
        {
            // With no saved domains, a placeholder entry keeps the box non-empty so a selection
            // always exists after this method.
            _domainPick.Items.Add(new DomainItem(new DomainConfig { Id = "mine" }));
        }
        // The previously selected domain is picked again by Id; if it is gone, the first entry is
        // selected.
        _domainPick.SelectedItem = _domainPick.Items.Cast<DomainItem>().FirstOrDefault(i => i.Domain.Id == current)
            ?? _domainPick.Items[0];
        // Selecting the same domain again raises SelectedIndexChanged, which drops the live list.
        // That list still belongs to this domain, so it is put back, unless its DNS name changed.
        if (CurrentDomain?.Id == current && CurrentDomain?.Domain == liveDomain)
        {
            _live = live;
        }
    }

    // -------------------------------------------------------------- policies

    private void FillPolicies()
    {
        var selectedId = SelectedGpoId();
        _policies.Items.Clear();
        if (CurrentDomain is not { } domain)
        {
            return;
        }
        // The free edition only lists policies, so it reads nothing from the ledger.
        var latest = Paid
            ? _app.Store.LatestPerGpo(domain.Domain).ToDictionary(v => v.GpoId)
            : new Dictionary<Guid, VersionMeta>();
        // GUIDs already shown from the live list, so the ledger pass below adds each policy at
        // most once.
        var ids = new HashSet<Guid>();

        // Policies currently in the domain come from the live list ...
        foreach (var gpo in _live.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            ids.Add(gpo.Id);
            // Each live policy gets its latest ledger version, if one exists, plus the live
            // modification time as a fallback.
            Row(gpo.Id, gpo.Name, latest.GetValueOrDefault(gpo.Id), gpo.ModifiedUtc);
        }
        // ... plus policies that only the ledger knows (deleted ones, or never listed).
        foreach (var gone in latest.Values.Where(v => !ids.Contains(v.GpoId))
                                          .OrderBy(v => v.GpoName, StringComparer.CurrentCultureIgnoreCase))
        {
            // Ledger-only rows have no live time, so their "Last change" comes from the saved
            // version.
            Row(gone.GpoId, gone.GpoName, gone, null);
        }

        // The row selected before the rebuild is selected again by its GUID tag.
        foreach (ListViewItem item in _policies.Items)
        {
            if (selectedId is { } sel && (Guid)item.Tag! == sel)
            {
                item.Selected = true;
            }
        }

        // Builds one row. State: no version gives "not captured yet" for paid and blank for free;
        // otherwise a deletion marker wins over status, so a deleted and unreviewed policy shows
        // "deleted in domain", yet is still coloured red below.
        void Row(Guid id, string name, VersionMeta? v, DateTime? modified)
        {
            var state = v is null ? (Paid ? "not captured yet" : "")
                : v.Deleted ? "deleted in domain"
                : v.Status == VersionStatus.Unreviewed ? "CHANGED, not approved"
                : "approved";
            // The time from the ledger version wins over the live time when both exist.
            var last = v?.GpoModifiedUtc ?? modified;
            // One store query per captured policy to count its versions; uncaptured rows leave the
            // column blank.
            var count = v is null ? "" : _app.Store.VersionCount(domain.Domain, id).ToString();
            var item = new ListViewItem(new[]
            {
                name, state, last is { } l ? l.ToLocalTime().ToString("g") : "", v?.ChangedBy ?? "",
                count, v?.SettingCount.ToString() ?? "",
            }) { Tag = id };
            if (v is not null && v.Status == VersionStatus.Unreviewed)
            {
                item.ForeColor = Color.Firebrick;
            }
            _policies.Items.Add(item);
        }
    }

    /// <summary>
    /// Policy rows always carry a Guid tag; null unless exactly one row is selected.
    /// </summary>
    private Guid? SelectedGpoId() =>
        _policies.SelectedItems.Count == 1 ? (Guid)_policies.SelectedItems[0].Tag! : null;

    private string SelectedGpoName() =>
        _policies.SelectedItems.Count == 1 ? _policies.SelectedItems[0].Text : "";

    private async Task RefreshLiveAsync()
    {
        // With no domain the busy flag is never taken, so there is nothing to release.
        if (CurrentDomain is not { } domain || !BeginBusy("Reading the policy list..."))
        {
            return;
        }
        try
        {
            // The read runs on the thread pool; _cts was set by BeginBusy just before, and it is
            // cleared only after this await finishes.
            var list = await Task.Run(() => _app.Source.ListAsync(domain.Domain, domain.Server, _cts!.Token));
            // The continuation is back on the UI thread, so the list and controls are updated
            // there.
            _live = list.ToList();
            FillPolicies();
            SetStatus($"{_live.Count} policies in {domain.DisplayName}.");
        }
        catch (GpoSourceException ex)
        {
            Log.Warning("List failed: {Error}", ex.Message);
            SourceProblem(ex.Message);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Shows the error in the status line and in a dialog that lists what the computer and account
    /// need.
    /// </summary>
    private void SourceProblem(string message)
    {
        SetStatus("Could not read the domain: " + message);
        MessageBox.Show(this,
            "GpoLedger could not read the domain.\r\n\r\n" + message + "\r\n\r\n" +
            "Check that this computer has the Group Policy Management feature (RSAT), that you " +
            "can reach a domain controller, and that your Windows account may read and back up " +
            "Group Policy.",
            "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async Task ExportSelectedAsync()
    {
        if (CurrentDomain is not { } domain || SelectedGpoId() is not { } id)
        {
            SetStatus("Select a policy first.");
            return;
        }
        // A null InitialDirectory, when the report folder does not exist, leaves the dialog at its
        // own default folder.
        using var dlg = new SaveFileDialog
        {
            Filter = "HTML (*.html)|*.html",
            FileName = SafeName(SelectedGpoName()) + ".html",
            InitialDirectory = Directory.Exists(Paths.ReportDir) ? Paths.ReportDir : null,
        };
        // The file dialog comes before BeginBusy, so cancelling it never leaves the flag set.
        if (dlg.ShowDialog(this) != DialogResult.OK || !BeginBusy("Reading the policy..."))
        {
            return;
        }
        try
        {
            // The report XML is read live from the domain and flattened into settings before the
            // HTML page is written.
            var xml = await Task.Run(() => _app.Source.GetReportXmlAsync(domain.Domain, domain.Server, id, _cts!.Token));
            var current = ReportFlattener.Flatten(xml);
            File.WriteAllText(dlg.FileName, Reports.SettingsHtml(SelectedGpoName(), domain.DisplayName, current));
            SetStatus("Saved " + dlg.FileName);
        }
        catch (Exception ex) when (ex is GpoSourceException or IOException or InvalidDataException)
        {
            SetStatus("Could not save: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_'; for example "A/B:C"
    /// becomes "A_B_C".
    /// </summary>
    private static string SafeName(string s) =>
        new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// Returns false and leaves state unchanged when an action is already running; otherwise it
    /// sets the flag, creates a new token, shows the progress bar and the given status text.
    /// </summary>
    private bool BeginBusy(string text)
    {
        lock (_gate)
        {
            if (_busy)
            {
                SetStatus("Another action is running.");
                return false;
            }
            _busy = true;
        }
        _cts = new CancellationTokenSource();
        _progress.Visible = true;
        SetStatus(text);
        return true;
    }

    /// <summary>
    /// May run after the form has closed, so controls are touched only while it still exists; the
    /// flag is cleared last, after the token is gone.
    /// </summary>
    private void EndBusy()
    {
        if (!IsDisposed)
        {
            _progress.Visible = false;
        }
        _cts?.Dispose();
        _cts = null;
        lock (_gate)
        {
            _busy = false;
        }
    }

    /// <summary>
    /// True for paid or trial; otherwise it explains where to start the trial and returns false.
    /// </summary>
    private bool NeedPaid(string what)
    {
        if (Paid)
        {
            return true;
        }
        MessageBox.Show(this, what + " needs a license or the free trial. Open the License tab to start the trial.",
            "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    // --------------------------------------------------------------- capture

    private async Task CaptureAsync(bool full, bool scheduled = false)
    {
        if (!scheduled && !NeedPaid("Saving versions"))
        {
            return;
        }
        // A manual capture of the domain in the box must be allowed by the plan; the status line
        // shows the plan's problem text or a general message.
        if (!scheduled && CurrentDomain is { } picked && !LedgerApp.IsAllowed(picked, _settings.Domains, DomainPlan.Current()))
        {
            SetStatus(DomainPlan.Problem(DomainPlan.Current(), _settings.Domains.Count) ?? "This domain is not covered by your plan.");
            return;
        }
        // A manual capture works on the domain in the box; a scheduled one goes wide, but only
        // over the domains covered by the plan.
        var domains = (!scheduled && CurrentDomain is { } one ? new[] { one } : LedgerApp.AllowedDomains(_settings.Domains)).ToList();
        if (domains.Count == 0)
        {
            if (!scheduled)
            {
                SetStatus("Add your domain first (Domains...).");
            }
            return;
        }
        // The busy check is done inline rather than through BeginBusy, so a scheduled run can give
        // up without writing "Another action is running".
        lock (_gate)
        {
            if (_busy)
            {
                if (!scheduled)
                {
                    SetStatus("Another action is running.");
                }
                return;
            }
            _busy = true;
        }
        _cts = new CancellationTokenSource();
        _progress.Visible = true;
        var alerts = new List<string>();
        try
        {
            foreach (var domain in domains)
            {
                // Created on the UI thread, so engine progress reports are posted back to it
                // through SetStatus.
                var progress = new Progress<string>(SetStatus);
                var summary = await Task.Run(() => _app.Engine.CaptureAsync(domain, full, progress, _cts.Token));
                // A domain whose policy list could not be read is skipped; only a manual capture
                // also shows the dialog.
                if (summary.ListError is not null)
                {
                    SetStatus(domain.DisplayName + ": " + summary.ListError);
                    if (!scheduled)
                    {
                        SourceProblem(summary.ListError);
                    }
                    continue;
                }
                // Each unreviewed outcome becomes an alert line, marked deleted or changed.
                foreach (var outcome in summary.Unreviewed)
                {
                    alerts.Add(outcome.GpoName + " (" + (outcome.Kind == CaptureKind.Deleted ? "deleted" : "changed") + ")");
                }
                // Only a full check sets the damaged count; with several domains the last domain's
                // count is the one kept.
                if (full)
                {
                    _damaged = summary.Damaged.Count;
                }
                if (summary.Damaged.Count > 0)
                {
                    alerts.Add($"{summary.Damaged.Count} saved version file(s) of {domain.DisplayName} are damaged and were skipped (see the log)");
                }
                SetStatus($"{domain.DisplayName}: {summary.Count(CaptureKind.New)} new, {summary.Count(CaptureKind.Changed)} changed, " +
                          $"{summary.Count(CaptureKind.Deleted)} deleted, {summary.Count(CaptureKind.Failed)} could not be read." +
                          (summary.Aborted is null ? "" : " " + summary.Aborted) +
                          (summary.Damaged.Count > 0 ? $" WARNING: {summary.Damaged.Count} damaged ledger file(s) skipped." : ""));
            }
            // At most six alert lines are shown; with 9 alerts the tip lists six and ends with
            // "and 3 more".
            if (alerts.Count > 0)
            {
                _tray.ShowBalloonTip(10000, "GpoLedger: policies changed",
                    string.Join("\n", alerts.Take(6)) + (alerts.Count > 6 ? $"\n and {alerts.Count - 6} more" : ""),
                    ToolTipIcon.Warning);
            }
            // The live list is cleared and read again so the policy rows reflect the state after
            // capture.
            _live = [];
            await RefreshLiveQuietAsync();
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not save the ledger");
            SetStatus("The ledger could not be saved: " + ex.Message);
        }
        finally
        {
            // The flag is released before RefreshAll repaints rows, the log and the unapproved
            // count.
            EndBusy();
            RefreshAll();
        }
    }

    /// <summary>
    /// Re-reads the live list without the busy flag, a token or any message; a source error leaves
    /// _live as it was, which after a capture is empty.
    /// </summary>
    private async Task RefreshLiveQuietAsync()
    {
        if (CurrentDomain is not { } domain)
        {
            return;
        }
        try
        {
            var list = await Task.Run(() => _app.Source.ListAsync(domain.Domain, domain.Server, CancellationToken.None));
            _live = list.ToList();
        }
        catch (GpoSourceException)
        {
        }
    }

    /// <summary>
    /// Captures only when paid, scheduling is on and a domain is saved, and only once the interval
    /// has passed. The interval is clamped to 5..1440 minutes, so a setting of 2 waits 5 minutes;
    /// with the one-minute timer a capture can start up to a minute late.
    /// </summary>
    private async Task ScheduledTickAsync()
    {
        if (!Paid || !_settings.ScheduledCapture || _settings.Domains.Count == 0)
        {
            return;
        }
        if (DateTime.UtcNow - _lastScheduledUtc < TimeSpan.FromMinutes(Math.Clamp(_settings.CaptureEveryMinutes, 5, 1440)))
        {
            return;
        }
        // Stamped before the capture, so a run that fails or is skipped because another action is
        // busy still waits a full interval.
        _lastScheduledUtc = DateTime.UtcNow;
        await CaptureAsync(full: false, scheduled: true);
    }

    // --------------------------------------------------------------- history

    private void OpenHistory()
    {
        if (SelectedGpoId() is { } id)
        {
            OpenHistory(id, null);
        }
    }

    /// <summary>
    /// Loads the versions of one policy from the ledger and lists them newest first on the History
    /// tab, selecting the requested version or the newest one.
    /// </summary>
    private void OpenHistory(Guid gpoId, string? versionId)
    {
        if (!NeedPaid("The history"))
        {
            return;
        }
        if (CurrentDomain is not { } domain)
        {
            return;
        }
        _shownVersions = _app.Store.Versions(domain.Domain, gpoId);
        _versions.Items.Clear();
        _changes.Items.Clear();
        // With nothing to show, the title says whether damaged files are the cause, and the
        // History tab still opens.
        if (_shownVersions.Count == 0)
        {
            var damaged0 = _app.Store.DamagedVersions(domain.Domain, gpoId).Count;
            _historyTitle.Text = damaged0 > 0
                ? $"WARNING: {damaged0} saved version(s) of this policy are damaged and cannot be shown."
                : "Nothing saved for this policy yet. Press 'Capture now'.";
            _tabs.SelectedIndex = 1;
            return;
        }
        var damaged = _app.Store.DamagedVersions(domain.Domain, gpoId).Count;
        // The last entry, the newest, supplies the policy name, which covers a policy renamed
        // since its first version.
        _historyTitle.Text = $"{_shownVersions[^1].GpoName}   ({_shownVersions.Count} versions)" +
            (damaged > 0 ? $"   WARNING: {damaged} saved version(s) are damaged and not shown" : "");
        // Cast to IEnumerable so LINQ's Reverse yields a reversed sequence; List.Reverse would
        // reverse _shownVersions in place and break the previous-version lookup.
        foreach (var v in ((IEnumerable<VersionMeta>)_shownVersions).Reverse())
        {
            var status = v.Deleted ? "deleted"
                : v.Status == VersionStatus.Approved ? "approved" + (v.ApprovedBy.Length > 0 ? " by " + v.ApprovedBy : "")
                : "NOT APPROVED";
            var item = new ListViewItem(new[]
            {
                v.CapturedUtc.ToLocalTime().ToString("g"), v.Reason,
                v.ChangedBy.Length > 0 ? v.ChangedBy : "unknown", status, v.Note,
            }) { Tag = v };
            if (v.Status == VersionStatus.Unreviewed)
            {
                item.ForeColor = Color.Firebrick;
            }
            _versions.Items.Add(item);
        }
        _tabs.SelectedIndex = 1;
        // Falls back to the first row, the newest version; selecting it raises
        // SelectedIndexChanged, which fills the changes list.
        var pick = _versions.Items.Cast<ListViewItem>()
            .FirstOrDefault(i => versionId is not null && ((VersionMeta)i.Tag!).VersionId == versionId)
            ?? _versions.Items[0];
        pick.Selected = true;
    }

    private VersionMeta? SelectedVersion() =>
        _versions.SelectedItems.Count == 1 ? _versions.SelectedItems[0].Tag as VersionMeta : null;

    /// <summary>
    /// Diffs the selected version against the one before it in _shownVersions; the oldest version
    /// is diffed against an empty settings map, so all its settings show as added.
    /// </summary>
    private void ShowChangesOfSelected()
    {
        _changes.Items.Clear();
        if (SelectedVersion() is not { } v)
        {
            return;
        }
        var index = _shownVersions.FindIndex(x => x.VersionId == v.VersionId);
        var prev = index > 0 ? _shownVersions[index - 1] : null;
        try
        {
            var changes = prev is null
                ? ReportFlattener.Diff(new Dictionary<string, string>(), ReportFlattener.Flatten(_app.Store.ReadReport(v)))
                : ReportFlattener.DiffReports(_app.Store.ReadReport(prev), _app.Store.ReadReport(v));
            ShowChanges(prev, v, changes, prev is null ? "first capture: all settings" : "since the version before");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            SetStatus("This version could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// Records the from/to pair and the change list for SaveChangePage, then fills the list with
    /// one coloured row per change.
    /// </summary>
    private void ShowChanges(VersionMeta? from, VersionMeta to, List<SettingChange> changes, string caption)
    {
        _shownFrom = from;
        _shownTo = to;
        _shownChanges = changes;
        _changes.Items.Clear();
        foreach (var c in changes)
        {
            var word = c.Kind switch { ChangeKind.Added => "added", ChangeKind.Removed => "removed", _ => "changed" };
            var item = new ListViewItem(new[] { word, c.Path, c.Old, c.New })
            {
                // Green for added, red for removed, amber for changed; the fore colour is fixed to
                // black so the text stays readable on these backgrounds.
                BackColor = c.Kind switch
                {
                    ChangeKind.Added => Color.FromArgb(230, 246, 234),
                    ChangeKind.Removed => Color.FromArgb(253, 236, 236),
                    _ => Color.FromArgb(255, 246, 224),
                },
                ForeColor = Color.Black,
            };
            _changes.Items.Add(item);
        }
        SetStatus($"{changes.Count} setting change(s), {caption}.");
    }

    private async Task CompareWithLiveAsync()
    {
        // A deletion marker has no saved report to compare, so it is treated as no selection.
        if (CurrentDomain is not { } domain || SelectedVersion() is not { } v || v.Deleted)
        {
            SetStatus("Select a saved version first.");
            return;
        }
        if (!BeginBusy("Reading the policy as it is now..."))
        {
            return;
        }
        try
        {
            var xml = await Task.Run(() => _app.Source.GetReportXmlAsync(domain.Domain, domain.Server, v.GpoId, _cts!.Token));
            // The saved report is the base and the live XML the target, so "added" means present
            // now but not in that version.
            var changes = ReportFlattener.DiffReports(_app.Store.ReadReport(v), xml);
            // The "to" side is the policy as it is now, not a saved version, so the saved page says so.
            var now = new VersionMeta { VersionId = "now", GpoId = v.GpoId, GpoName = _shownVersions[^1].GpoName, Domain = v.Domain, CapturedUtc = DateTime.UtcNow, Status = "Live, not saved" };
            ShowChanges(v, now, changes, "from this version to the policy now");
        }
        catch (Exception ex) when (ex is GpoSourceException or InvalidDataException)
        {
            SetStatus("Could not compare: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
        }
        finally
        {
            EndBusy();
        }
    }

    // -------------------------------------------------------------- approval

    private void ApproveSelected()
    {
        // Asks for a note, records the approval with the current user, then reloads the history
        // and the policy list.
        if (SelectedVersion() is not { } v)
        {
            return;
        }
        if (v.Status == VersionStatus.Approved)
        {
            SetStatus("That version is already approved.");
            return;
        }
        var note = Prompt.Ask(this, "Approve this change",
            $"Approve this change to '{v.GpoName}'? Say why it is fine (ticket number, who asked). " +
            "It is saved with your name and the date.");
        // A null answer means the prompt was cancelled, and nothing is approved.
        if (note is null)
        {
            return;
        }
        try
        {
            _app.Store.Approve(v, LedgerApp.User, note);
        }
        catch (InvalidOperationException ex)
        {
            SetStatus(ex.Message);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not save the approval: " + ex.Message);
            return;
        }
        // The history is reopened on the same version so the new status and note are shown, and
        // the policy rows repaint.
        OpenHistory(v.GpoId, v.VersionId);
        FillPolicies();
    }

    /// <summary>
    /// Saves whatever comparison is currently shown, which can be a compare against the live
    /// policy.
    /// </summary>
    private void SaveChangePage()
    {
        if (_shownTo is null)
        {
            SetStatus("Select a version first.");
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Filter = "HTML (*.html)|*.html",
            FileName = SafeName(_shownTo.GpoName) + "-changes.html",
            InitialDirectory = Directory.Exists(Paths.ReportDir) ? Paths.ReportDir : null,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            File.WriteAllText(dlg.FileName, Reports.DiffHtml(_shownFrom, _shownTo, _shownChanges));
            SetStatus("Saved " + dlg.FileName);
        }
        catch (IOException ex)
        {
            SetStatus("Could not save: " + ex.Message);
        }
    }

    // -------------------------------------------------------------- rollback

    private async Task RollbackSelectedAsync()
    {
        if (!NeedPaid("Rollback"))
        {
            return;
        }
        if (CurrentDomain is not { } domain || SelectedVersion() is not { } target)
        {
            SetStatus("Select the version to go back to.");
            return;
        }
        if (target.Deleted)
        {
            MessageBox.Show(this, "That entry only marks that the policy was deleted. Pick the version before it.",
                "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!BeginBusy("Working out what a rollback would change..."))
        {
            return;
        }
        // The plan step has no finally, so each catch releases the flag itself before returning.
        RollbackPlan plan;
        try
        {
            plan = await Task.Run(() => _app.Rollback.PlanAsync(domain, target, _cts!.Token));
        }
        catch (Exception ex) when (ex is GpoSourceException or InvalidDataException or InvalidOperationException)
        {
            SetStatus("Could not prepare the rollback: " + ex.Message);
            EndBusy();
            return;
        }
        catch (OperationCanceledException)
        {
            SetStatus("Stopped.");
            EndBusy();
            return;
        }
        using var dialog = new RollbackDialog(plan, _app.Rollback);
        try
        {
            dialog.ShowDialog(this);
        }
        finally
        {
            EndBusy();
        }
        // After a change the live list is read again (taking the flag anew) and the history
        // reopens on the newest version.
        if (dialog.Changed)
        {
            await RefreshLiveAsync();
            OpenHistory(target.GpoId, null);
        }
    }

    // ------------------------------------------------------------------ log

    private DateTime PeriodStartUtc() => DateTime.UtcNow.AddDays(_period.SelectedIndex switch { 0 => -7, 1 => -30, 2 => -90, _ => -365 });

    /// <summary>
    /// Lists ledger versions captured since the period start, newest handling left to the store,
    /// leaving out first captures so only real changes appear.
    /// </summary>
    private void FillLog()
    {
        _log.Items.Clear();
        if (CurrentDomain is not { } domain)
        {
            return;
        }
        // The free edition gets one explanatory row instead of ledger data.
        if (!Paid)
        {
            _log.Items.Add(new ListViewItem(new[] { "", "The change log needs a license or the free trial (License tab).", "", "", "" }));
            return;
        }
        foreach (var v in _app.Store.Recent(domain.Domain, PeriodStartUtc()).Where(v => v.Reason != VersionReason.First))
        {
            var item = new ListViewItem(new[]
            {
                v.CapturedUtc.ToLocalTime().ToString("g"), v.GpoName, v.Reason,
                v.ChangedBy.Length > 0 ? v.ChangedBy : "unknown",
                v.Status == VersionStatus.Approved ? "approved" + (v.ApprovedBy.Length > 0 ? " by " + v.ApprovedBy : "") : "NOT APPROVED",
            }) { Tag = v };
            if (v.Status == VersionStatus.Unreviewed)
            {
                item.ForeColor = Color.Firebrick;
            }
            _log.Items.Add(item);
        }
    }

    /// <summary>
    /// Writes an HTML page with all versions since the period start and the domain's audit entries;
    /// it does not apply the tab's first-capture filter.
    /// </summary>
    private void SaveLogPage()
    {
        if (!NeedPaid("The change log") || CurrentDomain is not { } domain)
        {
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Filter = "HTML (*.html)|*.html",
            FileName = $"GpoLedger-change-log-{DateTime.Now:yyyy-MM-dd}.html",
            InitialDirectory = Directory.Exists(Paths.ReportDir) ? Paths.ReportDir : null,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var start = PeriodStartUtc();
        try
        {
            File.WriteAllText(dlg.FileName, Reports.LedgerHtml(domain.Domain, start, _app.Store.Recent(domain.Domain, start), _app.Store.ReadAudit(domain.Domain)));
            SetStatus("Saved " + dlg.FileName);
        }
        catch (IOException ex)
        {
            SetStatus("Could not save: " + ex.Message);
        }
    }

    // ----------------------------------------------------------- refreshing

    private void RefreshAll()
    {
        FillDomainPick();
        FillPolicies();
        if (_tabs.SelectedIndex == 2)
        {
            FillLog();
        }
        // Unapproved changes are counted only for paid editions and only in the domain in the box.
        var unreviewed = Paid && CurrentDomain is { } d ? _app.UnreviewedNow(d.Domain).Count : 0;
        _status.Text = (unreviewed > 0 ? $"{unreviewed} policy change(s) not approved.   " : "")
            + (_damaged > 0 ? $"WARNING: {_damaged} damaged ledger file(s) (see the log).   " : "")
            + (Paid ? AppLicense.StatusText() : "Free edition: list policies and save settings pages (License tab for the free trial)");
        // Cut to 60 characters to stay within the tooltip length NotifyIcon accepts.
        _tray.Text = Truncate("GpoLedger - " + (unreviewed > 0 ? $"{unreviewed} not approved" : "no unapproved changes"), 60);
    }

    /// <summary>
    /// Keeps the first n characters; "abcdef" with n = 3 gives "abc".
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// Can be called from any thread, including Progress callbacks; off the UI thread it posts
    /// itself back with BeginInvoke. If the handle is gone, the InvalidOperationException is
    /// dropped and the text is lost.
    /// </summary>
    private void SetStatus(string text)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => SetStatus(text)));
            }
            catch (InvalidOperationException)
            {
            }
            return;
        }
        _status.Text = text;
    }

    // ------------------------------------------------------------- tray

    private void BuildTray()
    {
        _tray.Icon = Icon;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open GpoLedger", null, (_, _) => ShowWindow());
        menu.Items.Add("Capture now", null, (_, _) => _ = CaptureAsync(full: false));
        // The flag makes OnFormClosing close the window instead of hiding it in the tray.
        menu.Items.Add("Exit", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => ShowWindow();
    }

    /// <summary>
    /// Works from hidden and minimized states: show, restore, then bring to the front.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// A user close is turned into hiding to the tray only when scheduled capture would otherwise
    /// stop, that is paid, enabled and with a domain. Any other close cancels the running action
    /// and removes the tray icon and timer.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing
            && Paid && _settings.ScheduledCapture && _settings.Domains.Count > 0)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(4000, "GpoLedger is still running", "It keeps checking your policies. Use the tray icon to open it or exit.", ToolTipIcon.Info);
            return;
        }
        _cts?.Cancel();
        _tray.Visible = false;
        _tray.Dispose();
        _schedule.Stop();
    }

    // ----------------------------------------------------------- licensing

    private async Task RevalidateAsync()
    {
        try
        {
            await AppLicense.RevalidateIfDueAsync();
            RefreshAll();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License revalidation failed");
        }
    }

    /// <summary>
    /// Only cancellation is swallowed here; other exceptions from the check are not caught.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            var result = await _updateModel.CheckAsync();
            ShowNotices(_updateModel.NoticesFor(result));
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Rebuilds the notice panel, one row per notice, sized to the current window width but never
    /// narrower than 300 pixels; with a client width of 1040 a row may be up to 1010 wide.
    /// </summary>
    private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        _updates.Controls.Clear();
        foreach (var n in notices)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0),
            };
            var text = new LinkLabel
            {
                Text = n.Text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0),
            };
            // Default links are cleared so only the spans found by LinksIn become clickable.
            text.Links.Clear();
            foreach (var (start, length, url) in UpdateNoticeModel.LinksIn(n.Text))
            {
                text.Links.Add(start, length, url);
            }
            // The URL travels as LinkData and is checked again in OpenUrl.
            text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
            row.Controls.Add(text);
            if (n.Kind == UpdateNoticeKind.NewVersion)
            {
                if (n.ReleaseNotesUrl is not null)
                {
                    LittleButton("Release notes", () => OpenUrl(n.ReleaseNotesUrl));
                }
                LittleButton("Skip this version", () => _updateModel.SkipVersion(n));
                LittleButton("Don't show update messages", () => _updateModel.SetMessages(false, false));
            }
            else
            {
                if (n.OfferAddToRatchet)
                {
                    // The button is disabled while the request runs so it cannot be sent twice;
                    // success removes the row, failure enables it again.
                    var add = new Button { Text = "Add to Ratchet", AutoSize = true };
                    add.Click += async (_, _) =>
                    {
                        add.Enabled = false;
                        var (ok, message) = await _updateModel.AddToRatchetAsync();
                        SetStatus(message);
                        if (ok)
                        {
                            // Disposing the row removes it from the panel, so the panel hides once
                            // no rows are left.
                            row.Dispose();
                            _updates.Visible = _updates.Controls.Count > 0;
                        }
                        else
                        {
                            add.Enabled = true;
                        }
                    };
                    row.Controls.Add(add);
                }
                LittleButton("Remind me later", () => _updateModel.ReminderShown());
                LittleButton("Don't show again", () => _updateModel.DontShowReminderAgain());
            }
            _updates.Controls.Add(row);

            // Local helper that captures this row: the click runs the action and then removes the
            // row.
            void LittleButton(string label, Action a)
            {
                var b = new Button { Text = label, AutoSize = true };
                b.Click += (_, _) =>
                {
                    a();
                    row.Dispose();
                    _updates.Visible = _updates.Controls.Count > 0;
                };
                row.Controls.Add(b);
            }
        }
        // The panel is shown only when at least one notice produced a row.
        _updates.Visible = _updates.Controls.Count > 0;
    }

    /// <summary>
    /// Opens only links that IsWebLink accepts, through the shell; a missing handler's
    /// Win32Exception is ignored.
    /// </summary>
    private static void OpenUrl(string? url)
    {
        if (!UpdateNoticeModel.IsWebLink(url))
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
