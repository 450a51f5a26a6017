/*
 * Exception that carries the HTTP status code with the message, so callers can branch on the
 * response status.
 */
using System;
using System.Net;

namespace NordaDex.Core.Http
{
    public class CustomHttpException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public CustomHttpException(string message, HttpStatusCode code) : base(message)
        {
            this.StatusCode = code;
        }
    }
}
