/*
 * Exposes the program's display version and a fixed disclosure text stating what data leaves the
 * computer. The version is worked out once, in the static constructor, the first time Version is
 * read.
 */
using System.Reflection;

namespace GpoLedger.UI;

internal static class AppInfo
{
    public static string Version { get; }

    public const string Disclosure = "What GpoLedger sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When GpoLedger itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a domain or policy GpoLedger was working on) is sent to SOLMEVIO's AutoTicket service (reports.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: GpoLedger talks only to the domain controllers of the domains you add, and your policy settings, backups, history and reports stay on this computer.";

    static AppInfo()
    {
        // Prefers the informational version attribute, which is null when the assembly carries
        // none.
        var v = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        v ??= typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?";
        // Drops build metadata after a plus sign, so "1.4.2+abc123" shows as "1.4.2".
        Version = v.Split('+')[0];
    }
}
