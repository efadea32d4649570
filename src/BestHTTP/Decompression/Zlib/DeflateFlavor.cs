/*
 * Names three internal deflate flavors, Store, Fast and Slow, with implicit values zero to two.
 */
namespace BestHTTP.Decompression.Zlib
{
    internal enum DeflateFlavor
    {
        Store,
        Fast,
        Slow
    }
}
