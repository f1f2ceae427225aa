/*
 * Connects native thunk structures to managed Gmail adapter objects and supplies small conversion
 * helpers. Each thunk is raw memory built by its Construct routine. At byte offset
 * AdapterHandleOffset it holds a slot with the pointer form of a GCHandle, which keeps the managed
 * adapter reachable; the per-thunk accessors reach the adapter through that slot. Release routines
 * free the adapter handle and then the thunk memory, while Destroy routines free only the adapter.
 * The other helpers convert libical times, read TZID parameters, write Atom objects as XML files,
 * move images to and from Base64 and scan byte buffers for non-ASCII bytes.
 */
#pragma warning disable 1591
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Google.GData.Client;

namespace WelmeLin.Framework.DotHelper
{
    internal static unsafe partial class DotHelperModule
    {
        /// <summary>
        /// Byte distance from the start of a thunk to its adapter-handle slot; every thunk-based
        /// Get, Set, Release and Destroy routine below adds it to the thunk pointer.
        /// </summary>
        private const int AdapterHandleOffset = 4;
        /// <summary>
        /// Passed as the parameter kind when GetTzid looks up a property's TZID parameter.
        /// </summary>
        private const int IcalTzidParameterKind = 27;

        internal static IContactsThunk* CreateGmailContactsThunk()
        {
            CGmailContactsThunk* thunk = (CGmailContactsThunk*)@new(8u);
            bool constructed = false;
            CGmailContactsThunk* result;
            try
            {
                result = thunk != null ? ConstructGmailContactsThunk(thunk) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(thunk);
                }
            }
            return (IContactsThunk*)result;
        }

