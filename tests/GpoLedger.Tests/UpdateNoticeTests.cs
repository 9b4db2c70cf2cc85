/*
 * Tests UpdateNoticeModel, which turns an update check result into notices for a new version or
 * for the Ratchet reminder. It keeps the user's choices in two JSON files: one for each app and
 * one shared under the folder. Each test builds fresh models on the same folder to show that the
 * choices persist. The last test checks which text counts as a web link.
 */
using GpoLedger.Core.Updates;

namespace GpoLedger.Tests;

public class UpdateNoticeTests
{
    /// <summary>
    /// The first path is this app's own file; the second is the file shared by every app under the
    /// folder.
    /// </summary>
    private static UpdateNoticeModel Model(string folder) =>
        new("GpoLedger", "1.2.0", Path.Combine(folder, "app", "updates.json"), Path.Combine(folder, "updates.json"));

    private static readonly UpdateCheckResult Newer = new("1.3.0", "https://www.vendor.example/products_services", "https://www.vendor.example/gpoledger/releases/1.3.0");

    [Fact]
    public void A_newer_version_is_offered_until_skipped_and_nothing_shows_while_messages_are_off()
    {
        using var t = new TestDomain();
        var model = Model(t.Root);
        Assert.Empty(model.NoticesFor(null));
        // A result that is no newer than 1.2.0 offers only the Ratchet reminder.
        Assert.Equal([UpdateNoticeKind.Ratchet], model.NoticesFor(Newer with { LatestVersion = "1.2.0" }).Select(n => n.Kind));

        var notice = model.NoticesFor(Newer)[0];
        Assert.Equal(UpdateNoticeKind.NewVersion, notice.Kind);
        Assert.Equal(Newer.ReleaseNotesUrl, notice.ReleaseNotesUrl);
        // The notice text links to the download address.
        Assert.Equal([Newer.DownloadUrl], UpdateNoticeModel.LinksIn(notice.Text).Select(l => l.url));

        model.SkipVersion(notice);
        // Skipping hides only the skipped version, so a later version is offered again.
        Assert.DoesNotContain(Model(t.Root).NoticesFor(Newer), n => n.Kind == UpdateNoticeKind.NewVersion);
        Assert.Contains(Model(t.Root).NoticesFor(Newer with { LatestVersion = "1.4.0" }), n => n.Kind == UpdateNoticeKind.NewVersion);

        // With allApps, the off switch is written to the shared file, so another app sees it.
        model.SetMessages(false, allApps: true);
        var other = new UpdateNoticeModel("Other", "1.0.0", Path.Combine(t.Root, "other", "updates.json"), Path.Combine(t.Root, "updates.json"));
        Assert.True(other.MessagesOff);
        Assert.Empty(Model(t.Root).NoticesFor(Newer));
        // Turning messages off for this app alone leaves the other app on and this one off.
        model.SetMessages(false, allApps: false);
        Assert.False(new UpdateNoticeModel("Other", "1.0.0", Path.Combine(t.Root, "other", "updates.json"), Path.Combine(t.Root, "updates.json")).MessagesOff);
        Assert.True(Model(t.Root).MessagesOff);
        model.SetMessages(true, allApps: false);
        Assert.NotEmpty(Model(t.Root).NoticesFor(Newer with { LatestVersion = "1.4.0" }));
    }

    [Fact]
    public void The_Ratchet_reminder_is_put_off_by_remind_me_later_and_ended_by_dont_show_again()
    {
        using var t = new TestDomain();
        var reminder = Model(t.Root).NoticesFor(Newer).Single(n => n.Kind == UpdateNoticeKind.Ratchet);
        Assert.True(reminder.OfferAddToRatchet);

        // After ReminderShown, a model on the same folder no longer offers the reminder.
        Model(t.Root).ReminderShown();
        Assert.DoesNotContain(Model(t.Root).NoticesFor(Newer), n => n.Kind == UpdateNoticeKind.Ratchet);

        var later = Path.Combine(t.Root, "later");
        // Using a fresh folder tests "don't show again" without the state left by ReminderShown.
        Model(later).DontShowReminderAgain();
        Assert.Equal([UpdateNoticeKind.NewVersion], Model(later).NoticesFor(Newer).Select(n => n.Kind));
    }

    [Fact]
    public void Only_absolute_web_addresses_are_links()
    {
        Assert.True(UpdateNoticeModel.IsWebLink("https://www.vendor.example/a?b=1"));
        Assert.True(UpdateNoticeModel.IsWebLink("http://vendor.example"));
        foreach (var bad in new[] { null, "", "www.vendor.example", "/etc/passwd", "file:///etc/passwd", "javascript:alert(1)", "ftp://vendor.example" })
            Assert.False(UpdateNoticeModel.IsWebLink(bad));

        var text = "Get it at https://vendor.example/get. Notes: (http://vendor.example/notes), or file:///x.";
        // Each link is given as start, length and address. "Get it at " puts the first link at 10,
        // trailing full stops and brackets are left out, and file: is not matched.
        Assert.Equal([(10, 26, "https://vendor.example/get"), (46, 27, "http://vendor.example/notes")], UpdateNoticeModel.LinksIn(text).ToList());
    }
}
