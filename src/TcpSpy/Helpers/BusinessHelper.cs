using System.IO;
using Daldevel.TcpSpy.Business;
using Daldevel.Utils;

namespace Daldevel.TcpSpy.Helpers
{
    /// <summary>
    /// Decodes the compressed body of the first HTTP response in recorded bytes, as text in the
    /// encoding of the options.
    /// </summary>
    public static class BusinessHelper
    {
        public static string DeflateDecompressAsString(byte[] aData)
        {
            return ToText(StreamUtils.GetUncompressedDeflateStream(FirstResponseBody(aData)));
        }

        public static string GzipDecompressAsString(byte[] aData)
        {
            return ToText(StreamUtils.GetUncompressedGZipStream(FirstResponseBody(aData)));
        }

        private static Stream FirstResponseBody(byte[] aData)
        {
            return new MemoryStream(HttpMessage.Parse(aData, 0, true).Body);
        }

        private static string ToText(Stream aStream)
        {
            return Core.Options.CurrentEncoding.GetString(((MemoryStream)aStream).ToArray());
        }
    }
}
