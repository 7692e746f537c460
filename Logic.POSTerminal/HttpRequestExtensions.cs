/*
 * Keeps a per-request timeout in the request's Properties bag, so a handler further down the
 * pipeline, such as TimeoutHandler, can read it back.
 */
using System;
using System.Net.Http;

namespace Logic.POSTerminal
{
    public static class HttpRequestExtensions
    {
        private const string TimeoutPropertyKey = "RequestTimeout";

        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null) throw new ArgumentNullException("request");

            // Storing null still leaves the key present, and GetTimeout then returns null, the
            // same as when no timeout was set.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException("request");

            object value;
            // A value of any other type under this key is ignored rather than cast.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) && value is TimeSpan)
            {
                return (TimeSpan)value;
            }

            return null;
        }
    }
}
