/*
 * Copies streams in fixed-size chunks and uses that copy to compress or decompress a whole stream
 * into memory with Deflate or GZip. Each helper reads its input from the current position to the
 * end and leaves the input stream open. It returns a new MemoryStream, rewound to position 0, that
 * the caller owns.
 */
using System.IO;
using System.IO.Compression;

namespace Daldevel.Utils
{
    public static class StreamUtils
    {
        public static void Copy(Stream from, Stream to)
        {
            // Add a buffer of 8KB
            byte[] buffer = new byte[0x2000];

            while (true)
            {
                // Read may return fewer bytes than requested before the end, so exactly bytesRead
                // bytes are written, and only 0 stops the loop.
                int bytesRead = from.Read(buffer, 0, buffer.Length);

                if (bytesRead <= 0)
                {
                    break;
                }

                to.Write(buffer, 0, bytesRead);
            }
        }

        public static Stream GetCompressedDeflateGZipStream(Stream inputStream)
        {
            MemoryStream outputMemoryStream = new MemoryStream();

            using (DeflateStream deflateStream = new DeflateStream(outputMemoryStream, CompressionMode.Compress, true))
            {
                Copy(inputStream, deflateStream);
                // Closing the compressor flushes its final block into the memory stream. leaveOpen
                // keeps the memory stream usable afterwards, and the using block's later Dispose
                // does nothing more.
                deflateStream.Close();
            }

            // Rewinding lets the caller read the compressed bytes from the start.
            outputMemoryStream.Position = 0;
            return outputMemoryStream;
        }

        /// <summary>
        /// GZip wraps the same Deflate data in a header and a CRC trailer, so each output must be
        /// read back by the matching decompressor.
        /// </summary>
        public static Stream GetCompressedGZipStream(Stream inputStream)
        {
            MemoryStream outputMemoryStream = new MemoryStream();

            using (GZipStream gzipStream = new GZipStream(outputMemoryStream, CompressionMode.Compress, true))
            {
                Copy(inputStream, gzipStream);
                gzipStream.Close();
            }

            outputMemoryStream.Position = 0;
            return outputMemoryStream;
        }

        public static Stream GetUncompressedDeflateStream(Stream inputStream)
        {
            MemoryStream outputMemoryStream = new MemoryStream();

            // The input must be positioned at the start of the compressed data. leaveOpen leaves
            // closing the input to the caller.
            using (DeflateStream deflateStream = new DeflateStream(inputStream, CompressionMode.Decompress, true))
            {
                Copy(deflateStream, outputMemoryStream);
            }

            outputMemoryStream.Position = 0;
            return outputMemoryStream;
        }

        public static Stream GetUncompressedGZipStream(Stream inputStream)
        {
            MemoryStream outputMemoryStream = new MemoryStream();

            using (GZipStream gzipStream = new GZipStream(inputStream, CompressionMode.Decompress, true))
            {
                Copy(gzipStream, outputMemoryStream);
            }

            outputMemoryStream.Position = 0;
            return outputMemoryStream;
        }
    }
}
