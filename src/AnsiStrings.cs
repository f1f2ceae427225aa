namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            using System;
            using System.Collections.Generic;
            using System.Runtime.InteropServices;

            /// <summary>
            /// Null-terminated copies of the strings handed to the front end's callbacks, in the
            /// encoding that new string(sbyte*) reads; all are freed on Dispose.
            /// </summary>
            internal sealed unsafe class AnsiStrings : IDisposable
            {
                private readonly List<IntPtr> _strings = new List<IntPtr>();

                public sbyte* Get(string s)
                {
                    IntPtr p = Marshal.StringToHGlobalAnsi(s);
                    _strings.Add(p);
                    return (sbyte*)p;
                }

                public void Dispose()
                {
                    foreach (IntPtr p in _strings)
                    {
                        Marshal.FreeHGlobal(p);
                    }
                }
            }
        }
    }
}
