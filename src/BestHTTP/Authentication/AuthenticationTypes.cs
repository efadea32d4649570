using System.Collections.Generic;

namespace BestHTTP.Authentication
{
    /// <summary>
    /// List of supported authentication types.
    /// </summary>
    public enum AuthenticationTypes
    {
        /// <summary>
        /// Unknown is zero, so a default value means no scheme was chosen.
        /// </summary>
        Unknown,
        Basic,
        Digest
    }
}
