/*
 * Lets the user edit a list of domains, each with an optional domain controller, in a modal
 * dialog. The constructor works on copies of the given entries and exposes them through Domains,
 * so the caller can take the edited list after OK and ignore it after Cancel. The list box and
 * _domains share indexes: Fill rebuilds the list in _domains order, the selection handler loads
 * the chosen entry into the text boxes, and AddOrUpdate and Remove change _domains at that index
 * and then call Fill.
 */
using System.Text.RegularExpressions;
using GpoLedger.Core.Config;
using SOLMEVIO.Tools.WinFormsKit;

namespace GpoLedger.UI;

internal sealed class DomainsDialog : Form
{
    private readonly List<DomainConfig> _domains;
    public IReadOnlyList<DomainConfig> Domains => _domains;

    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _domain = new() { Width = 300 };
    private readonly TextBox _server = new() { Width = 300 };

    public DomainsDialog(IEnumerable<DomainConfig> domains)
    {
        // New objects with Id, Domain and Server, so edits here leave the caller's entries
        // untouched.
        _domains = domains.Select(d => new DomainConfig { Id = d.Id, Domain = d.Domain, Server = d.Server }).ToList();
        Text = "Domains";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(520, 360);
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2, Padding = new(8) };
        layout.Controls.Add(new Label { Text = "Domain (DNS name):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_domain, 1, 0);
        layout.Controls.Add(new Label { Text = "Domain controller (optional):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(_server, 1, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new(8) };
        var add = Btn("Add / update", AddOrUpdate);
        var remove = Btn("Remove", Remove);
        var ok = Btn("OK", () => { }, DialogResult.OK);
        var cancel = Btn("Cancel", () => { }, DialogResult.Cancel);
        AcceptButton = ok;

        var help = new Label
        {
            Text = "Leave the domain empty for the domain this computer is in. The domain controller is optional: without it Windows picks one. You need the right to read and back up Group Policy (Domain Admins, or delegated), and the Group Policy Management feature must be installed on this computer.",
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Dock = DockStyle.Top,
            Padding = new(8)
        };

        _list.SelectedIndexChanged += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            _domain.Text = _domains[_list.SelectedIndex].Domain;
            _server.Text = _domains[_list.SelectedIndex].Server;
        };

        // The fill-docked list is added first so it is laid out last and takes the space the
        // docked panels leave.
        Controls.Add(_list);
        Controls.Add(help);
        Controls.Add(layout);
        Controls.Add(buttons);
        Fill();
        ThemeManager.Attach(this);

        // Buttons appear in creation order; OK and Cancel do nothing on click and close the dialog
        // only through their DialogResult.
        Button Btn(string text, Action act, DialogResult r = DialogResult.None)
        {
            var b = new Button { Text = text, AutoSize = true, DialogResult = r };
            b.Click += (_, _) => act();
            buttons.Controls.Add(b);
            return b;
        }
    }

    private void Fill()
    {
        // Clearing the items drops the selection, so after an edit the next Add / update adds a
        // new entry until an item is chosen again.
        _list.Items.Clear();
        foreach (var d in _domains)
            _list.Items.Add(d.DisplayName + (d.Server.Length > 0 ? "  via " + d.Server : ""));
    }

    private void AddOrUpdate()
    {
        var dns = _domain.Text.Trim();
        // Empty means this computer's own domain. Otherwise a letter or digit followed by up to
        // 252 letters, digits, dots or hyphens, 253 characters at most: "corp.example.com" passes,
        // "-corp" and "corp_x" fail.
        if (dns.Length > 0 && !Regex.IsMatch(dns, @"^[A-Za-z0-9][A-Za-z0-9\.\-]{0,252}$"))
        {
            MessageBox.Show(this, "That is not a valid DNS name. Use letters, digits, dots and hyphens, for example corp.example.com.", "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var srv = _server.Text.Trim();
        if (srv.Length > 0 && !Regex.IsMatch(srv, @"^[A-Za-z0-9][A-Za-z0-9\.\-]{0,252}$"))
        {
            MessageBox.Show(this, "That is not a valid server name.", "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With a selection the entry is overwritten in place and keeps its Id; without one, a new
        // entry is added only if no entry has the same domain ignoring case, so re-adding an
        // existing name changes nothing, not even its server.
        if (_list.SelectedIndex >= 0)
        {
            _domains[_list.SelectedIndex].Domain = dns;
            _domains[_list.SelectedIndex].Server = srv;
        }
        else if (!_domains.Any(d => d.Domain.Equals(dns, StringComparison.OrdinalIgnoreCase)))
            _domains.Add(new DomainConfig { Domain = dns, Server = srv });
        Fill();
    }

    private void Remove()
    {
        // Without a selection nothing is removed; afterwards the boxes are emptied because they
        // still show the removed entry.
        if (_list.SelectedIndex < 0) return;
        _domains.RemoveAt(_list.SelectedIndex);
        _domain.Clear();
        _server.Clear();
        Fill();
    }
}
