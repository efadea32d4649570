/*
 * Lists the form encodings a request can use; Automatic is zero, so it is the default value.
 */
namespace BestHTTP.Forms
{
    public enum HTTPFormUsage
    {
        Automatic,
        UrlEncoded,
        Multipart,
        Unity
    }
}
