using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Ixveren.Licensing.Net48.Protocol
{
    /// <summary>Every failure to speak the protocol says so, and it says why - never a bare <c>Exception</c>.</summary>
    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }
        public ProtocolException() { }
        public ProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The protocol's framing: a four-byte length, then UTF-8 JSON, up to 64 KiB.
    /// Everything here works on streams handed to it.
    /// </summary>
    public static class PipeFrames
    {
        public const int MaxLength = 64 * 1024;

        /// <summary>UTF-8 without a BOM, and exact: a truncated or mis-decoded body is a failure, not a partial message.</summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static byte[] Encode(JObject message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            JToken type = message["type"];
            if (type == null || type.Type != JTokenType.String)
                throw new ArgumentException("A frame needs a string 'type'.", nameof(message));

            byte[] body = Utf8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            // The body is never empty in practice, because it always holds at least the type
            // field; the upper limit matches what ReadAsync accepts.
            if (body.Length < 1 || body.Length > MaxLength) throw new ArgumentException("Frame too long.", nameof(message));

            byte[] frame = new byte[4 + body.Length];
            // BitConverter follows the machine's byte order, which is little-endian on the
            // platforms .NET Framework runs on; the reader decodes the length the same way.
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            return frame;
        }

        public static async Task WriteAsync(Stream stream, JObject message, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            byte[] frame = Encode(message);
            await stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// One frame, or <c>null</c> on a clean end-of-stream at a boundary. A short header, a short body, an absurd
        /// length, bad UTF-8 or JSON that is not an object with a string type: <see cref="ProtocolException"/>.
        /// </summary>
        public static async Task<JObject> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            // A clean close at a frame boundary is not a failure: it is how the other side says it has gone away.
            byte[] header = new byte[4];
            int head = await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
            // Zero bytes before any header byte is the clean end of the stream; one to three bytes
            // is a torn frame.
            if (head == 0) return null;
            if (head < 4) throw new ProtocolException("Truncated frame header.");

            int length = BitConverter.ToInt32(header, 0);
            // The length is checked before allocating, so a corrupt header cannot force a large
            // buffer; a negative value from a high bit also fails here.
            if (length < 1 || length > MaxLength) throw new ProtocolException("Frame length out of range.");

            byte[] body = new byte[length];
            if (await ReadExactlyAsync(stream, body, cancellationToken).ConfigureAwait(false) != length)
                throw new ProtocolException("Truncated frame.");

            return Decode(body);
        }

        public static JObject Decode(byte[] body)
        {
            string text;
            try { text = Utf8.GetString(body ?? throw new ArgumentNullException(nameof(body))); }
            catch (DecoderFallbackException) { throw new ProtocolException("Invalid UTF-8."); }

            try
            {
                // Date parsing is off, so date-like strings stay exact strings instead of turning
                // into DateTime values.
                using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StringReader(text)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                {
                    // The read after the object must return false: trailing content after the
                    // first JSON value makes the frame invalid.
                    if (JToken.ReadFrom(reader) is JObject message && message["type"] is JValue kind && kind.Type == JTokenType.String && reader.Read() is false)
                        return message;
                }
            }
            catch (Newtonsoft.Json.JsonException) { }
            throw new ProtocolException("Not a JSON object with a string type.");
        }

        /// <summary>Reads until the buffer is full or the stream ends; returns how many bytes actually arrived.</summary>
        private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                // A stream may return fewer bytes than asked for, so the read loops until the
                // buffer is full or the stream ends.
                int read = await stream.ReadAsync(buffer, total, buffer.Length - total, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
            return total;
        }
    }
}
