namespace WelmeLin
{
    namespace Framework
    {
        namespace DotHelper
        {
            namespace Utility
            {
                using System;

                public static class HexEncoding
                {
                    /// <summary>
                    /// Hex text, two digits a byte, to the bytes.
                    /// </summary>
                    public static byte[] GetBytes(string hexString)
                    {
                        return Convert.FromHexString(hexString);
                    }
                }
            }
        }
    }
}
