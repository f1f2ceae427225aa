/*
 * Builds Google contacts and group feeds through the library's ContactsRequest base. Each method
 * builds a query URI for the given user, prepares it with the base request settings and passes it
 * to the stored credentials object before the feed is prepared. The parameterless overloads
 * delegate with a null user.
 */
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace WelmeLin.Framework.DotHelper
{
    public class ZenlelixContactsRequest : ContactsRequest
    {

        /// <summary>
        /// Set only in the constructor and used by every query this class builds.
        /// </summary>
        GmailCredentials _creds;

        public ZenlelixContactsRequest(RequestSettings settings, GmailCredentials creds)
            : base(settings)
        {
            this._creds = creds;
            
        }

        public Feed<Contact> GetContacts(string user)
        {
            ContactsQuery query = null;

            query = this.PrepareQuery<ContactsQuery>(
                        ContactsQuery.CreateContactsUri(user));

            // Runs after PrepareQuery and before PrepareFeed, so the feed is built from the query
            // in whatever state CopyToQuery leaves it.
            _creds.CopyToQuery(query);

            Feed<Contact> f = this.PrepareFeed<Contact>(query);

            return f;
        }

        public Feed<Contact> GetContacts()
        {
            return this.GetContacts(null);
        }


        /// <summary>
        /// Returns the groups associated with the given user
        /// </summary>
        /// <param name="user">Username field, User Connecting must be the same as the user param</param>
        public Feed<Group> GetGroups(string user)
        {
            GroupsQuery query = null;

            query = this.PrepareQuery<GroupsQuery>(
                        GroupsQuery.CreateGroupsUri(user));

            // Same order as for contacts: the query goes through the credentials before
            // PrepareFeed.
            _creds.CopyToQuery(query);

            Feed<Group> f = this.PrepareFeed<Group>(query);

            return f;
        }

        public Feed<Group> GetGroups()
        {
            return this.GetGroups(null);
        }
    }
}
