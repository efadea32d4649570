namespace BestHTTP
{
    /// <summary>
    /// Implemented methods
    /// </summary>
    public enum HTTPMethods : byte
    {
        /// <summary>
        /// The underlying type is byte; values run from Get at zero to Patch at five.
        /// </summary>
        Get,
        Head,
        Post,
        Put,
        Delete,
        Patch
    };
}
