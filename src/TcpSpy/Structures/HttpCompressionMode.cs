/*
 * The compression choices for an HTTP body: none, gzip or deflate.
 */
namespace Structures
{
    public enum HttpCompressionMode
    {
        None,
        GZip,
        Deflate
    }
}
