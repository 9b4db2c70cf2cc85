/*
 * Shows a fixed rollback plan for one GPO as a table of setting changes plus warnings. It offers
 * two actions that call RollbackService on the thread pool: make an unlinked test copy, or run the
 * rollback after the user types the policy name. Buttons are turned off while an action runs and
 * turned back on after a failure. Changed tells the caller that a rollback succeeded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GpoLedger.Core.Engine;
using GpoLedger.Core.Model;
using GpoLedger.Core.Source;
using SOLMEVIO.Tools.WinFormsKit;

namespace GpoLedger.UI;

/// <summary>
/// The plan for one GPO: what goes back, then either go back in AD or create a disconnected test
/// copy. Nothing here changes anything until a button is pressed.
/// </summary>
internal sealed class RollbackDialog : Form
{
    private readonly RollbackPlan _plan;
    private readonly RollbackService _service;

    private readonly ListView _changes = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
    };
    private readonly TextBox _confirm = new() { Width = 320 };
    /// <summary>
    /// Starts disabled, and only the TextChanged handler below can turn it on.
    /// </summary>
    private readonly Button _go = new() { Text = "Roll back now", AutoSize = true, Enabled = false };
    private readonly Button _copy = new() { Text = "Restore as a test copy", AutoSize = true };
    private readonly Label _result = new()
    {
        AutoSize = true, MaximumSize = new System.Drawing.Size(820, 0), Dock = DockStyle.Bottom,
        Padding = new Padding(8),
    };

    /// <summary>
    /// Set only after ExecuteAsync reports Ok, so the owner knows the GPO changed.
    /// </summary>
    public bool Changed { get; private set; }

    public RollbackDialog(RollbackPlan plan, RollbackService service)
    {
        _plan = plan;
        _service = service;
        Text = "Roll back: " + plan.Target.GpoName;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new System.Drawing.Size(860, 560);
        AutoScaleMode = AutoScaleMode.Font;

        var header = new Label
        {
            Text = plan.NothingToDo
                ? $"'{plan.Target.GpoName}' already has exactly the settings of the version from {RollbackService.FormatId(plan.Target.VersionId)}. Nothing to roll back."
                : $"Going back to the version from {RollbackService.FormatId(plan.Target.VersionId)} changes {plan.Changes.Count} setting(s) (shown below). Nothing is changed until you press a button.",
            AutoSize = true, MaximumSize = new System.Drawing.Size(840, 0), Dock = DockStyle.Top,
            Padding = new Padding(8),
        };

        _changes.Columns.AddRange(new[]
        {
            new ColumnHeader { Text = "What", Width = 70 },
            new ColumnHeader { Text = "Setting", Width = 420 },
            new ColumnHeader { Text = "Now", Width = 150 },
            new ColumnHeader { Text = "After rollback", Width = 150 },
        });
        // Kinds describe the rollback's effect. Added means the setting is missing now and
        // returns, so Now shows "(missing)". Removed means it exists now and goes away, so After
        // shows "(removed)".
        foreach (var change in plan.Changes)
        {
            _changes.Items.Add(new ListViewItem(new[]
            {
                change.Kind switch
                {
                    ChangeKind.Added => "returns",
                    ChangeKind.Removed => "goes away",
                    _ => "changes",
                },
                change.Path,
                change.Kind == ChangeKind.Added ? "(missing)" : change.Old,
                change.Kind == ChangeKind.Removed ? "(removed)" : change.New,
            }));
        }

        var warnings = new TextBox
        {
            Multiline = true, ReadOnly = true, Height = 90, Dock = DockStyle.Bottom,
            ScrollBars = ScrollBars.Vertical,
            Text = string.Join(Environment.NewLine, plan.Warnings.Select(w => "- " + w)),
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8),
        };
        buttons.Controls.Add(_copy);
        buttons.Controls.Add(new Label
        {
            Text = "To roll back, type the policy name (" + plan.Target.GpoName + "):",
            AutoSize = true, Margin = new Padding(24, 8, 4, 0),
        });
        buttons.Controls.Add(_confirm);
        buttons.Controls.Add(_go);
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        CancelButton = close;

        // Stays off for a plan with nothing to do, whatever is typed. Otherwise it is on only
        // while NameMatches accepts the typed name.
        _confirm.TextChanged += (_, _) =>
            _go.Enabled = !plan.NothingToDo && RollbackService.NameMatches(_confirm.Text, plan.Target.GpoName);
        _copy.Click += async (_, _) => await TestCopyAsync();
        _go.Click += async (_, _) => await RollBackAsync();

        // WinForms docks later-added controls first. So buttons, warnings, result and header take
        // their edges, and the Fill list added first gets what is left.
        Controls.Add(_changes);
        Controls.Add(header);
        Controls.Add(_result);
        Controls.Add(warnings);
        Controls.Add(buttons);

        ThemeManager.Attach(this);
    }

    /// <summary>
    /// Only one test copy can run at a time because the button is off until the attempt ends. The
    /// await brings the result text back on the UI thread.
    /// </summary>
    private async Task TestCopyAsync()
    {
        _copy.Enabled = false;
        try
        {
            // Passes default as the token, so the operation cannot be cancelled from here.
            var created = await Task.Run(() =>
                _service.CreateTestCopyAsync(_plan.Domain, _plan.Target, LedgerApp.User, default));
            _result.Text = $"Created '{created.Name}'. It is not linked anywhere: link it to a test OU " +
                           "(or apply it to a test computer) and check the result before you roll back.";
        }
        catch (Exception ex) when (ex is GpoSourceException or InvalidOperationException)
        {
            _result.Text = "The test copy could not be created: " + ex.Message;
        }
        finally { _copy.Enabled = true; }
    }

    /// <summary>
    /// On success, all three inputs stay off, so the same plan cannot run twice. On failure, the
    /// name box and copy button come back. Roll back stays off until the name text changes and
    /// fires TextChanged again.
    /// </summary>
    private async Task RollBackAsync()
    {
        _go.Enabled = false;
        _copy.Enabled = false;
        _confirm.Enabled = false;
        try
        {
            // The typed name is trimmed, so stray spaces around it are not sent to ExecuteAsync.
            var result = await Task.Run(() =>
                _service.ExecuteAsync(_plan, _confirm.Text.Trim(), LedgerApp.User, default));
            _result.Text = result.Message;
            if (result.Ok)
            {
                Changed = true;
                _go.Enabled = false;
            }
            else
            {
                _confirm.Enabled = true;
                _copy.Enabled = true;
            }
        }
        catch (Exception ex) when (ex is GpoSourceException or InvalidOperationException or System.IO.IOException)
        {
            _result.Text = "The rollback stopped: " + ex.Message;
            _confirm.Enabled = true;
            _copy.Enabled = true;
        }
    }
}
