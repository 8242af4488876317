// Stand-in for the SiriusCAD cloud web service, not the real service: refusal of a stand-in store, with its HTTP status.
using System;

namespace CloudServer
{
    /// <summary>
    /// A request that a store refuses; <see cref="StatusCode"/> is the HTTP status answered
    /// (404 unknown id, 409 stale record version, 422 inconsistent data, 400 unreadable input).
    /// </summary>
    public class StoreException : Exception
    {
        public StoreException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
