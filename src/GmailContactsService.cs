/*
 * Mirrors a Google contacts account into an address book reached through native callback pointers,
 * and pushes edits back to Google. Import pages through groups and then contacts, stores every
 * entry in _feedDict by its Id URI, and hands each entry to the book. Later calls name entries by
 * an ID whose tail decodes to that URI, so Import must run before them. AddProperties,
 * AddToDistList and RemoveFromDistList record edited contacts in _changedContacts, and
 * WriteDirtyEntries sends those in update batches built from a template feed. Init fills the city
 * tags into _postalRels, so it must run before the postal mapping is used.
 */
namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            using System;
            using System.Collections;
            using System.Collections.Generic;
            using System.Text;
            using Google.GData.Contacts;
            using Google.GData.Client;
            using Google.GData.Extensions;
            using Utility;

            public partial class GmailContactsService : IGmailService
            {
                /// <summary>
                /// Client used for every query and batch post; SetCredentials gives it its login,
                /// so that call must come before Import or WriteDirtyEntries.
                /// </summary>
                public ContactsService _service;

                //this dict holds contacts that may have changed
                protected Dictionary<BaseContactEntry, int> _changedContacts;
                
                /// <summary>
                /// Feeds taken from the first page of each import, or fetched on demand, and copied
                /// as the base of each outgoing batch, which supplies the batch URI.
                /// </summary>
                protected AtomFeed _contactsBatchFeed;
                protected AtomFeed _groupsBatchFeed;
                /// <summary>
                /// Every groups and contacts query URI in this class is built from this location.
                /// </summary>
                protected string _feedLocation;
                /// <summary>
                /// Holds every imported group and contact, keyed by entry.Id.Uri.Content; a later
                /// entry with the same Id replaces the stored one, and GetContactFromEntryId
                /// resolves IDs here.
                /// </summary>
                protected Dictionary<string, BaseContactEntry> _feedDict;

                /// <summary>
                /// Pairs a GData rel string with an integer property tag.
                /// </summary>
                protected struct NameVal
                {
                    public string rel;
                    public int pr;
                }
                /// <summary>
                /// Static, so every instance shares these tables, including the tags Init writes.
                /// </summary>
                protected static NameVal[] _phoneRels;
                protected static NameVal[] _postalRels;

                //static constructor
                static GmailContactsService()
                {
                    // Each rel is paired with a fixed tag; IsHome and IsWork each appear twice, so
                    // each of those rels maps to two tags.
                    _phoneRels = new NameVal[] {
                        new NameVal{ rel = ContactsRelationships.IsHome, pr = 0x3A09001E },
                        new NameVal{ rel = ContactsRelationships.IsHome, pr = 0x3A2F001E },
                        new NameVal{ rel = ContactsRelationships.IsHomeFax, pr = 0x3A25001E },                    
                        new NameVal{ rel = ContactsRelationships.IsMobile, pr = 0x3A1C001E },
                        new NameVal{ rel = ContactsRelationships.IsCar, pr = 0x3A1E001E },
                        new NameVal{ rel = ContactsRelationships.IsOther, pr = 0x3A1F001E },
                        new NameVal{ rel = ContactsRelationships.IsPager, pr = 0x3A21001E },
                        new NameVal{ rel = ContactsRelationships.IsWork, pr = 0x3A08001E },
                        new NameVal{ rel = ContactsRelationships.IsWork, pr = 0x3A1B001E },
                        new NameVal{ rel = ContactsRelationships.IsWorkFax, pr = 0x3A24001E },
                        new NameVal{ rel = ContactsRelationships.IsFax, pr = 0x3A23001E }
                    };
                    // Tags start at 0 and are filled in later by Init, which writes them by index:
                    // 0 is Other, 1 is Home and 2 is Work, so the order here must match.
                    _postalRels = new NameVal[] {
                        new NameVal{ rel = ContactsRelationships.IsOther, pr = 0 },
                        new NameVal{ rel = ContactsRelationships.IsHome, pr = 0 },
                        new NameVal{ rel = ContactsRelationships.IsWork, pr = 0 }
                    };

                }

                public GmailContactsService()
                {
                    _service = new ContactsService("Address Magic");
                    _feedDict = new Dictionary<string, BaseContactEntry>();
                    // Only the keys matter; the value is always 1, so the dictionary acts as a set
                    // and adding the same entry twice leaves one key.
                    _changedContacts = new Dictionary<BaseContactEntry, int>();
                }

                /// <summary>
                /// Must run with a valid pBook before the postal rels are used; because it writes
                /// into the static array, the last Init call sets the tags for every instance.
                /// </summary>
                public unsafe void Init(IAddressBookCallback* pBook)
                {
                    Module1.InitNamedTags(pBook);
        
                    _postalRels[2].pr = Module1.PR_BUSINESS_ADDRESS_CITY;
                    _postalRels[1].pr = Module1.PR_HOME_ADDRESS_CITY;
                    _postalRels[0].pr = Module1.PR_OTHER_ADDRESS_CITY;
                }

                public virtual unsafe void SetCredentials(sbyte* szEmail, sbyte* szPassword)
                {
                    // Both pointers are read as null-terminated 8-bit strings by the
                    // string(sbyte*) constructor.
                    _service.setUserCredentials(new string(szEmail), new string(szPassword));
                }

                /// <summary>
                /// Returns S_OK unless some entry failed to read; then it returns the code of the
                /// last failure, because each later failure overwrites hr and a success never
                /// resets it.
                /// </summary>
                public unsafe int Import(ContactsParameters* pParams)
                {
                    ContactsQuery query = null;
                    ContactsFeed feed = null;
                    GroupsQuery groupsQuery = null;
                    GroupsFeed groupsFeed = null;
                    Dictionary<String, int> setValues = null;

                    //the destination
                    IAddressBookCallback* pBook = pParams->pBook;

                    //HRESULT
                    int hr = Module1.S_OK;
                    int hr2;

                    // One dictionary is shared by every ReadDistList and ReadContact call in this
                    // import.
                    setValues = new Dictionary<string, int>();

                    //first import the groups: default max is 500 results
                    groupsQuery  = new GroupsQuery(GroupsQuery.CreateGroupsUri(_feedLocation));
                    groupsQuery.NumberToRetrieve = 500;
                    groupsFeed = _service.Query(groupsQuery);
                    // The first groups page becomes the template that GetGroupsBatchFeed copies.
                    _groupsBatchFeed = new AtomFeed(groupsFeed);
                    
                    // Reads page by page; an empty page ends the loop even if it has a NextChunk.
                    while((groupsFeed != null) && (groupsFeed.Entries.Count > 0))                
                    {
                        foreach(GroupEntry entry in groupsFeed.Entries)
                        {                    
                            // Groups share the dictionary with contacts; GetContactFromEntryId
                            // rejects them with ERROR_UNSUPPORTED_TYPE.
                            _feedDict[entry.Id.Uri.Content] = entry;

                            // A failure is recorded in hr, but the loop goes on with the remaining
                            // entries.
                            hr2 = ReadDistList(pBook, entry, setValues);
                            if(hr2 < Module1.S_OK)
                            {                                                
                                hr = hr2;
                            }
                        }    

                        // NextChunk is the URI of the next page; null means this was the last
                        // page.
                        if (groupsFeed.NextChunk != null)
                        {
                            groupsQuery = new GroupsQuery(groupsFeed.NextChunk);
                            groupsFeed = _service.Query(groupsQuery);
                        }
                        else
                            groupsFeed = null;
                    }

                    //then import the contacts: default max is 25, so we need to set this higher
                    query = new ContactsQuery(ContactsQuery.CreateContactsUri(_feedLocation));
                    groupsQuery.NumberToRetrieve = 500;
                    feed = _service.Query(query);               
                    // The first contacts page is the template for GetContactsBatchFeed, so no
                    // extra query is needed there after an import.
                    _contactsBatchFeed = new AtomFeed(feed);

                    while((feed != null) && (feed.Entries.Count > 0))
                    {
                       foreach(ContactEntry entry in feed.Entries)
                       {                                                                    
                           _feedDict[entry.Id.Uri.Content] = entry;

                            hr2 = ReadContact(pBook, entry, setValues);
                            if(hr2 < Module1.S_OK)
                            {                                                
                                hr = hr2;
                            }
                       }    

                        if (feed.NextChunk != null)
                        {
                            query = new ContactsQuery(feed.NextChunk);
                            feed = _service.Query(query);
                        }
                        else
                            feed = null;
                    }

                    return hr;
                }
                
                /// <summary>
                /// Applies pMap to the contact named by szEntryId and queues it only if that left
                /// it Dirty; an unknown ID or a group ID returns the lookup's failing HRESULT and
                /// changes nothing.
                /// </summary>
                public unsafe int AddProperties(ContactsParameters* pParams)
                {
                    ContactEntry c = null;

                    sbyte* szEntryId = pParams->szEntryId;
                    IPropertyMapCallback* pMap = pParams->pMap;

                    //HRESULT values
                    int hr = Module1.S_OK, hr1;

                    //add the set values to our contact
                    hr1 = GetContactFromEntryId(szEntryId, ref c);
                    if(hr1 < Module1.S_OK)
                    {                                
                        hr = hr1;
                    }
                    else
                    {
                        SetContactProperties(c, pMap);

                        if(c.Dirty == true)
                        {
                            _changedContacts[c] = 1;
                        }
                    }
                    return hr;
                }

                /// <summary>
                /// In this call szEntryId names the group and szParentId names the contact.
                /// </summary>
                public unsafe int AddToDistList(ContactsParameters* pParams)
                {
                    GroupMembership m = null;
                    ContactEntry contactEntry = null;

                    sbyte* szGroupId = pParams->szEntryId;
                    sbyte* szContactId = pParams->szParentId;
                    int hr = Module1.S_OK, hr1;

                    //get the GData contact that corresponds to the source EntryID.
                    hr1 = GetContactFromEntryId(szContactId, ref contactEntry);
                    if(hr1 < Module1.S_OK)
                    {
                        hr = hr1;
                    }
                    else
                    {
                    
                        // No check is made for an existing membership with the same HRef, so
                        // repeating the call adds another element.
                        m = new GroupMembership();
                        // HRef is the group's Id URL, decoded from its entry ID the same way
                        // contact IDs are.
                        m.HRef = GetUrlFromEntryId(new string(szGroupId));

                        contactEntry.GroupMembership.Add(m);
                        // Marked dirty and queued so that WriteDirtyEntries sends the membership
                        // change.
                        contactEntry.Dirty = true;
                        _changedContacts[contactEntry] = 1;
                    }
                    return hr;

                } 

                /// <summary>
                /// Removes the first membership whose HRef equals the group URL; if none matches,
                /// the call still returns S_OK and queues nothing.
                /// </summary>
                public unsafe int RemoveFromDistList(ContactsParameters* pParams)
                {

                    sbyte* szGroupId = pParams->szEntryId;
                    sbyte* szContactId = pParams->szParentId;
                    string groupId;

                    ContactEntry contactEntry = null;
                
                    int hr = Module1.S_OK, hr1;


                    //get the URL that we need to check against the groupmembership HRef
                    groupId = GetUrlFromEntryId(new string(szGroupId));
                
                    //get the GData contact that corresponds to the source EntryID.
                    hr1 = GetContactFromEntryId(szContactId, ref contactEntry);
                    if(hr1 < Module1.S_OK)
                    {                        
                        hr = hr1;
                    }
                    else
                    {
                        foreach(GroupMembership m in contactEntry.GroupMembership)
                        {                
                            if(m.HRef == groupId)
                            {
                                contactEntry.GroupMembership.Remove(m);
                                contactEntry.Dirty = true;
                                _changedContacts[contactEntry] = 1;
                                // Leaving the loop right after Remove avoids going on enumerating
                                // a collection that has just changed.
                                break;
                            }
                        }
                    }
                    return hr;
                }

                /// <summary>
                /// Sends every queued contact in update batches of 100; the first batch with an
                /// error stops the run and returns its code, so later entries are not sent.
                /// </summary>
                public unsafe int WriteDirtyEntries(ContactsParameters* pParams)
                {
                    AtomFeed batch = null;
                    AtomFeed statusFeed = null;
                    IAddressBookCallback* pBook = pParams->pBook;
                
                    int hr = Module1.S_OK, hr1;

                    //push our changed entries out to Google
                    // The cast throws InvalidCastException if a key is not a ContactEntry.
                    foreach(ContactEntry e in _changedContacts.Keys)
                    {        
                        if(batch == null)
                        {
                            // A fresh batch feed is built on the first entry and again after each
                            // send, because batch is reset to null.
                            batch = GetContactsBatchFeed(GDataBatchOperationType.update);
                        }
                    
                        batch.Entries.Add(e);

                        // Example: 250 queued contacts give two batches of 100 here, then the
                        // remaining 50 are sent after the loop.
                        if(batch.Entries.Count > 99)
                        {
                            // The post goes to the URI in the feed's Batch property, which comes
                            // from the template feed.
                            statusFeed = _service.Batch(batch, new Uri(batch.Batch));
                        
                            // The book pointer is cast to IInfoCallback* so CheckFeedForErrors can
                            // report errors through it.
                            hr1 = CheckFeedForErrors((IInfoCallback*)pBook, statusFeed);
                            if(hr1 < Module1.S_OK)
                            {
                                hr = hr1;
                                return hr;
                            }
                            batch = null;
                        }
                    }
                
                    // Sends what is left under 100; when the count is a multiple of 100, batch is
                    // already null here and nothing more is sent.
                    if((batch != null) && (batch.Entries.Count > 0))
                    {
                        statusFeed = _service.Batch(batch, new Uri(batch.Batch));
                    
                        hr1 = CheckFeedForErrors((IInfoCallback*)pBook, statusFeed);
                        if(hr1 < Module1.S_OK)
                        {
                            hr = hr1;
                            return hr;
                        }

                        batch = null;
                    }    

                    return hr;
                }

                public virtual void Free()
                {
                }

                public IGDataRequestFactory RequestFactory 
                {
                    get
                    {
                        return _service.RequestFactory;
                    }
                }

                /// <summary>
                /// Copies the template feed and tags the copy with optype. If Import has not run,
                /// the template comes from a one-entry query so that a batch URI is known.
                /// </summary>
                protected AtomFeed GetContactsBatchFeed(GDataBatchOperationType optype)
                {
                    AtomFeed feed = null;
                    ContactsQuery query = null;
                    ContactsFeed f2 = null;

                    if(_contactsBatchFeed == null)
                    {
                        query = new ContactsQuery(ContactsQuery.CreateContactsUri(_feedLocation));
                        query.NumberToRetrieve = 1;

                        f2 = _service.Query(query);
                        _contactsBatchFeed = new AtomFeed(f2);
                    }

                    feed = new AtomFeed(_contactsBatchFeed);
                    feed.BatchData = new GDataBatchFeedData();
                    feed.BatchData.Type = optype;
                                    
                    return feed;
                }

                /// <summary>
                /// Counterpart of GetContactsBatchFeed for groups, using _groupsBatchFeed as its
                /// template.
                /// </summary>
                protected AtomFeed GetGroupsBatchFeed(GDataBatchOperationType optype)
                {

                    AtomFeed feed = null;
                    GroupsQuery query = null;
                    GroupsFeed f2 = null;

                    if(_groupsBatchFeed == null)
                    {
                        query = new GroupsQuery(GroupsQuery.CreateGroupsUri(_feedLocation));
                        query.NumberToRetrieve = 1;

                        f2 = _service.Query(query);
                        _groupsBatchFeed = new AtomFeed(f2);
                    }

                    feed = new AtomFeed(_groupsBatchFeed);
                    feed.BatchData = new GDataBatchFeedData();
                    feed.BatchData.Type = optype;
                                    
                    return feed;
                }

                /// <summary>
                /// Resolves an entry ID to a stored contact: ERROR_NOT_FOUND (as an HRESULT) when
                /// the URL is not in _feedDict, ERROR_UNSUPPORTED_TYPE when it maps to a group; c
                /// is left unchanged on either failure.
                /// </summary>
                protected unsafe int GetContactFromEntryId(sbyte* szEntryId, ref ContactEntry c)
                {
                    int hr = Module1.S_OK;
                    BaseContactEntry e = null;

                    if(_feedDict.TryGetValue(GetUrlFromEntryId(new string(szEntryId)), out e))
                    {
                        try
                        {
                            c = (ContactEntry)e;
                        }
                        catch(InvalidCastException)
                        {
                            hr = Module1.HRESULT_FROM_WIN32(Module1.ERROR_UNSUPPORTED_TYPE);
                        }
                    }
                    else
                        hr = Module1.HRESULT_FROM_WIN32(Module1.ERROR_NOT_FOUND);
                    return hr;
                }

                /// <summary>
                /// Drops the first 8 characters of the ID, passes the rest through
                /// HexEncoding.GetBytes and reads those bytes as ASCII to get the entry URL; an ID
                /// shorter than 8 characters makes Substring throw ArgumentOutOfRangeException.
                /// </summary>
                protected string GetUrlFromEntryId(string s)
                {
                    ASCIIEncoding enc = new ASCIIEncoding();

                    return enc.GetString(HexEncoding.GetBytes(s.Substring(8)));
                }


                /// <summary>
                /// Removes only the first element matching both rel and value and returns true;
                /// returns false when nothing matched.
                /// </summary>
                private unsafe bool RemoveValue<T>(ExtensionCollection<T> coll, string rel, sbyte* szCurrentVal) where T : CommonAttributesElement
                {
                    int i;
                    string sCurrentVal = new string(szCurrentVal);
                    for(i = 0; i < coll.Count; i++)
                    {
                        if((coll[i].Rel == rel) && (coll[i].Value == sCurrentVal))
                        {
                            // Returning right after RemoveAt means the index shift it causes never
                            // matters.
                            coll.RemoveAt(i);
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Sets the first element whose value equals szCurrentVal to szNewVal; rel must
                /// also match unless rel is IsSatellite, which matches any rel. Elements that are
                /// not CommonAttributesElement are skipped through the caught cast.
                /// </summary>
                private unsafe bool ReplaceValue(CollectionBase coll, string rel, sbyte* szNewVal, sbyte* szCurrentVal, bool def)
                {

                    string sCurrentVal = new string(szCurrentVal);
                    // When def is true, Primary is cleared on every element before the search,
                    // even if nothing is replaced; the replaced element is not made primary here.
                    if(def == true)
                    {
                        //clear the primary flags
                        foreach(object o in coll)
                        {
                            try
                            {
                                ((CommonAttributesElement)(o)).Primary = false;
                            }
                            catch(InvalidCastException)
                            {
                            }
                        }
                    }
                    foreach(object o in coll)
                    {
                        CommonAttributesElement cae;
                        try
                        {
                            cae = (CommonAttributesElement)o;
                            if((rel == ContactsRelationships.IsSatellite) || (cae.Rel == rel))
                            {
                                if(cae.Value == sCurrentVal)
                                {
                                    cae.Value = new string(szNewVal);
                                    return true;
                                }
                            }
                        }
                        catch(InvalidCastException)
                        {
                        }

                    }
                    return false;
                }
                /// <summary>
                /// Matches by Address only, ignoring rel, and updates only the first match.
                /// </summary>
                private unsafe bool ReplaceEmail(EMailCollection coll, sbyte* szNewVal, sbyte* szCurrentVal)
                {
                    string sCurrentVal = new string(szCurrentVal);
                    foreach(EMail e in coll)
                    {                
                        if(e.Address == sCurrentVal)
                        {
                            e.Address = new string(szNewVal);
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Removes the first email with that address and returns true, or returns false if
                /// none matched.
                /// </summary>
                private unsafe bool RemoveEmail(EMailCollection coll, sbyte* szCurrentVal)
                {
                    int i;
                    string sCurrentVal = new string(szCurrentVal);
                    for(i = 0; i < coll.Count; i++)
                    {
                        if(coll[i].Address == sCurrentVal)
                        {
                            coll.RemoveAt(i);
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
