using System.Xml.Linq;
using WelmeLin.Framework.DotHelper;
using Xunit;
using static Backend.Tests.Book;

namespace Backend.Tests;

public unsafe class MailTests
{
    /// <summary>
    /// Each call migrates one message and then ends its folder, passing the same parameters to both
    /// calls.
    /// </summary>
    static void Migrate(GmailEmailService service, string folder, string message)
    {
        var p = new EmailParameters { szFolderName = Sz(folder), szMessage = Sz(message) };
        Assert.Equal(Module1.S_OK, service.AddMessage(&p));
        Assert.Equal(Module1.S_OK, service.EndFolder(&p));
    }

    /// <summary>
    /// Gives "label: message" for each stored entry in file order, where the label is the folder
    /// name; it throws if an entry has no label element.
    /// </summary>
    static string[] Stored(string feedUri) =>
        ReadFeed(feedUri).Select(e => (string)e.Element(Apps + "label")!.Attribute("labelName") + ": " + (string)e.Element(Apps + "rfc822Msg")).ToArray();

    [Fact]
    public void EndFolder_MigratesEachFolderIntoTheDestinationMailbox()
    {
        NewFeeds();
        var service = new GmailEmailService();
        service.SetCredentials(Sz("me@example.com"), Sz("secret"));
        service.SetDestination(Sz("bob@example.org"));

        Migrate(service, "Inbox", "Subject: one\r\n\r\nfirst");
        Migrate(service, "Sent", "Subject: two\r\n\r\nsecond");

        // Both folders land in one feed, Inbox before Sent, each labelled with its own folder
        // name.
        Assert.Equal(new[] { "Inbox: Subject: one\r\n\r\nfirst", "Sent: Subject: two\r\n\r\nsecond" },
            Stored("https://apps-apis.google.com/a/feeds/migration/2.0/example.org/bob/mail"));
    }

    [Fact]
    public void EndFolder_WithoutDestination_MigratesIntoTheDefaultMailbox()
    {
        NewFeeds();
        var service = new GmailEmailService();
        service.SetCredentials(Sz("me@example.com"), Sz("secret"));

        Migrate(service, "Inbox", "Subject: one\r\n\r\nfirst");

        Assert.Equal(new[] { "Inbox: Subject: one\r\n\r\nfirst" },
            Stored("https://apps-apis.google.com/a/feeds/migration/2.0/default/mail"));
    }
}
