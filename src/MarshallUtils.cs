/*
 * Converts strings into null-terminated UTF-8 bytes for native calls.
 */
using System.Text;

namespace Zaltario.UDMAPI
{
    class MarshallUtils
    {
        public static byte[] ToUTF8(string text)
        {
            // The appended "\0" encodes as one trailing zero byte.
            return Encoding.UTF8.GetBytes(text + "\0");
        }
    }
}
