/*
 * Declares the credential, destination and release calls that the Gmail services share.
 */
namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            using Google.GData.Client;
            using Google.GData.Extensions;
            using Google.GData.Contacts;

            interface IGmailService
            {
                unsafe void SetCredentials(sbyte* szEmail, sbyte* szPassword);
                /// <summary>
                /// Takes a null-terminated 8-bit string.
                /// </summary>
                unsafe void SetDestination(sbyte* szEmail);
                void Free();
            }
        }
    }
}
