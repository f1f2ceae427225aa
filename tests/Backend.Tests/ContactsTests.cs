/*
 * Drives GmailContactsService against feed files under a fresh GDATA_FEEDS folder. ImportSample
 * writes a groups feed and a contacts feed, imports them through the Book callbacks and returns
 * the service. Tests then check either the lines the import logged or, after AddProperties or a
 * distribution-list call followed by WriteDirtyEntries, the contacts feed file as written back.
 * Map is static, so each test that edits properties sets it before calling AddProperties, and
 * entry ids given to the service are built with EntryId from the feed ids below.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using WelmeLin.Framework.DotHelper;
using Xunit;
using static Backend.Tests.Book;

namespace Backend.Tests;

public unsafe class ContactsTests
{
    /// <summary>
    /// The feed URIs carry the account with a raw @, while the entry ids below encode it as %40;
    /// each form is used as it appears in the feeds.
    /// </summary>
    const string Account = "me@example.com";
    const string GroupsUri = "https://www.google.com/m8/feeds/groups/" + Account + "/full";
    const string ContactsUri = "https://www.google.com/m8/feeds/contacts/" + Account + "/full";
    const string FriendsId = "http://www.google.com/m8/feeds/groups/me%40example.com/base/friends";
    const string FamilyId = "http://www.google.com/m8/feeds/groups/me%40example.com/base/family";
    const string AnnId = "http://www.google.com/m8/feeds/contacts/me%40example.com/base/ann";
    const string Home = "http://schemas.google.com/g/2005#home";
    const string Work = "http://schemas.google.com/g/2005#work";

    /// <summary>
    /// content may hold null items, which LINQ to XML skips, so ImportSample can pass null for
    /// contacts that get no extra elements.
    /// </summary>
    static XElement Entry(string id, string title, params object[] content) =>
        new(Atom + "entry", new XElement(Atom + "id", id), new XElement(Atom + "title", title), content);

    static string ContactId(int i) => "http://www.google.com/m8/feeds/contacts/me%40example.com/base/c" + i;

    static XElement Value(string name, string rel, string value) => new(Gd + name, new XAttribute("rel", rel), value);

    /// <summary>Two groups; Ann, a member of Friends, then 26 more contacts, so they take two pages.</summary>
    static GmailContactsService ImportSample()
    {
        NewFeeds();
        WriteFeed(GroupsUri, [Entry(FriendsId, "Friends"), Entry(FamilyId, "Family")]);
        // Ann comes first. She has two emails, with only the home one marked primary, two home
        // phones and one work phone, a home postal address and membership in Friends. c1 gets a
        // single home phone, and c2 to c26 have only an id and a title, which makes 27 contacts.
        WriteFeed(ContactsUri, new[]
        {
            Entry(AnnId, "Ann Lee",
                new XElement(Gd + "email", new XAttribute("rel", Work), new XAttribute("address", "ann@work.example")),
                new XElement(Gd + "email", new XAttribute("rel", Home), new XAttribute("address", "ann@home.example"), new XAttribute("primary", "true")),
                Value("phoneNumber", Home, "555-0101"), Value("phoneNumber", Home, "555-0102"), Value("phoneNumber", Work, "555-0199"),
                Value("postalAddress", Home, "1 Elm St, Springfield"),
                new XElement(GContact + "groupMembershipInfo", new XAttribute("href", FriendsId)))
        }.Concat(Enumerable.Range(1, 26).Select(i => Entry(ContactId(i), "Contact " + i, i == 1 ? Value("phoneNumber", Home, "555-1000") : null))));

        var service = new GmailContactsService();
        service.Init(Callbacks);
        service.SetCredentials(Sz(Account), Sz("secret"));
        service.SetDestination(Sz(Account));
        // Import runs with no entry or parent id, and this assertion makes every test that uses
        // the sample fail here if the import returns anything but S_OK.
        Assert.Equal(Module1.S_OK, service.Import(P()));
        return service;
    }

    static ContactsParameters* P(string entryId = null, string parentId = null)
    {
        // The struct is allocated zeroed in unmanaged memory so fields not set here stay zero;
        // omitted ids become null pointers through Sz.
        var p = (ContactsParameters*)NativeMemory.AllocZeroed((nuint)sizeof(ContactsParameters));
        *p = new ContactsParameters { pBook = Callbacks, pMap = MapCallbacks, szEntryId = Sz(entryId), szParentId = Sz(parentId) };
        return p;
    }

    /// <summary>
    /// Reads Ann back from the file, so it sees only what WriteDirtyEntries has written; Single
    /// throws if Ann is missing or appears twice.
    /// </summary>
    static XElement StoredAnn() => ReadFeed(ContactsUri).Single(e => (string)e.Element(Atom + "id") == AnnId);

    [Fact]
    public void Import_HandsEveryGroupAndContactToTheBook()
    {
        ImportSample();

        string ann = EntryId(AnnId);
        // Two groups plus 27 contacts give 29 entry lines, which covers contacts from both pages.
        Assert.Equal(2 + 27, Log.Count(l => l.StartsWith("entry ")));
        Assert.Contains($"entry {EntryId(FriendsId)} Friends 1", Log);
        Assert.Contains($"entry {EntryId(FamilyId)} Family 1", Log);
        Assert.Contains($"entry {ann} Ann Lee 0", Log);
        Assert.Contains($"entry {EntryId(ContactId(26))} Contact 26 0", Log);
        // c1's only home phone gets the same tag as Ann's first home phone.
        Assert.Contains($"prop {EntryId(ContactId(1))} 3A09001E 555-1000", Log);
        // Ann's lines must appear in exactly this order. Only her primary home email is handed
        // over, not the work one. Her first home phone gets 3A09001E, her second 3A2F001E and her
        // work phone 3A08001E. The home postal address gets the tag GetTagByName returns for
        // PR_HOME_ADDRESS_CITY, and her Friends membership comes last.
        Assert.Equal(new[]
        {
            $"prop {ann} 3003001E ann@home.example",
            $"prop {ann} 3A09001E 555-0101",
            $"prop {ann} 3A2F001E 555-0102",
            $"prop {ann} 3A08001E 555-0199",
            $"prop {ann} 8001001E 1 Elm St, Springfield",
            $"member {EntryId(FriendsId)} {ann}",
        }, Log.Where(l => l.Contains(ann) && !l.StartsWith("entry ")));
    }

    [Fact]
    public void AddProperties_WritesTheMappedChangesBack()
    {
        GmailContactsService service = ImportSample();
        // Three changes to Ann: her second home phone goes from 555-0102 to 555-0202, an email
        // address has an empty current value and a new one, and the home city tag has an empty new
        // value with the stored address as its current value.
        Map = [(0x3A2F001E, "555-0202", "555-0102"), (Module1.PR_EMAIL_ADDRESS, "ann@new.example", ""), (unchecked((int)0x8001001E), "", "1 Elm St, Springfield")];

        Assert.Equal(Module1.S_OK, service.AddProperties(P(EntryId(AnnId))));
        Assert.Equal(Module1.S_OK, service.WriteDirtyEntries(P()));

        XElement ann = StoredAnn();
        // The changed phone keeps its place, the new email is appended after the two existing
        // ones, and the emptied address is removed. Friends membership stays, and the feed still
        // holds 27 contacts, so no entry was duplicated or added.
        Assert.Equal(new[] { "555-0101", "555-0202", "555-0199" }, ann.Elements(Gd + "phoneNumber").Select(e => e.Value));
        Assert.Equal(new[] { "ann@work.example", "ann@home.example", "ann@new.example" }, ann.Elements(Gd + "email").Select(e => (string)e.Attribute("address")));
        Assert.Empty(ann.Elements(Gd + "postalAddress"));
        Assert.Equal(FriendsId, (string)ann.Element(GContact + "groupMembershipInfo")!.Attribute("href"));
        Assert.Equal(27, ReadFeed(ContactsUri).Length);
    }

    [Fact]
    public void DistList_MembershipIsAddedAndRemovedInTheFeed()
    {
        GmailContactsService service = ImportSample();
        string[] Groups() => StoredAnn().Elements(GContact + "groupMembershipInfo").Select(e => (string)e.Attribute("href")).ToArray();

        // P's first argument is the list and its second the member, so Ann joins Family, and the
        // new membership comes after Friends.
        Assert.Equal(Module1.S_OK, service.AddToDistList(P(EntryId(FamilyId), EntryId(AnnId))));
        Assert.Equal(Module1.S_OK, service.WriteDirtyEntries(P()));
        Assert.Equal(new[] { FriendsId, FamilyId }, Groups());

        // Removing Friends leaves only Family, so removal drops just the matching href.
        Assert.Equal(Module1.S_OK, service.RemoveFromDistList(P(EntryId(FriendsId), EntryId(AnnId))));
        Assert.Equal(Module1.S_OK, service.WriteDirtyEntries(P()));
        Assert.Equal(new[] { FamilyId }, Groups());
    }

    [Fact]
    public void WriteDirtyEntries_ReportsARefusedEntryAndFails()
    {
        GmailContactsService service = ImportSample();
        // Rewrites the feed without its first entry, Ann, so writing her back fails with 404 while
        // the other 26 contacts stay.
        XElement[] others = ReadFeed(ContactsUri).Skip(1).ToArray();
        WriteFeed(ContactsUri, others);
        // Changing her work phone marks Ann as changed, so WriteDirtyEntries has something to
        // send.
        Map = [(0x3A08001E, "555-0198", "555-0199")];

        Assert.Equal(Module1.S_OK, service.AddProperties(P(EntryId(AnnId))));
        int hr = service.WriteDirtyEntries(P());

        // The failure must show three ways: a negative HRESULT, exactly one info line carrying
        // that same hr with Ann's title, the 404 status and her id, and a feed file left exactly
        // as rewritten above. NewFeeds cleared Log before the import, so the import itself must
        // have reported no info line.
        Assert.True(hr < Module1.S_OK);
        string info = Assert.Single(Log, l => l.StartsWith("info "));
        Assert.StartsWith($"info {hr:X8} Ann Lee: 404 ", info);
        Assert.Contains(AnnId, info);
        Assert.Equal(others.Select(e => e.ToString()), ReadFeed(ContactsUri).Select(e => e.ToString()));
    }

    [Fact]
    public void AddProperties_RefusesUnknownAndGroupEntriesAndQueuesNothing()
    {
        GmailContactsService service = ImportSample();
        string before = File.ReadAllText(FeedPath(ContactsUri));
        // A real change is mapped, so anything queued by the refused calls would be written.
        Map = [(0x3A08001E, "555-0198", "555-0199")];

        // An id that was never imported and a group id are each refused, each with its own failing
        // code.
        Assert.Equal(unchecked((int)0x80070490), service.AddProperties(P(EntryId(AnnId + "x"))));
        Assert.Equal(unchecked((int)0x8007065E), service.AddProperties(P(EntryId(FriendsId))));
        Assert.Equal(Module1.S_OK, service.WriteDirtyEntries(P()));

        // The file is compared as text after WriteDirtyEntries, which shows that neither refused
        // call left anything to write.
        Assert.Equal(before, File.ReadAllText(FeedPath(ContactsUri)));
    }
}
