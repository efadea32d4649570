namespace BestHTTP.Decompression.Zlib
{
    /// <summary>
    /// Describes the strategy used by the compressor.
    /// </summary>
    public enum CompressionStrategy
    {
        /// <summary>
        /// Values are explicit, from zero to two.
        /// </summary>
        Default = 0,
        Filtered = 1,
        HuffmanOnly = 2,
    }
}