        /// <summary>
        /// Same allocate, construct or free pattern as CreateGmailContactsThunk, for the email
        /// thunk.
        /// </summary>
        internal static IEmailThunk* CreateGmailEmailThunk()
        {
            CGmailEmailThunk* thunk = (CGmailEmailThunk*)@new(8u);
            bool constructed = false;
            CGmailEmailThunk* result;
            try
            {
                result = thunk != null ? ConstructGmailEmailThunk(thunk) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(thunk);
                }
            }
            return (IEmailThunk*)result;
        }

        /// <summary>
        /// Same allocate, construct or free pattern, for the calendar thunk.
        /// </summary>
        internal static ICalThunk* CreateGmailCalThunk()
        {
            CGmailCalThunk* thunk = (CGmailCalThunk*)@new(8u);
            bool constructed = false;
            CGmailCalThunk* result;
            try
            {
                result = thunk != null ? ConstructGmailCalThunk(thunk) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(thunk);
                }
            }
            return (ICalThunk*)result;
        }

        internal static IGmailAdapter GetGmailAdapter(CGmailAdapterHandle* handle)
        {
            // The handle's first pointer-sized field holds the IntPtr form of a GCHandle made by
            // InitGmailAdapterHandle. The cast throws InvalidCastException if its target is not an
            // IGmailAdapter.
            GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(void**)handle));
            return (IGmailAdapter)gcHandle.Target;
        }

        internal static void FreeGmailService(void* handle)
        {
            // Releases the GCHandle itself, so the target can be collected once nothing else
            // refers to it; the same pointer must not be passed to GetGmailService afterwards.
            GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(handle));
            gcHandle.Free();
        }

        internal static void FreeGmailAdapter(CGmailAdapterHandle* handle)
        {
            // The adapter is fetched and freed first, because reading it needs the GCHandle that
            // the next line releases.
            GetGmailAdapter(handle).Free();
            FreeGmailService(*(void**)handle);
        }

        internal static object GetGmailService(void* handle)
        {
            GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(handle));
            return gcHandle.Target;
        }

        internal static CGmailAdapterHandle* InitGmailAdapterHandle(CGmailAdapterHandle* handle, IGmailAdapter gmailService)
        {
            // A default GCHandle keeps gmailService alive while only native memory refers to it;
            // the handle stays allocated until FreeGmailAdapter runs.
            IntPtr target = GCHandle.ToIntPtr(GCHandle.Alloc(gmailService));
            *(void**)handle = target.ToPointer();
            return handle;
        }

        internal static GmailCalAdapter GetGmailCalAdapter(CGmailCalThunk* thunk)
        {
            // Reads the handle stored at AdapterHandleOffset and casts its target; the cast throws
            // if the slot holds a different adapter type.
            return (GmailCalAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset));
        }

        /// <summary>
        /// The credential strings go to the adapter's SetCredentials as raw character pointers,
        /// unconverted.
        /// </summary>
        internal static void SetGmailCalCredentials(CGmailCalThunk* thunk, char* szEmail, char* szPassword, char* szAuthUser)
        {
            ((IGmailAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset))).SetCredentials(szEmail, szPassword, szAuthUser);
        }

        /// <summary>
        /// Frees the adapter handle, then the thunk memory; a null thunk does nothing.
        /// </summary>
        internal static void ReleaseGmailCalThunk(CGmailCalThunk* thunk)
        {
            if (thunk != null)
            {
                FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
                delete(thunk);
            }
        }

        /// <summary>
        /// Unlike ReleaseGmailCalThunk, this leaves the thunk memory allocated and has no null
        /// check, so the caller still owns the block.
        /// </summary>
        internal static void DestroyGmailCalThunk(CGmailCalThunk* thunk)
        {
            FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
        }

        internal static GmailContactsAdapter GetGmailContactsAdapter(CGmailContactsThunk* thunk)
        {
            return (GmailContactsAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset));
        }

        internal static void SetGmailContactsCredentials(CGmailContactsThunk* thunk, char* szEmail, char* szPassword, char* szAuthUser)
        {
            ((IGmailAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset))).SetCredentials(szEmail, szPassword, szAuthUser);
        }

        internal static void ReleaseGmailContactsThunk(CGmailContactsThunk* thunk)
        {
            if (thunk != null)
            {
                FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
                delete(thunk);
            }
        }

        /// <summary>
        /// Frees only the adapter; the thunk memory stays with the caller.
        /// </summary>
        internal static void DestroyGmailContactsThunk(CGmailContactsThunk* thunk)
        {
            FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
        }

        internal static GmailEmailAdapter GetGmailEmailAdapter(CGmailEmailThunk* thunk)
        {
            return (GmailEmailAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset));
        }

        internal static void SetGmailEmailCredentials(CGmailEmailThunk* thunk, char* szEmail, char* szPassword, char* szAuthUser)
        {
            ((IGmailAdapter)GetGmailService(*(void**)((byte*)thunk + AdapterHandleOffset))).SetCredentials(szEmail, szPassword, szAuthUser);
        }

        internal static void ReleaseGmailEmailThunk(CGmailEmailThunk* thunk)
        {
            if (thunk != null)
            {
                FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
                delete(thunk);
            }
        }

        /// <summary>
        /// Frees only the adapter; the thunk memory stays with the caller.
        /// </summary>
        internal static void DestroyGmailEmailThunk(CGmailEmailThunk* thunk)
        {
            FreeGmailAdapter((CGmailAdapterHandle*)((byte*)thunk + AdapterHandleOffset));
        }

        internal static string CreateDumpFileName(string baseName)
        {
            // Example: with baseName "feed" and current directory C:\work on Windows, this yields
            // C:\work\feed.xml.
            return string.Concat(Directory.GetCurrentDirectory(), Path.DirectorySeparatorChar, baseName, ".xml");
        }

        internal static void DumpAtomObject(AtomBase atom, string baseName)
        {
            // A null atom writes nothing and creates no file.
            if (atom != null)
            {
                using StreamWriter stream = new StreamWriter(baseName, false, Encoding.UTF8);
                using XmlTextWriter writer = new XmlTextWriter(stream);
                // baseName is used as the complete file path and an existing file is overwritten;
                // CreateDumpFileName builds such a path.
                writer.Formatting = Formatting.Indented;
                // Writes an XML declaration with standalone="no".
                writer.WriteStartDocument(false);
                atom.SaveToXml(writer);
                writer.Flush();
                writer.Close();
                stream.Close();
            }
        }

        internal static DateTime ICALtoDATE(icaltimetype* tt)
        {
            // Reads the struct as consecutive ints: year, month, day, hour, minute, second, then
            // the UTC flag at index 6 and the date-only flag at index 7.
            int* time = (int*)tt;
            int year = time[0];
            int month = time[1];
            int day = time[2];
            bool isUtc = time[6] != 0;
            bool isDate = time[7] != 0;

            // Date-only values become midnight UTC whatever the UTC flag says. Out-of-range fields
            // make the DateTime constructor throw ArgumentOutOfRangeException.
            if (isDate)
            {
                return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
            }

            // Times without the UTC flag are marked as local time of the running machine.
            DateTimeKind kind = isUtc ? DateTimeKind.Utc : DateTimeKind.Local;
            return new DateTime(year, month, day, time[3], time[4], time[5], kind);
        }

        internal static icaldurationtype SubtractIcalTimes(icaltimetype t1, icaltimetype t2)
        {
            return icaltime_subtract(t1, t2);
        }

        internal static string GetTzid(CCalDataGmail* calData, icalproperty_impl* property)
        {
            icalparameter_impl* parameter = icalproperty_get_first_parameter(property, (icalparameter_kind)IcalTzidParameterKind);
            // With no TZID parameter the result is an empty string, not null.
            if (parameter != null)
            {
                return new string(icalparameter_get_tzid(parameter));
            }
            return "";
        }

        internal static int compare(void* arg1, void* arg2)
        {
            // Each argument points at an element that is itself a pointer to a null-terminated
            // ANSI string, so one dereference reaches the strings. This matches the shape of a
            // C-style sort comparator: negative, zero or positive.
            return lstrcmpA(*(sbyte**)arg1, *(sbyte**)arg2);
        }

        internal static string ImageToBase64String(Image imageData, ImageFormat format)
        {
            MemoryStream stream = new MemoryStream();
            // The bytes encoded depend on format, so the same image gives different strings for
            // different formats.
            imageData.Save(stream, format);
            string result = Convert.ToBase64String(stream.ToArray());
            stream.Close();
            return result;
        }

        internal static Image Base64StringToImage(string base64ImageString)
        {
            // The stream is left open, because an image from Image.FromStream keeps reading its
            // stream. A malformed string throws FormatException from Convert.FromBase64String.
            return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64ImageString)));
        }

        internal static bool HasExtendedCharacters(sbyte* sz, uint dwLength)
        {
            sbyte* current = sz;
            sbyte* end = sz + dwLength;
            // Rounds end down to a multiple of 8, so the middle loop reads only whole aligned
            // 8-byte words.
            sbyte* alignedEnd = (sbyte*)((long)end & ~7L);

            // Example: if sz sits 5 bytes past an 8-byte boundary and dwLength is 20, this loop
            // checks 3 single bytes. The middle loop then checks two words, covering offsets 8 to
            // 23 from that boundary, and the last loop checks the byte at offset 24.
            while (current < end && ((long)current & 7) != 0)
            {
                if ((*current & 0x80) != 0)
                {
                    return true;
                }
                current++;
            }

            while (current < alignedEnd)
            {
                // Each 0x80 in the mask tests the high bit of one of the eight bytes at once; any
                // set high bit means a byte outside 7-bit ASCII.
                if ((*(ulong*)current & 0x8080808080808080UL) != 0UL)
                {
                    return true;
                }
                current += 8;
            }

            while (current < end)
            {
                if ((*current & 0x80) != 0)
                {
                    return true;
                }
                current++;
            }

            // A zero length skips every loop and returns false.
            return false;
        }
    }
}
#pragma warning restore 1591
