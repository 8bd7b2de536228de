using System.IO;
using System.Text;

namespace ValteTra.Helper
{
    public static class StreamHelper
    {
        /// <summary>
        /// All that is left in the stream; it need not be seekable.
        /// </summary>
        public static byte[] GetBytes(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        public static string ToString(Stream stream, Encoding encoding)
        {
            return encoding.GetString(stream.GetBytes());
        }
    }
}
