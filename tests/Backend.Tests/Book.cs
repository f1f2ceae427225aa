/*
 * Acts as the native front end that the back end's services call into during tests. The static
 * constructor fills two zeroed unmanaged callback tables with pointers to the UnmanagedCallersOnly
 * functions below, and tests pass Callbacks and MapCallbacks to the services. Address book
 * callbacks only append formatted lines to Log for later assertions, while property map callbacks
 * answer from Map, which a test assigns before the call that reads it. NewFeeds must run at the
 * start of each test, and because Log, Map and GDATA_FEEDS are process-wide, the assembly turns
 * off parallel test runs.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using WelmeLin.Framework.DotHelper;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

/// <summary>
/// Plays the native front end: callbacks that log what the back end hands them, a property map,
/// and a fresh GDATA_FEEDS folder per test.
/// </summary>
public static unsafe class Book
{
    /// <summary>
    /// Each callback appends one line, "info HR message", "entry id name isList", "prop id TAG
    /// value" or "member listId memberId", with HR and TAG as eight uppercase hex digits, and tests
    /// match these strings exactly.
    /// </summary>
    public static readonly List<string> Log = new();
    /// <summary>
    /// Holds the property changes the map callbacks report, one per index: GetCount returns its
    /// length, and GetTag, GetNewValue and GetCurrentValue read element i. It starts empty, so the
    /// map reports no changes until a test assigns it.
    /// </summary>
    public static (int Tag, string New, string Current)[] Map = [];
    /// <summary>
    /// GetTagByName answers from this dictionary, so only these three names have a tag and any
    /// other name has no entry.
    /// </summary>
    public static readonly Dictionary<string, int> NamedTags = new()
    {
        ["PR_HOME_ADDRESS_CITY"] = unchecked((int)0x8001001E),
        ["PR_BUSINESS_ADDRESS_CITY"] = unchecked((int)0x8002001E),
        ["PR_OTHER_ADDRESS_CITY"] = unchecked((int)0x8003001E),
    };

    public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    public static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
    public static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";
    public static readonly XNamespace Apps = "http://schemas.google.com/apps/2006";

    public static IAddressBookCallback* Callbacks;
    public static IPropertyMapCallback* MapCallbacks;

    /// <summary>
    /// The tables live in NativeMemory, which the garbage collector does not move, so the pointers
    /// stay valid for the process; AllocZeroed leaves any slot that is not assigned here null.
    /// </summary>
    static Book()
    {
        Callbacks = (IAddressBookCallback*)NativeMemory.AllocZeroed((nuint)sizeof(IAddressBookCallback));
        Callbacks->Info.Report = &Report;
        Callbacks->GetTagByName = &GetTagByName;
        Callbacks->AddEntry = &AddEntry;
        Callbacks->SetProperty = &SetProperty;
        Callbacks->AddMember = &AddMember;
        MapCallbacks = (IPropertyMapCallback*)NativeMemory.AllocZeroed((nuint)sizeof(IPropertyMapCallback));
        MapCallbacks->GetCount = &GetCount;
        MapCallbacks->GetTag = &GetTag;
        MapCallbacks->GetNewValue = &GetNewValue;
        MapCallbacks->GetCurrentValue = &GetCurrentValue;
        MapCallbacks->IsDefault = &IsDefault;
    }

    /// <summary>
    /// Copies s into unmanaged ANSI memory with a terminating zero; a null string gives a null
    /// pointer, which P in the contacts tests relies on for omitted ids.
    /// </summary>
    public static sbyte* Sz(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    public static string NewFeeds()
    {
        // Each call gets a new, uniquely named folder, so feed files written by earlier tests are
        // not seen; clearing Log here also drops lines left by earlier tests.
        string dir = Directory.CreateTempSubdirectory("gdata").FullName;
        Environment.SetEnvironmentVariable("GDATA_FEEDS", dir);
        Log.Clear();
        return dir;
    }

    /// <summary>
    /// The host becomes a folder, and the path with its slashes trimmed becomes the file name with
    /// ".xml" added: host apps-apis.google.com with path /a/feeds/migration/2.0/default/mail maps
    /// to apps-apis.google.com/a/feeds/migration/2.0/default/mail.xml inside the folder. The
    /// variable is read on every call, so the path follows the latest NewFeeds.
    /// </summary>
    public static string FeedPath(string feedUri)
    {
        Uri uri = new(feedUri);
        return Path.Combine(Environment.GetEnvironmentVariable("GDATA_FEEDS")!, uri.Host, uri.AbsolutePath.Trim('/') + ".xml");
    }

    public static void WriteFeed(string feedUri, IEnumerable<XElement> entries)
    {
        string path = FeedPath(feedUri);
        // The nested folders are created first because Save does not create them; an existing file
        // is replaced.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        new XElement(Atom + "feed", entries).Save(path);
    }

    /// <summary>
    /// Returns the atom:entry children in file order; XElement.Load throws if the file does not
    /// exist.
    /// </summary>
    public static XElement[] ReadFeed(string feedUri) => XElement.Load(FeedPath(feedUri)).Elements(Atom + "entry").ToArray();

    /// <summary>
    /// Builds eight zeros followed by the uppercase hex of the ASCII bytes, so "ab" gives
    /// 000000006162. Tests compare the result against ids the back end logged.
    /// </summary>
    public static string EntryId(string uri) => "00000000" + Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(uri));

    static string Str(sbyte* s) => new(s);

    /// <summary>
    /// hr is printed as its raw 32 bits, so -1 gives FFFFFFFF, which lets tests rebuild the line
    /// with the same {hr:X8} format.
    /// </summary>
    [UnmanagedCallersOnly]
    static void Report(IInfoCallback* self, int hr, sbyte* message) => Log.Add($"info {hr:X8} {Str(message)}");

    [UnmanagedCallersOnly]
    static int GetTagByName(IAddressBookCallback* self, sbyte* name) => NamedTags[Str(name)];

    [UnmanagedCallersOnly]
    static int AddEntry(IAddressBookCallback* self, sbyte* entryId, sbyte* name, int isList)
    {
        Log.Add($"entry {Str(entryId)} {Str(name)} {isList}");
        return Module1.S_OK;
    }

    [UnmanagedCallersOnly]
    static int SetProperty(IAddressBookCallback* self, sbyte* entryId, int tag, sbyte* value)
    {
        Log.Add($"prop {Str(entryId)} {tag:X8} {Str(value)}");
        return Module1.S_OK;
    }

    [UnmanagedCallersOnly]
    static int AddMember(IAddressBookCallback* self, sbyte* listId, sbyte* memberId)
    {
        Log.Add($"member {Str(listId)} {Str(memberId)}");
        return Module1.S_OK;
    }

    [UnmanagedCallersOnly]
    static int GetCount(IPropertyMapCallback* self) => Map.Length;

    [UnmanagedCallersOnly]
    static int GetTag(IPropertyMapCallback* self, int i) => Map[i].Tag;

    /// <summary>
    /// Allocates a new unmanaged copy of the string on each call.
    /// </summary>
    [UnmanagedCallersOnly]
    static sbyte* GetNewValue(IPropertyMapCallback* self, int i) => Sz(Map[i].New);

    [UnmanagedCallersOnly]
    static sbyte* GetCurrentValue(IPropertyMapCallback* self, int i) => Sz(Map[i].Current);

    /// <summary>
    /// Always 0, so no mapped property is ever reported as a default.
    /// </summary>
    [UnmanagedCallersOnly]
    static int IsDefault(IPropertyMapCallback* self, int i) => 0;
}
