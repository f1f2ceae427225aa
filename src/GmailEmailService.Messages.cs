namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            using Google.GData.Apps.Migration;
            using Google.GData.Extensions.Apps;

            public partial class GmailEmailService
            {
                /// <summary>
                /// The mailbox that Purge sends to: the user, and the domain when the address has
                /// one.
                /// </summary>
                public virtual unsafe void SetDestination(sbyte* szEmail)
                {
                    string[] tokens = new string(szEmail).Split('@');
                    _username = tokens[0];
                    if(tokens.Length > 1)
                        _domain = tokens[1];
                }

                /// <summary>
                /// Collects one message, labelled with its folder's name, for EndFolder to send.
                /// </summary>
                public unsafe int AddMessage(EmailParameters* pParams)
                {
                    MailItemEntry entry = new MailItemEntry();

                    _folderName = new string(pParams->szFolderName);
                    _labels = new string[] { _folderName };

                    entry.Rfc822Msg.Value = new string(pParams->szMessage);
                    foreach(string label in _labels)
                    {
                        entry.Labels.Add(new LabelElement { LabelName = label });
                    }
                    _messages.Add(entry);

                    return Module1.S_OK;
                }
            }
        }
    }
}
