/*
 * Reads a stream to its end into a byte array, copying it in 16 KB chunks through a MemoryStream.
 */
using System.IO;

namespace LorroTix.Core.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>
        /// https://stackoverflow.com/questions/1080442/how-to-convert-an-stream-into-a-byte-in-c
        /// </summary>
        public static byte[] ReadAllBytes(this Stream input)
        {
            byte[] buffer = new byte[16*1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                // Read may return fewer bytes than asked for, so only a 0 return ends the loop,
                // and only the bytes actually read are written.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
