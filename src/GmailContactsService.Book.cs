/*
 * Moves data between Google contact entries and the front end's address book. On reading,
 * ReadDistList and ReadContact pass each group or contact to the book's callbacks under an EntryID
 * that GetEntryIdFromUrl builds from its Atom id URI. ReadContact shares one setValues dictionary
 * with ReadValues, so no tag gets two values on one contact. On writing, SetContactProperties
 * pulls each property from the map callback, edits the entry's e-mails, phones or postal
 * addresses, and marks the entry Dirty when something changed. CheckFeedForErrors passes refused
 * batch entries to the info callback. Strings handed to callbacks come from an AnsiStrings that is
 * freed when its using block ends, so callbacks must copy any text they keep.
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

            public partial class GmailContactsService
            {
                /// <summary>
                /// The account whose feeds are read and written; unset means "default".
                /// </summary>
                public virtual unsafe void SetDestination(sbyte* szEmail)
                {
                    _feedLocation = new string(szEmail);
                }

                /// <summary>
                /// The inverse of GetUrlFromEntryId: 8 hex zeros, then the hex of the URI.
                /// </summary>
                protected string GetEntryIdFromUrl(string url)
                {
                    // Convert.ToHexString gives uppercase digits, so "a/b" becomes
                    // "00000000612F62". Encoding.ASCII turns any non-ASCII character into '?'
                    // before hexing.
                    return "00000000" + Convert.ToHexString(Encoding.ASCII.GetBytes(url));
                }

                /// <summary>
                /// Adds the group as a distribution list (last argument 1) and returns AddEntry's
                /// HRESULT. Members are linked from each contact in ReadContact, not here.
                /// </summary>
                protected unsafe int ReadDistList(IAddressBookCallback* pBook, GroupEntry entry, Dictionary<string, int> setValues)
                {
                    using(AnsiStrings sz = new AnsiStrings())
                    {
                        return pBook->AddEntry(pBook, sz.Get(GetEntryIdFromUrl(entry.Id.Uri.Content)), sz.Get(entry.Title.Text), 1);
                    }
                }

                /// <summary>
                /// Adds the contact with its e-mail (the primary one, else the first), phone
                /// numbers, postal addresses and group memberships. Returns the entry's failing
                /// HRESULT, else the last failing property's, else S_OK.
                /// </summary>
                protected unsafe int ReadContact(IAddressBookCallback* pBook, ContactEntry entry, Dictionary<string, int> setValues)
                {
                    // Stays null when the contact has no e-mail, and then no e-mail property is
                    // set.
                    EMail email = null;
                    int hr, hr2;

                    using(AnsiStrings sz = new AnsiStrings())
                    {
                        sbyte* szEntryId = sz.Get(GetEntryIdFromUrl(entry.Id.Uri.Content));
                        hr = pBook->AddEntry(pBook, szEntryId, sz.Get(entry.Title.Text), 0);
                        // If the entry itself fails, none of its properties or memberships are
                        // sent.
                        if(hr < Module1.S_OK)
                        {
                            return hr;
                        }

                        // Keeps the first e-mail unless a later one is primary and the kept one is
                        // not. With a, b (primary), c (primary), the choice goes a, then b, and
                        // stays b.
                        foreach(EMail e in entry.Emails)
                        {
                            if((email == null) || (e.Primary && !email.Primary))
                            {
                                email = e;
                            }
                        }
                        if(email != null)
                        {
                            // hr takes the e-mail result outright, so only a later failure
                            // replaces it.
                            hr = pBook->SetProperty(pBook, szEntryId, Module1.PR_EMAIL_ADDRESS, sz.Get(email.Address));
                        }

                        // setValues holds the tags set for this contact only.
                        setValues.Clear();
                        // Phones and addresses share setValues, so both are checked against the
                        // same set of used tags.
                        hr2 = ReadValues(pBook, sz, szEntryId, _phoneRels, entry.PhoneNumbers, setValues);
                        if(hr2 < Module1.S_OK)
                        {
                            hr = hr2;
                        }
                        hr2 = ReadValues(pBook, sz, szEntryId, _postalRels, entry.PostalAddresses, setValues);
                        if(hr2 < Module1.S_OK)
                        {
                            hr = hr2;
                        }

                        foreach(GroupMembership m in entry.GroupMembership)
                        {
                            // HRef is the group's Id URI, so this gives the same EntryID that
                            // ReadDistList gave the group, and the list can be matched.
                            hr2 = pBook->AddMember(pBook, sz.Get(GetEntryIdFromUrl(m.HRef)), szEntryId);
                            if(hr2 < Module1.S_OK)
                            {
                                hr = hr2;
                            }
                        }
                    }
                    return hr;
                }

                /// <summary>
                /// Sets each value on the first tag of its rel that this contact has not used yet;
                /// a value with no free tag is skipped.
                /// </summary>
                private unsafe int ReadValues(IAddressBookCallback* pBook, AnsiStrings sz, sbyte* szEntryId, NameVal[] rels, IEnumerable values, Dictionary<string, int> setValues)
                {
                    int hr = Module1.S_OK, hr2;

                    foreach(CommonAttributesElement v in values)
                    {
                        foreach(NameVal nv in rels)
                        {
                            // The key is the tag in eight hex digits; 0x3003001E gives "3003001E".
                            string key = nv.pr.ToString("X8");
                            // Say the table lists home with tags T1 and then T2. The first home
                            // value takes T1, the second T2, and a third finds no free tag and is
                            // skipped.
                            if((nv.rel == v.Rel) && !setValues.ContainsKey(key))
                            {
                                setValues[key] = nv.pr;
                                hr2 = pBook->SetProperty(pBook, szEntryId, nv.pr, sz.Get(v.Value));
                                if(hr2 < Module1.S_OK)
                                {
                                    hr = hr2;
                                }
                                // A value is set on one tag at most.
                                break;
                            }
                        }
                    }
                    return hr;
                }

                /// <summary>
                /// Applies each property of the map: an empty new value removes the current one,
                /// an empty current value adds the new one, else the current one is replaced.
                /// Tags that are neither the e-mail nor in the phone or postal tables are skipped.
                /// </summary>
                protected unsafe void SetContactProperties(ContactEntry c, IPropertyMapCallback* pMap)
                {
                    int count = pMap->GetCount(pMap);

                    for(int i = 0; i < count; i++)
                    {
                        int tag = pMap->GetTag(pMap, i);
                        sbyte* szNewVal = pMap->GetNewValue(pMap, i);
                        sbyte* szCurrentVal = pMap->GetCurrentValue(pMap, i);
                        // def is passed only to the phone and address paths; the e-mail path does
                        // not use it.
                        bool def = pMap->IsDefault(pMap, i) != 0;
                        bool changed = false;
                        string rel;

                        // The e-mail tag is checked first, so it wins even if a table also lists
                        // it.
                        if(tag == Module1.PR_EMAIL_ADDRESS)
                        {
                            if(new string(szNewVal) == "")
                            {
                                changed = RemoveEmail(c.Emails, szCurrentVal);
                            }
                            else if(new string(szCurrentVal) == "")
                            {
                                // E-mails added here get the rel "other".
                                c.Emails.Add(new EMail { Rel = ContactsRelationships.IsOther, Address = new string(szNewVal) });
                                changed = true;
                            }
                            else
                            {
                                changed = ReplaceEmail(c.Emails, szNewVal, szCurrentVal);
                            }
                        }
                        else if((rel = GetRel(_phoneRels, tag)) != null)
                        {
                            changed = SetValue(c.PhoneNumbers, rel, szNewVal, szCurrentVal, def);
                        }
                        else if((rel = GetRel(_postalRels, tag)) != null)
                        {
                            changed = SetValue(c.PostalAddresses, rel, szNewVal, szCurrentVal, def);
                        }

                        // An unknown tag, or an edit that reports no change, leaves Dirty as it
                        // was.
                        if(changed)
                        {
                            c.Dirty = true;
                        }
                    }
                }

                /// <summary>
                /// Returns the first rel listed for the tag, or null when the table has none.
                /// </summary>
                private static string GetRel(NameVal[] rels, int tag)
                {
                    foreach(NameVal nv in rels)
                    {
                        if(nv.pr == tag)
                        {
                            return nv.rel;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Applies the same three-way rule as the e-mail path, but only to values of the
                /// given rel; a new value is created with that rel.
                /// </summary>
                private unsafe bool SetValue<T>(ExtensionCollection<T> coll, string rel, sbyte* szNewVal, sbyte* szCurrentVal, bool def) where T : CommonAttributesElement, new()
                {
                    if(new string(szNewVal) == "")
                    {
                        return RemoveValue(coll, rel, szCurrentVal);
                    }
                    if(new string(szCurrentVal) == "")
                    {
                        coll.Add(new T { Rel = rel, Value = new string(szNewVal) });
                        return true;
                    }
                    return ReplaceValue(coll, rel, szNewVal, szCurrentVal, def);
                }

                /// <summary>
                /// Reports every batch entry that the server refused, with its reason, and then
                /// returns E_FAIL; S_OK when all were taken.
                /// </summary>
                protected unsafe int CheckFeedForErrors(IInfoCallback* pInfo, AtomFeed feed)
                {
                    int hr = Module1.S_OK;

                    using(AnsiStrings sz = new AnsiStrings())
                    {
                        foreach(AtomEntry e in feed.Entries)
                        {
                            GDataBatchStatus status = e.BatchData.Status;
                            // Only codes from 200 to 299 count as taken. Given 200, 201 and 404,
                            // only the 404 entry is reported, and E_FAIL is returned.
                            if((status.Code < 200) || (status.Code > 299))
                            {
                                hr = Module1.E_FAIL;
                                // The loop keeps going after a failure, so every refused entry is
                                // reported, each as "title: code reason".
                                pInfo->Report(pInfo, hr, sz.Get(e.Title.Text + ": " + status.Code + " " + status.Reason));
                            }
                        }
                    }
                    return hr;
                }
            }
        }
    }
}
