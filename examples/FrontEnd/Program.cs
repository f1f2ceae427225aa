/*
 * Stands in for the native front end: it builds the callback tables, whose functions print
 * whatever the back end hands them, and then runs one contacts or mail command against the Gmail
 * services. Every contacts command first signs in and imports, so the book callbacks print the
 * account's groups and contacts. A set, add or remove command then makes one change and calls
 * WriteDirtyEntries. The property map answers for a single property, taken from the static fields
 * that the set branch fills. Mail sends each named file as one message to a folder and then calls
 * EndFolder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using WelmeLin.Framework.DotHelper;

/// <summary>
/// Plays the native front end: hands the back end callbacks that print what they are given.
/// Usage: EMAIL PASSWORD import | set ENTRYID TAG NEW CURRENT | add GROUPID CONTACTID
///        | remove GROUPID CONTACTID | mail USER@DOMAIN FOLDER FILE...
/// </summary>
static unsafe class Program
{
    /// <summary>
    /// Read by GetTag, GetNewValue and GetCurrentValue, so they must be assigned before
    /// AddProperties is called.
    /// </summary>
    static int _tag;
    static string _newValue, _currentValue;

    static int Main(string[] args)
    {
        // The exact argument count each command needs. For example, "set" needs 7: EMAIL PASSWORD
        // set ENTRYID TAG NEW CURRENT. For "mail", Math.Max makes the count at least 6, so 5
        // arguments are refused, while 8 give a count of 8 and are taken as three files.
        int count = args.Length < 3 ? 0 : args[2] switch
        {
            "import" => 3,
            "set" => 7,
            "add" or "remove" => 5,
            "mail" => Math.Max(args.Length, 6),
            _ => 0,
        };
        if (args.Length != count)
        {
            Console.Error.WriteLine("usage: EMAIL PASSWORD import | set ENTRYID TAG NEW CURRENT | add GROUPID CONTACTID"
                + " | remove GROUPID CONTACTID | mail USER@DOMAIN FOLDER FILE...");
            return 2;
        }
        if (args[2] == "mail")
            return Mail(args);

        // book and map are locals of Main, so the pointers handed out here stay valid only until
        // Main returns. The function pointers target the [UnmanagedCallersOnly] methods below.
        IAddressBookCallback book = new IAddressBookCallback
        {
            Info = new IInfoCallback { Report = &Report },
            GetTagByName = &GetTagByName,
            AddEntry = &AddEntry,
            SetProperty = &SetProperty,
            AddMember = &AddMember,
        };
        IPropertyMapCallback map = new IPropertyMapCallback
        {
            GetCount = &GetCount,
            GetTag = &GetTag,
            GetNewValue = &GetNewValue,
            GetCurrentValue = &GetCurrentValue,
            IsDefault = &IsDefault,
        };
        ContactsParameters p = new ContactsParameters { pBook = &book, pMap = &map };

        GmailContactsService service = new GmailContactsService();
        service.Init(&book);
        service.SetCredentials(Sz(args[0]), Sz(args[1]));
        // The import runs before any change, and "import" stops right after it.
        Print("Import", service.Import(&p));

        if (args[2] == "import")
            return 0;
        if (args[2] == "set")
        {
            p.szEntryId = Sz(args[3]);
            // The tag is parsed as hex. Convert.ToInt32 with base 16 turns values above 7FFFFFFF,
            // such as 8001001E, into negative ints without overflowing.
            _tag = Convert.ToInt32(args[4], 16);
            _newValue = args[5];
            _currentValue = args[6];
            Print("AddProperties", service.AddProperties(&p));
        }
        else
        {
            // For add and remove, the group's id goes in szEntryId and the contact's in
            // szParentId, in the order the usage line gives them.
            p.szEntryId = Sz(args[3]);
            p.szParentId = Sz(args[4]);
            if (args[2] == "add")
                Print("AddToDistList", service.AddToDistList(&p));
            else
                Print("RemoveFromDistList", service.RemoveFromDistList(&p));
        }
        Print("WriteDirtyEntries", service.WriteDirtyEntries(&p));
        return 0;
    }

    static int Mail(string[] args)
    {
        GmailEmailService service = new GmailEmailService();
        service.SetCredentials(Sz(args[0]), Sz(args[1]));
        service.SetDestination(Sz(args[3]));
        EmailParameters p = new EmailParameters { szFolderName = Sz(args[4]) };
        // Files start at index 5; each file's whole text is one message.
        for (int i = 5; i < args.Length; i++)
        {
            p.szMessage = Sz(File.ReadAllText(args[i]));
            Print("AddMessage " + args[i], service.AddMessage(&p));
        }
        Print("EndFolder", service.EndFolder(&p));
        return 0;
    }

    // The strings live until the program ends, as the front end's own would.
    static sbyte* Sz(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    /// <summary>
    /// X8 prints a negative HRESULT as its unsigned bits, so E_FAIL shows as 80004005.
    /// </summary>
    static void Print(string call, int hr) => Console.WriteLine($"{call}: {hr:X8}");

    [UnmanagedCallersOnly]
    static void Report(IInfoCallback* self, int hr, sbyte* message) => Console.WriteLine($"info {hr:X8} {new string(message)}");

    /// <summary>
    /// Any other name, PR_OTHER_ADDRESS_CITY among them, gets 8003001E.
    /// </summary>
    [UnmanagedCallersOnly]
    static int GetTagByName(IAddressBookCallback* self, sbyte* name)
    {
        // Named properties get tags from 0x8001 on, as an address book would assign them.
        int tag = new string(name) switch
        {
            "PR_HOME_ADDRESS_CITY" => unchecked((int)0x8001001E),
            "PR_BUSINESS_ADDRESS_CITY" => unchecked((int)0x8002001E),
            _ => unchecked((int)0x8003001E),
        };
        Console.WriteLine($"tag {new string(name)} = {tag:X8}");
        return tag;
    }

    [UnmanagedCallersOnly]
    static int AddEntry(IAddressBookCallback* self, sbyte* entryId, sbyte* name, int isDistList)
    {
        // A non-zero isDistList prints "list"; zero prints "entry".
        Console.WriteLine($"{(isDistList != 0 ? "list" : "entry")} {new string(entryId)} {new string(name)}");
        return Module1.S_OK;
    }

    [UnmanagedCallersOnly]
    static int SetProperty(IAddressBookCallback* self, sbyte* entryId, int tag, sbyte* value)
    {
        Console.WriteLine($"  {tag:X8} = {new string(value)}");
        return Module1.S_OK;
    }

    [UnmanagedCallersOnly]
    static int AddMember(IAddressBookCallback* self, sbyte* listId, sbyte* memberId)
    {
        // Only the list's id is printed; the member's id is not shown.
        Console.WriteLine($"  member of {new string(listId)}");
        return Module1.S_OK;
    }

    /// <summary>
    /// The map always holds exactly one property, index 0, so i is ignored below.
    /// </summary>
    [UnmanagedCallersOnly]
    static int GetCount(IPropertyMapCallback* self) => 1;

    [UnmanagedCallersOnly]
    static int GetTag(IPropertyMapCallback* self, int i) => _tag;

    /// <summary>
    /// Each call allocates a fresh copy through Sz.
    /// </summary>
    [UnmanagedCallersOnly]
    static sbyte* GetNewValue(IPropertyMapCallback* self, int i) => Sz(_newValue);

    [UnmanagedCallersOnly]
    static sbyte* GetCurrentValue(IPropertyMapCallback* self, int i) => Sz(_currentValue);

    /// <summary>
    /// No new value is ever reported as the default.
    /// </summary>
    [UnmanagedCallersOnly]
    static int IsDefault(IPropertyMapCallback* self, int i) => 0;
}
