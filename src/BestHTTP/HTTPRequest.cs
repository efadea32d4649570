using System;
using BestHTTP.Extensions;

namespace BestHTTP
{
    /// <summary>
    /// Upload sizes are long while download sizes are int, so a download past int.MaxValue bytes
    /// does not fit these counters.
    /// </summary>
    public delegate void OnUploadProgressDelegate(HTTPRequest originalRequest, long uploaded, long uploadLength);
    public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

    /// <summary>
    /// HTTPRequest callback function when processing the request is done.
    /// </summary>
    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    /// <summary>
    /// Called when when a redirect needs to be called.
    /// </summary>
    public delegate bool OnBeforeRedirectionDelegate(HTTPRequest originalRequest, HTTPResponse response, Uri redirectUri);
}
