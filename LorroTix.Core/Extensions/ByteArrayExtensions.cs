/*
 * Compares two byte arrays for equal content, checking lengths first and then calling the C
 * runtime memcmp through P/Invoke.
 */
using System.Runtime.InteropServices;

namespace LorroTix.Core.Extensions
{
    public static class ByteArrayExtensions
    {
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        public static bool AreEqual(this byte[] b1, byte[] b2)
        {
            // The && short-circuits, so memcmp only runs when both lengths match.
            return ((b1.Length == b2.Length) && memcmp(b1, b2, b1.Length) == 0);
        }
    }
}
