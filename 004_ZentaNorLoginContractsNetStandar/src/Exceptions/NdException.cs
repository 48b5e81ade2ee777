/*
 * Application exception that records the request URL and HTTP status code alongside the message.
 * The three constructors differ only in whether a message and inner exception reach the base
 * class, and both extra properties stay settable afterwards.
 */
using System;
using System.Net;

namespace ZentaNor.Login.Contracts.Exceptions
{
    public class NdException : ApplicationException
    {
        /// <summary>
        /// Leaves Message at the base class default text.
        /// </summary>
        public NdException(string url, HttpStatusCode statusCode)
        {
            this.Url = url;
            this.StatusCode = statusCode;
        }

        public NdException(string message, string url, HttpStatusCode statusCode)
            : base(message)
        {
            this.Url = url;
            this.StatusCode = statusCode;
        }

        public NdException(string message, Exception innerException, string url, HttpStatusCode statusCode)
            : base(
                message,
                innerException)
        {
            this.Url = url;
            this.StatusCode = statusCode;
        }

        public string Url { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
