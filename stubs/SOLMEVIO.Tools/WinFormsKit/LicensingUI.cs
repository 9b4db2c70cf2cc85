// STAND-IN for the licensing panel of SOLMEVIO.Tools, which no registry serves: the licence's
// status and warning, the machine note and the disclosure, with a trial, an activation and an
// import, each through AppLicenseCore (which, as a stand-in itself, refuses them).
namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// A panel that shows the licence status and expiry warning from AppLicenseCore, the machine note
/// and the disclosure, with buttons for a trial, an activation and a file import. While a button's
/// action runs, every button made by Button is disabled; afterwards the returned message is shown,
/// the status is redrawn, and LicenseChanged is raised only when the action succeeded. The core's
/// LicenseChanged and the progress text reach the UI thread through BeginInvoke.
/// </summary>
public static class LicensingUI
{
    public sealed class LicenseScreenOptions
    {
        public string MachineNote { get; set; } = "";
        public string Disclosure { get; set; } = "";
    }

    public sealed class AppLicenseCoreAdapter
    {
        public AppLicenseCoreAdapter(AppLicenseCore core, LicenseScreenOptions options)
        {
            Core = core;
            Options = options;
        }

        public AppLicenseCore Core { get; }
        public LicenseScreenOptions Options { get; }
    }

    public sealed class LicensePanel : UserControl
    {
        private readonly AppLicenseCore _core;
        private readonly Label _status = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        private readonly Label _warning = new() { AutoSize = true, ForeColor = Color.Firebrick };
        private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(760, 0) };
        private readonly TextBox _trialEmail = new() { Width = 260 };
        private readonly TextBox _key = new() { Width = 260 };
        private readonly TextBox _email = new() { Width = 260 };
        private readonly List<Button> _buttons = new();

        /// <summary>Raised after a trial, activation or import changed the licence.</summary>
        public event EventHandler? LicenseChanged;

        public LicensePanel(AppLicenseCoreAdapter adapter)
        {
            _core = adapter.Core;
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
            layout.Controls.Add(_status);
            layout.Controls.Add(_warning);
            layout.Controls.Add(new Label { Text = adapter.Options.MachineNote, AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(3, 8, 3, 8) });
            layout.Controls.Add(Row("Email for the free trial:", _trialEmail, Button("Start trial", () => _core.StartTrialAsync(_trialEmail.Text.Trim(), Progress))));
            layout.Controls.Add(Row("License key:", _key, null));
            layout.Controls.Add(Row("Email:", _email, Button("Activate", () => _core.ActivateAsync(_key.Text.Trim(), _email.Text.Trim(), Progress))));
            layout.Controls.Add(Button("Import license file...", ImportAsync));
            layout.Controls.Add(_message);
            layout.Controls.Add(new TextBox
            {
                Text = adapter.Options.Disclosure, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Size = new Size(760, 120), Margin = new Padding(3, 12, 3, 3),
            });
            Controls.Add(layout);
            _core.LicenseChanged += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(ShowStatus)); };
            ShowStatus();
        }

        private void ShowStatus()
        {
            _status.Text = _core.StatusText();
            _warning.Text = _core.ExpiryWarning() ?? "";
        }

        private void Progress(string text)
        {
            if (!InvokeRequired) _message.Text = text;
            else if (IsHandleCreated) BeginInvoke(new Action(() => _message.Text = text));
        }

        private static FlowLayoutPanel Row(string label, TextBox box, Button? button)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = label, Width = 170, Margin = new Padding(3, 7, 3, 3) });
            row.Controls.Add(box);
            if (button is not null) row.Controls.Add(button);
            return row;
        }

        private Button Button(string text, Func<Task<(bool ok, string message)>> action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += async (_, _) =>
            {
                _buttons.ForEach(b => b.Enabled = false);
                try
                {
                    var (ok, message) = await action();
                    _message.Text = message;
                    ShowStatus();
                    if (ok) LicenseChanged?.Invoke(this, EventArgs.Empty);
                }
                finally { _buttons.ForEach(b => b.Enabled = true); }
            };
            _buttons.Add(button);
            return button;
        }

        private Task<(bool ok, string message)> ImportAsync()
        {
            using var dialog = new OpenFileDialog { Filter = "License file (*.dat;*.lic)|*.dat;*.lic|All files (*.*)|*.*" };
            return dialog.ShowDialog(this) == DialogResult.OK
                ? _core.ImportLicenseFileAsync(dialog.FileName)
                : Task.FromResult((false, "No file was chosen."));
        }
    }
}
