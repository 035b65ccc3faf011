/*
 * Exception carrying an HTTP status and a short error code next to its message; both are set once,
 * in the constructor.
 */
using System;
using System.Net;

namespace LanviMex.Core.Server
{
    public sealed class LanviMexApiException : Exception
    {
        public HttpStatusCode Status { get; }
        public string Code { get; }

        public LanviMexApiException(HttpStatusCode status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
