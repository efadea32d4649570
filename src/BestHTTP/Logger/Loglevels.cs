/*
 * Orders log levels from All at zero up to None at five, so each later level has a larger value.
 */
using System;

namespace BestHTTP.Logger
{
    public enum Loglevels
    {
        All,
        Information,
        Warning,
        Error,
        Exception,
        None
    }
}
