namespace BestHTTP.Decompression.Zlib
{
    /// <summary>
    /// Describes how to flush the current block and all previous blocks.
    /// </summary>
    public enum FlushType
    {
        /// <summary>
        /// Later members follow None upward to Finish at four, in order of how much each flush
        /// does.
        /// </summary>
        None = 0,
        Partial,
        Sync,
        Full,
        Finish
    }
}
