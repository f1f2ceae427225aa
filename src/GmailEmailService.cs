/*
 * Uploads collected mail messages to Google's mail migration feed in batches. SetCredentials
 * derives the domain from the login and creates the client, so it must run before anything is
 * sent. Entries gathered in _messages are sent by Purge when a folder ends, and the list is
 * cleared after each send.
 */
namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            using System;
            using System.Collections.Generic;

            using Google.GData.Client;
            using Google.GData.Extensions;
            using Google.GData.Apps.Migration;
            using Google.GData.Extensions.Apps;

            public partial class GmailEmailService : IGmailService
            {
                public MailItemService _service;
                protected string _domain;
                protected string _username;
                protected string _folderName;
                protected string[] _labels;
                protected List<MailItemPropertyElement> _properties;
                protected List<MailItemEntry> _messages;
                    
                public GmailEmailService()
                {
                    _messages = new List<MailItemEntry>();
                    _username = "";
                }

                public virtual unsafe void SetCredentials(sbyte* szEmail, sbyte* szPassword)
                {
                    string [] tokens;
                    string email;

                    email = new string(szEmail);
                    tokens = email.Split('@');
                    if(tokens.Length < 2)
                    {
                        _domain = "gmail.com";
                    }
                    else
                        _domain = tokens[1];

                    _service = new MailItemService(_domain, "Address Magic");
                    _service.setUserCredentials(email, new string(szPassword));
                }


                public unsafe int EndFolder(EmailParameters* pParams)
                {
                    //wrap up here...we need to flush everything from the batch feed.
                    return Purge();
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
                /// With a user name set, sends through the service for that domain and user;
                /// otherwise through Batch at its fixed URI. hr becomes E_FAIL if any entry's
                /// status is outside 200–299, and _messages is cleared either way.
                /// </summary>
                protected int Purge()
                {
                    int hr = Module1.S_OK;
                    MailItemFeed batch = null;

                    //push our changed entries out to Google   
                    if (_username != "")
                    {                     
                        batch = _service.Batch(_domain, _username, _messages.ToArray());
                    }
                    else
                    {
                        batch = this.Batch(_messages.ToArray());
                    }

                    foreach(MailItemEntry e in batch.Entries)
                    {
                        GDataBatchEntryData d = e.BatchData;
                        if((d.Status.Code < 200) || (d.Status.Code > 299))
                            hr = Module1.E_FAIL;
                    }    
                    _messages.Clear();
                    
                    return hr;
                } 
                /// <summary>
                /// Builds a feed at a fixed batch URI, adds every entry in order and posts it
                /// through the client.
                /// </summary>
                protected MailItemFeed Batch(MailItemEntry[] entries)
                {
                    Uri batchUri;
                    MailItemFeed feed;

                    batchUri = new Uri("https://apps-apis.google.com/a/feeds/migration/2.0" + "/default"
                        + "/mail" + "/batch");

                    feed = new MailItemFeed(batchUri, _service);

                    for(int i = 0; i < entries.Length; i++)
                    {
                        feed.Entries.Add(entries[i]);
                    }
                    return (MailItemFeed)_service.Batch(feed, batchUri);
                }

                /// <summary>
                /// Sum of the string lengths of each queued message's Rfc822Msg value, counted in
                /// characters rather than bytes.
                /// </summary>
                protected uint ByteCount
                {
                    get
                    {
                        uint cb = 0;
                        for(int j = 0; j < _messages.Count; j++)
                        {
                            cb += (uint)(_messages[j].Rfc822Msg.Value.Length);
                        }
                        return cb;
                    }
                }
            }
        }
    }
}
