// STAND-IN for SOLMEVIO.Tools.WinFormsKit, the maker's Windows Forms kit, which no registry serves:
// the theme (light, or dark where the UI settings file says "Theme": "Dark"), the muted text role,
// the settings file's place, and sizing a window to the screen it opens on.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools.WinFormsKit;

public enum TextRole { Normal, Muted }

public static class UiSettingsStore
{
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", app, "ui-settings.json");
}

public static class ThemeManager
{
    private static readonly Color DarkBack = Color.FromArgb(32, 34, 38);
    private static readonly Color DarkField = Color.FromArgb(45, 48, 54);
    private static readonly Color DarkText = Color.FromArgb(230, 232, 235);

    public static bool Dark { get; private set; }

    public static void Initialize(string settingsPath)
    {
        try
        {
            Dark = File.Exists(settingsPath)
                && Regex.IsMatch(File.ReadAllText(settingsPath), @"""Theme""\s*:\s*""Dark""", RegexOptions.IgnoreCase);
        }
        catch (IOException) { Dark = false; }
    }

    /// <summary>Applies the theme's colours and the text roles to the form and everything on it.</summary>
    public static void Attach(Control root)
    {
        if (Dark)
        {
            root.BackColor = root is TextBoxBase or ListView or ComboBox or ListBox ? DarkField : DarkBack;
            root.ForeColor = DarkText;
        }
        if (ThemeApplier.RoleOf(root) == TextRole.Muted) root.ForeColor = ThemeApplier.MutedColor;
        foreach (Control child in root.Controls) Attach(child);
    }
}

public static class ThemeApplier
{
    private static readonly ConditionalWeakTable<Control, object> Roles = new();

    public static Color MutedColor => ThemeManager.Dark ? Color.FromArgb(150, 156, 165) : Color.FromArgb(91, 103, 117);

    public static void SetRole(Control control, TextRole role)
    {
        Roles.Remove(control);
        Roles.Add(control, role);
        if (role == TextRole.Muted) control.ForeColor = MutedColor;
    }

    internal static TextRole RoleOf(Control control) => Roles.TryGetValue(control, out var role) ? (TextRole)role : TextRole.Normal;
}

public static class ScreenFit
{
    /// <summary>The screen the mouse cursor is on.</summary>
    public static Func<Screen> CursorTarget { get; } = () => Screen.FromPoint(Cursor.Position);

    /// <summary>The wanted size, but never larger than the target screen's working area, centred on it.</summary>
    public static void Init(Form form, Size size, Size minimumSize, Func<Screen> target)
    {
        var area = target().WorkingArea;
        form.StartPosition = FormStartPosition.Manual;
        form.MinimumSize = new Size(Math.Min(minimumSize.Width, area.Width), Math.Min(minimumSize.Height, area.Height));
        form.Size = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
    }
}
