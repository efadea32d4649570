namespace BestHTTP.Decompression.Zlib
{
    /// <summary>
    /// Indicates whether the <see cref="ZlibStream"/> compresses or decompresses as it is write or read.
    /// </summary>
    public enum CompressionMode
    {
        /// <summary>
        /// Used to indicate that the underlying stream should be compressed.
        /// </summary>
        Compress= 0,

        /// <summary>
        /// Used to indicate that the underlying stream should be decompressed.
        /// </summary>
        Decompress = 1,
    }
}
