namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            /// <summary>
            /// Native interfaces that the front end hands in: tables of function pointers, each
            /// taking its own struct pointer first. Strings are null-terminated, HRESULTs int.
            /// </summary>
            public unsafe struct IInfoCallback
            {
                public delegate* unmanaged<IInfoCallback*, int, sbyte*, void> Report;
            }

            public unsafe struct IAddressBookCallback
            {
                // First, so that an IAddressBookCallback* is also an IInfoCallback*.
                public IInfoCallback Info;
                public delegate* unmanaged<IAddressBookCallback*, sbyte*, int> GetTagByName;
                // EntryID, display name, non-zero for a distribution list.
                public delegate* unmanaged<IAddressBookCallback*, sbyte*, sbyte*, int, int> AddEntry;
                // EntryID, tag, value.
                public delegate* unmanaged<IAddressBookCallback*, sbyte*, int, sbyte*, int> SetProperty;
                // List EntryID, member EntryID.
                public delegate* unmanaged<IAddressBookCallback*, sbyte*, sbyte*, int> AddMember;
            }

            public unsafe struct IPropertyMapCallback
            {
                public delegate* unmanaged<IPropertyMapCallback*, int> GetCount;
                public delegate* unmanaged<IPropertyMapCallback*, int, int> GetTag;
                public delegate* unmanaged<IPropertyMapCallback*, int, sbyte*> GetNewValue;
                public delegate* unmanaged<IPropertyMapCallback*, int, sbyte*> GetCurrentValue;
                // Non-zero when the new value is the default one of its kind.
                public delegate* unmanaged<IPropertyMapCallback*, int, int> IsDefault;
            }

            public unsafe struct ContactsParameters
            {
                public IAddressBookCallback* pBook;
                public IPropertyMapCallback* pMap;
                public sbyte* szEntryId;
                public sbyte* szParentId;
            }

            public unsafe struct EmailParameters
            {
                public sbyte* szFolderName;
                // The message's RFC 822 text.
                public sbyte* szMessage;
            }
        }
    }
}
