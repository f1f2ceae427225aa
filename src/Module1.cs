/*
 * Holds the HRESULT values and property tags shared with the front end. The named tags are mutable
 * statics that stay zero until InitNamedTags asks an address book for them, so any code that reads
 * them must run after that call.
 */
namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            /// <summary>
            /// The front end's HRESULT values and property tags.
            /// </summary>
            public static class Module1
            {
                public const int S_OK = 0;
                public const int E_FAIL = unchecked((int)0x80004005);
                public const int ERROR_NOT_FOUND = 1168;
                public const int ERROR_UNSUPPORTED_TYPE = 1630;
                public const int FACILITY_WIN32 = 7;

                public const int PR_EMAIL_ADDRESS = 0x3003001E;

                // Named tags: unknown until InitNamedTags asks the address book for them.
                public static int PR_BUSINESS_ADDRESS_CITY;
                public static int PR_HOME_ADDRESS_CITY;
                public static int PR_OTHER_ADDRESS_CITY;

                public static int HRESULT_FROM_WIN32(int x)
                {
                    // Zero and negative values pass through unchanged. Otherwise the low 16 bits
                    // get facility 7 and the failure bit, so 1168 (0x490) gives 0x80070490.
                    return x <= 0 ? x : unchecked((int)(((uint)x & 0x0000FFFF) | (FACILITY_WIN32 << 16) | 0x80000000));
                }

                public static unsafe void InitNamedTags(IAddressBookCallback* pBook)
                {
                    // Each name ends in an explicit \0 so that the callee can find its end.
                    fixed (byte* business = "PR_BUSINESS_ADDRESS_CITY\0"u8, home = "PR_HOME_ADDRESS_CITY\0"u8, other = "PR_OTHER_ADDRESS_CITY\0"u8)
                    {
                        PR_BUSINESS_ADDRESS_CITY = pBook->GetTagByName(pBook, (sbyte*)business);
                        PR_HOME_ADDRESS_CITY = pBook->GetTagByName(pBook, (sbyte*)home);
                        PR_OTHER_ADDRESS_CITY = pBook->GetTagByName(pBook, (sbyte*)other);
                    }
                }
            }
        }
    }
}
