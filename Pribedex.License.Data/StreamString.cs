using System.IO;
using System.Text;

namespace Pribedex.License.Data
{
    /// <summary>
    /// Frames strings as a two-byte big-endian byte count followed by UTF-16LE text.
    /// </summary>
    public class StreamString
    {
        private readonly Stream stream;

        private readonly UnicodeEncoding encoding;

        public StreamString(Stream stream)
        {
            this.stream = stream;
            encoding = new UnicodeEncoding();
        }

        // Read string from the stream.  The string is expected to be
        // prefixed with a two-byte length value in big endian format.  (I.e.,
        // The byte layout is len-high, len-low, string...)
        public string ReadString()
        {
            var byteValue = stream.ReadByte();
            // End of stream before the length returns null.
            if (byteValue == -1) return null;
            var len = byteValue * 256;
            byteValue = stream.ReadByte();
            if (byteValue == -1) return null;
            len += byteValue;
            var inBuffer = new byte[len];
            // A pipe or socket may hand the text over in several pieces: read until all of it has
            // come or the stream ends.
            var read = 0;
            int count;
            while (read < len && (count = stream.Read(inBuffer, read, len - read)) > 0)
                read += count;
            return encoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            var outBuffer = encoding.GetBytes(outString);
            var len = outBuffer.Length;
            if (len > ushort.MaxValue)
                len = ushort.MaxValue;
            // Example: a length of 300 is written as bytes 1 and 44.
            stream.WriteByte((byte) (len / 256));
            stream.WriteByte((byte) (len & 255));
            stream.Write(outBuffer, 0, len);
            stream.Flush();
            // Returns the unclipped length plus the 2 length bytes.
            return outBuffer.Length + 2;
        }
    }
}
