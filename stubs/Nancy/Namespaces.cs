// Stand-in for Nancy written for this project: small pieces of the other Nancy namespaces that 002 names.
using System.IO;
using System.Text;

namespace Nancy.IO
{
    /// <summary>The buffered request body.</summary>
    public class RequestStream : MemoryStream
    {
        public static RequestStream FromStream(Stream stream)
        {
            if (stream is RequestStream requestStream)
                return requestStream;
            var copy = new RequestStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>Reads the whole stream as text (UTF-8 by default) from its start, then rewinds it.</summary>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            string text;
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, leaveOpen: true))
                text = reader.ReadToEnd();
            if (stream.CanSeek)
                stream.Position = 0;
            return text;
        }
    }
}

namespace Nancy.Serialization.JsonNet
{
    /// <summary>Registered by the bootstrapper; results are written with Newtonsoft.Json default settings anyway.</summary>
    public class JsonNetSerializer
    {
    }

    /// <summary>Registered by the bootstrapper; nothing binds request bodies here.</summary>
    public class JsonNetBodyDeserializer
    {
    }
}

// Namespaces that 002 names in a using directive but calls nothing from; one internal type keeps each present.
namespace Nancy.ModelBinding
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nancy.Security
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nancy.Cryptography
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nancy.Json
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nancy.Json.Simple
{
    internal static class NamespaceMarker
    {
    }
}
