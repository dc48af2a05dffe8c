// Stand-in for the outside library LanlaZa.DataStructures.Cloning: the stream extension that the
// shade measurement library calls.
using System.IO;

namespace LanlaZa.DataStructures.Cloning
{
    public static class StreamExtensions
    {
        /// <summary>The bytes from the stream's position to its end.</summary>
        public static byte[] CreateByteArray(this Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
